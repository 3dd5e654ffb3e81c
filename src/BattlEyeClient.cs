/*
 * Speaks the BattlEye RCON protocol over UDP, turning datagrams into BattlEyePacket events and
 * commands into packets. Connect validates its input, resets the shared packet counter and opens a
 * UdpClient aimed at the server. It then starts the ReadSocket loop and, after fixed delays, runs
 * Login, which waits briefly for a login reply routed through DataReceived. ReadSocket raises both
 * packet events, acknowledges server messages and, on a socket error, calls Reconnect, which runs
 * Disconnect and then Connect. Two cancellation tokens gate the steps: one linked to the caller's
 * startup token and one that Disconnect cancels. The Disconnecting flag also holds back sends,
 * logins and reconnects during teardown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

#pragma warning disable S109  // Magic numbers should not be used
#pragma warning disable S1192 // String literals should not be duplicated
#pragma warning disable S125  // Sections of code should not be commented out

namespace RCONPlugin
{
    /// <summary>
    /// BattlEye RCON client implementation
    /// </summary>
    public class BattlEyeClient : IRconClient
    {
        private UdpClient? client;
        private bool Disconnecting;
        private readonly ILogger log;
        /// <summary>
        /// Set as soon as the UdpClient exists, before any reply, so it means the socket is open,
        /// not that the server answered.
        /// </summary>
        public bool Connected { get; private set; }

        private CancellationTokenSource? internalTokenSource;
        /// <summary>
        /// Each Connect makes a new one, and Disconnect cancels it to stop the read loop and block
        /// sends.
        /// </summary>
        private CancellationToken internalToken;

        /// <summary>
        /// Linked to the caller's token, so cancelling the caller also stops the delays, the
        /// semaphore wait and the login wait.
        /// </summary>
        private CancellationTokenSource? startupTokenSource;
        private CancellationToken startupToken;

        public bool StartupCheck { get; private set; }

        /// <summary>
        /// These keep the last Connect arguments so that Reconnect can repeat the call with them.
        /// </summary>
        private string Password = "";
        private IPAddress Host = IPAddress.Loopback;
        private int Port = 7777;
        private CancellationToken StartupCancelToken;

        /// <summary>
        /// Lets one Connect run at a time; a second caller waits until the first finishes,
        /// including its six seconds of delays.
        /// </summary>
        private readonly SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// BattlEyeClient_AwaitingLogin completes this with the server's login verdict.
        /// </summary>
        private TaskCompletionSource<bool>? LoginTcs;

        public BattlEyeClient(ILogger? log = null)
        {
            this.log = log ?? Utilities.DefaultLogger!;
        }

        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
        {
            var semaphoreTaken = false;
            try
            {
                // Validation errors are thrown inside the try and caught by the general catch, so
                // the caller only sees them in the log, never as an exception.
                if (string.IsNullOrWhiteSpace(password))
                    throw new ArgumentException("Password cannot be null or empty", nameof(password));

                if (port < 1 || port > 65535)
                    throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");

                Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                Port = port;
                Password = password;
                StartupCancelToken = startupCancelToken;

                // Each call makes new token sources, so a Disconnect that ran before this Connect
                // does not leave the new loop cancelled.
                startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                startupToken = startupTokenSource.Token;

                internalTokenSource = new CancellationTokenSource();
                internalToken = internalTokenSource.Token;

                // If this wait is cancelled, semaphoreTaken stays false and finally releases
                // nothing.
                await ConnectSemaphore.WaitAsync(startupToken); // thread safety
                semaphoreTaken = true;

                // Each new session numbers its command IDs from the start again.
                BattlEyePacket.ResetID();

                // its just a UDP socket, but since the connection itself is stateful, we can't exactly just say it connected...

                // just an aside - UdpClient is pretty bad. esp when you need to stop the socket.
                // a normal socket is what it should be using behind the scenes, not a udp one.

                client = new UdpClient(Host.ToString(), Port);

                // UDP has no handshake, so the client counts as connected as soon as the socket
                // exists.
                Connected = true;
                log.Debug($"BattlEye RCON connected successfully");
                // The login packet goes out about six seconds after the socket opens: one second
                // before ReadSocket starts and five more after that.
                await Task.Delay(1000, startupToken);
                ReadSocket();

                var loginStatus = false;
                await Task.Delay(5000, startupToken); // keep it sane by delaying a bit
                // Cancellation during the delays throws OperationCanceledException, which the
                // catch below handles.
                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    loginStatus = await Login();

                if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    if (!loginStatus)
                    {
                        log.Error($"BattlEye RCON failed to login...");
                        return; //DO NOT DISCONNECT ON FAILED LOGIN. Server manager will stop pinging and look for an open port during a dirty shutdown
                    }

                    log.Info("BattlEye RCON logged in successfully");
                    // Set only when the login succeeded and neither token was cancelled in the
                    // meantime.
                    StartupCheck = true;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"BattlEye RCON connection cancelled");
            }
            catch (Exception e)
            {
                log.Error($"BattlEye RCON failed to connect:\n{e.Message}");
                log.WriteException(e);
            }
            finally
            {
                if (semaphoreTaken)
                    ConnectSemaphore.Release();
            }
        }

        public event EventHandler<BattlEyePacket>? DataReceived;

        public void Disconnect()
        {
            try
            {
                log.Info($"BattlEye RCON disconnecting...");
                Disconnecting = true;

                // Cancelling first lets the read loop and SendPacket see the stop. Closing the
                // client after the pause is what ends a receive that is already waiting, because
                // the token is only checked between datagrams.
                internalTokenSource?.Cancel();

                Thread.Sleep(1000);

                if (Connected)
                {
                    try
                    {
                        client?.Close();
                        Connected = false;
                    }
                    catch
                    {
                        log.Debug($"BattlEye RCON failed to disconnect");
                    }

                    // Fires only if the client was connected, so a second Disconnect raises
                    // nothing.
                    RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
                }
                Disconnecting = false;
                log.Info($"BattlEye RCON disconnected successfully");
            }
            catch (OperationCanceledException)
            {
                log.Debug($"BattlEye RCON disconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"BattlEye RCON failed to disconnect:\n{e.Message}");
                log.WriteException(e);
            }
            finally
            {
                StartupCheck = false;
            }
        }

        /// <summary>
        /// Skipped during teardown or after cancellation. Disconnect must run before Connect
        /// because it cancels the current internal token, and Connect then makes a new one, so the
        /// new read loop is not stopped. The username is left at its default.
        /// </summary>
        private async void Reconnect()
        {
            try
            {
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    Disconnect();
                    await Connect(Host, Port, Password, StartupCancelToken);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"BattlEye RCON reconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"BattlEye RCON failed to reconnect:\n{e.Message}");
                log.WriteException(e);
            }
        }

        /// <summary>
        /// The ID comes from the public constructor, so each command takes the next value of the
        /// shared counter.
        /// </summary>
        public Task SendMessage(string Message)
        {
            return SendPacket(new BattlEyePacket
            {
                Type = BattlEyePacket.PacketType.CommandSend,
                Body = Message,
            });
        }


        /// <summary>
        /// Skips sending without error while disconnecting, before connecting, or after
        /// cancellation. Send errors are logged and never thrown to the caller. The datagram goes
        /// to the address the UdpClient was created with.
        /// </summary>
        private async Task SendPacket(BattlEyePacket data)
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug($"BattlEye RCON is disconnecting, not sending message...");
                    return;
                }

                if (!Connected)
                {
                    log.Debug($"BattlEye RCON not connected when sending message. Not sending...");
                    return;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug($"BattlEye RCON SendMessage cancelled");
                    return;
                }

                var bytes = data.GetBytes();
                await client!.SendAsync(bytes, bytes.Length);
            }
            catch (OperationCanceledException)
            {
                log.Debug($"BattlEye RCON SendMessage cancelled");
            }
            catch (Exception e)
            {
                log.Error($"BattlEye RCON failed to SendMessage:\n{e.Message}");
                log.WriteException(e);
            }
        }

        /// <summary>
        /// Returns true only when a LoginSuccess reply arrives within 500 ms. Teardown, no
        /// connection, cancellation, a LoginFailed reply or no reply all give false.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug($"BattlEye RCON is disconnecting, not logging in...");
                    return false;
                }

                if (!Connected)
                {
                    log.Error($"BattlEye RCON not connected, cannot login...");
                    return false;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug($"BattlEye RCON Login cancelled");
                    return false;
                }

                log.Debug($"BattlEye RCON sending login request...");

                bool result = false;
                // Each attempt gets a new completion source, and the handler is attached before
                // the packet is sent so that a quick reply is not missed.
                LoginTcs = new TaskCompletionSource<bool>();

                DataReceived += BattlEyeClient_AwaitingLogin;
                try
                {
                    // Login packets carry no sequence ID, so this packet does not advance the
                    // counter.
                    await SendPacket(new BattlEyePacket(false)
                    {
                        Type = BattlEyePacket.PacketType.Login,
                        Body = Password,
                    });
                }
                catch
                {
                    log.Debug($"BattlEye RCON was unable to send login packet. not logging in...");
                    LoginTcs.TrySetResult(false);
                    DataReceived -= BattlEyeClient_AwaitingLogin;
                    return false;
                }

                // If startupToken is cancelled, the delay task ends cancelled and WhenAny returns
                // it without throwing, so Login unhooks the handler and returns false.
                if (await Task.WhenAny(LoginTcs.Task, Task.Delay(500, startupToken)) == LoginTcs.Task)
                    result = await LoginTcs.Task;
                else
                    DataReceived -= BattlEyeClient_AwaitingLogin;

                return result;
            }
            catch (OperationCanceledException)
            {
                log.Debug($"BattlEye RCON Login cancelled");
                return false;
            }
            catch (Exception e)
            {
                log.Error($"BattlEye RCON failed to Login:\n{e.Message}");
                log.WriteException(e);
                return false;
            }
        }

        /// <summary>
        /// Ignores every packet type except the two login verdicts. On a verdict it unhooks itself
        /// and completes the wait, with true only for LoginSuccess, and TrySetResult makes any
        /// second verdict have no effect.
        /// </summary>
        private void BattlEyeClient_AwaitingLogin(object? sender, BattlEyePacket e)
        {
            try
            {
                switch (e.Type)
                {
                    case BattlEyePacket.PacketType.LoginFailed:
                    case BattlEyePacket.PacketType.LoginSuccess:
                        if (LoginTcs != null)
                        {
                            DataReceived -= BattlEyeClient_AwaitingLogin;
                            LoginTcs.TrySetResult(e.Type == BattlEyePacket.PacketType.LoginSuccess);
                        }
                        break;
                };
            }
            catch (OperationCanceledException)
            {
                log.Debug($"BattlEye RCON connection cancelled");
            }
            catch (Exception e2)
            {
                log.Error($"BattlEye RCON failed to connect:\n{e2.Message}");
                log.WriteException(e2);
            }
        }
        private async void ReadSocket()
        {
            try
            {
                // The loop conditions are checked only between datagrams.
                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    try
                    {
                        var result = await client!.ReceiveAsync();
                        // Empty and unparsable datagrams are dropped without being logged.
                        if (result.Buffer.Length == 0)
                            continue;

                        if (!BattlEyePacket.TryParse(result.Buffer, out var response))
                            continue;

                        // DataReceived feeds the login wait with the typed packet, and
                        // RConDataReceived is the interface event for outside listeners.
                        DataReceived?.InvokeSafe(this, response!);
                        RConDataReceived?.InvokeSafe(this, response!);

                        // Server messages are acknowledged with their own ID, and the ack is built
                        // without taking a new ID from the counter.
                        if (response!.Type == BattlEyePacket.PacketType.Message)
                            await SendPacket(new BattlEyePacket(false)
                            {
                                Type = BattlEyePacket.PacketType.MessageAck,
                                ID = response.ID,
                            });
                    }
                    catch (SocketException e)
                    {
                        // Only an unexpected error triggers Reconnect, which is not awaited. The
                        // loop ends either way, and a successful Connect starts a new one.
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            log.Error($"Socket exception: {e.SocketErrorCode}. Retrying...");
                            Reconnect();
                        }
                        break;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                log.Warning($"BattlEye RCON ReadSocket failed to read packet due to object being disposed of. If the server was stopped, this is normal.");
            }
            catch (OperationCanceledException)
            {
                log.Debug($"BattlEye RCON ReadSocket cancelled");
            }
            catch (Exception e)
            {
                log.Error($"BattlEye RCON failed to ReadSocket:\n{e.Message}");
                log.WriteException(e);
            }
        }

        public event EventHandler<IRconPacket>? RConDataReceived;
        public event EventHandler<EventArgs>? RConDisconnected;
    }
}
