using System;
using System.Linq;

namespace PanelAssignment.Packets
{
    public class CSmaPacket_51000201_Brown
    {
        public CSmaPacket _objSmaPacket = null;
        private CSmaPacket.SmaRecord objRecord;

        public CSmaPacket_51000201_Brown(CSmaPacket objSmaPacket)
        {
            _objSmaPacket = objSmaPacket;
            objRecord = objSmaPacket.lstRecords().FirstOrDefault(r => r.uiKey == 0x263F);
        }

        /// <summary>
        /// The device's total power output (key 0x263F, W) and its time; 0 where the packet has no such record.
        /// </summary>
        public ulong uiTotalPower { get { return objRecord == null ? 0 : (ulong)Math.Max(0, (int)objRecord.aValues[0]); } }
        public DateTime dtm { get { return objRecord == null ? DateTime.MinValue : objRecord.dtm; } }

        public override string ToString()
        {
            return _objSmaPacket.strGetPreamble() + Environment.NewLine + _objSmaPacket.GetDataTableDescription();
        }
    }
}
