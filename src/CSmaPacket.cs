/*
 * Parses, builds and prints SMA Bluetooth frames. A frame is held unescaped in abFrame: the
 * constructor unescapes level-2 wire bytes from index 19 on, checks the FCS of terminated frames
 * and picks a detailed packet class by function code, while the properties read and write fixed
 * little-endian fields in place. Outgoing frames come from NewFrame, NewLevel2 or NewTemplated,
 * which share a static packet-id counter and the serial-number dictionaries, and reach the wire
 * through ToByteArray, which refreshes the lengths, header check and FCS and escapes again.
 * lstRecords walks the records from index 59 and feeds the text output and TriggerNotifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using PanelAssignment.Packets;

namespace PanelAssignment
{
    /* An SMA Bluetooth frame: kept unescaped in abFrame, so that the frame indices
     * of the protocol are the indices here; abPayLoad[i] is abFrame[i + 4].
     */
    public class CSmaPacket
    {
        public enum eSmaPacketType
        {
            Unknown, LogonPing, LogonPing2, Ping, PingResponse, Level1Init, Level1InitResponse, Level1Init2,
            LogonRequest, LogonResponse, TimeResponse, Time7E, GetValues, ParamValues, ParamValues54000201,
            ParamValues51000201_Brown, ParamValues61XXXX01, SetParamValue, SetParamState, SetParamNotification_Black
        }

        /// <summary>
        /// An offset into the unescaped frame and the bytes NewTemplated copies there after
        /// addressing, so a sequence can overwrite the addresses or the packet id.
        /// </summary>
        public class SmaPacketByteSequence
        {
            public int iOffset;
            public byte[] abBytes;

            public SmaPacketByteSequence(int iOffset, byte[] abBytes)
            {
                this.iOffset = iOffset;
                this.abBytes = abBytes;
            }
        }

        /// <summary>
        /// One record as lstRecords decodes it: aValues holds the raw 32-bit words (all zero for
        /// text type 0x10), dValue the scaled number and strValue its text.
        /// </summary>
        public class SmaRecord
        {
            public ushort uiKey;
            public byte bType;
            public DateTime dtm;
            public string strValue;
            public uint[] aValues;
            public double dValue;
        }

        #region Static Variables
        public const ulong uiSerialAddrPC = 61607659110520;
        public static byte[] abAddrPC = new byte[6];
        public static byte[] abAddrI153 = new byte[] { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x00 };
        /// <summary>
        /// Serial number to level-2 serial address and to Bluetooth address; NewLevel2 and
        /// NewTemplated throw KeyNotFoundException for a serial number missing here, and
        /// i2FromSerialNo searches the second dictionary for level-1 frames.
        /// </summary>
        public static Dictionary<ulong, ulong> dctSerialNo_SerialAddr = new Dictionary<ulong, ulong>();
        public static Dictionary<ulong, byte[]> dctSerialNo_BtAddress = new Dictionary<ulong, byte[]>();
        private static Dictionary<ulong, string> dct1FriendlyNames = new Dictionary<ulong, string>();
        private static Dictionary<uint, string> dctFuncFriendlyNames = new Dictionary<uint, string>();
        /// <summary>
        /// Shared by every outgoing level-2 packet; AddressLevel2 increments it atomically.
        /// </summary>
        private static int iPacketId = 0;
        #endregion

        public byte[] abFrame;
        public int gap = 0;
        /// <summary>
        /// -1 when the frame was not checked because it is not terminated, 0 when the received FCS
        /// matched, 1 when it did not.
        /// </summary>
        public int triCheckdigitFailed = -1;
        public ushort ui2Checksum = 0;
        public ushort uiCalcCheckDigit = 0;
        public object objDetailedPacket = null;

        public CSmaPacket(byte[] ab, bool bWireBytes)
        {
            abFrame = ab;
            // bLevel2Packet reads abFrame, which still holds the raw bytes here. Bytes 0 to 18
            // (level-1 header and the opening 0x7E of level 2) are never escaped, so only the rest
            // is decoded: 0x7D followed by 0x5E becomes 0x7E. A 0x7D in the last position is kept
            // as it is.
            if (bWireBytes && bLevel2Packet)
            {
                List<byte> lst = new List<byte>(ab.Take(19));
                for (int i = 19; i < ab.Length; i++)
                    lst.Add(ab[i] == 0x7D && i + 1 < ab.Length ? (byte)(ab[++i] ^ 0x20) : ab[i]);
                abFrame = lst.ToArray();
            }
            // The FCS covers indices 19 up to the two FCS bytes before the closing 0x7E, so its
            // length is the frame length less 19 leading and 22 - 19 = 3 trailing bytes.
            if (bTerminated)
            {
                ui2Checksum = (ushort)uiGet(abFrame.Length - 3, 2);
                uiCalcCheckDigit = uiFcs16(abFrame, 19, abFrame.Length - 22);
                triCheckdigitFailed = ui2Checksum == uiCalcCheckDigit ? 0 : 1;
            }
            // A detailed parser that throws leaves objDetailedPacket null, and ToString then falls
            // back to the generic text.
            try
            {
                switch (bLevel2Packet ? uiFuncCode : 0)
                {
                    case 0x00000201: objDetailedPacket = new CSmaPacket_00000201(this); break;
                    case 0xFFFD040C:
                    case 0xFFFD040D: objDetailedPacket = new CSmaPacket_FFFD040X(this); break;
                    case 0x5802020A: objDetailedPacket = new CSmaPacket_5802020A_Black(this); break;
                    case 0x51000201: objDetailedPacket = new CSmaPacket_51000201_Brown(this); break;
                    case 0x54000201: objDetailedPacket = new CSmaPacket_54000201(this); break;
                    default:
                        // Any function code with 0x61 as top byte and 0x01 as low byte, e.g.
                        // 0x61123401, whatever its middle bytes.
                        if (bLevel2Packet && (uiFuncCode & 0xFF0000FF) == 0x61000001) objDetailedPacket = new CSmaPacket_61XXXX01(this);
                        break;
                }
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaPacket::CSmaPacket() Unable to build the detailed packet. Exception " + ex);
            }
        }

        #region Frame fields
        /// <summary>
        /// Byte ab[iOffset] is the least significant: {0x34, 0x12} with iBytes 2 reads as 0x1234.
        /// At most 8 bytes fit; more would shift the first ones out.
        /// </summary>
        public static ulong uiLittleEndian(byte[] ab, int iOffset, int iBytes)
        {
            ulong ui = 0;
            for (int i = iBytes - 1; i >= 0; i--)
                ui = (ui << 8) | ab[iOffset + i];
            return ui;
        }

        private ulong uiGet(int iOffset, int iBytes)
        {
            return uiLittleEndian(abFrame, iOffset, iBytes);
        }

        /// <summary>
        /// Inverse of uiGet: writes the low byte first and drops bits above iBytes * 8.
        /// </summary>
        private void Set(int iOffset, int iBytes, ulong ui)
        {
            for (int i = 0; i < iBytes; i++, ui >>= 8)
                abFrame[iOffset + i] = (byte)ui;
        }

        /// <summary>
        /// Command at indices 16 and 17; 0 for a frame too short to hold it.
        /// </summary>
        public ushort ui1Cmd { get { return abFrame.Length > 17 ? (ushort)uiGet(16, 2) : (ushort)0; } }
        public byte[] ab1From { get { return abSplit(abFrame, 4, 6); } set { Array.Copy(value, 0, abFrame, 4, 6); } }
        public byte[] ab1To { get { return abSplit(abFrame, 10, 6); } set { Array.Copy(value, 0, abFrame, 10, 6); } }
        public ulong ui1From { get { return uiGet(4, 6); } }
        /// <summary>
        /// Level 2 needs command 0x0001 or 0x0008, the 0x7E marker at index 18 and at least 54
        /// bytes: header through the function code (51) plus the 3 closing bytes.
        /// </summary>
        public bool bLevel2Packet { get { return abFrame.Length >= 54 && (ui1Cmd == 0x0001 || ui1Cmd == 0x0008) && abFrame[18] == 0x7E; } }
        /// <summary>
        /// Only command 0x0001 frames ending in 0x7E carry the FCS; lstRecords and ToByteArray then
        /// leave the last three bytes out of the data.
        /// </summary>
        public bool bTerminated { get { return bLevel2Packet && ui1Cmd == 0x0001 && abFrame[abFrame.Length - 1] == 0x7E; } }
        /// <summary>
        /// From index 4 to the end: a negative length makes abSplit take all remaining bytes.
        /// </summary>
        public byte[] abPayLoad { get { return abSplit(abFrame, 4, -1); } }
        public ulong i2ToSerialAddr { get { return uiGet(25, 6); } set { Set(25, 6, value); } }
        public ushort b2ToUsage { get { return (ushort)uiGet(31, 2); } set { Set(31, 2, value); } }
        public ulong i2FromSerialAddr { get { return uiGet(33, 6); } set { Set(33, 6, value); } }
        public ushort b2FromUsage { get { return (ushort)uiGet(39, 2); } set { Set(39, 2, value); } }
        public ushort ui2ErrorCode { get { return (ushort)uiGet(41, 2); } }
        public ushort ui2PacketId { get { return (ushort)uiGet(45, 2); } set { Set(45, 2, value); } }
        /// <summary>
        /// Low byte of uiFuncCode: SmaPacketType maps 0x01 to ParamValues and 0x00 to GetValues,
        /// and TriggerNotifications acts only on 0x01.
        /// </summary>
        public byte b2FuncCode1 { get { return abFrame[47]; } set { abFrame[47] = value; } }
        public uint uiFuncCode { get { return (uint)uiGet(47, 4); } }
        public byte bSmaBlueToothChannelNo { get { return abFrame[26]; } }

        public ulong i2FromSerialNo
        {
            get
            {
                // A level-2 serial address drops its low 16 bits to give the serial number; a
                // level-1 frame has none, so the sender's Bluetooth address is looked up instead,
                // giving 0 when no entry matches.
                if (bLevel2Packet)
                    return i2FromSerialAddr >> 16;
                byte[] ab = ab1From;
                return dctSerialNo_BtAddress.Where(kv => kv.Value != null && kv.Value.SequenceEqual(ab)).Select(kv => kv.Key).FirstOrDefault();
            }
        }

        public eSmaPacketType SmaPacketType
        {
            get
            {
                // A level-2 frame switches on 0 to fall through to the function code; a level-1
                // frame is typed by its command alone.
                switch (bLevel2Packet ? 0 : ui1Cmd)
                {
                    case 0x0002: return eSmaPacketType.LogonPing;
                    case 0x000A: return eSmaPacketType.LogonPing2;
                    case 0x0003: return eSmaPacketType.Ping;
                    case 0x0004: return eSmaPacketType.PingResponse;
                    case 0: break;
                    default: return eSmaPacketType.Unknown;
                }
                // Exact codes come first: 0x54000201 would otherwise meet the low-byte rule below
                // and come out as ParamValues.
                switch (uiFuncCode)
                {
                    case 0x00000200: return eSmaPacketType.Level1Init;
                    case 0x00000201: return eSmaPacketType.Level1InitResponse;
                    case 0xFFFD010E: return eSmaPacketType.Level1Init2;
                    case 0xFFFD040C: return eSmaPacketType.LogonRequest;
                    case 0xFFFD040D: return eSmaPacketType.LogonResponse;
                    case 0x54000201: return eSmaPacketType.ParamValues54000201;
                    case 0x51000201: return eSmaPacketType.ParamValues51000201_Brown;
                    case 0x5802010E: return eSmaPacketType.SetParamValue;
                    case 0x5800010E: return eSmaPacketType.SetParamState;
                    case 0x5802020A: return eSmaPacketType.SetParamNotification_Black;
                }
                // The mask keeps the top two bytes and the low byte: 0xF0001201 gives
                // TimeResponse, 0xF000347E gives Time7E.
                if ((uiFuncCode & 0xFFFF00FF) == 0xF0000001) return eSmaPacketType.TimeResponse;
                if ((uiFuncCode & 0xFFFF00FF) == 0xF000007E) return eSmaPacketType.Time7E;
                if ((uiFuncCode & 0xFF0000FF) == 0x61000001) return eSmaPacketType.ParamValues61XXXX01;
                if (b2FuncCode1 == 0x01) return eSmaPacketType.ParamValues;
                if (b2FuncCode1 == 0x00) return eSmaPacketType.GetValues;
                return eSmaPacketType.Unknown;
            }
        }

        public Dictionary<string, object> PacketsFields
        {
            get
            {
                Dictionary<string, object> dct = new Dictionary<string, object>();
                dct["SmaPacketType"] = SmaPacketType;
                dct["ab1From"] = ab1From;
                dct["ab1To"] = ab1To;
                dct["ui1Cmd"] = ui1Cmd;
                dct["i2FromSerialNo"] = i2FromSerialNo;
                if (!bLevel2Packet) return dct;
                dct["i2FromSerialAddr"] = i2FromSerialAddr;
                dct["i2ToSerialAddr"] = i2ToSerialAddr;
                dct["ui2ErrorCode"] = ui2ErrorCode;
                dct["ui2PacketId"] = ui2PacketId;
                dct["uiFuncCode"] = uiFuncCode;
                // Up to three times at 63, 67 and 71, each read only when its four bytes end
                // before the 3 closing bytes: a 70-byte frame yields only dtm1, since 63 + 4 = 67
                // <= 67.
                for (int i = 1; i <= 3 && 63 + 4 * i <= abFrame.Length - 3; i++)
                    dct["dtm" + i] = dtmGet(59 + 4 * i);
                return dct;
            }
        }
        #endregion

        #region Records
        private DateTime dtmGet(int iOffset)
        {
            // Four little-endian bytes as seconds since the Unix epoch, in UTC.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(uiGet(iOffset, 4));
        }

        /// <summary>
        /// Bytes a record takes, header included; 0 for an unknown type, which makes lstRecords
        /// stop.
        /// </summary>
        public static int iRecordSize(byte bType)
        {
            switch (bType)
            {
                case 0x00: return 16;
                case 0x40: return 28;
                case 0x08:
                case 0x10: return 40;
                default: return 0;
            }
        }

        /// <summary>
        /// The records from frame index 59 to the end of the data.
        /// </summary>
        public List<SmaRecord> lstRecords()
        {
            List<SmaRecord> lst = new List<SmaRecord>();
            // The FCS and closing 0x7E are not record data.
            int iEnd = bTerminated ? abFrame.Length - 3 : abFrame.Length;
            // Each record needs its 8-byte header: a leading byte not read here, key at +1, type
            // at +3, time at +4; values start at +8.
            for (int i = 59; i + 8 <= iEnd; )
            {
                SmaRecord r = new SmaRecord { bType = abFrame[i + 3], uiKey = (ushort)uiGet(i + 1, 2), dtm = dtmGet(i + 4) };
                int iSize = iRecordSize(r.bType);
                // An unknown type or a record cut short ends the walk and drops the rest of the
                // frame.
                if (iSize == 0 || i + iSize > iEnd) break;
                r.aValues = new uint[6];
                // Words are taken while they fit the record: type 0x00 (16 bytes) gives 2, 0x40
                // (28) gives 5, 0x08 (40) the first 6 of its 8; text records keep all six zero.
                for (int j = 0; j < 6 && 8 + 4 * j < iSize && r.bType != 0x10; j++)
                    r.aValues[j] = (uint)uiGet(i + 8 + 4 * j, 4);
                CSmaParameter objSmaParameter = CSmaParameter.Lookup(r.uiKey);
                // Unknown keys and a zero divisor both leave the value unscaled.
                double dDivisor = (objSmaParameter == null || objSmaParameter.divisor == 0) ? 1 : objSmaParameter.divisor;
                switch (r.bType)
                {
                    // Type 0x00 is an unsigned 64-bit counter across both words: 12345153 with a
                    // divisor of 1000 gives 12345.153.
                    case 0x00: r.dValue = uiGet(i + 8, 8) / dDivisor; break;
                    // Type 0x40 reads its first word as signed, so 0xFFFFFFFF gives -1 before
                    // scaling.
                    case 0x40: r.dValue = (int)r.aValues[0] / dDivisor; break;
                    case 0x08:
                        // Type 0x08 takes the first of its eight tag words whose top byte is 0x01
                        // and keeps its low 24 bits, so 0x01000133 gives 307; with none flagged,
                        // the first word's low 24 bits stand.
                        uint uiInForce = Enumerable.Range(0, 8).Select(j => (uint)uiGet(i + 8 + 4 * j, 4)).FirstOrDefault(ui => (ui >> 24) == 0x01);
                        r.dValue = ((uiInForce == 0 ? r.aValues[0] : uiInForce) & 0xFFFFFF) / dDivisor; break;
                }
                // Text is 32 ASCII bytes with trailing NULs trimmed; other types format dValue
                // with the current culture.
                r.strValue = r.bType == 0x10 ? Encoding.ASCII.GetString(abFrame, i + 8, 32).TrimEnd('\0') : r.dValue.ToString();
                lst.Add(r);
                i += iSize;
            }
            return lst;
        }

        /// <summary>
        /// A line a record: key, the parameter's description, time, value with units.
        /// </summary>
        public string GetDataTableDescription()
        {
            StringBuilder sb = new StringBuilder();
            foreach (SmaRecord r in lstRecords())
            {
                // Keys without a parameter print "Unknown" and no units.
                CSmaParameter objSmaParameter = CSmaParameter.Lookup(r.uiKey);
                sb.AppendLine(string.Format("{0} {1} {2} {3} {4}", r.uiKey.ToString("X4"),
                    objSmaParameter == null ? "Unknown" : objSmaParameter.description,
                    r.dtm.ToString(CGlobal.strDateTimeExactFormatString), r.strValue,
                    objSmaParameter == null ? "" : objSmaParameter.units));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Call the handlers registered with CSmaDialog for the keys of the records of a response.
        /// </summary>
        public void TriggerNotifications()
        {
            try
            {
                // Only level-2 responses, whose function code ends in 0x01, carry values to
                // notify.
                if (!bLevel2Packet || b2FuncCode1 != 0x01) return;
                foreach (SmaRecord r in lstRecords())
                {
                    List<Delegate> lstHandlers;
                    lock (CSmaDialog.dctParam_Handler)
                    {
                        if (!CSmaDialog.dctParam_Handler.TryGetValue(r.uiKey, out lstHandlers)) continue;
                        // The handler list is copied under the lock, so handlers run outside it
                        // and registrations changed meanwhile don't disturb the loop.
                        lstHandlers = lstHandlers.ToList();
                    }
                    // Each delegate is cast to ___OnParamValueNotification; one of another type
                    // throws here, and the exception is printed and rethrown.
                    foreach (CSmaDialog.___OnParamValueNotification eh in lstHandlers)
                        eh(i2FromSerialNo, CSmaParameter.Lookup(r.uiKey), r.bType, r.dtm, r.strValue,
                            r.aValues[0], r.aValues[1], r.aValues[2], r.aValues[3], r.aValues[4], r.aValues[5]);
                }
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaPacket::TriggerNotifications() Exception " + ex);
                throw;
            }
        }
        #endregion

        #region Encoding
        /// <summary>
        /// The PPP FCS-16: reflected CRC with polynomial 0x8408, start 0xFFFF and the result
        /// complemented, stored low byte first after the data.
        /// </summary>
        public static ushort uiFcs16(byte[] ab, int iOffset, int iLength)
        {
            uint ui = 0xFFFF;
            for (int i = iOffset; i < iOffset + iLength; i++)
            {
                ui ^= ab[i];
                for (int j = 0; j < 8; j++)
                    ui = (ui & 1) != 0 ? (ui >> 1) ^ 0x8408 : ui >> 1;
            }
            return (ushort)(ui ^ 0xFFFF);
        }

        /// <summary>
        /// Wire bytes: lengths, header check and FCS computed afresh, level 2 escaped.
        /// </summary>
        public byte[] ToByteArray()
        {
            // Indices 0 to 18 go out unescaped; the length and header check in bytes 1 to 3 are
            // rewritten at the end.
            List<byte> lst = new List<byte>(abFrame.Take(19));
            if (bLevel2Packet)
            {
                int iEnd = bTerminated ? abFrame.Length - 3 : abFrame.Length;
                // The level-2 length byte counts 4-byte words from index 23 to the end of data:
                // data ending at 67 gives (67 - 23) / 4 = 11. It and the FCS are written into
                // abFrame itself.
                abFrame[23] = (byte)((iEnd - 23) / 4);
                // Only terminated frames have room for the FCS, computed over the unescaped bytes
                // before escaping.
                if (bTerminated) Set(iEnd, 2, uiFcs16(abFrame, 19, iEnd - 19));
                for (int i = 19; i < abFrame.Length; i++)
                {
                    byte b = abFrame[i];
                    // 0x7D, 0x7E and 0x11 to 0x13 go out as 0x7D and the byte XOR 0x20; the
                    // closing 0x7E of a terminated frame is left as it is.
                    if ((i < abFrame.Length - 1 || !bTerminated) && (b == 0x7D || b == 0x7E || b == 0x11 || b == 0x12 || b == 0x13))
                        lst.AddRange(new byte[] { 0x7D, (byte)(b ^ 0x20) });
                    else
                        lst.Add(b);
                }
            }
            else
                lst = abFrame.ToList();
            // The level-1 length counts the escaped bytes, low byte first, and byte 3 is the XOR
            // of bytes 0 to 2: 0x7E, 0x3A, 0x00 gives 0x44.
            lst[1] = (byte)lst.Count;
            lst[2] = (byte)(lst.Count >> 8);
            lst[3] = (byte)(lst[0] ^ lst[1] ^ lst[2]);
            return lst.ToArray();
        }

        public CSmaPacket Copy()
        {
            // The clone is parsed as unescaped, so the copy's check fields and detailed packet are
            // rebuilt from the same bytes and later edits don't reach the source.
            return new CSmaPacket((byte[])abFrame.Clone(), false) { gap = this.gap };
        }

        /// <summary>
        /// A frame: level-1 command and data, with level-2 header, data and room for the FCS where uiFuncCode is given.
        /// </summary>
        public static CSmaPacket NewFrame(byte[] ab1From, byte[] ab1To, ushort ui1Cmd, byte[] abData, uint? uiFuncCode = null, ulong uiToSerialAddr = 0)
        {
            // Bytes 1 to 3 stay zero until ToByteArray fills the length and header check.
            List<byte> lst = new List<byte> { 0x7E, 0, 0, 0 };
            lst.AddRange(ab1From);
            lst.AddRange(ab1To);
            lst.AddRange(new byte[] { (byte)ui1Cmd, (byte)(ui1Cmd >> 8) });
            // The fixed level-2 header fills indices 18 to 46, so the function code lands at 47
            // where uiFuncCode reads it.
            if (uiFuncCode.HasValue)
                lst.AddRange(new byte[] { 0x7E, 0xFF, 0x03, 0x60, 0x65, 0, 0xA0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            // Without a function code Take(0) adds nothing, leaving a level-1 frame of header and
            // data.
            lst.AddRange(BitConverter.GetBytes(uiFuncCode ?? 0).Take(uiFuncCode.HasValue ? 4 : 0));
            lst.AddRange(abData);
            // Two FCS bytes and the closing 0x7E; the FCS stays zero until ToByteArray computes
            // it.
            if (uiFuncCode.HasValue)
                lst.AddRange(new byte[] { 0, 0, 0x7E });
            CSmaPacket p = new CSmaPacket(lst.ToArray(), false);
            // With a function code and command 0x0001 or 0x0008 the frame reaches 54 bytes and
            // counts as level 2.
            if (p.bLevel2Packet)
                p.AddressLevel2(uiToSerialAddr, uiSerialAddrPC);
            // Parsed again so the detailed packet and check fields reflect the filled-in addresses
            // and packet id.
            return new CSmaPacket(p.abFrame, false);
        }

        private void AddressLevel2(ulong uiToSerialAddr, ulong uiFromSerialAddr)
        {
            i2ToSerialAddr = uiToSerialAddr;
            i2FromSerialAddr = uiFromSerialAddr;
            // The id keeps the top bit set over the counter's low 15 bits: counter 1 gives 0x8001
            // and 32768 gives 0x8000, so ids cycle through 0x8000 to 0xFFFF.
            ui2PacketId = (ushort)(0x8000 | (System.Threading.Interlocked.Increment(ref iPacketId) & 0x7FFF));
        }

        /// <summary>
        /// The data of a write: first and last record index zero, then a record's code and time.
        /// </summary>
        public static List<byte> lstWriteData(ushort uiKey, byte bType, DateTime dtm)
        {
            // Eight zero bytes, then 0x01, the key low byte first and the type: with the data
            // starting at frame index 51, the record begins at 59 and its key sits at 60 and 61,
            // as lstRecords reads them.
            List<byte> lst = new List<byte>(new byte[8]) { 0x01, (byte)uiKey, (byte)(uiKey >> 8), bType };
            // Whole seconds since the Unix epoch, 4 bytes little-endian; the subtraction ignores
            // DateTime.Kind, so the value is taken as UTC.
            lst.AddRange(BitConverter.GetBytes((uint)(dtm - new DateTime(1970, 1, 1)).TotalSeconds));
            return lst;
        }

        /// <summary>
        /// A level-2 request from the PC to a serial number.
        /// </summary>
        public static CSmaPacket NewLevel2(ulong uiSerialNo, uint uiFuncCode, byte[] abData)
        {
            // Command 0x0001 makes it a terminated level-2 frame, sent from abAddrPC with the PC's
            // serial address as source.
            return NewFrame(abAddrPC, dctSerialNo_BtAddress[uiSerialNo], 0x0001, abData, uiFuncCode, dctSerialNo_SerialAddr[uiSerialNo]);
        }

        /// <summary>
        /// Copy the named template, address it to the serial number, write the byte sequences and number the packet.
        /// The channel, priority and encryption status have no field in the frames the templates make.
        /// </summary>
        public static CSmaPacket NewTemplated(ulong uiSerialNo, string strName, SmaPacketByteSequence[] aSequences = null,
            ulong uiFromSerialAddr = uiSerialAddrPC, byte[] ab1To = null, byte[] ab1From = null,
            byte bChannel = 0, byte bPriority = 0, UInt16 uiEncryptionStatus = 0)
        {
            try
            {
                // Copy leaves the template's bytes untouched for the next caller.
                CSmaPacket p = CSmaPacketTemplate.dctTemplates[strName].Copy();
                p.ab1To = ab1To ?? dctSerialNo_BtAddress[uiSerialNo];
                if (ab1From != null) p.ab1From = ab1From;
                if (p.bLevel2Packet)
                    p.AddressLevel2(dctSerialNo_SerialAddr[uiSerialNo], uiFromSerialAddr);
                // Byte sequences are written last, so they win over the addressing above; their
                // offsets index the unescaped frame.
                foreach (SmaPacketByteSequence s in aSequences ?? new SmaPacketByteSequence[0])
                    Array.Copy(s.abBytes, 0, p.abFrame, s.iOffset, s.abBytes.Length);
                // Reparsed so the detailed packet reflects the final bytes.
                return new CSmaPacket(p.abFrame, false);
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaPacket::NewTemplated() Name: " + strName + " Exception " + ex);
                throw;
            }
        }
        #endregion

        #region Matching, names and text
        public bool bMatches2SourceAndFunctionPayload(CSmaPacket p)
        {
            // p matches when its source is this packet's serial address or the broadcast value,
            // and its function code is the same.
            return (p.i2FromSerialAddr == CSmaDialog.uiSerialNoBroadcast || p.i2FromSerialAddr == i2FromSerialAddr)
                && p.uiFuncCode == uiFuncCode;
        }

        public static byte[] abSplit(byte[] ab, int iOffset, int iLength)
        {
            return ab.Skip(iOffset).Take(iLength < 0 ? ab.Length : iLength).ToArray();
        }

        public static string strBytes0x(byte[] ab)
        {
            // C# array-literal text, e.g. new byte[] { 0x01, 0xFF }.
            return ab == null ? "null" : "new byte[] { " + string.Join(", ", ab.Select(b => "0x" + b.ToString("X2"))) + " }";
        }

        public static void InitDct1FriendlyNames()
        {
            dct1FriendlyNames = new Dictionary<ulong, string>();
            string[] astrNames = { "I153", "I604", "I282", "SENSOR", "WebBox", "Broadcast", "Unknown" };
            // Names are keyed by the 6 address bytes read little-endian, as ui1From reads them, so
            // frame addresses look up directly.
            byte[][] aab = { abAddrI153, new byte[] { 0xC0, 0x82, 0x1D, 0x25, 0x80, 0x00 }, new byte[] { 0x55, 0xA7, 0x27, 0x25, 0x80, 0x00 },
                new byte[] { 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00 }, new byte[] { 0xEB, 0x7A, 0x1E, 0x25, 0x80, 0x00 },
                new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, new byte[6] };
            for (int i = 0; i < aab.Length; i++)
                dct1FriendlyNames[uiLittleEndian(aab[i], 0, 6)] = astrNames[i];
        }

        public static void InitDctFuncFriendlyNames()
        {
            dctFuncFriendlyNames = new Dictionary<uint, string>
            {
                { 0x00000200, "Level1Init" }, { 0x00000201, "Level1Init Response" }, { 0xFFFD010E, "Logoff" },
                { 0xFFFD040C, "Logon Request" }, { 0xFFFD040D, "Logon Response" },
                { 0x54000200, "Get Values (54)" }, { 0x54000201, "Values (54)" },
                { 0x51000200, "Get Values (51)" }, { 0x51000201, "Values (51)" },
                { 0x51800200, "Get Values (518)" }, { 0x51800201, "Values (518)" },
                { 0x58000200, "Get Settings (58)" }, { 0x58000201, "Settings (58)" },
                { 0x58020200, "Get Settings (5802)" }, { 0x58020201, "Settings (5802)" },
                { 0x5802010E, "Set Parameter" }, { 0x5800010E, "Set Parameter State" }, { 0x5802020A, "Parameter Set Notification" }
            };
        }

        private static string str1Name(ulong ui)
        {
            string str;
            // Without an entry, the 12 hex digits of the address value, which list the bytes last
            // first.
            return dct1FriendlyNames.TryGetValue(ui, out str) ? str : ui.ToString("X12");
        }

        public string strGetPreamble()
        {
            // The destination is read from indices 10 to 15 directly.
            string str = str1Name(ui1From) + " -> " + str1Name(uiGet(10, 6)) + " " + SmaPacketType;
            if (!bLevel2Packet) return str;
            string strFunc;
            // The destination serial number is its serial address shifted right 16 bits; an error
            // code is shown only when nonzero.
            return str + " " + (dctFuncFriendlyNames.TryGetValue(uiFuncCode, out strFunc) ? strFunc : "") + " (" + uiFuncCode.ToString("X8") +
                ") Serial " + i2FromSerialNo + " -> " + (i2ToSerialAddr >> 16) + (ui2ErrorCode != 0 ? " Error " + ui2ErrorCode.ToString("X4") : "");
        }

        public override string ToString()
        {
            try
            {
                // A failure in either text path falls back to the frame as dashed hex.
                return objDetailedPacket != null ? objDetailedPacket.ToString() : strGetPreamble() + Environment.NewLine + GetDataTableDescription();
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaPacket::ToString() Exception " + ex);
                return BitConverter.ToString(abFrame);
            }
        }
        #endregion
    }
}
