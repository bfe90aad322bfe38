/*
 * Checks CSmaPacket against frames assembled by hand in this class: telling packet kinds apart,
 * reading their fields, escaping, building a logon request, dispatching notifications, running
 * dialog sequences, joining large packets and saving address tables. L1 builds a level-1 frame, L2
 * wraps a level-2 frame in one and adds its check value and end marker, and Wire escapes a frame
 * as sent. Tests pass Wire output to CSmaPacket with the flag true and plain frames with false.
 * The assembly attribute turns off parallel runs for both test classes, as they change
 * process-wide state: static address tables and notification handlers, the link environment
 * variable and the current directory.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PanelAssignment.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using PanelAssignment.Packets;
    using Xunit;
    using Seq = PanelAssignment.CSmaDialogSequence;
    using T = PanelAssignment.CSmaPacket.eSmaPacketType;

    public class CSmaPacketTests
    {
        // Frames built by hand, so the library is checked against the protocol, not against itself.
        static readonly byte[] BtI153 = { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x00 }, BtLocal = { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 };
        /// <summary>
        /// AddrPC is written as the level-2 destination and AddrI153 as the default level-2 sender.
        /// </summary>
        const ulong AddrI153 = 138293815083136, AddrSensor = 1181286536, AddrPC = 61607659110520;
        /// <summary>
        /// One fixed record timestamp, shared by Rec and the expected dates.
        /// </summary>
        const uint Time = 1700000000;

        public CSmaPacketTests()
        {
            // Reloaded before each test because AddressTablesAreSavedAndLoadedBack replaces these
            // static dictionaries.
            CSmaPacketAddressing.InitSerailNoToBtAddressTable();
            CSmaPacketAddressing.InitSerailNoToSerialAddress();
            CSmaPacketTemplate.Init(BtLocal);
        }

        static byte[] B(params int[] a) => a.Select(i => (byte)i).ToArray();
        /// <summary>
        /// Little-endian in n bytes: Le(0x012A, 2) gives 2A 01.
        /// </summary>
        static byte[] Le(ulong v, int n) => Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * i))).ToArray();
        static byte[] Cat(params byte[][] a) => a.SelectMany(x => x).ToArray();
        /// <summary>
        /// Record layout: 0x01, the key low byte first, the type byte, the 4-byte time, then the
        /// values.
        /// </summary>
        static byte[] Rec(ushort key, byte type, params byte[][] values) => Cat(B(1, key & 0xFF, key >> 8, type), Le(Time, 4), Cat(values));

        /// <summary>
        /// Reflected CRC-16 with polynomial 0x8408, start value 0xFFFF and a final complement, the
        /// FCS-16 used in HDLC and PPP framing; L2 appends it low byte first.
        /// </summary>
        static ushort Fcs(byte[] f, int from, int to)
        {
            uint c = 0xFFFF;
            for (int i = from; i < to; i++)
            {
                c ^= f[i];
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0x8408 : c >> 1;
            }
            return (ushort)(c ^ 0xFFFF);
        }

        /// <summary>
        /// Byte 1 holds the total length and byte 3 the header check. For LogonPing's 13 data bytes
        /// the length is 18 + 13 = 31 (0x1F) and the check is 0x7E ^ 0x1F = 0x61.
        /// </summary>
        static byte[] L1(ushort cmd, byte[] data, byte[] from = null)
        {
            byte[] f = Cat(B(0x7E, 0, 0, 0), from ?? BtI153, BtLocal, Le(cmd, 2), data);
            f[1] = (byte)f.Length;
            f[3] = (byte)(0x7E ^ f[1]);
            return f;
        }

        /// <summary>
        /// Data starts at index 51. Byte 23 holds the length from index 23 in 4-byte units:
        /// LogonResponse's 28 data bytes make 79 bytes, and (79 - 23) / 4 = 14. The check value
        /// covers index 19 to the end, so the 0x7E at 18 is left out. Any cmd other than 1 leaves
        /// off check value and end marker, as for the first part of a large packet.
        /// </summary>
        static byte[] L2(uint func, byte[] data, ulong from = AddrI153, int err = 0, ushort cmd = 1)
        {
            byte[] f = Cat(B(0x7E, 0, 0, 0), BtI153, BtLocal, Le(cmd, 2), B(0x7E, 0xFF, 0x03, 0x60, 0x65, 0, 0xA0), Le(AddrPC, 6), B(0, 1),
                Le(from, 6), B(0, 1), Le((ulong)err, 2), B(0, 0, 0x01, 0x80), Le(func, 4), data);
            f[23] = (byte)((f.Length - 23) / 4);
            return cmd == 1 ? Cat(f, Le(Fcs(f, 19, f.Length), 2), B(0x7E)) : f;
        }

        /// <summary>
        /// Bytes 0 to 18, the header and opening 0x7E, are copied as they are. After that, each 7D,
        /// 7E, 11, 12 or 13 except the last byte becomes 7D followed by the byte XOR 0x20, so 7E
        /// becomes 7D 5E. Length and header check are then recomputed for the escaped size.
        /// </summary>
        static byte[] Wire(byte[] f)
        {
            List<byte> w = f.Take(19).ToList();
            for (int i = 19; i < f.Length; i++)
                w.AddRange(i < f.Length - 1 && new byte[] { 0x7D, 0x7E, 0x11, 0x12, 0x13 }.Contains(f[i]) ? B(0x7D, f[i] ^ 0x20) : new[] { f[i] });
            w[1] = (byte)w.Count;
            w[3] = (byte)(0x7E ^ w[1] ^ w[2]);
            return w.ToArray();
        }

        static byte[] LogonPing() => L1(0x0002, B(0x00, 0x04, 0x70, 0x00, 0, 0, 0, 0, 0x05, 0x01, 0, 0, 0));
        static byte[] PingResponse() => L1(0x0004, B(0x05, 0x00, 0x80, 0x00));
        static byte[] Level1InitResponse() => L2(0x00000201, Cat(new byte[20], B(0x01, 0x2A, 0, 0, 0, 0, 0x99, 0), Le(2110196153, 4), new byte[4]));
        static byte[] LogonResponse() => L2(0xFFFD040D, new byte[28], err: 0x0100);
        static byte[] Black() => L2(0x5802020A, Cat(new byte[8], Rec(0x832E, 0x40, Le(10100, 4), Le(10100, 4), Le(5000, 4), Le(5000, 4), new byte[4])));
        static byte[] Brown() => L2(0x51000201, Cat(B(0, 0, 0, 0, 0, 0, 0, 0), Rec(0x263F, 0x40, Le(4321, 4), new byte[16])));
        static byte[] Values54() => L2(0x54000201, Cat(new byte[8], Rec(0x2622, 0x00, Le(12345, 8))));

        /// <summary>
        /// One frame for each packet type the dialog acts on; LogonPing2 is a level-1 command
        /// 0x000A carrying a Bluetooth address and a 1.
        /// </summary>
        public static IEnumerable<object[]> Kinds() => new[]
        {
            new object[] { LogonPing(), T.LogonPing },
            new object[] { L1(0x000A, Cat(BtI153, B(1))), T.LogonPing2 },
            new object[] { PingResponse(), T.PingResponse },
            new object[] { Level1InitResponse(), T.Level1InitResponse },
            new object[] { LogonResponse(), T.LogonResponse },
            new object[] { Black(), T.SetParamNotification_Black },
            new object[] { Brown(), T.ParamValues51000201_Brown },
            new object[] { Values54(), T.ParamValues54000201 },
        };

        [Theory, MemberData(nameof(Kinds))]
        public void EachKindTheDialogSwitchesOnIsToldApart(byte[] frame, T expected)
        {
            // Frames are escaped first and parsed with true, like bytes received from the link.
            Assert.Equal(expected, new CSmaPacket(Wire(frame), true).SmaPacketType);
        }

        [Fact]
        public void DialogReadsTheFieldsOfEachKind()
        {
            Assert.Equal(5, new CSmaPacket(LogonPing(), false).bSmaBlueToothChannelNo);
            Assert.Equal(CSmaDialog.uiSerialNoI153, new CSmaPacket(PingResponse(), false).i2FromSerialNo);
            // The serial number sits after 20 zero bytes and the 8 bytes that hold type 0x012A and
            // code 0x99.
            var init = (CSmaPacket_00000201)new CSmaPacket(Level1InitResponse(), false).objDetailedPacket;
            Assert.Equal(new object[] { 2110196153UL, (ushort)0x012A, (byte)0x99 }, new object[] { init._uiSerialNumber, init._uiInvType, init._bArchiveCode });
            // The 0x0100 written into the error field makes the parser report the logon as
            // refused.
            Assert.True(((CSmaPacket_FFFD040X)new CSmaPacket(LogonResponse(), false).objDetailedPacket)._bLogonRefused);
            var black = (CSmaPacket_5802020A_Black)new CSmaPacket(Black(), false).objDetailedPacket;
            // The record holds 10100, 10100, 5000, 5000, and the parser reports 5000 as value and
            // 10100 as maximum.
            Assert.Equal(new object[] { (ushort)0x832E, (ushort)5000, (ushort)10100 }, new object[] { black.uiParam, black.uiValue1, black.uiMax1 });
            var brown = new CSmaPacket(Brown(), false);
            Assert.Equal(4321UL, ((CSmaPacket_51000201_Brown)brown.objDetailedPacket).uiTotalPower);
            // The sender's serial number is found from the default level-2 sender through the
            // address table.
            Assert.Equal(CSmaDialog.uiSerialNoI153, brown.i2FromSerialNo);
            var v54 = (CSmaPacket_54000201)new CSmaPacket(Values54(), false).objDetailedPacket;
            // The 8-byte value and the record time, converted to a UTC DateTime, are read from the
            // record.
            Assert.Equal(new object[] { (ushort)0x2622, 12345UL, DateTimeOffset.FromUnixTimeSeconds(Time).UtcDateTime }, new object[] { v54.uiKey, v54.uiValue, v54.dtm });
        }

        [Fact]
        public void WireBytesRoundTripThroughEscaping()
        {
            // The data holds every escapable byte, and also 0x20, which is not escaped.
            byte[] frame = L2(0x58000201, B(0x01, 0x7E, 0x7D, 0x11, 0x12, 0x13, 0x20, 0x7E), AddrSensor);
            byte[] wire = Wire(frame);
            Array.Copy(wire, frame, 4); // the frame keeps the length and header check it came with
            // ToByteArray escapes the plain frame and gives the same bytes as Wire.
            Assert.Equal(wire, new CSmaPacket((byte[])frame.Clone(), false).ToByteArray());
            CSmaPacket p = new CSmaPacket(wire, true);
            // Parsing with true removes the escapes and restores the plain frame.
            Assert.Equal(frame, p.abFrame);
            Assert.Equal(0, p.triCheckdigitFailed);
            wire[51] ^= 0x04; // first data byte, no escapes before it
            // A single flipped bit in the data must make the check fail.
            Assert.Equal(1, new CSmaPacket(wire, true).triCheckdigitFailed);
        }

        /// <summary>
        /// Each password character is added to the key byte: '0' (0x30) + 0x88 = 0xB8 and '1'
        /// (0x31) + 0xBB = 0xEC. The capitalised "Installer" still gets group 0x0A.
        /// </summary>
        [Theory]
        [InlineData("user", "0000", 0x07, 0xB8, 0x88)]
        [InlineData("Installer", "1111", 0x0A, 0xEC, 0xBB)]
        [InlineData("installer", "ssss", 0x0A, 0x2E, 0xBB)] // 's' + 0xBB wraps to its low byte
        public void LogonRequestCarriesUserGroupTimeAndPassword(string user, string password, int group, int pwChar, int pwPad)
        {
            // Made without running the constructor, so no one-instance check and no link are
            // involved; spLogon is private and is reached through reflection.
            var dialog = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(CSmaDialog));
            GC.SuppressFinalize(dialog); // its finalizer would count down the dialogs of the process
            var p = (CSmaPacket)typeof(CSmaDialog).GetMethod("spLogon", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(dialog, new object[] { user, password });
            byte[] f = new CSmaPacket(p.ToByteArray(), true).abFrame;
            Assert.Equal(T.LogonRequest, p.SmaPacketType);
            // Bytes 4 to 15 carry BtLocal, then the broadcast serial number in six little-endian
            // bytes.
            Assert.Equal(Cat(BtLocal, Le(CSmaDialog.uiSerialNoBroadcast, 6)), f.Skip(4).Take(12));
            Assert.Equal(AddrPC, p.i2FromSerialAddr);
            // The group byte padded to four bytes, then 900 as four little-endian bytes.
            Assert.Equal(Cat(B(group, 0, 0, 0), Le(900, 4)), f.Skip(0x33).Take(8));
            // The timestamp must lie within the last five seconds.
            Assert.InRange((long)CSmaPacket.uiLittleEndian(f, 0x3B, 4), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 5, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Four zero bytes, the four encoded characters, then eight bytes that are the key
            // alone, since the unused positions add 0 to it.
            Assert.Equal(Cat(new byte[4], Enumerable.Repeat((byte)pwChar, 4).ToArray(), Enumerable.Repeat((byte)pwPad, 8).ToArray()), f.Skip(0x3F).Take(16));
        }

        [Fact]
        public void TriggerNotificationsCallsTheHandlersOfEachRecord()
        {
            var calls = new List<object[]>();
            // The handlers are static, so the finally clears them even when the dispatch throws.
            try
            {
                foreach (ushort key in new ushort[] { 0x2622, 0x4648, 0x871E, 0x821E, 0x263F })
                    CSmaDialog.AddParamValueNotificationHandler(CSmaParameter.Lookup(key), (s, par, t, d, str, v1, v2, v3, v4, v5, v6) =>
                        calls.Add(new object[] { s, par.uiKey, t, d, str, v1, v2, v3, v4, v5, v6 }));
                // One packet with four records; 0x263F also gets a handler but has no record, so
                // it must produce no call.
                new CSmaPacket(L2(0x58000201, Cat(new byte[8],
                    Rec(0x2622, 0x00, Le(0x100000010, 8)),
                    Rec(0x4648, 0x40, Le(unchecked((uint)-23456), 4), Le(2, 4), Le(3, 4), Le(4, 4), Le(5, 4)),
                    Rec(0x871E, 0x08, Le(0x01000134, 4), Le(0x0000012F, 4), Le(0xFFFFFE, 4), new byte[20]),
                    Rec(0x821E, 0x10, Encoding.ASCII.GetBytes("SN: 2110196153"), new byte[18]))), false).TriggerNotifications();
            }
            finally { CSmaDialog.ResetParamValueNotificationHandler(); }
            DateTime dtm = DateTimeOffset.FromUnixTimeSeconds(Time).UtcDateTime;
            // Builds the expected arguments, with sender I153 and the record time for each call.
            Func<ushort, byte, string, uint[], object[]> call = (key, t, str, v) => new object[] { CSmaDialog.uiSerialNoI153, key, t, dtm, str }.Concat(v.Cast<object>()).ToArray();
            Assert.Equal(new[]
            {
                call(0x2622, 0x00, "4294967312", new uint[] { 0x10, 1, 0, 0, 0, 0 }),
                call(0x4648, 0x40, (-234.56).ToString(), new uint[] { unchecked((uint)-23456), 2, 3, 4, 5, 0 }),
                call(0x871E, 0x08, "308", new uint[] { 0x01000134, 0x12F, 0xFFFFFE, 0, 0, 0 }),
                call(0x821E, 0x10, "SN: 2110196153", new uint[6]),
            }, calls);
        }

        /// <summary>
        /// Replies with the request's function code OR 1, sent from the request's destination, or
        /// from AddrI153 when the request went to the broadcast serial number.
        /// </summary>
        static CSmaPacket Answer(CSmaPacket request) =>
            new CSmaPacket(Wire(L2(request.uiFuncCode | 1, new byte[8], request.i2ToSerialAddr == CSmaDialog.uiSerialNoBroadcast ? AddrI153 : request.i2ToSerialAddr)), true);

        // One attempt (the default repeat count): it ends once, and the sequence stops.
        [Theory]
        [InlineData(true, Seq.SmaDialogErrorReason.None)]
        [InlineData(false, Seq.SmaDialogErrorReason.Timeout)]
        public void DialogSequenceCompletesWhenTheRepliesArriveElseTimesOut(bool answer, Seq.SmaDialogErrorReason reason)
        {
            // Two requests, one to I153 and one to the broadcast serial number.
            var outgoing = new List<CSmaPacket> { CSmaPacket.NewTemplated(CSmaDialog.uiSerialNoI153, "S1.5-0054-Black"),
                CSmaPacket.NewTemplated(CSmaDialog.uiSerialNoBroadcast, "Get Settings Components 1 (Global)") };
            Seq seq = null;
            int sent = 0;
            // The send callback answers synchronously, and only once per outgoing packet; with
            // answer false nothing arrives and the one-second timeout ends the sequence.
            seq = new Seq(p => { if (answer && ++sent <= outgoing.Count) seq.RecvPacket(Answer(p)); }, CSmaDialog.uiSerialNoI153, outgoing, null,
                iSequenceRepeatDelayInSeconds: 1, iTimeoutInSeconds: 1);
            var results = new List<Tuple<bool, Seq.SmaDialogErrorReason>>();
            var done = new ManualResetEvent(false);
            seq.evtDialogSequenceCompleted += (s, ok, r) => { lock (results) results.Add(Tuple.Create(ok, r)); done.Set(); };
            seq.Start();
            Assert.True(done.WaitOne(5000));
            // Waits past the repeat delay and timeout so that a second completion event would show
            // up in results.
            Thread.Sleep(3000);
            lock (results) Assert.Equal(new[] { Tuple.Create(answer, reason) }, results);
            Assert.Equal(Seq.SmaDiaglogSequenceState.Stopped, seq.State);
        }

        [Fact]
        public void LargePacketJoinsPayloadsOfOneSender()
        {
            // first is a level-2 part with cmd 8, so it has no check value; next comes from I153's
            // Bluetooth address, and other from BtLocal.
            byte[] first = L2(0x51000201, new byte[24], cmd: 8), next = L1(0x0001, B(1, 2, 3, 4, 5, 6, 7)), other = L1(0x0001, B(9, 9, 9, 9, 9), BtLocal);
            var large = new CSmaLargeLevel2Packet(new CSmaPacket(first, false));
            large.AddPacket(new CSmaPacket(next, false));
            large.AddPacket(new CSmaPacket(other, false));
            // The payload is first from index 4, then next from index 22, so only 5, 6, 7 of
            // next's seven data bytes are added; other's bytes are not joined because it has a
            // different sender.
            Assert.Equal(Cat(first.Skip(4).ToArray(), next.Skip(22).ToArray()), large.abLargePayLoad);
        }

        [Fact]
        public void AddressTablesAreSavedAndLoadedBack()
        {
            // Works in a fresh temporary folder, and the finally restores the original current
            // directory.
            string dir = Directory.GetCurrentDirectory(), tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                Environment.CurrentDirectory = tmp;
                // The expected table is the current one with key 0 mapped to 0.
                var addrs = new Dictionary<ulong, ulong>(CSmaPacket.dctSerialNo_SerialAddr) { [0] = 0 };
                var bts = CSmaPacket.dctSerialNo_BtAddress.ToDictionary(kv => kv.Key, kv => kv.Value);
                CSmaPacketAddressing.SaveSerailNoToSerialAddress();
                CSmaPacketAddressing.SaveSerailNoToBtAddressTable();
                // Empty tables make sure the asserted contents come from the files, not from the
                // old entries.
                CSmaPacket.dctSerialNo_SerialAddr = new Dictionary<ulong, ulong>();
                CSmaPacket.dctSerialNo_BtAddress = new Dictionary<ulong, byte[]>();
                CSmaPacketAddressing.LoadSerailNoToSerialAddress();
                CSmaPacketAddressing.LoadSerailNoToBtAddressTable();
                Assert.Equal(addrs, CSmaPacket.dctSerialNo_SerialAddr);
                Assert.Equal(bts, CSmaPacket.dctSerialNo_BtAddress);
                // Both saves also write C# source lines to fixed paths that do not depend on the
                // current directory.
                Assert.Contains("dctSerialNo_SerialAddr.Add(2110196153,138293815083136);", File.ReadAllLines(@"c:\temp\SmaNavigator-SerailNoToSerialAddress.cs"));
                Assert.Contains("dctSerialDest_1To.Add(2110196153,new byte[] { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x00 });",
                    File.ReadAllLines(@"c:\temp\SmaNavigator-SerailNoToBtAddressTable.cs"));
            }
            finally
            {
                Environment.CurrentDirectory = dir;
                Directory.Delete(tmp, true);
            }
        }
    }
}
