/*
 * Exercises Source RCON over loopback TCP: the plugin's passthrough server built from a temporary
 * settings file, a bare SourceRconServer with password "pw" that answers each command with "ran "
 * plus its body, and SourceRconClient against that server or against TcpListeners whose server
 * side the test scripts by hand. Raw frames go through the Net helpers, so the asserts check what
 * is on the wire: login replies, ID -1 on a failed login, connections closed by the server,
 * broadcasts, TLS upgrade and packets split across writes.
 */
using Example;
using ModuleShared;
using RCONPlugin;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using static RCONPlugin.SourceRconPacket;

namespace Tests
{
	public class SourceRconTests
	{
		/// <summary>
		/// Loads PluginMain the way the panel does, around a shell, with the example's sign-in
		/// stand-in accepting inst1:secret.
		/// </summary>
		private static ProcessApplication StartPlugin(string settings)
		{
			string path = Path.GetTempFileName();
			// The caller's settings are spliced into the Server object, so they come as
			// comma-separated members without braces; doubled braces are literal ones in the
			// interpolated string.
			File.WriteAllText(path, $"{{ \"Server\": {{ \"EnableRCONPassthrough\": true, \"ServerIPBinding\": \"127.0.0.1\", {settings} }} }}");
			var app = new ProcessApplication("sh", Array.Empty<string>());
			// Init's out value is not used here.
			new PluginMain(new TokenAuthProvider("inst1", "secret"), new JsonConfigSerializer(path), app, Utilities.DefaultLogger).Init(out _);
			return app;
		}

		private static SourceRconServer StartServer(out int port)
		{
			port = Net.FreePort();
			var server = new SourceRconServer { IPBinding = IPAddress.Loopback, Port = port, Password = "pw" };
			// A command "status" is answered with "ran status" under the request's ID, which tells
			// replies apart from login and welcome packets.
			server.CommandExecuted += (s, e) => e.Session.ReplyToPacket(e.Packet, $"ran {e.Packet.Body}");
			server.Start();
			return server;
		}

		[Fact]
		public void PassthroughRunsCommandsOnTheApplicationAndBroadcastsItsOutput()
		{
			int port = Net.FreePort();
			using ProcessApplication app = StartPlugin($"\"ServerPort\": {port}");
			using NetworkStream good = Net.Connect(port);
			using NetworkStream wrong = Net.Connect(port);

			Net.Write(good, PacketType.Auth, "inst1:secret", 7);
			SourceRconPacket accepted = Net.Read(good);
			// A good login is answered with the request's ID, 7, as an ExecCommandOrAuthResponse.
			Assert.Equal((7, PacketType.ExecCommandOrAuthResponse), (accepted.ID, accepted.Type));
			Net.Write(wrong, PacketType.Auth, "inst1:guess", 8);
			// A wrong password is answered with ID -1.
			Assert.Equal(-1, Net.Read(wrong).ID);

			Net.Write(good, PacketType.ExecCommandOrAuthResponse, "echo hello");
			// The shell's output reaches the session as broadcast packets, and ReadUntil skips any
			// that come before "hello".
			Net.ReadUntil(good, "hello");
			// The pause lets any broadcast arrive; the connection that failed its login must still
			// have nothing to read.
			Thread.Sleep(300);
			Assert.False(wrong.DataAvailable);
		}

		[Fact]
		public void SecurePassthroughUpgradesToTlsAndRefusesPlainLogins()
		{
			// A fresh name per run keeps tests from sharing a certificate file.
			string pfx = Path.Combine(Path.GetTempPath(), $"rcons-{Guid.NewGuid():N}.pfx");
			using (RSA rsa = RSA.Create(2048))
			{
				// The self-signed certificate is valid from a day before now to a day after, and
				// its PFX password matches RCONSCertificatePassword in the settings.
				var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
				File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "certpw"));
			}
			int port = Net.FreePort();
			using ProcessApplication app = StartPlugin($"\"ServerPort\": {port}, \"UseRCONSecureExtension\": true, \"RequireSecureConnection\": true, \"RCONSCertificatePath\": \"{pfx}\", \"RCONSCertificatePassword\": \"certpw\"");

			using NetworkStream plain = Net.Connect(port);
			// With RequireSecureConnection, a login on a plain connection gets no reply and the
			// connection closes, so Read gives null.
			Net.Write(plain, PacketType.Auth, "inst1:secret");
			Assert.Null(Net.Read(plain));

			using NetworkStream upgraded = Net.Connect(port);
			// An Upgrade_Connection with an empty body is accepted, and TLS then runs over the
			// same TCP stream.
			Net.Write(upgraded, PacketType.Upgrade_Connection, "");
			Assert.Equal(PacketType.Upgrade_Accepted, Net.Read(upgraded).Type);
			// The callback accepts any certificate, since this one is self-signed.
			using var tls = new SslStream(upgraded, false, (s, c, chain, errors) => true);
			tls.AuthenticateAsClient("localhost");
			Net.Write(tls, PacketType.Auth, "inst1:secret", 3);
			// Inside TLS the login reply again echoes the request's ID.
			Assert.Equal(3, Net.Read(tls).ID);
			Net.Write(tls, PacketType.ExecCommandOrAuthResponse, "echo secure");
			Net.ReadUntil(tls, "secure");

