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

		/// <summary>
		/// Connects the client to a bare socket that answers its first datagram with the text, runs a
		/// command, and after Disconnect binds the client's address, which only a closed socket frees.
		/// </summary>
		private static async Task ClosesItsSocketOnDisconnect(IRconClient client, string answer)
		{
			using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			int port = ((IPEndPoint)server.Client.LocalEndPoint).Port;
			Task running = Task.Run(async () =>
			{
				await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);
				await client.SendMessage("status");
			});
			UdpReceiveResult first = await server.ReceiveAsync();
			await server.SendAsync(Net.Connectionless(answer), first.RemoteEndPoint);
			await running.WaitAsync(TimeSpan.FromSeconds(10));
			client.Disconnect();
			new UdpClient(first.RemoteEndPoint).Dispose();
		}

		[Fact]
		public async Task GoldSrcClientGetsAChallengeThenRunsCommands()
		{
			int port = Net.FreePort();
			using var server = new GoldSrcServer(port, "secret");
			var client = new GoldSrcRconClient();

			Assert.Equal("status", await Run(client, port, "secret", "status"));
			await ClosesItsSocketOnDisconnect(new GoldSrcRconClient(), "challenge rcon 123\n");
		}

		[Fact]
		public async Task GoldSrcClientRetriesOneAtATimeUntilCancelled()
		{
			// On a closed port, the failed login disconnects once and waits before it tries again.
			var client = new GoldSrcRconClient();
			int disconnects = 0;
			client.RConDisconnected += (s, e) => Interlocked.Increment(ref disconnects);
			using var stop = new CancellationTokenSource();
			await client.Connect(IPAddress.Loopback, Net.FreePort(), "secret", stop.Token);
			await Task.Delay(3000);
			Assert.Equal(1, disconnects);
			// The retry keeps the caller's token, so cancelling it stops the retries.
			stop.Cancel();
			await Task.Delay(4000);
			Assert.Equal(1, disconnects);

			// A challenge that never comes back ends the login.
			using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			var waiting = new GoldSrcRconClient();
			using var stopWaiting = new CancellationTokenSource();
			await waiting.Connect(IPAddress.Loopback, ((IPEndPoint)silent.Client.LocalEndPoint).Port, "secret", stopWaiting.Token).WaitAsync(TimeSpan.FromSeconds(15));
			Assert.False(waiting.StartupCheck);
			stopWaiting.Cancel();
		}

		[Fact]
		public async Task QuakeClientRunsCommandsWithThePassword()
		{
			int port = Net.FreePort();
			using var server = new QuakeServer(port, "secret");

			Assert.Equal("print\nstatus", await Run(new QuakeRconClient(), port, "secret", "status"));
			Assert.Equal("print\nBad rcon_password.", await Run(new QuakeRconClient(), port, "wrong", "status"));
			await ClosesItsSocketOnDisconnect(new QuakeRconClient(), "print\nstatus");

			// After an error the client connects again with the caller's token, so cancelling it
			// stops its sends.
			int closed = Net.FreePort();
			var client = new QuakeRconClient();
			var reconnected = new TaskCompletionSource<bool>();
			client.RConDisconnected += (s, e) => reconnected.TrySetResult(true);
			using var stop = new CancellationTokenSource();
			await client.Connect(IPAddress.Loopback, closed, "secret", stop.Token);
			await client.SendMessage("status");
			Assert.True(await Net.Within(reconnected.Task));
			await Task.Delay(200);
			stop.Cancel();
			using var late = new UdpClient(new IPEndPoint(IPAddress.Loopback, closed));
			await client.SendMessage("status");
			Task<UdpReceiveResult> receiving = late.ReceiveAsync();
			Assert.NotSame(receiving, await Task.WhenAny(receiving, Task.Delay(1000)));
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
