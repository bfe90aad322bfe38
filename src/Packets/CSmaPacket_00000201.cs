/*
 * Reads fields at fixed offsets in the payload of a wrapped CSmaPacket and formats them as text;
 * the payload must hold at least 79 bytes or the getters throw.
 */
namespace PanelAssignment.Packets
{
    public class CSmaPacket_00000201
    {
        public byte[] abPayLoad
        {
            get
            {
                return _objSmaPacket.abPayLoad;
            }
        }

        public CSmaPacket _objSmaPacket = null;

        public CSmaPacket_00000201(CSmaPacket objSmaPacket)
        {
            _objSmaPacket = objSmaPacket;
        }

        public byte _bInvTypeHigh
        {
            get
            {
                return abPayLoad[67];
            }
        }

        public byte _bInvTypeLow
        {
            get
            {
                return abPayLoad[68];
            }
        }

        public byte _bArchiveCode
        {
            get
            {
                return abPayLoad[73];
            }
        }

        /// <summary>
        /// Little-endian over bytes 75 to 78: bytes 01 02 03 04 give 0x04030201, that is 67305985.
        /// </summary>
        public ulong _uiSerialNumber
        {
            get
            {
                return (uint)(((abPayLoad[75 + 3] * 16777216) + (abPayLoad[75 + 2] * 65536) + (abPayLoad[75 + 1] * 256) + (abPayLoad[75])));
            }
        }

        /// <summary>
        /// Big-endian: 0x12 at offset 67 and 0x34 at offset 68 give 0x1234, that is 4660.
        /// </summary>
        public ushort _uiInvType
        {
            get
            {
                return (ushort)((_bInvTypeHigh * 256) + _bInvTypeLow);
            }
        }

        public override string ToString()
        {
            return _objSmaPacket.strGetPreamble() +
                " Level1Init Response. InvType: " + _bInvTypeHigh.ToString("X2") + _bInvTypeLow.ToString("X2") +
                " ArchiveCode:" + _bArchiveCode.ToString("X2") +
                " SerialNumber: " + _uiSerialNumber;
        }

    }
}
