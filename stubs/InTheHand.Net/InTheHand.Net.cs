// Stand-in for 32feet.NET (InTheHand.Net), which the package registry does not serve: only the members
// CBluetoothDesktop calls. The RFCOMM link to the root inverter is carried over loopback TCP to the
// host:port in the environment variable SMA_BLUETOOTH_LINK (where the SMA plant stand-in listens).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace InTheHand.Net
{
	public class BluetoothAddress
	{
		private readonly byte[] abAddress;

		public BluetoothAddress(byte[] abAddress)
		{
			this.abAddress = (byte[])abAddress.Clone();
		}

		public byte[] ToByteArray()
		{
			return (byte[])abAddress.Clone();
		}
	}

	public class BluetoothEndPoint : EndPoint
	{
		public BluetoothEndPoint(BluetoothAddress address, Guid service)
		{
			Address = address;
			Service = service;
		}

		public BluetoothAddress Address { get; private set; }

		public Guid Service { get; private set; }
	}
}

namespace InTheHand.Net.Bluetooth
{
	public static class BluetoothService
	{
		public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
	}
}

namespace InTheHand.Net.Sockets
{
	public class BluetoothClient
	{
		private TcpClient objTcpClient = null;

		public BluetoothSocket Client { get; private set; }

		/// <summary>
		/// Connect to the device: a TCP connection to SMA_BLUETOOTH_LINK, throwing as a device out of range does.
		/// </summary>
		public void Connect(BluetoothEndPoint objRemoteEndPoint)
		{
			string strLink = Environment.GetEnvironmentVariable("SMA_BLUETOOTH_LINK");
			if (string.IsNullOrEmpty(strLink))
				throw new SocketException((int)SocketError.HostUnreachable);

			int iColon = strLink.LastIndexOf(':');
			// Unlike 32feet, which connects over Bluetooth, this stub opens TCP to
			// SMA_BLUETOOTH_LINK and ignores the endpoint's address.
			objTcpClient = new TcpClient();
			objTcpClient.Connect(strLink.Substring(0, iColon), int.Parse(strLink.Substring(iColon + 1)));

			// The local adapter's address: the loopback socket's local address (4 bytes) and port (2 bytes).
			IPEndPoint objLocal = (IPEndPoint)objTcpClient.Client.LocalEndPoint;
			byte[] abAddress = new byte[6];
			byte[] abIp = objLocal.Address.MapToIPv4().GetAddressBytes();
			abAddress[0] = (byte)(objLocal.Port & 0xFF);
			abAddress[1] = (byte)(objLocal.Port >> 8);
			Array.Copy(abIp, 0, abAddress, 2, 4);
			Client = new BluetoothSocket(new BluetoothEndPoint(new BluetoothAddress(abAddress), objRemoteEndPoint.Service));
		}

		public Stream GetStream()
		{
			return objTcpClient.GetStream();
		}

		/// <summary>
		/// Release the link: the TCP connection, where there is one.
		/// </summary>
		public void Dispose()
		{
			if (objTcpClient != null)
				objTcpClient.Close();
		}
	}

	public class BluetoothSocket
	{
		public BluetoothSocket(EndPoint objLocalEndPoint)
		{
			LocalEndPoint = objLocalEndPoint;
		}

		public EndPoint LocalEndPoint { get; private set; }
	}
}
