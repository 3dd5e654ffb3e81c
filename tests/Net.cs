/*
 * Test helpers: a free loopback port, Source RCON frames written and read over a raw stream,
 * connectionless datagrams, and waiting for an event with a time limit.
 */
using RCONPlugin;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Tests
{
	internal static class Net
	{
		/// <summary>
		/// Many servers and clients that block pool threads share this one process; enough threads
		/// keep a client's short waits, such as BattlEye's 500 ms for a login reply, from starving.
		/// </summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void StartEnoughThreads()
		{
			System.Threading.ThreadPool.SetMinThreads(64, 64);
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static NetworkStream Connect(int port)
		{
			var client = new TcpClient();
			client.Connect(IPAddress.Loopback, port);
			NetworkStream stream = client.GetStream();
			stream.ReadTimeout = 5000;
			return stream;
		}

		public static void Write(Stream stream, SourceRconPacket.PacketType type, string body, int id = 1)
		{
			stream.Write(new SourceRconPacket(type, body) { ID = id }.GetBytes());
		}

		/// <summary>
		/// The next packet, or null once the server has closed the connection.
		/// </summary>
		public static SourceRconPacket Read(Stream stream)
		{
			var length = new byte[4];
			try
			{
				stream.ReadExactly(length);
			}
			catch (IOException ex) when (ex is EndOfStreamException || (ex.InnerException as SocketException)?.SocketErrorCode == SocketError.ConnectionReset)
			{
				return null;
			}
			var data = new byte[BitConverter.ToInt32(length)];
			stream.ReadExactly(data);
			Assert.True(SourceRconPacket.TryParse(data, out SourceRconPacket packet));
			return packet;
		}

		/// <summary>
		/// A connectionless datagram: four 0xFF bytes, then the text.
		/// </summary>
		public static byte[] Connectionless(string text)
		{
			return new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
		}

		/// <summary>
		/// Reads packets until one has the body, and fails if none comes in time.
		/// </summary>
		public static void ReadUntil(Stream stream, string body)
		{
			while (Read(stream)?.Body is string received)
			{
				if (received == body)
				{
					return;
				}
			}
			Assert.Fail($"Connection closed before \"{body}\" came");
		}

		/// <summary>
		/// The task's result, or a failure if it does not come in time.
		/// </summary>
		public static async Task<T> Within<T>(Task<T> task, int seconds = 10)
		{
			Assert.True(await Task.WhenAny(task, Task.Delay(seconds * 1000)) == task, "timed out");
			return await task;
		}

		/// <summary>
		/// The next item, or a failure if none comes in time.
		/// </summary>
		public static T Take<T>(BlockingCollection<T> items, int seconds = 5)
		{
			Assert.True(items.TryTake(out T item, seconds * 1000), "timed out");
			return item;
		}
	}
}
