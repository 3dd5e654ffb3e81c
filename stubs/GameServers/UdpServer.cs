/*
 * Shared part of the UDP game-server stand-ins: binds 127.0.0.1 on the given port, hands every
 * datagram to the server, and reads and writes the connectionless packets that begin with four
 * 0xFF bytes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GameServers
{
	public abstract class UdpServer : IDisposable
	{
		private readonly UdpClient socket;

		protected UdpServer(int port)
		{
			socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
			Task.Run(Receive);
		}

		private async Task Receive()
		{
			while (true)
			{
				UdpReceiveResult result;
				try
				{
					result = await socket.ReceiveAsync();
				}
				catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
				{
					return;
				}
				Handle(result.Buffer, result.RemoteEndPoint);
			}
		}

		protected abstract void Handle(byte[] datagram, IPEndPoint from);

		protected void Send(byte[] data, IPEndPoint to)
		{
			socket.Send(data, data.Length, to);
		}

		/// <summary>
		/// The text of a connectionless packet without its trailing null, or null for any other
		/// datagram.
		/// </summary>
		protected static string ConnectionlessText(byte[] datagram)
		{
			if (datagram.Length < 4 || datagram.Take(4).Any(b => b != 0xFF))
			{
				return null;
			}
			return Encoding.ASCII.GetString(datagram, 4, datagram.Length - 4).TrimEnd('\0');
		}

		protected void SendConnectionless(string text, IPEndPoint to)
		{
			Send(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(Encoding.ASCII.GetBytes(text)).ToArray(), to);
		}

		public void Dispose()
		{
			socket.Close();
		}
	}
}
