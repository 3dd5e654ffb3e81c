using GameServers;
using RCONPlugin;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
	public class UdpClientTests
	{
		/// <summary>
		/// Connects the client and gives the body of the first packet that it raises after sending
		/// the command.
		/// </summary>
		private static async Task<string> Run(IRconClient client, int port, string password, string command)
		{
			await client.Connect(IPAddress.Loopback, port, password, CancellationToken.None);
			var received = new TaskCompletionSource<string>();
			client.RConDataReceived += (s, packet) => received.TrySetResult(packet.Body);
			await client.SendMessage(command);
			string body = await Net.Within(received.Task);
			client.Disconnect();
			return body;
		}

		[Fact]
		public async Task GoldSrcClientGetsAChallengeThenRunsCommands()
		{
			int port = Net.FreePort();
			using var server = new GoldSrcServer(port, "secret");
			var client = new GoldSrcRconClient();

			Assert.Equal("status", await Run(client, port, "secret", "status"));
		}

		[Fact]
		public async Task QuakeClientRunsCommandsWithThePassword()
		{
			int port = Net.FreePort();
			using var server = new QuakeServer(port, "secret");

			Assert.Equal("print\nstatus", await Run(new QuakeRconClient(), port, "secret", "status"));
			Assert.Equal("print\nBad rcon_password.", await Run(new QuakeRconClient(), port, "wrong", "status"));
		}

		[Fact]
		public async Task LoggerRaisesTheTextOfEachDatagram()
		{
			using var logger = new UDPlogger();
			var messages = new System.Collections.Concurrent.BlockingCollection<string>();
			logger.MessageReceived += (s, message) => messages.Add(message);
			logger.Listen();
			using var sender = new UdpClient();
			var to = new IPEndPoint(IPAddress.Loopback, logger.ListeningPort);

			await sender.SendAsync(Net.Connectionless("RL hello\n\0"), to);
			Assert.Equal("hello", Net.Take(messages));
			await sender.SendAsync(Net.Connectionless("RL \n"), to);
			Assert.Equal("", Net.Take(messages));
		}

		[Fact]
		public void LoggerBindsLoopbackForAnyAndStopsQuietlyOnDispose()
		{
			var logger = new UDPlogger(IPAddress.Any);
			Assert.Equal(IPAddress.Loopback, logger.ListeningIP);
			Assert.NotEqual(0, logger.ListeningPort);
			logger.Listen();
			logger.Dispose();
			// An exception from the ended receive would abort the test process here.
			Thread.Sleep(500);
		}
	}
}
