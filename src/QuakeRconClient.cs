/*
 * Sends remote-console commands to a Quake-style server over UDP, putting the password in every
 * datagram instead of using a login step. Connect validates its arguments, caches them for
 * reconnects, creates fresh cancellation sources and a UDP socket, then starts the receive loop at
 * once and sets StartupCheck. Disconnect cancels the internal token and closes the socket. Receive
 * and send errors go through Reconnect, which disconnects and calls Connect again with the cached
 * values until the plugin's token is cancelled.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin {
    public class QuakeRconClient : IRconClient {
        private UdpClient client;
        /// <summary>
        /// Set only while Disconnect runs; Connect, SendMessage and Reconnect return early while it
        /// is true.
        /// </summary>
        bool Disconnecting = false;
        private readonly ILogger log;

        // Additional CancellationToken for when we disconnect/reconnect and want to stop existing tasks
        private CancellationTokenSource internalTokenSource;
        /// <summary>
        /// Recreated by each Connect, so a Disconnect cancels only the current connection's receive
        /// wait.
        /// </summary>
        private CancellationToken internalToken;

        // CancellationToken passed in from the plugin. This source will not be cancelled in the RCON client!
        private CancellationTokenSource startupTokenSource;
        private CancellationToken startupToken;

        public event EventHandler<IRconPacket> RConDataReceived;
        public event EventHandler<EventArgs> RConDisconnected;
        public bool Connected { get; private set; }

        /// <summary>
        /// Becomes true right after the socket is created and the receive loop started, since no
        /// login step exists; Disconnect clears it.
        /// </summary>
        public bool StartupCheck { get; private set; } = false;

        // Cache variables for reconnect
        string Password = "";
        IPAddress Host = IPAddress.Loopback;
        int Port = 7777;
        /// <summary>
        /// The unlinked plugin token is kept so Reconnect can hand it back to Connect.
        /// </summary>
        CancellationToken StartupCancelToken;

        public QuakeRconClient(ILogger log = null) {
            this.log = log;
            if (this.log == null) {
                this.log = Utilities.DefaultLogger;
            }
        }

        /// <summary>
        /// Argument errors thrown below are caught and only logged, so callers must check Connected
        /// or StartupCheck. With no handshake, success only means a local UDP socket exists; it
        /// gives no sign yet that the server is reachable.
        /// </summary>
        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "") {
            try {
                if (Disconnecting) {
                    log.Error("Quake RCON is disconnecting, not connecting...");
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
                startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                startupToken = startupTokenSource.Token;
                internalTokenSource = new CancellationTokenSource();
                internalToken = internalTokenSource.Token;
                // This constructor fixes the default remote endpoint, so SendAsync can be called
                // with just the buffer.
                client = new UdpClient(Host.ToString(), Port);
                Connected = true;
                log.Info($"Quake RCON connected to {Host}:{Port}");
                // ReceivePackets is async void and is not awaited; its failures are handled inside
                // the loop.
                ReceivePackets();
                StartupCheck = true;
            } catch (OperationCanceledException) {
                log.Debug($"Quake RCON connection cancelled");
            } catch (Exception ex) {
                log.Error($"Quake RCON failed to connect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        private async void ReceivePackets() {
            try {
                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                    // Only the internal token reaches ReceiveAsync, so Disconnect ends a pending
                    // wait at once, while plugin cancellation is noticed at the next loop check.
                    UdpReceiveResult receivedData = await client.ReceiveAsync(internalToken);
                    QuakeRconPacket packet = QuakeRconPacket.Parse(receivedData.Buffer);

                    // Sometimes a null packet is received, and I don't know why. Still listening for packets seems to work though.
                    if (packet != null) {
                        RConDataReceived.InvokeSafe(this, packet);
                    }
                }
            } catch (OperationCanceledException) {
                log.Debug($"Quake RCON ReadSocket cancelled");
            } catch (Exception ex) {
                log.Error($"Quake RCON failed to connect:\n{ex.Message}.");
                log.WriteException(ex);
                // Errors other than cancellation trigger a full disconnect and reconnect.
                Reconnect();
            }
        }

        /// <summary>
        /// The Disconnecting flag blocks the other entry points while the token is cancelled and
        /// the socket closed, and is cleared after RConDisconnected handlers have run. StartupCheck
        /// is cleared in finally even if teardown throws.
        /// </summary>
        public void Disconnect() {
            try {
                log.Info($"Quake RCON disconnecting...");
                Disconnecting = true;
                internalTokenSource?.Cancel();
                Connected = false;
                client?.Close();
                client = null;
                RConDisconnected.InvokeSafe(this, EventArgs.Empty);
                Disconnecting = false;
                log.Info($"Quake RCON disconnected successfully.");
            } catch (OperationCanceledException) {
                log.Debug($"Quake RCON disconnect cancelled");
            } catch (Exception ex) {
                log.Error($"Quake RCON failed to connect:\n{ex.Message}");
                log.WriteException(ex);
            } finally {
                StartupCheck = false;
            }
        }

        /// <summary>
        /// Disconnect cancels the internal token first, so any further Reconnect that arrives
        /// before Connect builds new sources fails the guard and does nothing. No delay comes
        /// before Connect runs again.
        /// </summary>
        private async void Reconnect() {
            try {
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested) {
                    Disconnect();
                    await Connect(Host, Port, Password, StartupCancelToken);
                }
            } catch (OperationCanceledException) {
                log.Debug($"Quake RCON reconnect cancelled");
            } catch (Exception ex) {
                log.Error($"Quake RCON failed to reconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        public async Task<bool> Login() {
            // Quake has no concept of "logging in" over RCON. We just need to append the password to each message.
            // Return true so we can keep RCON logic and settings the same as Source/GoldSrc.
            return true;
        }

        /// <summary>
        /// Wraps the command and the cached password into an rcon datagram and sends it; replies
        /// arrive separately through the receive loop.
        /// </summary>
        public async Task SendMessage(string Message) {
            try {
                if (Disconnecting) {
                    log.Debug($"Quake RCON is disconnecting, not sending message...");
                    return;
                }

                if (!Connected) {
                    log.Debug($"Quake RCON not connected when sending message. Not sending...");
                    return;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested) {
                    log.Debug($"Quake RCON SendMessage cancelled");
                    return;
                }

                // Quake allows multiple types of packets. The client is supposed to detect the packet type based on the first character.
                byte[] message = new QuakeRconPacket() {
                    Body = Message,
                    Password = Password,
                    PacketType = QuakeRconPacket.PacketTypes.rcon
                }.GetBytes();

                int bytesSent = await client.SendAsync(message, message.Length);

                // A short send is only logged, without retry.
                if (bytesSent != message.Length) {
                    log.Debug("Quake RCON SendMessage byte length did not match.");
                    return;
                }
            } catch (OperationCanceledException) {
                log.Debug($"Quake RCON SendMessage cancelled");
            } catch (Exception ex) {
                log.Error($"Quake RCON failed to connect:\n{ex.Message}.");
                log.WriteException(ex);
                // Send errors other than cancellation rebuild the connection.
                Reconnect();
            }
        }
    }
}
