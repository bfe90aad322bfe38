/*
 * Wraps a CSmaPacket, sets a gap value on it during construction and rejects the packet when that
 * gap is zero.
 */
using System;

namespace PanelAssignment.Packets
{
    public class CSmaPacket_61XXXX01
    {
        public CSmaPacket _objSmaPacket = null;

        public CSmaPacket_61XXXX01(CSmaPacket objSmaPacket)
        {
            _objSmaPacket = objSmaPacket;
			// This must follow the assignment above, because gap reads the payload through the
			// wrapped packet.
			_objSmaPacket.gap = gap;
			if (!bKnownGap)
			{
				throw new Exception("CSmaPacket_61XXXX01() Unknown format.");
			}
        }

        public override string ToString()
        {
            return _objSmaPacket.GetDataTableDescription();
        }

        public byte[] abPayLoad
        {
            get
            {
                return _objSmaPacket.abPayLoad;
            }
        }

        public byte bGapIndex
        {
            get
            {
                return abPayLoad[58];
            }
        }

		public int gap
		{
			get
			{
				// A payload shorter than 59 bytes throws here, before 40 is returned.
				_ = bGapIndex;                

				return 40;
			}
		}

		private bool bKnownGap
		{
			get
			{
				return gap != 0;
			}
		}
    }
}
