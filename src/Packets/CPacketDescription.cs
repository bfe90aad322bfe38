/*
 * Class whose constructor accepts a CSmaPacket and keeps nothing from it.
 */
namespace PanelAssignment.Packets
{
    internal class CPacketDescription
    {
        public CPacketDescription(CSmaPacket objSmaPacket)
        {
        }
    }
}
