/*
 * Tests the telnet, WebRCON and panel clients against in-process servers, or against a bare
 * HttpListener websocket, for login, commands and their answers, wrong passwords and a server-side
 * close. Each client's events feed a BlockingCollection or a TaskCompletionSource, so Net.Take and
 * Net.Within put a time limit on every wait and a missing line fails the test instead of hanging
 * it.
 */
using GameServers;
using Newtonsoft.Json.Linq;
using RCONPlugin;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
	public class StreamClientTests
	{
		[Fact]
		public async Task TelnetClientSendsThePasswordLineThenCommands()
		{
			int port = Net.FreePort();
			using var server = new TelnetServer(port, "secret");
			var client = new TelnetClient();
			var lines = new System.Collections.Concurrent.BlockingCollection<string>();
			client.RConDataReceived += (s, packet) => lines.Add(packet.Body);
			// A Disconnect before any Connect leaves the client able to connect.
			client.Disconnect();

			await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);
			// The server's password prompt and the login result arrive as lines through
			// RConDataReceived before any command is sent.
			Assert.Equal("Please enter the password:", Net.Take(lines));
			Assert.Equal("Logged in.", Net.Take(lines));
			await client.SendMessage("status");
			// This server answers a command with the command's own text.
			Assert.Equal("status", Net.Take(lines));
			client.Disconnect();
		}

		[Fact]
		public async Task TelnetClientRaisesNoEmptyLinesAfterTheServerCloses()
		{
			int port = Net.FreePort();
			using var server = new TelnetServer(port, "secret");
			var client = new TelnetClient();
			var lines = new System.Collections.Concurrent.BlockingCollection<string>();
			client.RConDataReceived += (s, packet) => lines.Add(packet.Body);

			await client.Connect(IPAddress.Loopback, port, "wrong", CancellationToken.None);
			Assert.Equal("Please enter the password:", Net.Take(lines));
			// With a wrong password the server answers and then closes the connection.
			Assert.Equal("Wrong password.", Net.Take(lines));
			// The retry waits five seconds before it connects again, so nothing comes meanwhile.
			Assert.False(lines.TryTake(out _, 3000));
			client.Disconnect();
		}

		[Fact]
		public async Task WebRconClientGetsTheAnswerWithTheSentIdentifier()
		{
			int port = Net.FreePort();
			using var server = new WebRconServer(port, "secret");
			var client = new WebRconClient();
			var answer = new TaskCompletionSource<WebRconPacket>();
			client.DataReceived += (s, packet) => answer.TrySetResult(packet);

			await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);
			// Connected is true only once the password is accepted.
			Assert.True(client.Connected);
			// Identifiers come from one counter, so the command gets the one after this.
			int identifier = new WebRconPacket().Identifier + 1;
			await client.SendMessage("status");
			WebRconPacket packet = await Net.Within(answer.Task);
			// The answer carries the identifier the command was sent with, its text as the body
			// and the type "Generic".
			Assert.Equal((identifier, "status", "Generic"), (packet.Identifier, packet.Body, packet.Type));
			client.Disconnect();
		}

		[Fact]
		public async Task WebRconClientStaysUnconnectedWithAWrongPassword()
		{
			int port = Net.FreePort();
			using var server = new WebRconServer(port, "secret");
			var client = new WebRconClient();

			await client.Connect(IPAddress.Loopback, port, "wrong", CancellationToken.None);
			// Connect completes even when the password is refused; only Connected shows the
			// failure.
			Assert.False(client.Connected);
			client.Disconnect();
		}

		[Fact]
		public async Task WebRconClientReconnectsWhenTheServerClosesTheSocket()
		{
			int port = Net.FreePort();
			// A bare listener lets the test close the websocket from the server side when it
			// chooses.
			using var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			var client = new WebRconClient();
			var disconnected = new TaskCompletionSource<bool>();
			client.RConDisconnected += (s, e) => disconnected.TrySetResult(true);

			Task connecting = client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);
			WebSocket socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
			await connecting;
			Assert.True(client.StartupCheck);
			// Closing the output from the server end must raise RConDisconnected on the client.
			await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
			Assert.True(await Net.Within(disconnected.Task));
			client.Disconnect();
		}

		[Fact]
		public async Task PanelClientLogsInAndGetsConsoleEntries()
		{
			int port = Net.FreePort();
			using var server = new PanelServer(port, "admin", "secret");
			// SecureMode false makes the clients use plain HTTP, which is what this server listens
			// on.
			var client = new AMPRconClient { SecureMode = false };
			var wrong = new AMPRconClient { SecureMode = false };
			// The user name goes last, after the token.
			await wrong.Connect(IPAddress.Loopback, port, "wrong", CancellationToken.None, "admin");
			Assert.False(wrong.StartupCheck);
			var entry = new TaskCompletionSource<string>();
			client.RConDataReceived += (s, packet) => entry.TrySetResult(packet.Body);

			await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None, "admin");
			Assert.True(client.Connected);
			await client.SendMessage("status");
			Assert.Equal("status", await Net.Within(entry.Task));
			client.Disconnect();

			// The API is also called directly: a wrong password gives success false, and the
			// sessionID from a good login, set as LoginToken, lets SendConsoleMessage return a
			// JSON object.
			var api = new AMPAPI(new Uri($"http://127.0.0.1:{port}/"));
			Assert.False((await api.Core.Login("admin", "wrong", "", false)).Value<bool>("success"));
			JToken login = await api.Core.Login("admin", "secret", "", false);
			api.LoginToken = login.Value<string>("sessionID");
			Assert.IsType<JObject>(await api.Core.SendConsoleMessage("status"));
		}
	}
}
