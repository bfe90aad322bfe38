namespace PanelAssignment.Packets
{
    public class CSmaPacket_51000200_Request_Current_Power_Output
    {
        public CSmaPacket _objSmaPacket = null;

        /// <summary>
        /// Ask for the total power output (key 0x263F), of every device or of the root inverter I153.
        /// </summary>
        public CSmaPacket_51000200_Request_Current_Power_Output(bool bAllDevices)
        {
            _objSmaPacket = CSmaPacket.NewLevel2(bAllDevices ? CSmaDialog.uiSerialNoBroadcast : CSmaDialog.uiSerialNoI153, 0x51000200,
                CSmaPacketTemplate.abKeys(0x263F, 0x263F));
        }
    }
}
