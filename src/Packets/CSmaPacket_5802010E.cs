/*
 * Builds a 0x5802010E write of a numeric parameter to one device. It starts with the write header
 * from lstWriteData with type 0x00 and a time, then adds value, max and divisor, each widened to a
 * 32-bit word.
 */
using System;
using System.Collections.Generic;

namespace PanelAssignment.Packets
{
    public class CSmaPacket_5802010E
    {
        public CSmaPacket _objSmaPacket = null;

        /// <summary>
        /// Set a number: record code, time, value, max and divisor.
        /// </summary>
        public CSmaPacket_5802010E(ulong uiDestSerialNo, CSmaParameter objSmaParameter, UInt16 uiValue, UInt16 uiMax, DateTime? dtm = null, UInt16 uiDivisor = 0)
        {
            // Without dtm, the current UTC time is stamped.
            List<byte> lst = CSmaPacket.lstWriteData(objSmaParameter.uiKey, 0x00, dtm ?? DateTime.UtcNow);
            // Widening to uint gives four bytes per field; for example, 4000 becomes A0 0F 00 00
            // on a little-endian machine.
            lst.AddRange(BitConverter.GetBytes((uint)uiValue));
            lst.AddRange(BitConverter.GetBytes((uint)uiMax));
            lst.AddRange(BitConverter.GetBytes((uint)uiDivisor));
            _objSmaPacket = CSmaPacket.NewLevel2(uiDestSerialNo, 0x5802010E, lst.ToArray());
        }
    }
}
