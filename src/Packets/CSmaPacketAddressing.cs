using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PanelAssignment.Packets
{
	public static class CSmaPacketAddressing
	{
		private const string strFilePath_SerailNoToSerialAddressTable_Dat = "c:\\temp\\SmaNavigator-SerailNoToSerialAddress.dat";
		private const string strFilePath_SerailNoToSerialAddressTable_Cs = "c:\\temp\\SmaNavigator-SerailNoToSerialAddress.cs";
		private const string strFilePath_SerailNoToBtAddressTable_Dat = "c:\\temp\\SmaNavigator-SerailNoToBtAddressTable.dat";
		private const string strFilePath_SerailNoToBtAddressTable_Cs = "c:\\temp\\SmaNavigator-SerailNoToBtAddressTable.cs";

		/// <summary>
		/// Dictionary of serial number to serial address.
		/// </summary>
		public static Dictionary<ulong, ulong> dctSerialNo_SerialAddr
		{
			get { return CSmaPacket.dctSerialNo_SerialAddr; }
			set { CSmaPacket.dctSerialNo_SerialAddr = value; }
		}

		/// <summary>
		/// Dictionary of serial number to bt address.
		/// </summary>
		public static Dictionary<ulong, byte[]> dctSerialNo_BtAddress
		{
			get { return CSmaPacket.dctSerialNo_BtAddress; }
			set { CSmaPacket.dctSerialNo_BtAddress = value; }
		}

		/// <summary>
		/// Save table of SerailNo to SerailAddress.
		/// </summary>
		public static void SaveSerailNoToSerialAddress()
		{
			try
			{
				// Make sure static dest and broadcast are there.
				if (!dctSerialNo_SerialAddr.ContainsKey(281474976710655))
				{
					dctSerialNo_SerialAddr.Add(281474976710655, 281474976710655);
				}
				if (!dctSerialNo_SerialAddr.ContainsKey(0))
				{
					dctSerialNo_SerialAddr.Add(0, 0);
				}

				using (MemoryStream ms = new MemoryStream())
				{
					BinaryWriter bw = new BinaryWriter(ms);
					bw.Write(dctSerialNo_SerialAddr.Count);
					foreach (KeyValuePair<ulong, ulong> obj in dctSerialNo_SerialAddr)
					{
						bw.Write(obj.Key);
						bw.Write(obj.Value);
					}
					bw.Flush();
					File.WriteAllBytes(strFilePath_SerailNoToSerialAddressTable_Dat, ms.ToArray());
				}
				if (File.Exists(strFilePath_SerailNoToSerialAddressTable_Cs))
					File.Delete(strFilePath_SerailNoToSerialAddressTable_Cs);
				foreach (KeyValuePair<ulong, ulong> obj in dctSerialNo_SerialAddr)
				{
					File.AppendAllText(strFilePath_SerailNoToSerialAddressTable_Cs,
						string.Format("dctSerialNo_SerialAddr.Add({0},{1});", obj.Key, obj.Value) + Environment.NewLine);
				}
				Debug.Print("CSmaPacket::SaveSerailNoToSerialAddress() Number of items: " + dctSerialNo_SerialAddr.Count);
			}
			catch (Exception ex)
			{
				Debug.Print("CSMAPacket::SaveSerailNoToSerialAddress() Exception " + ex);
				throw;
			}
		}

		/// <summary>
		/// Load table of SerailNo to SerailAddress.
		/// </summary>
		public static void LoadSerailNoToSerialAddress()
		{
			try
			{
				if (!File.Exists(strFilePath_SerailNoToSerialAddressTable_Dat))
				{
					Debug.Print("CSMAPacket::LoadSerailNoToSerialAddress() File not found.");
					return;
				}
				using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(strFilePath_SerailNoToSerialAddressTable_Dat)))
				{
					BinaryReader br = new BinaryReader(ms);
					Dictionary<ulong, ulong> dct = new Dictionary<ulong, ulong>();
					int iCount = br.ReadInt32();
					for (int i = 0; i < iCount; i++)
					{
						ulong uiKey = br.ReadUInt64();
						dct[uiKey] = br.ReadUInt64();
					}
					dctSerialNo_SerialAddr = dct;
				}
			}
			catch (Exception ex)
			{
				Debug.Print("CSMAPacket::LoadSerailNoToSerialAddress() Exception " + ex);
				throw;
			}
		}

		/// <summary>
		/// Init table of SerailNo to SerailAddress.
		/// </summary>
		public static void InitSerailNoToSerialAddress()
		{
			dctSerialNo_SerialAddr = new Dictionary<ulong, ulong>();
			dctSerialNo_SerialAddr.Add(2100605282, 137665267761230);
			dctSerialNo_SerialAddr.Add(2110196153, 138293815083136);
			dctSerialNo_SerialAddr.Add(18025, 1181286536);
			dctSerialNo_SerialAddr.Add(2110134604, 138289781407872);
			dctSerialNo_SerialAddr.Add(281474976710655, 281474976710655);
		}

		/// <summary>
		/// Save table of SerailNo to SerailAddress.
		/// </summary>
		public static void SaveSerailNoToBtAddressTable()
		{
			try
			{
				// Make sure static dest and broadcast are there.
				if (!dctSerialNo_BtAddress.ContainsKey(281474976710655))
				{
					dctSerialNo_BtAddress.Add(281474976710655, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
				}
				if (!dctSerialNo_BtAddress.ContainsKey(0))
				{
					dctSerialNo_BtAddress.Add(0, new byte[6]);
				}

				using (MemoryStream ms = new MemoryStream())
				{
					BinaryWriter bw = new BinaryWriter(ms);
					bw.Write(dctSerialNo_BtAddress.Count);
					foreach (KeyValuePair<ulong, byte[]> obj in dctSerialNo_BtAddress)
					{
						bw.Write(obj.Key);
						if (obj.Value == null)
						{
							bw.Write(-1);
							continue;
						}
						bw.Write(obj.Value.Length);
						bw.Write(obj.Value);
					}
					bw.Flush();
					File.WriteAllBytes(strFilePath_SerailNoToBtAddressTable_Dat, ms.ToArray());
				}
				if (File.Exists(strFilePath_SerailNoToBtAddressTable_Cs))
					File.Delete(strFilePath_SerailNoToBtAddressTable_Cs);
				foreach (KeyValuePair<ulong, byte[]> obj in dctSerialNo_BtAddress)
				{
					File.AppendAllText(strFilePath_SerailNoToBtAddressTable_Cs,
						string.Format("dctSerialDest_1To.Add({0},{1});", obj.Key, CSmaPacket.strBytes0x(obj.Value)) + Environment.NewLine);
				}
				Debug.Print("CSmaPacket::SaveSerailNoToBtAddressTable() Number of items: " + dctSerialNo_BtAddress.Count);
			}
			catch (Exception ex)
			{
				Debug.Print("CSMAPacket::SaveSerailNoToBtAddressTable() Exception " + ex);
				throw;
			}
		}

		/// <summary>
		/// Load table of SerailNo to SerailAddress.
		/// </summary>
		public static void LoadSerailNoToBtAddressTable()
		{
			try
			{
				if (!File.Exists(strFilePath_SerailNoToBtAddressTable_Dat))
				{
					Debug.Print("CSMAPacket::LoadSerailNoToBtAddressTable() File not found.");
					return;
				}
				using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(strFilePath_SerailNoToBtAddressTable_Dat)))
				{
					BinaryReader br = new BinaryReader(ms);
					Dictionary<ulong, byte[]> dct = new Dictionary<ulong, byte[]>();
					int iCount = br.ReadInt32();
					for (int i = 0; i < iCount; i++)
					{
						ulong uiKey = br.ReadUInt64();
						int iLength = br.ReadInt32();
						dct[uiKey] = iLength < 0 ? null : br.ReadBytes(iLength);
					}
					dctSerialNo_BtAddress = dct;
				}
			}
			catch (Exception ex)
			{
				Debug.Print("CSMAPacket::LoadSerailNoToBtAddressTable() Exception " + ex);
				throw;
			}
		}

		/// <summary>
		/// Init table of SerailNo to SerailAddress.
		/// </summary>
		public static void InitSerailNoToBtAddressTable()
		{
			dctSerialNo_BtAddress = new Dictionary<ulong, byte[]>();

			dctSerialNo_BtAddress.Add(2100605282, new byte[] { (byte)0x55, (byte)0xA7, (byte)0x27, (byte)0x25, (byte)0x80, (byte)0x00, });
			dctSerialNo_BtAddress.Add(2110196153, new byte[] { (byte)0xFB, (byte)0x55, (byte)0x20, (byte)0x25, (byte)0x80, (byte)0x00, });
			dctSerialNo_BtAddress.Add(18025, new byte[] { (byte)0x1B, (byte)0xD6, (byte)0x16, (byte)0x25, (byte)0x80, (byte)0x00, });
			dctSerialNo_BtAddress.Add(2110134604, new byte[] { (byte)0xC0, (byte)0x82, (byte)0x1D, (byte)0x25, (byte)0x80, (byte)0x00, });
			dctSerialNo_BtAddress.Add(281474976710655, new byte[] { (byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF, });
			dctSerialNo_BtAddress.Add(0, new byte[6]);
		}

	}
}
