/*
 * Wraps a logon reply and reports refusal only when its error code is 0x0100; any other code,
 * including zero, counts as accepted.
 */
namespace PanelAssignment.Packets
{
    public class CSmaPacket_FFFD040X
    {
        public CSmaPacket _objSmaPacket = null;

        public CSmaPacket_FFFD040X(CSmaPacket objSmaPacket)
        {
            _objSmaPacket = objSmaPacket;
        }

        public bool _bLogonRefused
        {
            get
            {
                return _objSmaPacket.ui2ErrorCode == 0x0100;
            }
        }

        public override string ToString()
        {
            return _objSmaPacket.strGetPreamble() + (_bLogonRefused ? " Logon refused." : "");
        }
    }
}
