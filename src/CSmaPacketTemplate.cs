/*
 * Builds the named request frames once from the local adapter address. Init must run before any
 * lookup in dctTemplates, and calling it again replaces the whole dictionary. LogonPing and Ping
 * are level-1 frames with fixed data sent to the broadcast address. The others are level-2 frames
 * addressed to every device; they differ only in function code and data, most of which is a key
 * range built by abKeys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PanelAssignment
{
    /* The packets CSmaDialog sends by name, made once the local adapter's address is known.
     * CSmaPacket.NewTemplated copies and addresses them.
     */
    public static class CSmaPacketTemplate
    {
        /// <summary>
        /// Public and mutable; Init assigns a new instance instead of clearing this one.
        /// </summary>
        public static Dictionary<string, CSmaPacket> dctTemplates = new Dictionary<string, CSmaPacket>();

        private static readonly byte[] abAddrBroadcast = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// The request data of a GetValues function: first key and last key.
        /// </summary>
        public static byte[] abKeys(ushort uiFirstKey, ushort uiLastKey)
        {
            // Eight bytes: zero, the first key little-endian, zero, 0xFF, the last key
            // little-endian, zero. For example, abKeys(0x821E, 0x8220) gives 00 1E 82 00 FF 20 82
            // 00, and equal keys ask for a single key.
            return new byte[] { 0x00, (byte)uiFirstKey, (byte)(uiFirstKey >> 8), 0x00, 0xFF, (byte)uiLastKey, (byte)(uiLastKey >> 8), 0x00 };
        }

        private static void AddLevel2(string strName, byte[] abAddrLocal, uint uiFuncCode, byte[] abData)
        {
            // Every level-2 template uses command 0x0001 to the broadcast Bluetooth address with
            // the broadcast serial number.
            dctTemplates[strName] = CSmaPacket.NewFrame(abAddrLocal, abAddrBroadcast, 0x0001, abData, uiFuncCode, CSmaDialog.uiSerialNoBroadcast);
        }

        public static void Init(byte[] abAddrLocal)
        {
            try
            {
                dctTemplates = new Dictionary<string, CSmaPacket>();
                dctTemplates["LogonPing"] = CSmaPacket.NewFrame(abAddrLocal, abAddrBroadcast, 0x0002, new byte[] { 0x00, 0x04, 0x70, 0x00, 0, 0, 0, 0, 0, 0x01, 0, 0, 0 });
                dctTemplates["Ping"] = CSmaPacket.NewFrame(abAddrLocal, abAddrBroadcast, 0x0003, new byte[] { 0x05, 0x00 });
                AddLevel2("Level1Init", abAddrLocal, 0x00000200, new byte[8]);
                AddLevel2("Level1Init2", abAddrLocal, 0xFFFD010E, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                byte[] abLogon = new byte[28];
                abLogon[0] = 0x07;
                // Byte 0 is 0x07 and bytes 4..7 hold 900 in the machine's byte order; the
                // remaining bytes stay zero.
                Array.Copy(BitConverter.GetBytes(900), 0, abLogon, 4, 4);
                AddLevel2("LogonRequest", abAddrLocal, 0xFFFD040C, abLogon);
                AddLevel2("S1.5-0054-Black", abAddrLocal, 0x54000200, abKeys(0x2601, 0x2601));
                AddLevel2("S1.F-0054-26-Orange", abAddrLocal, 0x54000200, abKeys(0x2622, 0x2622));
                AddLevel2("Get Settings Components 1 (Global)", abAddrLocal, 0x58000200, abKeys(0x821E, 0x8220));
                AddLevel2("Get Settings Components 2 (Global)", abAddrLocal, 0x51800200, abKeys(0x2148, 0x2148));
                // Grid monitoring settings take four requests: three key ranges under 0x58020200
                // and the single key 0x871E under 0x58000200.
                AddLevel2("GridMonSettingsReq Sequence 1", abAddrLocal, 0x58020200, abKeys(0x8750, 0x875F));
                AddLevel2("GridMonSettingsReq Sequence 2", abAddrLocal, 0x58020200, abKeys(0x8770, 0x877F));
                AddLevel2("GridMonSettingsReq Sequence 3", abAddrLocal, 0x58020200, abKeys(0x8780, 0x879F));
                AddLevel2("GridMonSettingsReq Sequence 4", abAddrLocal, 0x58000200, abKeys(0x871E, 0x871E));
                // Device settings likewise take two ranges under 0x58020200 and two under
                // 0x58000200.
                AddLevel2("DevSettingsReq Sequence 1", abAddrLocal, 0x58020200, abKeys(0x832E, 0x832F));
                AddLevel2("DevSettingsReq Sequence 2", abAddrLocal, 0x58020200, abKeys(0x8333, 0x834D));
                AddLevel2("DevSettingsReq Sequence 3", abAddrLocal, 0x58000200, abKeys(0x8378, 0x8378));
                AddLevel2("DevSettingsReq Sequence 4", abAddrLocal, 0x58000200, abKeys(0x83AA, 0x83B0));
            }
            catch (Exception ex)
            {
                Debug.Print("CSmaPacketTemplate::Init() Exception " + ex);
                // Rethrown after printing, so a failed Init reaches the caller; dctTemplates then
                // holds only the templates added before the failure.
                throw;
            }
        }
    }
}
