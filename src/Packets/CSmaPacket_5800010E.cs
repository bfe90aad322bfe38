using System;
using System.Collections.Generic;

namespace PanelAssignment.Packets
{
    public class CSmaPacket_5800010E
    {
        public CSmaPacket _objSmaPacket = null;

        /// <summary>
        /// Set a state: record code, time and the tag word of the state in force.
        /// </summary>
        public CSmaPacket_5800010E(ulong uiDestSerialNo, CSmaParameter objSmaParameter, byte bState)
        {
            List<byte> lst = CSmaPacket.lstWriteData(objSmaParameter.uiKey, 0x08, DateTime.UtcNow);
            lst.AddRange(new byte[] { bState, 0x01, 0x00, 0x01 });
            _objSmaPacket = CSmaPacket.NewLevel2(uiDestSerialNo, 0x5800010E, lst.ToArray());
        }
    }
}
