/*
 * Wraps a CSmaPacket and reads its payload: the byte at offset 58 selects a gap size, which the
 * constructor copies onto the wrapped packet, rejecting unrecognised codes. Key and time come from
 * the packet's first record.
 */
using System;
using System.Diagnostics;

namespace PanelAssignment.Packets
{
    public class CSmaPacket_54000201
    {
        public byte [] abPayLoad {
            get {
                return _objSmaPacket.abPayLoad;
            }
        }
        public byte bGapIndex {
            get {
                return abPayLoad[58];
            }
        }
        public int gap {
            get {
                // Codes 0x08 and 0x10 both give 40. Any other unlisted code, such as 0x20, prints
                // a debug message and returns 0, which bKnownGap treats as unknown.
                switch (bGapIndex)
                {
                    case (0x08):
                        return 40; // unconfirmed
                    case (0x10):
                        return 40;
                    case (0x40):
                        return 28;
                    case (0x00):
                        return 16; // undetected;
                    default:
                        string str = "CSmaPacket_54000201::get_gap() Invalid Gap Index. GapIndex: " + bGapIndex.ToString("X2");
                        Debug.Print(str);
                        return 0;
                }
            }
        }
        bool bKnownGap { get { return !(this.gap == 0); } }
        #region underlying packet

        public CSmaPacket _objSmaPacket = null;
        #endregion

        public CSmaPacket_54000201(CSmaPacket objSmaPacket)
        {
            // This must be set first, because gap reads its code from the wrapped packet's
            // payload.
            _objSmaPacket = objSmaPacket;
            _objSmaPacket.gap = this.gap;

            if (!bKnownGap)
            {
                throw new Exception("CSmaPacket_54000201() Unknown format.");
            }
        }
        /// <summary>
        /// The first record: its key, counter value and time.
        /// </summary>
        public ushort uiKey { get { return _objSmaPacket.lstRecords()[0].uiKey; } }
        /// <summary>
        /// Read from payload offset 63 with a width argument of 8, not from the first record that
        /// uiKey and dtm use.
        /// </summary>
        public ulong uiValue { get { return CSmaPacket.uiLittleEndian(abPayLoad, 63, 8); } }
        public DateTime dtm { get { return _objSmaPacket.lstRecords()[0].dtm; } }

        public override string ToString()
        {
            return _objSmaPacket.GetDataTableDescription();
        }
    }
}
