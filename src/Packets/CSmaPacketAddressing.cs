/*
 * Keeps two process-wide tables keyed by serial number, one mapping to a serial address and one to
 * a six-byte Bluetooth address. Both tables live in static fields on CSmaPacket and are reached
 * through the two properties here. Each table has an Init method that seeds fixed entries, a Load
 * method that replaces the table from a binary file if one exists, and a Save method that writes
 * that binary file plus a text file of C# Add statements. Save adds broadcast and root entries
 * before writing, so a later Load brings them back.
 */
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
			// Forwards to the CSmaPacket static field; the setter swaps the reference, so code
			// still holding the old dictionary keeps seeing the old contents.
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
				if (!dctSerialNo_SerialAddr.ContainsKey(CSmaDialog.uiSerialNoBroadcast))
				{
					// Save changes the live table here, not just the file, so these entries stay
					// in memory after the call.
					dctSerialNo_SerialAddr.Add(CSmaDialog.uiSerialNoBroadcast, CSmaDialog.uiSerialNoBroadcast);
				}
				if (!dctSerialNo_SerialAddr.ContainsKey(CSmaDialog.uiSerialNoRoot))
				{
					dctSerialNo_SerialAddr.Add(CSmaDialog.uiSerialNoRoot, CSmaDialog.uiSerialNoRoot);
				}

				using (MemoryStream ms = new MemoryStream())
				{
					BinaryWriter bw = new BinaryWriter(ms);
					// Binary layout: an Int32 count, then for each entry a UInt64 key and a UInt64
					// value. With 5 entries that is 4 + 5 × 16 = 84 bytes.
					bw.Write(dctSerialNo_SerialAddr.Count);
					foreach (KeyValuePair<ulong, ulong> obj in dctSerialNo_SerialAddr)
					{
						bw.Write(obj.Key);
						bw.Write(obj.Value);
					}
					bw.Flush();
					File.WriteAllBytes(strFilePath_SerailNoToSerialAddressTable_Dat, ms.ToArray());
				}
				// The text file is deleted, then rebuilt by reopening it once per entry with
				// AppendAllText.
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
				// The whole file is read into memory first. A file cut short makes BinaryReader
				// throw EndOfStreamException, which is rethrown; the live table is untouched
				// because the assignment comes only after the loop.
				using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(strFilePath_SerailNoToSerialAddressTable_Dat)))
				{
					BinaryReader br = new BinaryReader(ms);
					Dictionary<ulong, ulong> dct = new Dictionary<ulong, ulong>();
					int iCount = br.ReadInt32();
					for (int i = 0; i < iCount; i++)
					{
						ulong uiKey = br.ReadUInt64();
						// The indexer is used instead of Add, so a repeated key in the file keeps
						// its last value instead of throwing.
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
			// Replaces the whole table. Add throws if two of these serial-number constants are
			// equal. Root is not seeded here; Save adds it.
			dctSerialNo_SerialAddr = new Dictionary<ulong, ulong>();
			dctSerialNo_SerialAddr.Add(CSmaDialog.uiSerialNoI282, 137665267761230);
			dctSerialNo_SerialAddr.Add(CSmaDialog.uiSerialNoI153, 138293815083136);
			dctSerialNo_SerialAddr.Add(CSmaDialog.uiSerialNoSENSOR, 1181286536);
			dctSerialNo_SerialAddr.Add(CSmaDialog.uiSerialNoI604, 138289781407872);
			dctSerialNo_SerialAddr.Add(CSmaDialog.uiSerialNoBroadcast, CSmaDialog.uiSerialNoBroadcast);
		}

		/// <summary>
		/// Save table of SerailNo to SerailAddress.
		/// </summary>
		public static void SaveSerailNoToBtAddressTable()
		{
			try
			{
				// Make sure static dest and broadcast are there.
				if (!dctSerialNo_BtAddress.ContainsKey(CSmaDialog.uiSerialNoBroadcast))
				{
					// Broadcast maps to six 0xFF bytes and root to six zero bytes, each only if
					// the key is not already present.
					dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoBroadcast, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
				}
				if (!dctSerialNo_BtAddress.ContainsKey(CSmaDialog.uiSerialNoRoot))
				{
					dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoRoot, new byte[6]);
				}

				using (MemoryStream ms = new MemoryStream())
				{
					BinaryWriter bw = new BinaryWriter(ms);
					// Layout per entry: a UInt64 key, an Int32 length, then that many bytes. A
					// six-byte address takes 8 + 4 + 6 = 18 bytes.
					bw.Write(dctSerialNo_BtAddress.Count);
					foreach (KeyValuePair<ulong, byte[]> obj in dctSerialNo_BtAddress)
					{
						bw.Write(obj.Key);
						if (obj.Value == null)
						{
							// A null address is written as length -1 with no bytes; Load turns any
							// negative length back into null.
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
					// The generated statement uses the name dctSerialDest_1To as it stands, not
					// the name of this table.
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
						// ReadBytes returns fewer bytes than asked if the file ends early, so a
						// truncated last entry loads as a shorter array, not an error.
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
			// Unlike the serial-address Init, this one seeds the root entry too.
			dctSerialNo_BtAddress = new Dictionary<ulong, byte[]>();

			dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoI282, new byte[] { 0x55, 0xA7, 0x27, 0x25, 0x80, 0x00, });
			dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoI153, new byte[] { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x00, });
			dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoSENSOR, new byte[] { 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00, });
			dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoI604, new byte[] { 0xC0, 0x82, 0x1D, 0x25, 0x80, 0x00, });
			dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoBroadcast, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, });
			dctSerialNo_BtAddress.Add(CSmaDialog.uiSerialNoRoot, new byte[6]);
		}

	}
}
