/*
 * Reads the reply to a numeric write from its first record: the key, the time, and four value
 * words, with the two maxima first and the two values after.
 */
using System;

namespace PanelAssignment.Packets
{
    public class CSmaPacket_5802020A_Black
    {
        public CSmaPacket _objSmaPacket = null;
        private CSmaPacket.SmaRecord objRecord;

        public CSmaPacket_5802020A_Black(CSmaPacket objSmaPacket)
        {
            _objSmaPacket = objSmaPacket;
            // Throws when the packet holds no records; any records after the first are ignored.
            objRecord = objSmaPacket.lstRecords()[0];
        }

        public UInt16 uiParam { get { return objRecord.uiKey; } }
        public DateTime dtm1 { get { return objRecord.dtm; } }
        /// <summary>
        /// Each cast keeps only the low 16 bits of a 32-bit word, so a max of 70000 would read as
        /// 4464.
        /// </summary>
        public UInt16 uiMax1 { get { return (UInt16)objRecord.aValues[0]; } }
        public UInt16 uiMax2 { get { return (UInt16)objRecord.aValues[1]; } }
        public UInt16 uiValue1 { get { return (UInt16)objRecord.aValues[2]; } }
        public UInt16 uiValue2 { get { return (UInt16)objRecord.aValues[3]; } }

        public override string ToString()
        {
            return _objSmaPacket.strGetPreamble() + " Parameter " + uiParam.ToString("X4") + " set to " + uiValue1 + " of " + uiMax1;
        }
    }
}
