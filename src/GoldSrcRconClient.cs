/*
 * Talks to a game server's remote console over UDP using a challenge handshake. Connect validates
 * its arguments, caches the host, port, password and plugin token for later reconnects, creates
 * fresh cancellation sources and a UDP socket, then calls Login to request and store a challenge.
 * Only when Login succeeds does the background receive loop start and StartupCheck become true.
 * Every command sent afterwards embeds the cached password and challenge. Disconnect cancels the
 * internal token and closes the socket, and Reconnect pairs Disconnect with a delayed Connect, so
 * receive, login and send failures keep retrying until the plugin's token is cancelled.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin {
    public class GoldSrcRconClient : IRconClient {
        private UdpClient client;
        /// <summary>
        /// Set only while Disconnect runs; Connect, Login, SendMessage and Reconnect all return
        /// early while it is true.
        /// </summary>
        bool Disconnecting = false;
        private readonly ILogger log;

        // Additional CancellationToken for when we disconnect/reconnect and want to stop existing tasks
        private CancellationTokenSource internalTokenSource;
        /// <summary>
        /// Replaced with a new source on every Connect, so cancelling it in Disconnect stops only
        /// work tied to the current connection, including a pending ReceiveAsync.
        /// </summary>
        private CancellationToken internalToken;

        // CancellationToken passed in from the plugin. This source will not be cancelled in the RCON client!
        private CancellationTokenSource startupTokenSource;
        /// <summary>
        /// Linked to the plugin's token, so it is cancelled when that token is; the receive loop,
        /// Reconnect, Login and SendMessage check it to stop for good.
        /// </summary>
        private CancellationToken startupToken;

        public event EventHandler<IRconPacket> RConDataReceived;
        public event EventHandler<EventArgs> RConDisconnected;
        public bool Connected { get; private set; }

        /// <summary>
        /// True only once Login has succeeded and the receive loop has started; Disconnect resets
        /// it in its finally block.
        /// </summary>
        public bool StartupCheck { get; private set; } = false;

        // Cache variables for reconnect
        string Password = "";
        /// <summary>
        /// Filled by Login from the server's reply and placed into every rcon packet that
        /// SendMessage builds.
        /// </summary>
        string Challenge = "";
        IPAddress Host = IPAddress.Loopback;
        int Port = 7777;
        /// <summary>
        /// The unlinked plugin token is kept so Reconnect can pass it back into Connect and use it
        /// for its retry delay.
        /// </summary>
        CancellationToken StartupCancelToken;

        /// <summary>
        /// A null logger falls back to the shared default, so log is never null afterwards.
        /// </summary>
        public GoldSrcRconClient(ILogger log = null) {
            this.log = log;
            if (this.log == null) {
                this.log = Utilities.DefaultLogger;
            }
        }

        /// <summary>
        /// The argument errors thrown below are caught by this method's own handlers and only
        /// logged, so callers never see them and must check Connected or StartupCheck afterwards.
        /// </summary>
        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "") {
            try {
                if (Disconnecting) {
                    log.Error("GoldSrc RCON is disconnecting, not connecting...");
                    return;
                }

                if (string.IsNullOrWhiteSpace(password)) {
                    throw new ArgumentException("Password cannot be null or empty", nameof(password));
                }

                if (port < 1 || port > 65535) {
                    throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
                }

                Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                Port = port;
                Password = password;
                StartupCancelToken = startupCancelToken;
                // New linked and internal sources on each call discard the cancelled state left
                // behind by a previous Disconnect.
                startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                startupToken = startupTokenSource.Token;
                internalTokenSource = new CancellationTokenSource();
                internalToken = internalTokenSource.Token;
                // This UdpClient constructor sets a default remote host, which is why SendAsync
                // later needs no endpoint.
                client = new UdpClient(Host.ToString(), Port);
                Connected = true;
                log.Info($"GoldSrc RCON connected to {Host}:{Port}");

                // Stop here if we didn't login correctly
                if (!await Login()) {
                    log.Error($"GoldSrc RCON failed to login. Disconnecting...");
                    // If Login already called Reconnect itself, that call's Disconnect has
                    // cancelled the internal token, so this second call fails the guard and does
                    // nothing.
                    Reconnect();
                    return;
                }

                // ReceivePackets is async void and is not awaited, so Connect returns without
                // waiting for the loop, and the loop handles its own errors.
                ReceivePackets();
                StartupCheck = true;
            } catch (OperationCanceledException) {
                log.Debug($"GoldSrc RCON connection cancelled");
            } catch (Exception ex) {
                log.Error($"GoldSrc RCON failed to connect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        /// <summary>
        /// Each datagram is parsed and raised through RConDataReceived. Only the internal token is
        /// passed to ReceiveAsync, so Disconnect ends a pending wait at once and lands in the
        /// cancellation handler without a reconnect, while a plugin cancel is noticed at the next
        /// loop check.
        /// </summary>
        private async void ReceivePackets() {
            try {
                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                    UdpReceiveResult receivedData = await client.ReceiveAsync(internalToken);
                    GoldSrcRconPacket packet = GoldSrcRconPacket.Parse(receivedData.Buffer);
                    log.Debug($"GoldSrc RCON received data: {packet}");

                    // Parse returns null for datagrams shorter than four bytes, and those are
                    // dropped.
                    if (packet != null) {
                        RConDataReceived.InvokeSafe(this, packet);
                    }
                }
            } catch (OperationCanceledException) {
                log.Debug($"GoldSrc RCON ReadSocket cancelled");
            } catch (Exception ex) {
                log.Error($"GoldSrc RCON failed to connect:\n{ex.Message}.");
                log.WriteException(ex);
                // Any other socket or parse error tears the connection down and retries it.
                Reconnect();
            }
        }

        /// <summary>
        /// The Disconnecting flag goes up first so the other entry points refuse to run during
        /// teardown. It is cleared only after RConDisconnected handlers have run.
        /// </summary>
        public void Disconnect() {
            try {
                log.Info($"GoldSrc RCON disconnecting...");
                Disconnecting = true;
                // Null-conditional because Disconnect can run before any Connect has created the
                // source.
                internalTokenSource?.Cancel();
                Connected = false;
                client?.Close();
                client = null;
                RConDisconnected.InvokeSafe(this, EventArgs.Empty);
                Disconnecting = false;
                log.Info($"GoldSrc RCON disconnected successfully");
            } catch (OperationCanceledException) {
                log.Debug($"GoldSrc RCON disconnect cancelled");
            } catch (Exception ex) {
                log.Error($"GoldSrc RCON failed to disconnect:\n{ex.Message}");
                log.WriteException(ex);
            } finally {
                // Placed in finally so StartupCheck is false even when teardown throws.
                StartupCheck = false;
            }
        }

        /// <summary>
        /// This method is async void, so callers carry on immediately and its errors are only
        /// logged here. The guard blocks retries during teardown and once either token is
        /// cancelled.
        /// </summary>
        private async void Reconnect() {
            try {
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                    Disconnect();
                    // Waits after Disconnect, whose cancelled token keeps a second Reconnect from starting meanwhile
                    await Task.Delay(5000, StartupCancelToken);
                    // The cached values make each retry use the original arguments, and Connect
                    // creates new token sources, so a later failure can trigger Reconnect again.
                    await Connect(Host, Port, Password, StartupCancelToken);
                }
            } catch (OperationCanceledException) {
                log.Debug($"GoldSrc RCON reconnect cancelled");
            } catch (Exception ex) {
                log.Error($"GoldSrc RCON failed to reconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        /// <summary>
        /// Sends a challenge request and waits for the reply, returning true only when a reply is
        /// parsed. It relies on client, Connected and the tokens that Connect sets, so Connect must
        /// run first. Any error other than cancellation triggers Reconnect before the method
        /// returns false.
        /// </summary>
        public async Task<bool> Login() {
            try {
                if (Disconnecting) {
                    log.Debug("GoldSrc RCON is disconnecting, not logging in...");
                    return false;
                }

                if (!Connected) {
                    log.Debug("GoldSrc RCON not connected when logging in. Not logging in...");
                    return false;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested) {
                    log.Debug($"GoldSrc RCON Login cancelled");
                    return false;
                }

                // Step 1: Get Challenge. Format: "A00_000000FF00FFFFFFFF6368616C6C656E6765207263"
                byte[] message = new GoldSrcRconPacket() {
                    Body = "",
                    Password = Password,
                    PacketType = GoldSrcRconPacket.PacketTypes.getchallenge
                }.GetBytesChallenge();

                log.Debug($"GoldSrc RCON sending login buffer: {message}");
                int bytesSent = await client.SendAsync(message, message.Length);

                // A short UDP send is treated as a failed login rather than retried.
                if (bytesSent != message.Length) {
                    log.Debug("GoldSrc RCON Login byte length did not match.");
                    return false;
                }

                // Step 2: Process Response, cancelled when no challenge comes back within 10 seconds
                using var challengeTimeout = CancellationTokenSource.CreateLinkedTokenSource(startupToken, internalToken);
                challengeTimeout.CancelAfter(10000);
                UdpReceiveResult receivedData = await client.ReceiveAsync(challengeTimeout.Token);
                GoldSrcRconPacket packet = GoldSrcRconPacket.Parse(receivedData.Buffer);
                log.Debug($"GoldSrc RCON received login data: {packet}");

                if (packet != null) {
                    // Format: "challenge rcon 158220418 "
                    Challenge = packet.Body.Substring(15, packet.Body.Length - 17);
                    log.Info($"GoldSrc RCON login successful. Challenge: {Challenge}");
                    return true;
                }
            } catch (OperationCanceledException) {
                log.Debug($"GoldSrc RCON Login cancelled");
                return false;
            } catch (Exception ex) {
                log.Error($"GoldSrc RCON failed to connect:\n{ex.Message}.");
                log.WriteException(ex);
                Reconnect();
                return false;
            }

            // Reached when Parse returned null because the reply was shorter than four bytes.
            return false;
        }

        /// <summary>
        /// The reply is not awaited here; it arrives through the receive loop and RConDataReceived.
        /// </summary>
        public async Task SendMessage(string Message) {
            try {
                if (Disconnecting) {
                    log.Debug($"GoldSrc RCON is disconnecting, not sending message...");
                    return;
                }

                if (!Connected) {
                    log.Debug($"GoldSrc RCON not connected when sending message. Not sending...");
                    return;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested) {
                    log.Debug($"GoldSrc RCON SendMessage cancelled");
                    return;
                }

                // Format: "A01_00000668 65 6C 70 00" -> "help"
                byte[] message = new GoldSrcRconPacket() {
                    Body = Message,
                    Password = Password,
                    PacketType = GoldSrcRconPacket.PacketTypes.rcon,
                    Challenge = Challenge
                }.GetBytes();

                log.Debug($"GoldSrc RCON sending message: {Message}");
                log.Debug($"GoldSrc RCON sending message buffer: {message}");
                int bytesSent = await client.SendAsync(message, message.Length);

                // A partial send is only logged; no retry or reconnect follows.
                if (bytesSent != message.Length) {
                    log.Debug("GoldSrc RCON SendMessage byte length did not match.");
                    return;
                }
            } catch (OperationCanceledException) {
                log.Debug($"GoldSrc RCON SendMessage cancelled");
            } catch (Exception ex) {
                log.Error($"GoldSrc RCON failed to connect:\n{ex.Message}.");
                log.WriteException(ex);
                // Send errors other than cancellation tear down and re-establish the connection.
                Reconnect();
            }
        }
    }
}
