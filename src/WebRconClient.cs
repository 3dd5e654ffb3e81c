using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RCONPlugin {
	/// <summary> Async Web RCON client </summary>
	public class WebRconClient : IRconClient {
		private bool Disconnecting;                 // Whether the client is currently disconnecting
		private ClientWebSocket WebSocketClient;    // The WebSocket client instance
		private readonly ModuleShared.ILogger log;  // Internal logger

		// A cancellation token source for stopping the startup process
		private CancellationTokenSource internalTokenSource;
		private CancellationToken internalToken;
		private CancellationTokenSource startupTokenSource;
		private CancellationToken startupToken;

		/// <summary> Returns whether the WebSocket client is still connected </summary>
		public bool Connected => WebSocketClient?.State == WebSocketState.Open;

		/// <summary> Whether initial startup has been completed without throwing an exception </summary>
		/// <remarks> Used in conjunction with <see cref="Connected"/> to determine if the client is fully functional </remarks>
		public bool StartupCheck { get; private set; }

		/// <summary> Triggered when a RCON packet is received from the WebSocket client </summary>
		public event EventHandler<IRconPacket> RConDataReceived;

		/// <summary> Triggered when a RCON packet is received from the WebSocket client. Used for compatibility </summary>
		public event EventHandler<WebRconPacket> DataReceived;

		/// <summary> Triggered when the RCON client disconnects from the server </summary>
		public event EventHandler<EventArgs> RConDisconnected;

		private IPAddress Host = IPAddress.Loopback; // The remote host to connect to
		private int Port = 7777; // The remote port to connect to
		private string Password = ""; // The password to use when connecting to the remote host
		private CancellationToken StartupCancelToken; // The caller's token, kept for reconnects
		// A semaphore to ensure only one connection attempt is made at a time
		private readonly SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);

		/// <summary> Constructor </summary>
		/// <param name="log"> The logger to use </param>
		public WebRconClient(ModuleShared.ILogger log = null) {
			// Use the provided logger or fallback to the default logger
			this.log = log;
			if (this.log == null) {
				this.log = ModuleShared.Utilities.DefaultLogger;
			}
		}

		/// <summary> Connects to a remote host using the specified parameters and password </summary>
		public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "") {
			try {
				if (Disconnecting) {
					log.Error("Web RCON is disconnecting, not connecting...");
					return;
				}

				// Validate the provided parameters before proceeding
				if (string.IsNullOrWhiteSpace(password)) {
					throw new ArgumentException("Password cannot be null or empty", nameof(password));
				}
				if (port < 1 || port > 65535) {
					throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
				}

				Host = remoteAddress;
				Port = port;
				Password = password;
				StartupCancelToken = startupCancelToken;

				// Create a linked token source that combines the provided token with a new internal token
				startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
				startupToken = startupTokenSource.Token;
				internalTokenSource = new CancellationTokenSource();	// A cancellation token source for stopping the startup process
				internalToken = internalTokenSource.Token;	// Cancellation token

				WebSocketClient = new ClientWebSocket();
				Uri uri = new UriBuilder("ws", Host.ToString(), Port, Password).Uri; // Build the WebSocket URI

				// wait 5 seconds for the client to initialize
				await Task.Delay(5000, startupCancelToken);

				try {
					// Establish the WebSocket connection
					await WebSocketClient.ConnectAsync(uri, startupCancelToken);
				}
				catch (Exception ex) {
					log.Error($"Web RCON failed to connect:\n{ex.Message}.");
					Reconnect();
					return;
				}

				log.Info("Web RCON connected");

				// Start receiving data from the WebSocket
				ReceiveFromSocket();
				StartupCheck = true;
			}
			catch (OperationCanceledException) {
				log.Debug("Web RCON connection cancelled");
			}
			catch (Exception ex) {
				log.Error($"Web RCON failed to connect:\n{ex.Message}");
				log.WriteException(ex);
			}
			finally { // Release the semaphore to allow future connection attempts
				if (ConnectSemaphore.CurrentCount == 0) {
					ConnectSemaphore.Release();
				}
			}
		}

		/// <summary> Asynchronously receives data from the WebSocket client and processes it </summary>
		private async void ReceiveFromSocket() {
			try {
				// Collects the fragments of a message until its last one
				var message = new System.IO.MemoryStream();
				while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
					// Clients buffer is 65K bytes in total
					ArraySegment<byte> buffer = WebSocket.CreateClientBuffer(65535, 65535);

					try {
						WebSocketReceiveResult result = await WebSocketClient.ReceiveAsync(buffer, CancellationToken.None);
						// the server closing the connection is handled like a broken connection
						if (result.MessageType == WebSocketMessageType.Close) throw new WebSocketException("The server closed the connection");
						message.Write(buffer.Array, buffer.Offset, result.Count);

						if (result.EndOfMessage) {
							string resultContent = Encoding.UTF8.GetString(message.ToArray());
							message.SetLength(0);
							if (!string.IsNullOrWhiteSpace(resultContent)) {
								try {
									WebRconPacket responsePacket = JsonConvert.DeserializeObject<WebRconPacket>(resultContent);
									// trigger the event with the received packet
									RConDataReceived.InvokeSafe(this, responsePacket);
									DataReceived.InvokeSafe(this, responsePacket);
								}
								catch (Exception ex) {
									log.Error("Web RCON failed to parse packet. Skipping...");
									log.WriteException(ex);
								}
							}
						}
					}
					catch {
						// the connection is broken, reconnect
						if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
							await Task.Delay(1000); // Wait before attempting to reconnect
							Reconnect(); // Attempt to reconnect to the WebSocket server
						}
						return;
					}
				}
			}
			catch (OperationCanceledException) {
				log.Debug("Web RCON ReadSocket cancelled");
			}
			catch (Exception ex) {
				log.Error($"Web RCON failed to ReadSocket:\n{ex.Message}");
				log.WriteException(ex);
			}
		}

		/// <summary> Disconnects the client from the WebSocket server and releases associated resources </summary>
		public void Disconnect() {
			try {
				log.Info("Web RCON disconnecting...");
				Disconnecting = true;

				internalTokenSource?.Cancel();
				Thread.Sleep(1000);

				try {
					// Attempt to close the WebSocket connection gracefully
					WebSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).UnwrapTask();
				}
				catch { }

				if (WebSocketClient?.State != WebSocketState.Closed) {
					WebSocketClient?.Abort();
				}

				Disconnecting = false;
				// Notify subscribers that the client has disconnected
				RConDisconnected.InvokeSafe(this, EventArgs.Empty);
				log.Info("Web RCON disconnected successfully.");
			}
			catch (OperationCanceledException) {
				log.Debug("Web RCON disconnect cancelled");
			}
			catch (Exception ex) {
				log.Error($"Web RCON failed to disconnect:\n{ex.Message}");
				log.WriteException(ex);
			}
			finally {
				StartupCheck = false;
			}
		}

		/// <summary> Reconnects with specified hostname, port and password </summary>
		private async void Reconnect() {
			try {
				if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
					Disconnect();
					await Connect(Host, Port, Password, StartupCancelToken);
				}
			}
			catch (OperationCanceledException) {
				log.Debug("Web RCON reconnect cancelled");
			}
			catch (Exception ex) {
				log.Error($"Web RCON failed to reconnect:\n{ex.Message}");
				log.WriteException(ex);
			}
		}

		/// <summary> Sends required login packet(s) to log into the server </summary>
		public async Task<bool> Login() => true;

		/// <summary> Constructs and sends a message packet with specified body message through WebSocket </summary>
		public async Task SendMessage(string Message) {
			try {
				if (Disconnecting) {
					log.Debug("Web RCON is disconnecting, not sending message...");
					return;
				}
				if (!Connected) {
					log.Debug("Web RCON not connected when sending message. Not sending...");
					return;
				}
				if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested) {
					log.Debug("Web RCON SendMessage cancelled");
					return;
				}

				WebRconPacket messagePacket = new WebRconPacket { Body = Message };
				// Send the message packet over the WebSocket client connection
				ArraySegment<byte> buffer = new ArraySegment<byte>(messagePacket.GetBytes());
				await WebSocketClient.SendAsync(buffer, WebSocketMessageType.Text, true, internalToken);
			}
			catch (OperationCanceledException) {
				log.Debug("Web RCON SendMessage cancelled");
			}
			catch (Exception ex) {
				log.Error($"Web RCON failed to SendMessage:\n{ex.Message}");
				log.WriteException(ex);
			}
		}
	}
}
