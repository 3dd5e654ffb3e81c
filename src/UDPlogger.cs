/*
 * Receives game-server log lines as UDP datagrams on a loopback or given address and raises each
 * one as trimmed text. LogPacket strips a fixed seven-byte header and the last two bytes from a
 * datagram. UDPlogger binds its socket in the constructor, and Listen loops receiving until the
 * object is disposed.
 */
using ModuleShared;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RCONPlugin
{
	internal class LogPacket
	{
		public string Message;
		public LogPacket(byte[] packet)
		{
			using (var ms = new MemoryStream(packet))
			{
				using (var br = new BinaryReader(ms))
				{
					br.ReadBytes(7);
					// Example: a 20-byte datagram yields an 11-byte message, bytes 7 to 17; any
					// datagram under nine bytes gives an empty message.
					var messageLen = (int)br.BaseStream.Length - 9;
					if (messageLen < 0)
					{
						Message = "";
						return;
					}
					Message = Encoding.ASCII.GetString(br.ReadBytes(messageLen));
				}
			}
		}
	}
	public class UDPlogger : IDisposable
	{
		private UdpClient listener;
		private bool listening;
		private bool disposed;
		public int ListeningPort { get; private set; }
		public IPAddress ListeningIP { get; private set; }
		public event EventHandler<string> MessageReceived;
		public UDPlogger(IPAddress ListenAddress = null)
		{
			ListeningIP = ListenAddress ?? IPAddress.Loopback;
			// Any is replaced by loopback, so the socket never listens on all interfaces.
			ListeningIP = ListeningIP.Equals(IPAddress.Any) ? IPAddress.Loopback : ListeningIP;
			// Port zero lets the system pick a free port, and ListeningPort reads the chosen one
			// back.
			listener = new UdpClient(new IPEndPoint(ListeningIP, 0)); //let OS choose port
			ListeningPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
		}

		public async void Listen()
		{
			// Calls made while already listening are ignored, so only one receive loop runs.
			if (listening)
			{
				return;
			}
			listening = true;
			while (listening)
			{
				UdpReceiveResult result;
				try
				{
					result = await listener.ReceiveAsync();
				}
				catch (Exception) when (!listening)
				{
					// Dispose closed the socket under the pending receive.
					return;
				}
				LogPacket receivedMessage = new LogPacket(result.Buffer);
				MessageReceived.InvokeSafe(this, receivedMessage.Message.Trim());
			}
		}
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			if (disposing)
			{
				listening = false;
				listener.Close();
				listener = null;
				ListeningPort = 0;
				ListeningIP = null;
				MessageReceived = null;
			}
			disposed = true;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
