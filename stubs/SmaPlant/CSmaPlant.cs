// Stand-in for an SMA Bluetooth plant (root inverter I153 relaying I604, I282 and SENSOR), not the real
// devices: it listens on loopback TCP where the library's InTheHand.Net stand-in carries the RFCOMM link,
// and builds and reads frames on its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmaPlant
{
	/// <summary>One parameter a device holds: type 0x00 (v1 low, v2 high word of the counter), 0x40 (v1..v5), 0x08 (eight tag words) or 0x10 (text).</summary>
	public class CPlantRecord
	{
		public readonly ushort uiKey;
		public readonly byte bType;
		public readonly uint[] auiValues;
		public readonly string strText;

		public CPlantRecord(ushort uiKey, byte bType, uint[] auiValues, string strText = null)
		{
			this.uiKey = uiKey;
			this.bType = bType;
			this.auiValues = auiValues;
			this.strText = strText;
		}
	}

	public class CPlantDevice
	{
		public const uint uiTagUnused = 0x00FFFFFE;
		public const uint uiTagInForceFlag = 0x01000000;

		public readonly string strName;
		public readonly uint uiSerialNo;
		public readonly ushort uiSusyId;
		public readonly byte[] abBtAddress;
		public readonly ushort uiInvType;
		public readonly byte bArchiveCode;
		/// <summary>Power the device would feed without a limit (0: not an inverter, holds no records).</summary>
		public readonly int iNominalW;
		/// <summary>Records by key; lock it to read several at once.</summary>
		public readonly SortedDictionary<ushort, CPlantRecord> dctRecords = new SortedDictionary<ushort, CPlantRecord>();
		/// <summary>Logged on in the current link (reset on every new link).</summary>
		public volatile bool bLoggedOn;

		public CPlantDevice(string strName, uint uiSerialNo, ushort uiSusyId, byte[] abBtAddress, ushort uiInvType, byte bArchiveCode,
			int iNominalW = 0, ulong uiTotalWh = 0, ulong uiTodayWh = 0)
		{
			this.strName = strName;
			this.uiSerialNo = uiSerialNo;
			this.uiSusyId = uiSusyId;
			this.abBtAddress = abBtAddress;
			this.uiInvType = uiInvType;
			this.bArchiveCode = bArchiveCode;
			this.iNominalW = iNominalW;
			if (iNominalW <= 0)
				return;
			Put(new CPlantRecord(CSmaPlant.uiKeyTotalWh, 0x00, new uint[] { (uint)uiTotalWh, (uint)(uiTotalWh >> 32) }));
			Put(new CPlantRecord(CSmaPlant.uiKeyTodayWh, 0x00, new uint[] { (uint)uiTodayWh, (uint)(uiTodayWh >> 32) }));
			Put(new CPlantRecord(CSmaPlant.uiKeyPower, 0x40, new uint[5]));
			Put(new CPlantRecord(CSmaPlant.uiKeyName, 0x10, null, "SN: " + uiSerialNo));
			PutTags(CSmaPlant.uiKeyClass, uiTagInForceFlag | 8001);
			PutTags(CSmaPlant.uiKeyHealth, uiTagInForceFlag | 307, 35, 303, 455);
			SetNumber(CSmaPlant.uiKeyActivePower, 5000, 5060);
			SetNumber(CSmaPlant.uiKeyActivePowerUnit, 5060, 5060);
			SetNumber(0x8333, 100, 100);
			SetNumber(0x83AA, 1000, 1000);
			SetNumber(0x8750, 4500, 6500);
			SetNumber(CSmaPlant.uiKeyILMT, 16000, 20000);
			SetNumber(CSmaPlant.uiKeyVLMT, 25300, 28000);
			SetNumber(0x8780, 600, 1000);
			PutTags(0x8378, uiTagInForceFlag | 303, 308);
			PutTags(CSmaPlant.uiKeyMFR, 308, uiTagInForceFlag | 303);
		}

		public ulong uiSerialAddr { get { return ((ulong)uiSerialNo << 16) | uiSusyId; } }
		/// <summary>The serial address as a level-2 frame holds it: SUSyID (2 bytes LE), serial number (4 bytes LE).</summary>
		public byte[] abSerialAddr { get { return BitConverter.GetBytes(uiSerialAddr).Take(6).ToArray(); } }
		public bool bInverter { get { return iNominalW > 0; } }

		public CPlantRecord objRecord(ushort uiKey)
		{
			lock (dctRecords)
			{
				CPlantRecord objR;
				return dctRecords.TryGetValue(uiKey, out objR) ? objR : null;
			}
		}

		/// <summary>Word i (v1 = 0) of a record, 0 when the device does not hold the key.</summary>
		public uint uiWord(ushort uiKey, int i)
		{
			CPlantRecord objR = objRecord(uiKey);
			return objR == null || objR.auiValues == null ? 0 : objR.auiValues[i];
		}

		public ulong uiCounter(ushort uiKey) { return uiWord(uiKey, 0) | ((ulong)uiWord(uiKey, 1) << 32); }
		/// <summary>v1 of a type 0x40 record: the value of a setting, the power of 0x263F.</summary>
		public int iValue(ushort uiKey) { return (int)uiWord(uiKey, 0); }
		/// <summary>v2 of a type 0x40 setting: its max.</summary>
		public int iMax(ushort uiKey) { return (int)uiWord(uiKey, 1); }
		public string strText(ushort uiKey) { CPlantRecord objR = objRecord(uiKey); return objR == null ? null : objR.strText; }

		/// <summary>Tag number (low 24 bits) of the tag word flagged in force, 0 when none.</summary>
		public uint uiTagInForce(ushort uiKey)
		{
			CPlantRecord objR = objRecord(uiKey);
			if (objR != null && objR.bType == 0x08)
				foreach (uint ui in objR.auiValues)
					if ((ui & 0xFF000000) == uiTagInForceFlag)
						return ui & 0xFFFFFF;
			return 0;
		}

		public ulong uiTotalWh { get { return uiCounter(CSmaPlant.uiKeyTotalWh); } }
		public ulong uiTodayWh { get { return uiCounter(CSmaPlant.uiKeyTodayWh); } }
		public string strDeviceName { get { return strText(CSmaPlant.uiKeyName); } }

		/// <summary>Power fed now: the nominal, never above the active power limits in force (0x832E, 0x832F).</summary>
		public int iPowerW
		{
			get { return Math.Max(0, Math.Min(iNominalW, Math.Min(iValue(CSmaPlant.uiKeyActivePower), iValue(CSmaPlant.uiKeyActivePowerUnit)))); }
		}

		/// <summary>Store a setting (type 0x40: v1 value, v2 max), creating the key if unknown.</summary>
		public void SetNumber(ushort uiKey, uint uiValue, uint uiMax)
		{
			Put(new CPlantRecord(uiKey, 0x40, new uint[] { uiValue, uiMax, 0, 0, 0 }));
			if (bInverter)
				Put(new CPlantRecord(CSmaPlant.uiKeyPower, 0x40, new uint[] { (uint)iPowerW, 0, 0, 0, 0 }));
		}

		/// <summary>Flag the tag in force for a type 0x08 key, clearing the flag on the others; false if the key does not hold it.</summary>
		public bool SetTag(ushort uiKey, uint uiTag)
		{
			lock (dctRecords)
			{
				CPlantRecord objR = objRecord(uiKey);
				if (objR == null || objR.bType != 0x08 || !objR.auiValues.Any(ui => (ui & 0xFFFFFF) == uiTag))
					return false;
				uint[] auiNew = objR.auiValues.Select(ui => ui == uiTagUnused ? ui : (ui & 0xFFFFFF) | ((ui & 0xFFFFFF) == uiTag ? uiTagInForceFlag : 0)).ToArray();
				Put(new CPlantRecord(uiKey, 0x08, auiNew));
				return true;
			}
		}

		/// <summary>The records with a key in [uiFirst, uiLast], key order, as they stand in a frame.</summary>
		public byte[] abRecords(ushort uiFirst, ushort uiLast, uint uiTime, out int iCount)
		{
			List<byte> lst = new List<byte>();
			iCount = 0;
			lock (dctRecords)
			{
				foreach (CPlantRecord objR in dctRecords.Values)
				{
					if (objR.uiKey < uiFirst || objR.uiKey > uiLast)
						continue;
					iCount++;
					lst.AddRange(new byte[] { 0x01, (byte)objR.uiKey, (byte)(objR.uiKey >> 8), objR.bType });
					lst.AddRange(BitConverter.GetBytes(uiTime));
					if (objR.bType == 0x10)
					{
						byte[] ab = new byte[32];
						byte[] abText = Encoding.ASCII.GetBytes(objR.strText);
						Array.Copy(abText, ab, Math.Min(32, abText.Length));
						lst.AddRange(ab);
					}
					else
						foreach (uint ui in objR.auiValues)
							lst.AddRange(BitConverter.GetBytes(ui));
				}
			}
			return lst.ToArray();
		}

		void Put(CPlantRecord objR) { lock (dctRecords) dctRecords[objR.uiKey] = objR; }

		void PutTags(ushort uiKey, params uint[] auiTags)
		{
			Put(new CPlantRecord(uiKey, 0x08, auiTags.Concat(Enumerable.Repeat(uiTagUnused, 8 - auiTags.Length)).ToArray()));
		}
	}

	public class CSmaPlant : IDisposable
	{
		public const ushort uiKeyTotalWh = 0x2601, uiKeyTodayWh = 0x2622, uiKeyPower = 0x263F, uiKeyName = 0x821E, uiKeyClass = 0x821F;
		public const ushort uiKeyHealth = 0x2148, uiKeyActivePower = 0x832E, uiKeyActivePowerUnit = 0x832F;
		public const ushort uiKeyILMT = 0x8778, uiKeyVLMT = 0x8779, uiKeyMFR = 0x871E;
		public const string strUserPassword = "0000", strInstallerPassword = "1111";
		public const byte bChannel = 0x01, bSignal = 0xC0;
		public const ushort uiErrorLogonRefused = 0x0100;
		public static readonly byte[] abBroadcast = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

		/// <summary>The devices as a fresh plant starts (never changed by a plant).</summary>
		public static readonly CPlantDevice[] aDefaultDevices = aNewDevices();

		/// <summary>This plant's devices, root first; their values change with the writes the plant gets.</summary>
		public readonly CPlantDevice[] aDevices = aNewDevices();
		public readonly int iPort;
		/// <summary>Where to trace links and frames (null: quiet).</summary>
		public TextWriter objLog;

		readonly TcpListener objListener;
		readonly object objWriteLock = new object();
		volatile bool bStopped;
		volatile bool bPcLogonPing;
		volatile Stream s;
		TcpClient objClient;
		/// <summary>The link peer's Bluetooth address as the InTheHand.Net stand-in makes it: its TCP port (LE), then its IPv4 address.</summary>
		byte[] abPeer;

		public static CPlantDevice[] aNewDevices()
		{
			return new CPlantDevice[] {
				new CPlantDevice("I153", 2110196153, 0x0080, new byte[] { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x00 }, 0x0190, 0x01, 4600, 12345153, 15000),
				new CPlantDevice("I604", 2110134604, 0x0080, new byte[] { 0xC0, 0x82, 0x1D, 0x25, 0x80, 0x00 }, 0x0191, 0x01, 4700, 12345604, 16000),
				new CPlantDevice("I282", 2100605282, 0x004E, new byte[] { 0x55, 0xA7, 0x27, 0x25, 0x80, 0x00 }, 0x0192, 0x01, 4800, 12345282, 17000),
				new CPlantDevice("SENSOR", 18025, 0x0088, new byte[] { 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00 }, 0x0060, 0x01) };
		}

		public CSmaPlant(int iPort = 0, string strHost = "127.0.0.1")
		{
			IPAddress objAddress;
			if (!IPAddress.TryParse(strHost, out objAddress))
				objAddress = Dns.GetHostAddresses(strHost).First(a => a.AddressFamily == AddressFamily.InterNetwork);
			objListener = new TcpListener(objAddress, iPort);
			objListener.Start();
			this.iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
		}

		public CPlantDevice objDevice(ulong uiSerialNo) { return aDevices.FirstOrDefault(d => d.uiSerialNo == uiSerialNo); }

		public void Start() { new Thread(AcceptLoop) { IsBackground = true, Name = "SmaPlant accept" }.Start(); }

		public void Stop()
		{
			bStopped = true;
			objListener.Stop();
			lock (objWriteLock)
				if (objClient != null)
					objClient.Close();
		}

		public void Dispose() { Stop(); }

		static void Main(string[] args)
		{
			string strLink = args.Length > 0 ? args[0] : "127.0.0.1:7331";
			int iColon = strLink.LastIndexOf(':');
			CSmaPlant objPlant = new CSmaPlant(int.Parse(strLink.Substring(iColon + 1)), strLink.Substring(0, iColon));
			objPlant.objLog = Console.Error;
			objPlant.Start();
			Console.WriteLine("SmaPlant listening on " + strLink.Substring(0, iColon) + ":" + objPlant.iPort);
			if (Console.In.ReadLine() == null)
				Thread.Sleep(Timeout.Infinite);
			objPlant.Stop();
		}

		void Log(string strMsg)
		{
			TextWriter objW = objLog;
			if (objW != null)
				objW.WriteLine("SmaPlant " + DateTime.Now.ToString("HH:mm:ss.fff") + " " + strMsg);
		}

		void AcceptLoop()
		{
			while (!bStopped)
			{
				try
				{
					Serve(objListener.AcceptTcpClient());
				}
				catch (Exception ex)
				{
					if (!bStopped)
						Log("link ended: " + ex.Message);
				}
			}
		}

		void Serve(TcpClient objC)
		{
			Log("link from " + objC.Client.RemoteEndPoint);
			foreach (CPlantDevice d in aDevices)
				d.bLoggedOn = false;
			bPcLogonPing = false;
			IPEndPoint objPeer = (IPEndPoint)objC.Client.RemoteEndPoint;
			abPeer = new byte[] { (byte)objPeer.Port, (byte)(objPeer.Port >> 8) }.Concat(objPeer.Address.MapToIPv4().GetAddressBytes()).ToArray();
			Stream sLink = objC.GetStream();
			lock (objWriteLock)
			{
				objClient = objC;
				s = sLink;
			}
			if (bStopped)
				objC.Close();
			byte[] abPing = abL1(aDevices[0].abBtAddress, abBroadcast, 0x0002, new byte[] { 0x00, 0x04, 0x70, 0x00, 0, 0, 0, 0, bChannel, 0x01, 0, 0, 0 });
			new Thread(() =>
			{
				while (!bPcLogonPing && s == sLink)
				{
					Send(sLink, abPing);
					Thread.Sleep(1000);
				}
			}) { IsBackground = true, Name = "SmaPlant LogonPing" }.Start();
			try
			{
				byte[] ab;
				while ((ab = abReadFrame(sLink)) != null)
				{
					Log("rx " + BitConverter.ToString(ab));
					Handle(sLink, ab);
				}
				Log("link closed by the peer");
			}
			finally
			{
				lock (objWriteLock)
				{
					s = null;
					objClient = null;
				}
				objC.Close();
			}
		}

		void Send(Stream sLink, byte[] ab)
		{
			lock (objWriteLock)
			{
				if (s != sLink)
					return;
				Log("tx " + BitConverter.ToString(ab));
				try
				{
					sLink.Write(ab, 0, ab.Length);
				}
				catch (Exception ex)
				{
					Log("send failed: " + ex.Message);
				}
			}
		}

		/// <summary>Read one frame as CBluetoothDesktop.abReadSmaPacket does: 0x7E, 2 length bytes, length - 3 more. Null at the end of the stream.</summary>
		static byte[] abReadFrame(Stream sLink)
		{
			int b;
			while ((b = sLink.ReadByte()) != 0x7E)
				if (b < 0)
					return null;
			byte[] ab = { 0x7E, 0, 0 };
			if (!bReadFully(sLink, ab, 1, 2))
				return null;
			Array.Resize(ref ab, Math.Max(3, (int)ab[1]));
			return bReadFully(sLink, ab, 3, ab.Length - 3) ? ab : null;
		}

		static bool bReadFully(Stream sLink, byte[] ab, int iOffset, int iCount)
		{
			while (iCount > 0)
			{
				int i = sLink.Read(ab, iOffset, iCount);
				if (i <= 0)
					return false;
				iOffset += i;
				iCount -= i;
			}
			return true;
		}

		void Handle(Stream sLink, byte[] abWire)
		{
			if (abWire.Length < 18 || abWire[3] != (byte)(abWire[0] ^ abWire[1] ^ abWire[2]))
				return;
			byte[] abFrom = abSlice(abWire, 4, 6);
			byte[] abTo = abSlice(abWire, 10, 6);
			switch (abWire[16] | abWire[17] << 8)
			{
				case 0x0002:
					bPcLogonPing = true;
					Send(sLink, abL1(aDevices[0].abBtAddress, abFrom.All(b => b == 0) ? abPeer : abFrom, 0x000A, aDevices[0].abBtAddress.Concat(new byte[] { 0x01 }).ToArray()));
					break;
				case 0x0003:
					foreach (CPlantDevice d in aDevices)
						if (abTo.SequenceEqual(d.abBtAddress) || abTo.SequenceEqual(abBroadcast))
							Send(sLink, abL1(d.abBtAddress, abFrom, 0x0004, new byte[] { 0x05, 0x00, bSignal, 0x00 }));
					break;
				case 0x0001:
					byte[] u = abUnescape(abWire);
					int n = u.Length;
					if (n < 54 || u[18] != 0x7E || u[n - 1] != 0x7E || uiFcs(u, 19, n - 3) != (u[n - 3] | u[n - 2] << 8))
						return;
					byte[] abDest = abSlice(u, 25, 6);
					foreach (CPlantDevice d in aDevices)
					{
						if (!abDest.SequenceEqual(abBroadcast) && !abDest.SequenceEqual(d.abSerialAddr))
							continue;
						byte[] abReply = abAnswer(d, u);
						if (abReply != null)
							Send(sLink, abReply);
					}
					break;
			}
		}

		/// <summary>A device's answer to a level-2 request (unescaped frame u), null for none.</summary>
		byte[] abAnswer(CPlantDevice d, byte[] u)
		{
			int iDataEnd = u.Length - 3;
			uint uiFunc = BitConverter.ToUInt32(u, 47);
			uint uiNow = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
			byte[] ab;
			switch (uiFunc)
			{
				case 0x00000200:
					ab = new byte[36];
					ab[71 - 51] = (byte)(d.uiInvType >> 8);
					ab[72 - 51] = (byte)d.uiInvType;
					ab[77 - 51] = d.bArchiveCode;
					BitConverter.GetBytes(d.uiSerialNo).CopyTo(ab, 79 - 51);
					return abL2(d, u, 0x00000201, 0, ab);
				case 0xFFFD010E:
					d.bLoggedOn = false;
					return null;
				case 0xFFFD040C:
					if (iDataEnd < 79)
						return null;
					uint uiGroup = BitConverter.ToUInt32(u, 51);
					bool bInstaller = uiGroup == 0x0A;
					d.bLoggedOn = (uiGroup == 0x07 || bInstaller)
						&& abPassword(bInstaller, bInstaller ? strInstallerPassword : strUserPassword).SequenceEqual(abSlice(u, 67, 12));
					return abL2(d, u, 0xFFFD040D, d.bLoggedOn ? (ushort)0 : uiErrorLogonRefused, abSlice(u, 51, 16));
				case 0x5802010E:
					if (!d.bLoggedOn || iDataEnd < 79)
						return null;
					uint uiValue = BitConverter.ToUInt32(u, 67), uiMax = BitConverter.ToUInt32(u, 71);
					d.SetNumber((ushort)(u[60] | u[61] << 8), uiValue, uiMax);
					ab = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0x01, u[60], u[61], 0x40 }
						.Concat(new uint[] { uiNow, uiMax, uiMax, uiValue, uiValue, 0 }.SelectMany(BitConverter.GetBytes)).ToArray();
					return abL2(d, u, 0x5802020A, 0, ab);
				case 0x5800010E:
					if (d.bLoggedOn && iDataEnd >= 71)
						d.SetTag((ushort)(u[60] | u[61] << 8), BitConverter.ToUInt32(u, 67) & 0xFFFFFF);
					return null;
			}
			if ((uiFunc & 0xFF) != 0 || !d.bLoggedOn || iDataEnd < 59)
				return null;
			int iCount;
			byte[] abRecords = d.abRecords((ushort)(u[52] | u[53] << 8), (ushort)(u[56] | u[57] << 8), uiNow, out iCount);
			if (iCount == 0)
				return null;
			ab = new byte[8 + abRecords.Length];
			BitConverter.GetBytes(iCount - 1).CopyTo(ab, 4);
			abRecords.CopyTo(ab, 8);
			return abL2(d, u, uiFunc | 1, 0, ab);
		}

		/// <summary>A level-2 reply from device d to request u: level-2 header, data, FCS, escaping, closing 0x7E, in a level-1 frame.</summary>
		byte[] abL2(CPlantDevice d, byte[] u, uint uiFunc, ushort uiError, byte[] abData)
		{
			List<byte> lst = new List<byte> { 0x7E, 0xFF, 0x03, 0x60, 0x65, (byte)((28 + abData.Length) / 4), 0xA0 };
			lst.AddRange(abSlice(u, 33, 6).Concat(new byte[] { 0x00, 0x01 }).Concat(d.abSerialAddr));
			lst.AddRange(new byte[] { 0x00, 0x01, (byte)uiError, (byte)(uiError >> 8), 0x00, 0x00, u[45], u[46] });
			lst.AddRange(BitConverter.GetBytes(uiFunc).Concat(abData));
			ushort uiCheck = uiFcs(lst, 1, lst.Count);
			lst.Add((byte)uiCheck);
			lst.Add((byte)(uiCheck >> 8));
			List<byte> lstWire = new List<byte> { 0x7E };
			foreach (byte b in lst.Skip(1))
				lstWire.AddRange(b == 0x7D || b == 0x7E || (b >= 0x11 && b <= 0x13) ? new byte[] { 0x7D, (byte)(b ^ 0x20) } : new byte[] { b });
			lstWire.Add(0x7E);
			return abL1(d.abBtAddress, abSlice(u, 4, 6), 0x0001, lstWire.ToArray());
		}

		/// <summary>A level-1 frame (data already escaped where it needs to be).</summary>
		byte[] abL1(byte[] abFrom, byte[] abTo, ushort uiCommand, byte[] abData)
		{
			byte[] ab = new byte[18 + abData.Length];
			if (ab.Length > 255)
				Log("frame of " + ab.Length + " bytes: too long for CBluetoothDesktop");
			new byte[] { 0x7E, (byte)ab.Length, (byte)(ab.Length >> 8), (byte)(0x7E ^ ab.Length ^ (ab.Length >> 8)) }.CopyTo(ab, 0);
			abFrom.CopyTo(ab, 4);
			abTo.CopyTo(ab, 10);
			BitConverter.GetBytes(uiCommand).CopyTo(ab, 16);
			abData.CopyTo(ab, 18);
			return ab;
		}

		static byte[] abUnescape(byte[] abWire)
		{
			List<byte> lst = new List<byte>(abWire.Take(19));
			for (int i = 19; i < abWire.Length - 1; i++)
				lst.Add(abWire[i] == 0x7D && i + 1 < abWire.Length - 1 ? (byte)(abWire[++i] ^ 0x20) : abWire[i]);
			if (abWire.Length > 19)
				lst.Add(abWire[abWire.Length - 1]);
			return lst.ToArray();
		}

		/// <summary>FCS-16 (PPP) over ab[iFrom .. iTo - 1].</summary>
		static ushort uiFcs(IList<byte> ab, int iFrom, int iTo)
		{
			uint uiCheck = 0xFFFF;
			for (int i = iFrom; i < iTo; i++)
			{
				uiCheck ^= ab[i];
				for (int k = 0; k < 8; k++)
					uiCheck = (uiCheck & 1) != 0 ? (uiCheck >> 1) ^ 0x8408 : uiCheck >> 1;
			}
			return (ushort)(uiCheck ^ 0xFFFF);
		}

		/// <summary>The password as CSmaDialog.abPassword encodes it.</summary>
		public static byte[] abPassword(bool bInstaller, string strPassword)
		{
			byte b = (byte)(bInstaller ? 187 : 136);
			return Enumerable.Range(0, 12).Select(i => i < strPassword.Length ? (byte)(strPassword[i] + b) : b).ToArray();
		}

		static byte[] abSlice(byte[] ab, int iFrom, int iCount) { return ab.Skip(iFrom).Take(iCount).ToArray(); }
	}
}
