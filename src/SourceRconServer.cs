/*
 * Runs a TCP remote-console server that speaks the Source RCON framing. Start opens the listener,
 * and each accepted connection runs in its own accept callback, which sets up the next accept
 * before it loops over that client's packets. Every connection gets a RconClientSession stored in
 * a shared dictionary by ClientID. The session writes replies, tracks login and is closed by a
 * timer if login does not happen in time. Packets other than Auth or Upgrade_Connection close
 * unauthenticated sessions, and an upgrade replaces both the read stream and the session's write
 * stream with a TLS stream.
 */
using ModuleShared;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace RCONPlugin
{
	public class SourceRconServer : IRconServer
	{
		public IPAddress IPBinding { get; set; }
		public int Port { get; set; }
		public string Password { get; set; }
		public bool ConformantMode { get; set; }
		public bool EnableRCONS { get; set; }
		public string RCONSCertificatePath { get; set; } = "";
		public string RCONSCertificatePassword { get; set; } = "";
		public bool RequireSecureConnection { get; set; }

		public event EventHandler<SourceRconPacket> DataReceived;
		public event EventHandler<SourceRconPacket> RConDataReceived;
		public event EventHandler<CommandExecEventArgs> CommandExecuted;
		public event EventHandler<SessionEventArgs> AuthenticationFailure;
		public event EventHandler<SessionEventArgs> AuthenticationSuccess;

		public IRconAuthProvider AuthProvider { get; set; }

		private TcpListener tcp;
		/// <summary>
		/// Cleared by Stop; both the accept chain and every client read loop check it.
		/// </summary>
		private bool listening;
		private const int MaxPacketLen = 262144;
		private const int MaxFailedAttempts = 5;

		/// <summary>
		/// Keyed by ClientID; Broadcast reads it from other threads while accept callbacks add and
		/// remove entries.
		/// </summary>
		private readonly ConcurrentDictionary<int, RconClientSession> Sessions;

		public SourceRconServer()
		{
			Sessions = new ConcurrentDictionary<int, RconClientSession>();
			IPBinding = IPAddress.Any;
			Port = 27015;
		}

		public void Start()
		{
			if (RequireSecureConnection && EnableRCONS == false)
			{
				throw new InvalidOperationException("RCONS must be enabled to require a secure connection.");
			}
			// A second Start while already listening is ignored.
			if (listening)
			{
				return;
			}
			tcp = new TcpListener(IPBinding, Port);
			try
			{
				tcp.Start();
				listening = true;
				WaitNextClient();
			}
			catch (Exception ex)
			{
				// Listener failures are logged rather than thrown, so Start returns normally even
				// when the port cannot be bound.
				Utilities.DefaultLogger.Error($"Unable to start RCON server : {ex.Message}");
			}
		}

		private void WaitNextClient()
		{
			if (!listening)
			{
				return;
			}
			// The listener is passed as state so the callback can finish the accept on the same
			// instance. An accept that completes at once runs its callback on the calling thread, so
			// it starts from the pool, or a waiting client would block the read loop of the last one.
			System.Threading.Tasks.Task.Run(() => tcp.BeginAcceptTcpClient(HandleNextClient, tcp));
		}

		public void Broadcast(SourceRconPacket packet)
		{
			// Only sessions that have logged in receive the packet.
			Sessions.Values.Where(s => s.Authenticated).ForEach(s =>
			{
				s.SendPacket(packet);
			});
		}

		private void HandleNextClient(IAsyncResult result)
		{
			// Stop ends the pending accept with this callback; the stopped listener can't finish it.
			if (!listening)
			{
				return;
			}
			TcpClient client = (result.AsyncState as TcpListener).EndAcceptTcpClient(result);
			NetworkStream inputStream = client.GetStream();
			System.IO.Stream ReadStream = inputStream; // Only switches in RCONS
			// The next accept is started before this callback enters its blocking read loop, so
			// several clients are served at the same time.
			WaitNextClient();

			RconClientSession session;
			// Wait until we have a unique ID for the session
			do
			{
				// Each construction takes a new ClientID from the session counter, so a collision
				// simply retries with the next number.
				session = new RconClientSession(inputStream, client, client.Client.RemoteEndPoint as IPEndPoint);
			} while (!Sessions.TryAdd(session.ClientID, session));

			try
			{
				while (client.Connected && listening)
				{
					var lenBuf = new byte[4];
					try
					{
						ReadStream.ReadExactly(lenBuf, 0, 4);
					}
					catch
					{
						// Request timed out, socket closed, whatever
						break;
					}
					// The length counts ID, type, body and terminating nulls, but not the four
					// prefix bytes themselves.
					int len = BitConverter.ToInt32(lenBuf, 0);
					// Anything above 256 KiB closes the connection without a reply.
					if (len > MaxPacketLen) // max packet size
					{
						client.Close();
						return;
					}
					byte[] buffer = new byte[len];
					ReadStream.ReadExactly(buffer, 0, len);
					if (buffer.Length == 0)
					{
						// An empty packet ends the session
						return;
					}

					// In this mode one extra byte past the counted length is read and thrown away.
					if (ConformantMode)
					{
						ReadStream.ReadByte(); // read last null byte in the packet since it is formatted incorrectly
					}

					if (SourceRconPacket.TryParse(buffer, out SourceRconPacket packet))
					{
						DataReceived.InvokeSafe(this, packet);
						RConDataReceived.InvokeSafe(this, packet);
						// ReadStream is passed by reference so that an upgrade replaces it, and
						// later reads in this loop go through TLS.
						HandlePacket(packet, session, ref ReadStream);
						// Checked after HandlePacket, so the packet that completes login also sets
						// LastPacketReceived.
						if (session.Authenticated)
						{
							session.LastPacketReceived = DateTime.UtcNow;
						}
					}
				}
				return;
			}
			catch (Exception ex)
			{
				Utilities.DefaultLogger.WriteExceptionDebug(ex);
				return;
			}
			finally
			{
				// Runs on every exit path, so a session that ended for any reason is taken out of
				// the dictionary and stops receiving broadcasts.
				session.End();
				Sessions.TryRemove(session.ClientID, out session);
				if (client.Connected)
				{
					client.Close();
				}
			}
		}

		private void HandlePacket(SourceRconPacket packet, RconClientSession session, ref System.IO.Stream ReadStream)
		{
			// Auth and upgrade requests are the only packets accepted before login; anything else
			// closes the connection, which ends the read loop.
			if (packet.Type != SourceRconPacket.PacketType.Auth &&
				packet.Type != SourceRconPacket.PacketType.Upgrade_Connection &&
				!session.Authenticated)
			{
				session.End();
				return;
			}
			switch (packet.Type)
			{
				case SourceRconPacket.PacketType.Auth:
					// With RequireSecureConnection set, a login over plain TCP closes the session
					// before the password is checked.
					if (RequireSecureConnection && !session.IsSecure)
					{
						session.End();
						return;
					}
					HandleLogin(packet, session);
					break;
				case SourceRconPacket.PacketType.ExecCommandOrAuthResponse:
					HandleExecCommand(packet, session);
					break;
				case SourceRconPacket.PacketType.Upgrade_Connection:
					if (!EnableRCONS)
					{
						// The request is ignored without a reply when RCONS is off.
						return;
					}
					ReadStream = UpgradeConnection(session, ReadStream);
					break;
			}
		}

		private System.IO.Stream UpgradeConnection(RconClientSession session, System.IO.Stream OriginalStream)
		{
			// The true argument leaves the NetworkStream open when the SslStream is disposed.
			SslStream ssl = new SslStream(OriginalStream, true);
			X509Certificate cert = new X509Certificate(RCONSCertificatePath, RCONSCertificatePassword); // Parse certificate
			// The client starts its TLS handshake once it reads Upgrade_Accepted.
			session.Upgrade(ssl);
			// Blocks this client's read loop until the TLS handshake completes; if it throws, the
			// exception reaches the read loop's catch and the session ends.
			ssl.AuthenticateAsServer(cert);
			return ssl;
		}

		private void HandleExecCommand(SourceRconPacket packet, RconClientSession session)
		{
			CommandExecuted.InvokeSafe(this, new CommandExecEventArgs(packet, session));
		}
		private void HandleLogin(SourceRconPacket packet, RconClientSession session)
		{
			// When an AuthProvider is set, it alone decides; the body is compared to Password only
			// when there is none.
			var isAuthenticated = AuthProvider?.Validate(packet.Body, session.RemoteEndpoint) ?? packet.Body == Password; // Check the password
			if (isAuthenticated)
			{
				session.AuthAttempts = 0;
				session.Authenticated = true;
				// The auth response goes out before the welcome text, and both carry the request's
				// ID.
				session.ReplyWithAuthResponse(packet, "No text body");
				session.ReplyToPacket(packet, $"Welcome User {packet.ID}");
				AuthenticationSuccess.InvokeSafe(this, new SessionEventArgs(session));
			}
			else
			{
				session.AuthAttempts += 1;
				// A failed login is answered with ID -1, which a client can tell apart from the ID
				// it sent.
				session.SendPacket(new SourceRconPacket() { Type = SourceRconPacket.PacketType.ExecCommandOrAuthResponse, ID = -1, Body = "" });
				AuthenticationFailure.InvokeSafe(this, new SessionEventArgs(session));
				// Because the test is greater-than, the sixth failure closes the connection and
				// the first five leave it open.
				if (session.AuthAttempts > MaxFailedAttempts)
				{
					session.End();
				}
			}
		}

		public void Stop()
		{
			if (!listening)
			{
				return;
			}
			// Open client connections are not closed here; their read loops see the cleared flag
			// only after their current read returns.
			listening = false;
			tcp.Stop();
		}

		public class SessionEventArgs : EventArgs
		{
			public RconClientSession Session { get; private set; }
			public SessionEventArgs(RconClientSession Session)
			{
				this.Session = Session;
			}
		}

		public class CommandExecEventArgs : EventArgs
		{
			public SourceRconPacket Packet { get; private set; }
			public RconClientSession Session { get; private set; }
			public CommandExecEventArgs(SourceRconPacket Packet, RconClientSession Session)
			{
				this.Packet = Packet;
				this.Session = Session;
			}
		}

		public class RconClientSession
		{
			/// <summary>
			/// Incremented for every session constructed, including ones rejected for a duplicate
			/// ID.
			/// </summary>
			private static volatile int LastClientID = 0;
			/// <summary>
			/// In milliseconds; read by the timeout thread that the constructor starts.
			/// </summary>
			public int MaxClientAuthTime { get; set; } = 10 * 1000; // 10 secs
			private volatile bool _Authenticated;
			public bool Authenticated { get { return _Authenticated; } set { _Authenticated = value; } }
			private NetworkStream OriginalStream { get; set; }
			/// <summary>
			/// Starts as the network stream and becomes the TLS stream after Upgrade; every reply
			/// goes through it.
			/// </summary>
			private System.IO.Stream WriteStream { get; set; }
			private TcpClient Client { get; set; }
			public int ClientID { get; private set; }
			public bool IsSecure { get; private set; }
			public int AuthAttempts { get; set; }
			public DateTime ConnectTime { get; private set; }
			/// <summary>
			/// Keeps its default until the first packet received after login, so before that
			/// TimeSinceLastActivity is measured from DateTime.MinValue.
			/// </summary>
			public DateTime LastPacketReceived { get; set; }
			public TimeSpan SessionLength { get { return DateTime.UtcNow.Subtract(ConnectTime); } }
			public TimeSpan TimeSinceLastActivity { get { return DateTime.UtcNow.Subtract(LastPacketReceived); } }
			public IPEndPoint RemoteEndpoint { get; private set; }
			public RconClientSession(NetworkStream stream, TcpClient client, IPEndPoint endpoint)
			{
				OriginalStream = stream;
				Client = client;
				RemoteEndpoint = endpoint;
				WriteStream = OriginalStream;
				ClientID = Interlocked.Increment(ref LastClientID) - 1;
				ConnectTime = DateTime.UtcNow;
				// A dedicated thread per session sleeps for the login window and closes the client
				// if login has not succeeded by then.
				new Thread(() =>
				{
					Thread.Sleep(MaxClientAuthTime);
					if (!Authenticated)
					{
						// Timed out without authenticating.
						End();
					}
				}).Start();
			}
			public void SendPacket(SourceRconPacket Packet)
			{
				byte[] BytesToWrite = Packet.GetBytes();
				try
				{
					// Broadcast and the client's own thread write to the same stream.
					lock (this)
					{
						WriteStream.Write(BytesToWrite, 0, BytesToWrite.Length);
					}
				}
				catch (Exception ex)
				{
					// A failed write closes the connection instead of throwing to the caller, so
					// Broadcast goes on to the remaining sessions.
					Utilities.DefaultLogger.Error($"Unable to write RCON packet : {ex}");
					Client.Close();
				}
			}
			public void ReplyToPacket(SourceRconPacket ReplyTo, string Body)
			{
				// Replies reuse the request ID so the client can match them to what it sent.
				var pkt = new SourceRconPacket()
				{
					ID = ReplyTo.ID,
					Type = SourceRconPacket.PacketType.Response_Value,
					Body = Body
				};
				SendPacket(pkt);
			}

			internal void ReplyWithAuthResponse(SourceRconPacket ReplyTo, string Body)
			{
				var pkt = new SourceRconPacket()
				{
					ID = ReplyTo.ID,
					Type = SourceRconPacket.PacketType.ExecCommandOrAuthResponse,
					Body = null
				};
				SendPacket(pkt);
			}

			internal void End()
			{
				Client.Close();
			}

			internal void Upgrade(System.IO.Stream CryptoStream)
			{
				// The acceptance packet is written to the current stream before writes switch to
				// CryptoStream, so only later replies go through it.
				SendPacket(new SourceRconPacket()
				{
					Type = SourceRconPacket.PacketType.Upgrade_Accepted,
					ID = 0,
					Body = ""
				});
				WriteStream = CryptoStream;
				IsSecure = true;
			}
		}
	}
}