			// A server that requires secure connections but has nothing else configured refuses to
			// start.
			Assert.Throws<InvalidOperationException>(new SourceRconServer { RequireSecureConnection = true }.Start);
		}

		[Fact]
		public void ServerClosesConnectionsThatSkipLoginOrFailItTooOften()
		{
			SourceRconServer server = StartServer(out int port);
			int failures = 0;
			server.AuthenticationFailure += (s, e) => Interlocked.Increment(ref failures);

			using NetworkStream early = Net.Connect(port);
			// A command sent before any login makes the server close the connection.
			Net.Write(early, PacketType.ExecCommandOrAuthResponse, "status");
			Assert.Null(Net.Read(early));

			using NetworkStream guesser = Net.Connect(port);
			// Six wrong passwords each get an ID -1 reply, and only after the sixth does Read see
			// the connection closed.
			for (int attempt = 1; attempt <= 6; attempt++)
			{
				// Each answer shows that the attempt before it left the connection open.
				Net.Write(guesser, PacketType.Auth, "guess");
				Assert.Equal(-1, Net.Read(guesser).ID);
			}
			Assert.Null(Net.Read(guesser));
			// AuthenticationFailure is raised once per failed attempt.
			Assert.Equal(6, failures);
			server.Stop();
		}

		[Fact]
		public void BroadcastReachesLoggedInSessionsOnly()
		{
			SourceRconServer server = StartServer(out int port);
			// Interlocked is used because the handler runs on server threads, not the test's.
			int logins = 0;
			server.AuthenticationSuccess += (s, e) => Interlocked.Increment(ref logins);
			using NetworkStream member = Net.Connect(port);
			using NetworkStream stranger = Net.Connect(port);
			// A packet that arrives in two parts is read whole.
			byte[] auth = new SourceRconPacket(PacketType.Auth, "pw") { ID = 4 }.GetBytes();
			// The first six bytes hold the length field and half the ID; the pause makes the
			// server see them as a separate read.
			member.Write(auth, 0, 6);
			Thread.Sleep(200);
			member.Write(auth, 6, auth.Length - 6);
			Assert.Equal(4, Net.Read(member).ID);
			// A second packet with a welcome body follows the login reply.
			Assert.Equal("Welcome User 4", Net.Read(member).Body);

			// Only the session that logged in gets the broadcast.
			server.Broadcast(new SourceRconPacket(PacketType.Response_Value, "news"));
			Assert.Equal("news", Net.Read(member).Body);
			Thread.Sleep(300);
			Assert.False(stranger.DataAvailable);
			// The stranger never logged in, so one success is counted.
			Assert.Equal(1, logins);
			server.Stop();
		}

		[Fact]
		public void ServerClosesConnectionsThatDoNotLogInWithinTheWindow()
		{
			SourceRconServer server = StartServer(out int port);
			using NetworkStream idle = Net.Connect(port);
			// The read timeout is longer than the login window, so Read ends because the server
			// closes the connection; a timeout would throw and fail the test.
			idle.ReadTimeout = 15000;
			var waited = System.Diagnostics.Stopwatch.StartNew();
			Assert.Null(Net.Read(idle));
			// The server closes an idle connection after roughly ten seconds.
			Assert.InRange(waited.Elapsed.TotalSeconds, 9, 12);
			server.Stop();
		}

		[Fact]
		public void ConformantModeReadsTheByteAfterEachPacket()
		{
			SourceRconServer server = StartServer(out int port);
			// Set after Start, it still applies to the connection made next.
			server.ConformantMode = true;
			using NetworkStream client = Net.Connect(port);
			Net.Write(client, PacketType.Auth, "pw", 2);
			// In conformant mode each packet is followed by one extra byte; if the server did not
			// consume it, that byte would start the next length field and the command below would
			// be misread.
			client.WriteByte(0);
			Assert.Equal(2, Net.Read(client).ID);
			Net.ReadUntil(client, "Welcome User 2");
			Net.Write(client, PacketType.ExecCommandOrAuthResponse, "status", 3);
			client.WriteByte(0);
			Assert.Equal("ran status", Net.Read(client).Body);
			server.Stop();
		}

		[Fact]
		public void StopClosesTheListenerAndTheProcessGoesOn()
		{
			SourceRconServer server = StartServer(out int port);
			server.Stop();
			// Gives the pending accept's callback time to run.
			Thread.Sleep(500);
			// After Stop nothing listens on the port, so connecting fails.
			Assert.Throws<SocketException>(() => Net.Connect(port));
		}

		[Fact]
		public async Task ClientLogsInAndGetsTheReplyToAPacket()
		{
			SourceRconServer server = StartServer(out int port);
			// No wait before connecting and a short wait for the login keep the test fast.
			var client = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 100 };
			var wrong = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 100 };
			// A Disconnect before any Connect leaves the client able to connect.
			client.Disconnect();
			var authResponse = new TaskCompletionSource<SourceRconPacket>();
			var response = new TaskCompletionSource<SourceRconPacket>();
			client.ExecCommand += (s, packet) => authResponse.TrySetResult(packet);
			// Only the reply to the posted packet completes this; other responses give null and
			// are dropped by the ?.
			client.Response += (s, packet) => (packet.Body == "ran posted" ? response : null)?.TrySetResult(packet);
			// Both clients log in at the same time, one with the right password and one with a
			// wrong one.
			await Task.WhenAll(client.Connect(IPAddress.Loopback, port, "pw", CancellationToken.None),
				wrong.Connect(IPAddress.Loopback, port, "guess", CancellationToken.None));
			// StartupCheck is true only after a successful login.
			Assert.True(client.StartupCheck);
			Assert.False(wrong.StartupCheck);
			wrong.Disconnect();

			var request = new SourceRconPacket(PacketType.ExecCommandOrAuthResponse, "status");
			// SendMessage completes with the reply carrying the request's ID.
			SourceRconPacket reply = await Net.Within(client.SendMessage(request));
			Assert.Equal((request.ID, "ran status"), (reply.ID, reply.Body));
			// The login reply echoes the login's ID, which is 0 here, and reaches the ExecCommand
			// event.
			Assert.Equal(0, (await Net.Within(authResponse.Task)).ID);

			var posted = new SourceRconPacket(PacketType.ExecCommandOrAuthResponse, "posted");
			// PostMessage does not wait for a reply; the reply arrives through the Response event
			// instead.
			await client.PostMessage(posted);
			Assert.Equal(posted.ID, (await Net.Within(response.Task)).ID);
			client.Disconnect();
			server.Stop();
		}

		[Fact]
		public async Task ClientWaitsForTheAuthResponseAndWholeRepliesFromAServer()
		{
			static TcpListener Listen(int port)
			{
				var listener = new TcpListener(IPAddress.Loopback, port);
				listener.Start();
				return listener;
			}
			// As some servers do, an empty response value with the request's ID comes first.
			TcpListener loginServer = Listen(0);
			using var stop = new CancellationTokenSource();
			var wrong = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 };
			Task connecting = wrong.Connect(IPAddress.Loopback, ((IPEndPoint)loginServer.LocalEndpoint).Port, "guess", stop.Token);
			using (NetworkStream server = (await loginServer.AcceptTcpClientAsync()).GetStream())
			{
				SourceRconPacket auth = Net.Read(server);
				// An empty Response_Value with the login's ID comes first, then ID -1; the client
				// must skip the first packet and treat the second as a refusal.
				Net.Write(server, PacketType.Response_Value, "", auth.ID);
				Net.Write(server, PacketType.ExecCommandOrAuthResponse, "", -1);
				await connecting;
				Assert.False(wrong.StartupCheck);
			}
			stop.Cancel();
			loginServer.Stop();

			// A refused connection is retried with the caller's token, so cancelling it stops the retries.
			int port = Net.FreePort();
			using var cancel = new CancellationTokenSource();
			// Nothing listens on this port, so the login fails and Connect returns.
			await new SourceRconClient { ConnectWaitDelayMs = 0 }.Connect(IPAddress.Loopback, port, "pw", cancel.Token);
			cancel.Cancel();
			TcpListener late = Listen(port);
			Task<TcpClient> retry = late.AcceptTcpClientAsync();
			// With the token cancelled, no retry reaches the new listener within three seconds.
			Assert.NotSame(retry, await Task.WhenAny(retry, Task.Delay(3000)));
			late.Stop();

			TcpListener listener = Listen(0);
			var client = new SourceRconClient { ConnectWaitDelayMs = 0, LoginWaitDelayMs = 0 };
			connecting = client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, "pw", CancellationToken.None);
			using NetworkStream stream = (await listener.AcceptTcpClientAsync()).GetStream();
			SourceRconPacket login = Net.Read(stream);
			Net.Write(stream, PacketType.Response_Value, "", login.ID);
			// The same two packets, but with the login's ID, make the login succeed.
			Net.Write(stream, PacketType.ExecCommandOrAuthResponse, "", login.ID);
			await connecting;
			Assert.True(client.StartupCheck);

			// A reply that arrives in two parts is read whole.
			var request = new SourceRconPacket(PacketType.ExecCommandOrAuthResponse, "status");
			Task<SourceRconPacket> replying = client.SendMessage(request);
			Assert.Equal("status", Net.Read(stream).Body);
			byte[] reply = new SourceRconPacket(PacketType.Response_Value, "hostname: test") { ID = request.ID }.GetBytes();
			// Ten bytes cover the length field, the ID and half the type, so the client must wait
			// for the rest.
			stream.Write(reply, 0, 10);
			// Frees the test's thread, on which the client's reads go on.
			await Task.Delay(500);
			stream.Write(reply, 10, reply.Length - 10);
			Assert.Equal("hostname: test", (await Net.Within(replying)).Body);

			// A request that no reply answers gives up.
			Assert.Null(await Net.Within(client.SendMessage(new SourceRconPacket(PacketType.ExecCommandOrAuthResponse, "quiet")), 15));
			client.Disconnect();
			listener.Stop();
		}
	}
}
