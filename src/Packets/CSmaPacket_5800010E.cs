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
            List<byte> lst = new List<byte>(new byte[8]);
            lst.AddRange(new byte[] { 0x01, (byte)objSmaParameter.uiKey, (byte)(objSmaParameter.uiKey >> 8), 0x08 });
            lst.AddRange(BitConverter.GetBytes((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds));
            lst.AddRange(new byte[] { bState, 0x01, 0x00, 0x01 });
            _objSmaPacket = CSmaPacket.NewLevel2(uiDestSerialNo, 0x5800010E, lst.ToArray());
        }
    }
}
