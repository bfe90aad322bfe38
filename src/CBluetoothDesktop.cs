using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace PanelAssignment
{
	/// <summary>
	/// Client for a Bluetooth serial-port link. Connect blocks until the link is up, then a
	/// background thread reads packets and raises ReceivedSmaPacket for each one.
	/// </summary>
	public class CBluetoothDesktop
	{
		BluetoothAddress objBluetoothAddress;
		BluetoothClient objBluetoothClient = null;
		BluetoothEndPoint objBluetoothEndPoint = null;
		Stream s = null;
		/// <summary>
		/// Delegate function call to handle a status message.
		/// </summary>
		/// <param name="objBluetoothDesktop"></param>
		/// <param name="strMessage"></param>
		public delegate void ___StatusMessage(CBluetoothDesktop objBluetoothDesktop, string strMessage);
		public event ___StatusMessage evtStatusMessage;
		public bool bConnected = false;

		/// <summary>
		/// Time that the connection was established.
		/// </summary>
		public DateTime dtmConnected;

		/// <summary>
		/// Time that the connection was closed.
		/// </summary>
		public DateTime dtmDisconnected;

		/// <summary>
		/// Time that the pump thread shut down.
		/// </summary>
		public DateTime dtmPumpShutdown;

		public System.Exception exLastConnectException = null;

		/// <summary>
		/// Pump exception
		/// </summary>
		public System.Exception exPump;

		/// <summary>
		/// Number of valid packets received.
		/// </summary>
		public ulong iNoOfPacketsRecv = 0;

		/// <summary>
		/// Number of bytes of valid packets received.
		/// </summary>
		public ulong iNoOfBytesRecv = 0;

		/// <summary>
		/// Number of packets sent.
		/// </summary>
		public ulong iNoOfPacketsSent = 0;

		/// <summary>
		/// Number of bytes sent.
		/// </summary>
		public ulong iNoOfBytesSent = 0;

		/// <summary>
		/// Last date-time-stamp of a send.
		/// </summary>
		public static DateTime dtLastSend;

		public CBluetoothDesktop()
		{
			// dtLastSend is static, so constructing any instance resets the send throttle that all
			// instances share.
			dtLastSend = DateTime.Now; // Just to avoid any ticks.
		}

		~CBluetoothDesktop()
		{
			// Stops the pump and closes the stream if the owner never called Disconnect.
			Disconnect();
		}

		/// <summary>
		/// Each getter builds a new address from a six-byte array at the end of the class. The same
		/// bytes appear in InitSerailNoToBtAddressTable, so keep both in step.
		/// </summary>
		public static BluetoothAddress baI153
		{
			get { return new BluetoothAddress(abAddrI153); }
		}

		public static BluetoothAddress baI604
		{
			get { return new BluetoothAddress(abAddrI604); }
		}

		public static BluetoothAddress baI282
		{
			get { return new BluetoothAddress(abAddrI282); }
		}
		public static BluetoothAddress baSENSOR
		{
			get { return new BluetoothAddress(abAddrSensor); }
		}

		/// <summary>
		/// Delegate function call when the read pump thread shuts down.
		/// </summary>
		/// <param name="objBluetoothDesktop"></param>
		public delegate void ___ReadPumpShutdown(CBluetoothDesktop objBluetoothDesktop);
		public event ___ReadPumpShutdown OnReadPumpShutdown;

		/// <summary>
		/// Bt received packet.
		/// </summary>
		/// <param name="objBluetoothDesktop"></param>
		/// <param name="objSmaPacket"></param>
		public delegate void ___ReceivedSmaPacket(CBluetoothDesktop objBluetoothDesktop, CSmaPacket objSmaPacket);
		public event ___ReceivedSmaPacket ReceivedSmaPacket;

		/// <summary>
		/// Delegate function call when the connection is cloesd.
		/// </summary>
		/// <param name="objBluetoothDesktop"></param>
		/// <param name="strReason"></param>
		public delegate void ___Disconnected(CBluetoothDesktop objBluetoothDesktop, string strReason);
		public event ___Disconnected Disconnected;

		/// <summary>
		/// Connect to Fdm.
		/// </summary>
		public void Connect(BluetoothAddress objBluetoothAddress)
		{
			try
			{
				exLastConnectException = null;

				this.objBluetoothAddress = objBluetoothAddress;

				Guid objClassGuid = BluetoothService.SerialPort;
				objBluetoothEndPoint = new BluetoothEndPoint(objBluetoothAddress, objClassGuid);

				bConnected = false;
				// i only numbers the retries for the status message. There is no retry limit, so
				// this loop runs until a connection succeeds.
				int i = 0;
				while (!bConnected)
				{
					try
					{
						// A new client is made for each attempt because a failed one is disposed
						// in the catch below.
						objBluetoothClient = new BluetoothClient();
						objBluetoothClient.Connect(objBluetoothEndPoint);

						BluetoothEndPoint objBluetoothEndPointLocal = (BluetoothEndPoint)objBluetoothClient.Client.LocalEndPoint;
						// abAddrLocal is static, so the last successful Connect of any instance
						// overwrites it. Only the first six bytes are kept.
						abAddrLocal = objBluetoothEndPointLocal.Address.ToByteArray();
						if (abAddrLocal.Length > 6) { abAddrLocal = CSmaPacket.abSplit(abAddrLocal, 0, 6);}

						s = objBluetoothClient.GetStream();
						bConnected = true;
						dtmConnected = DateTime.Now;
					}
					catch (Exception ex)
					{
						exLastConnectException = ex;
						if (objBluetoothClient != null) objBluetoothClient.Dispose();
						i++;
						string strMsg = string.Format("Connect retry ({0})", i);
						Debug.Print(strMsg);
						if (evtStatusMessage != null) evtStatusMessage(this, strMsg);
						// Retries are 2 s apart and block the calling thread.
						Thread.Sleep(2000);
					}
				}

				// Cleared before the thread starts, because Disconnect leaves it set and the new
				// pump would otherwise exit at once.
				bPumpShutdown = false;
				Thread t = new Thread(ReadPump);
				t.Name = "BlueTooth_RecvPump";
				t.Start();
				t = null;

			}
			catch (Exception ex)
			{
				// Reached only if something outside the retry loop throws. The pump is then not
				// started and the exception is not rethrown.
				string strMsg = "Failed to connect.";
				Debug.Print(strMsg);
				if (evtStatusMessage != null) evtStatusMessage(this, strMsg);
			}
		}

		/// <summary>
		/// Send a packet. This handles all instances of communication timeouts.
		/// </summary>
		/// <param name="objSmaPacket"></param>
		public void Send(CSmaPacket objSmaPacket)
		{
			byte[] ab = objSmaPacket.ToByteArray();
			Send(ab);
		}

		/// <summary>
		/// Send a packet. This handles all instances of communication timeouts.
		/// </summary>
		/// <param name="ab"></param>
		public void Send(byte[] ab)
		{
			try
			{
				// Sends while disconnected are silently dropped. A send within 100 ms of the
				// previous one sleeps a full 100 ms, not just the remainder: a send 30 ms after
				// the last goes out at about 130 ms.
				if (!bConnected) return;

				// Make sure we never have to send too fast.
				if (dtLastSend.AddMilliseconds(100) > DateTime.Now)
					Thread.Sleep(100);
				dtLastSend = DateTime.Now;

				// Counters are bumped before the write, so a write that throws is still counted.
				iNoOfPacketsSent++;
				iNoOfBytesSent += (ulong)ab.Length;

				s.Write(ab, 0, ab.Length);

				// Sanity check this packet.
				CSmaPacket packetTest = new CSmaPacket(ab, true);
				// The check reparses bytes that were already written and only logs a mismatch. The
				// packet is not withheld.
				if (packetTest.triCheckdigitFailed == 1)
				{
					Debug.Print("CheckDigit: " + packetTest.ui2Checksum.ToString("X4") + " CalcedCheckDigit: " + packetTest.uiCalcCheckDigit.ToString("X4"));
				}
			}
			catch (Exception ex)
			{
				string strMsg = "Failed to send.";
				Debug.Print(strMsg + " Exception " + ex);
				if (evtStatusMessage != null) evtStatusMessage(this, strMsg + " Message: " + ex.Message);
				// Rethrown after reporting, so callers see the failure.
				throw;
			}
		}

		/// <summary>
		/// Flush.
		/// </summary>
		public void Flush()
		{
			s.Flush();
		}

		public bool bPumpShutdown = false;
		/// <summary>
		/// Disconnect sets this to cut short the pump's 100 ms pause between reads.
		/// </summary>
		public AutoResetEvent evtShutdown = new AutoResetEvent(false);

		/// <summary>
		/// Read pump.
		/// </summary>
		void ReadPump()
		{
			try
			{
				// A null packet means a dropped byte or a bad length, and the loop simply reads
				// again. Any exception ends the pump.
				while (!bPumpShutdown)
				{
					// Try to read the next packet, exiting if we fail (probably disconnect).
					byte[] ab = abReadSmaPacket();
					if (ab != null)
					{
						// Notify owner
						if (ReceivedSmaPacket != null) ReceivedSmaPacket(this, new CSmaPacket(ab, true));
					}

					// The pump idles up to 100 ms after each read unless shutdown is signalled.
					evtShutdown.WaitOne(100);
				}

				Debug.Print("CBluetoothDesktop::ReadPump() Shutdown.");
			}
			catch (Exception ex)
			{
				exPump = ex;
				// Disconnect closes the stream under a blocked Read. With the flag already set,
				// that IOException is a normal shutdown and is not reported.
				if (ex is System.IO.IOException && bPumpShutdown)
				{
					Debug.Print("CBluetoothDesktop::ReadPump() Shutdown during IO wait.");
					return;
				}
				Debug.Print("CBluetoothDesktop::ReadPump() Shutdown after Exception.");
				string strMsg = "Failed to received messages (pump).";
				Debug.Print(strMsg + " Exception " + ex);
				if (evtStatusMessage != null) evtStatusMessage(this, strMsg + " Message: " + ex.Message);
			}
			finally
			{
				// Runs on every exit, including the early return, so OnReadPumpShutdown always
				// fires when the pump ends.
				bPumpShutdown = true;
				dtmPumpShutdown = DateTime.Now;
				if (OnReadPumpShutdown != null) OnReadPumpShutdown(this);
			}
		}

		/// <summary>
		/// Read a Sma version 6 packet from input sream.
		/// </summary>
		/// <returns></returns>
		public byte[] abReadSmaPacket()
		{

			try
			{
				List<byte> lAccumulate = new List<byte>();

				byte[] ab = new byte[1];

				int i = s.Read(ab, 0, 1);
				if (i < 1)
				{
					throw new EndOfStreamException("Stream ended while reading packet start.");
				}

				// The first byte has to be the packet start marker.
				if (ab[0] != 0x7E)
				{
					// The non-marker byte is consumed and dropped, so repeated calls resynchronise
					// one byte at a time.
					CTrace.vLog("Misaligned.");
					return null; // Failure.
				}
				lAccumulate.Add(0x7E);

				// Set in the Telegram info from the packet.
				int iLength = 0;

				// Sma Length value
				byte[] abLength = new byte[2];
				i = iReadFully(abLength, 2);
				if (i < 2)
				{
					throw new EndOfStreamException("Stream ended while reading packet length.");
				}
				// Only the first of the two length bytes is used, and it counts the whole packet
				// including marker and length bytes. For example, 0x20 (32) leaves 29 payload
				// bytes and gives a 32-byte result.
				iLength = abLength[0];
				iLength -= 3; // Length byte is packet[1], but count bytes are [4..] to here.
				// A length below 3 is rejected after both length bytes were consumed. Exactly 3
				// gives a 3-byte packet with no payload.
				if (iLength < 0)
				{
					CTrace.vLog("Invalid packet length.");
					return null; // Failure.
				}
				lAccumulate.AddRange(abLength);

				// Remainer of packet
				byte[] abPayload = new byte[iLength];
				i = iReadFully(abPayload, iLength);
				if (i < iLength)
				{
					throw new EndOfStreamException("Stream ended while reading packet payload.");
				}
				lAccumulate.AddRange(abPayload);

				// Counters cover only complete packets.
				iNoOfPacketsRecv++;
				iNoOfBytesRecv += (ulong)lAccumulate.Count;
				return lAccumulate.ToArray();
			}
			catch (Exception ex)
			{
				string strMsg = "Failed to read packet.";
				Debug.Print(strMsg + " Exception " + ex);
				if (evtStatusMessage != null) evtStatusMessage(this, strMsg + " Message: " + ex.Message);
				// End of stream and read errors are rethrown, which ends the read pump.
				throw;
			}
		}

		/// <summary>
		/// Read until the buffer holds the requested count or the stream ends.
		/// </summary>
		int iReadFully(byte[] ab, int iCount)
		{
			int iRead = 0;
			// Returns less than iCount only when Read returns 0 at end of stream. An exception
			// from Read propagates.
			while (iRead < iCount)
			{
				int iChunk = s.Read(ab, iRead, iCount - iRead);
				if (iChunk <= 0) break;
				iRead += iChunk;
			}
			return iRead;
		}

		/// <summary>
		/// Disconnect. Shutdown the read pump. 
		/// </summary>
		public void Disconnect()
		{
			try
			{
				// The flag is set before the stream is closed so the pump treats the resulting
				// IOException as a shutdown.
				bPumpShutdown = true;
				evtShutdown.Set();
				if (s != null)
				{
					s.Close();
					s.Dispose();
				}

				// Raised only when closing succeeded.
				if (Disconnected != null) Disconnected(this, "Disconnect requested.");
			}
			catch (Exception ex)
			{
				string strMsg = "Failed to disconnect.";
				Debug.Print(strMsg + " Exception " + ex);
				if (evtStatusMessage != null) evtStatusMessage(this, strMsg + " Message: " + ex.Message);
				throw;
			}
			finally
			{
				// Marked disconnected even if closing threw.
				bConnected = false;
				dtmDisconnected = DateTime.Now;

			}
		}
		private static byte[] abAddrSensor = new byte[] { 0x1B, 0xD6, 0x16, 0x25, 0x80, 0x00 };
		private static byte[] abAddrWB = new byte[] { 0xEB, 0x7A, 0x1E, 0x25, 0x80, 0x00 };
		public static byte[] abAddrLocal = new byte[] { 0xB9, 0x36, 0x09, 0x0E, 0x19, 0x00 };

		private static byte[] abAddrI153 = new byte[] { 0xFB, 0x55, 0x20, 0x25, 0x80, 0x00 };
		private static byte[] abAddrI604 = new byte[] { 0xC0, 0x82, 0x1D, 0x25, 0x80, 0x00 };
		private static byte[] abAddrI282 = new byte[] { 0x55, 0xA7, 0x27, 0x25, 0x80, 0x00 };
	}
}
