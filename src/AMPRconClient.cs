/*
 * Connects to a game server manager through its web API and a WebSocket stream, and exposes the
 * pair as an RCON client. Connect splits out the user and address, builds an AMPAPI client for
 * http or https and calls Login. Login posts the credentials, keeps the returned session ID and
 * opens the WebSocket stream named after it. A fire-and-forget receive loop then joins text
 * frames, picks out console entries and raises RConDataReceived. SendMessage writes console
 * commands as JSON frames on the same socket. Disconnect closes or aborts the socket and raises
 * RConDisconnected, which the receive loop also raises when the socket stops being open.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;


#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable S1192 // String literals should not be duplicated
#pragma warning disable S109  // Magic numbers should not be used
#pragma warning disable S4487 // Unread "private" fields should be removed

namespace RCONPlugin
{
    /// <summary>
    /// AMP RCON client implementation using WebSocket and Web API
    /// </summary>
    public class AMPRconClient : IRconClient
    {
        /// <summary>
        /// This follows the live WebSocket state, so it turns false by itself when the server
        /// closes the stream, and it is false before Login has created a socket.
        /// </summary>
        public bool Connected => WebSocketClient?.State == WebSocketState.Open;
        /// <summary>
        /// Set this before Connect: it picks https or http for the API and, through Login, wss or
        /// ws for the stream.
        /// </summary>
        public bool SecureMode { get; set; } = true;

        private CancellationTokenSource? internalCancellationTokenSource;
        private CancellationTokenSource? combinedTokenSource;
        private CancellationToken combinedToken;

        private ClientWebSocket? WebSocketClient;
        private AMPAPI? API;

        public event EventHandler<IRconPacket>? RConDataReceived;
        public event EventHandler<EventArgs>? RConDisconnected;
        /// <summary>
        /// This is set while Disconnect runs so that a second call returns early, and Login clears
        /// it once a new stream has opened.
        /// </summary>
        private bool Disconnecting = false;

        /// <summary>
        /// True only after Connect's Login has both authenticated and opened the stream; Disconnect
        /// resets it.
        /// </summary>
        public bool StartupCheck { get; private set; }

        private string Username { get; set; } = "";
        private string Password { get; set; } = "";
        public async Task Connect(IPAddress hostname, int port, string password, CancellationToken startupCancelToken, string username)
        {
            var r = new Regex(@"^(.+?)@(.+)$");
            var match = r.Match($"{username}@{hostname}");

            internalCancellationTokenSource = new CancellationTokenSource();
            var InternalToken = internalCancellationTokenSource.Token;

            combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken, InternalToken);
            combinedToken = combinedTokenSource.Token;

            // On a failed match Connect returns with no API client and StartupCheck unchanged;
            // Login needs API, so it must follow a successful match.
            if (match.Success)
            {
                Username = match.Groups[1].Value;
                Password = password;
                hostname = IPAddress.Parse(match.Groups[2].Value);
            }
            else
                return;


            API = new AMPAPI(new UriBuilder(SecureMode ? "https" : "http", hostname.ToString(), port).Uri);

            StartupCheck = await Login();
        }

        public void Disconnect()
        {
            try
            {
                if (!Connected || Disconnecting) return;
                Disconnecting = true;

                // This asks for a normal close of the sending side. If the socket is still not
                // Closed afterwards, it is aborted and the flag is cleared.
                WebSocketClient!.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).UnwrapTask();

                if (WebSocketClient.State != WebSocketState.Closed)
                {
                    WebSocketClient.Abort(); // not very clean
                    Disconnecting = false;
                }

                // Waits one second before announcing the disconnect, and blocks the calling thread
                // while it waits.
                Thread.Sleep(1000);

                RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Utilities.DefaultLogger?.Error($"Error disconnecting from AMP RCON: {e.Message}");
            }
            finally
            {
                // This runs on every path, including the early return, so StartupCheck is false
                // after any call.
                StartupCheck = false;
            }
        }

        /// <summary>
        /// Posts the stored credentials with an empty token and rememberMe false, then reads the
        /// outcome from the reply's "success" field.
        /// </summary>
        public async Task<bool> Login()
        {
            var ret = await API!.Core.Login(Username, Password, string.Empty, false);
            if (ret.Value<bool>("success"))
            {
                // The session ID authenticates later API posts and also names the stream path.
                API.LoginToken = ret.Value<string>("sessionID");

                WebSocketClient = new ClientWebSocket();

                try
                {
                    // The stream address mirrors the API: http gives ws and any other scheme gives
                    // wss, on the same host and port, with path /stream/{sessionID}.
                    var u = new UriBuilder(API.BaseURI.Scheme == "http" ? "ws" : "wss", API.BaseURI.Host, API.BaseURI.Port, "/stream/" + API.LoginToken).Uri;
                    WebSocketClient.Options.SetRequestHeader("Origin", $"{API.BaseURI.Scheme}://{API.BaseURI.Host}:{API.BaseURI.Port}");
                    WebSocketClient.Options.SetRequestHeader("Sec-WebSocket-Extensions", "client_max_window_bits");
                    WebSocketClient.Options.SetRequestHeader("Pragma", "no-cache");
                    WebSocketClient.Options.SetRequestHeader("Cache-Control", "no-cache");
                    await WebSocketClient.ConnectAsync(u, CancellationToken.None);
                    Disconnecting = false;
                    // Not awaited, so the receive loop runs on its own while Login returns true.
                    ReceiveFromSocket();
                    return true;
                }
                catch (Exception e)
                {
                    Utilities.DefaultLogger?.Error($"Error connecting to AMP RCON stream: {e.Message}");
                    // A failed stream connect returns false here, and an unsuccessful login
                    // returns false below; neither throws.
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Loops until the socket leaves the Open state. Receive errors are logged and the loop
        /// tries again, and the disconnect event fires once the loop ends.
        /// </summary>
        private async void ReceiveFromSocket()
        {
            var message = new System.IO.MemoryStream(); // the fragments of a message until its last one
            while (WebSocketClient!.State == WebSocketState.Open)
            {
                // Each receive gets a fresh 65535-byte buffer, and longer messages arrive as
                // several fragments that the stream joins.
                var buffer = WebSocket.CreateClientBuffer(65535, 65535);
                try
                {
                    var response = await WebSocketClient.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer.Array!, buffer.Offset, response.Count);
                    if (response.EndOfMessage)
                    {
                        var p = Encoding.UTF8.GetString(message.ToArray());
                        // Resetting the stream makes the next message start empty, and blank
                        // messages are dropped.
                        message.SetLength(0);
                        if (!string.IsNullOrWhiteSpace(p))
                            ProcessMessage(p);
                    }
                }
                catch (Exception e)
                {
                    Utilities.DefaultLogger?.Error($"Error receiving from AMP RCON: {e.Message}");
                }
            }
            RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
        }

        private void ProcessMessage(string data)
        {
            // Every frame is read as this pushed-message JSON. Only console entries from the
            // GSMyAdmin source are forwarded, with their parameters turned back into text as the
            // packet body.
            var msg = JsonConvert.DeserializeObject<PushedMessage<ConsoleEntry>>(data);
            if (msg!.Source == "GSMyAdmin" && msg.Message == "ConsoleEntry")
            {
                RConDataReceived?.Invoke(this, new AMPRconPacket() { Body = msg.Parameters.ToString() });
            }
        }

        public async Task SendMessage(string Message)
        {
            // Does nothing when the stream is not open, and reports no error.
            if (Connected)
            {
                // The command goes over the stream, not the HTTP API, and its sessionid is a fresh
                // 32-hex-digit GUID for each message rather than LoginToken.
                var p = new
                {
                    module = "Core",
                    method = "SendConsoleMessage",
                    sessionid = Guid.NewGuid().ToString("N"),
                    parameters = new { message = Message }
                };

                var msg = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(p));

                var Data = new ArraySegment<byte>(msg);
                await WebSocketClient!.SendAsync(Data, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
    }
}
