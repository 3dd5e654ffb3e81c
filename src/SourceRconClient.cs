/*
 * Keeps a TCP connection to a Source RCON server, authenticates with a password and exchanges
 * length-prefixed packets. Connect stores the target, creates fresh token sources and then does
 * four things in order: it waits, connects, starts the background ReadSocket loop and calls Login.
 * ReadSocket parses each incoming frame and raises events on it. Request methods match replies by
 * packet ID: they attach a temporary handler to DataReceived, record it in PacketQueue and await a
 * TaskCompletionSource for up to 10 seconds. Most failures go to Reconnect, which runs Disconnect
 * and then Connect again with the stored settings; sends are spaced at least one second apart.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin;

/// <summary>
///     Implements the Source RCON Protocol (https://developer.valvesoftware.com/wiki/Source_RCON_Protocol)
/// </summary>
public class SourceRconClient : IRconClient
{
    /// <summary>
    /// Upper bound on the length prefix that ReadSocket accepts. A prefix above 262144, or a
    /// negative one, is treated as malformed and leads to a reconnect before any buffer of that
    /// size is allocated.
    /// </summary>
    private const int MaxPacketLen = 262144;

    /// <summary>
    /// Serializes the connect sequence, so a Connect started by Reconnect cannot build a client
    /// while another is still in progress.
    /// </summary>
    private readonly SemaphoreSlim ConnectSemaphore = new(1, 1);

    private readonly ILogger log;

    /// <summary>
    /// Set only after Login succeeds in Connect and cleared by Disconnect. Both SendMessage
    /// overloads poll it before writing.
    /// </summary>
    private bool loggedIn;
    private TcpClient client;

    /// <summary>
    /// Cancelled by Disconnect and recreated by every Connect. Loops and send paths check its token
    /// alongside startupToken, but reads and writes themselves are passed only startupToken.
    /// </summary>
    private CancellationTokenSource internalTokenSource;
    private CancellationToken internalToken;
    /// <summary>
    /// Linked to the caller's startup token, so cancelling the caller's token also stops the
    /// delays, reads, writes and reply waits that use startupToken.
    /// </summary>
    private CancellationTokenSource startupTokenSource;
    private CancellationToken startupToken;
    /// <summary>
    /// Maps an outgoing packet ID to the handler subscribed to DataReceived for it, so a finally
    /// block can find and unsubscribe the handler when no reply came. A fresh dictionary is created
    /// on each Connect. If the ID is already present, TryAdd keeps the earlier entry.
    /// </summary>
    private ConcurrentDictionary<int, EventHandler<SourceRconPacket>> PacketQueue;
    /// <summary>
    /// Time of the last send. Its default DateTime.MinValue makes the first SendPacket skip the
    /// one-second wait.
    /// </summary>
    private DateTime lastPacketTime;

    /// <summary>
    /// Password, Host, Port and StartupCancelToken hold the arguments of the last Connect, so that
    /// Reconnect can repeat the call without the caller.
    /// </summary>
    private string Password = "";
    /// <summary>
    /// True only while Disconnect runs. Connect, Reconnect, ReadSocket and the send methods all
    /// back out while it is set.
    /// </summary>
    private bool Disconnecting = false;
    private IPAddress Host = IPAddress.Loopback;
    private int Port = 7777;
    private CancellationToken StartupCancelToken;

    /// <summary>
    /// Network stream of the current client, shared by the ReadSocket loop and SendPacket.
    /// </summary>
    private Stream stream;

    /// <summary>
    /// How long to wait after beginning the connection process before
    /// attempting to connect, in milliseconds.
    /// </summary>
    public int ConnectWaitDelayMs = 5000;

    /// <summary>
    /// How long to wait after connecting and before attempting to login,
    /// in milliseconds.
    /// </summary>
    public int LoginWaitDelayMs = 2000;

    public bool Connected
    {
        // False before the first Connect, while client is still null.
        get { return client?.Connected ?? false; }
    }

    /// <summary>
    /// Set after a successful login and reset in Disconnect's finally block.
    /// </summary>
    public bool StartupCheck { get; private set; }

    public SourceRconClient(ILogger log = null)
    {
        // A null logger falls back to Utilities.DefaultLogger.
        this.log = log ?? Utilities.DefaultLogger;
    }

    public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken,
        string username = "")
    {
        var semaphoreTaken = false;
        try
        {
            // Reconnect calls Disconnect and only starts Connect after Disconnect returns, so by
            // then this flag has already been cleared.
            if (Disconnecting)
            {
                log.Error("Source RCON is disconnecting, not connecting...");
                return;
            }

            // These argument checks run before any settings are stored. The exceptions they throw
            // are handled by this method's own catch blocks rather than reaching the caller.
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Password cannot be null or empty", nameof(password));

            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");

            Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
            Port = port;
            Password = password;
            StartupCancelToken = startupCancelToken;

            // Recreated on every call, so each connection attempt gets tokens that have not been
            // cancelled.
            startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
            startupToken = startupTokenSource.Token;

            internalTokenSource = new CancellationTokenSource();
            internalToken = internalTokenSource.Token;

            // Waiting uses startupToken, so a cancelled startup aborts while still queued.
            // semaphoreTaken then stays false, and the finally block does not release a slot it
            // never took.
            await ConnectSemaphore.WaitAsync(startupToken);
            semaphoreTaken = true;

            PacketQueue = new ConcurrentDictionary<int, EventHandler<SourceRconPacket>>();

            log.Debug($"Source RCON connecting to {Host}:{Port}...");

            client = new TcpClient();

            // Cancellable pause before connecting. Each retry through Reconnect pays this delay
            // again, which spaces out the repeated attempts.
            await Task.Delay(ConnectWaitDelayMs, startupToken);
            
            // A refused or unreachable endpoint throws SocketException, which is caught below,
            // logged and followed by Reconnect.
            await client.ConnectAsync(Host, Port);

            if (!Connected && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                log.Warning($"Source RCON failed to connect.");
                Reconnect();
                return;
            }

            stream = client?.GetStream();

            // timeout after 10 seconds of no read/write
            stream.ReadTimeout = 10000;
            stream.WriteTimeout = 10000;

            // Fire-and-forget start of the read loop. It has to run before Login, because the
            // login reply only reaches SendMismatchedMessage through the DataReceived event that
            // this loop raises.
            ReadSocket();
            var authSucc = false;
            
            if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                await Task.Delay(LoginWaitDelayMs, startupToken);
                authSucc = await Login();
            }
            

            if (!authSucc && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                log.Warning($"Source RCON failed to login.");
                Reconnect();
                return;
            }
            
            // Unblocks any SendMessage calls that are polling for login.
            loggedIn = true;
            
            log.Debug($"Source RCON logged in successfully");

            StartupCheck = true;
        }
        catch (SocketException ex)
        {
            // A socket error starts another attempt. Because each failed Connect calls Reconnect
            // again, retries continue until one succeeds, Disconnect is running or startupToken is
            // cancelled.
            log.Error($"Source RCON failed to connect:\n{ex.Message}.");
            Reconnect();
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the attempt quietly and starts no reconnect.
            log.Debug($"Source RCON connection cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to connect:\n{ex.Message}");
            log.WriteException(ex);
            Reconnect();
        }
        finally
        {
            // Released only if WaitAsync actually returned; a cancelled wait never acquired a
            // slot.
            if (semaphoreTaken) ConnectSemaphore.Release();
        }
    }

    public void Disconnect()
    {
        try
        {
            log.Info($"Source RCON disconnecting...");
            // The flag is raised first, so the read loop and send paths stop at their next check.
            Disconnecting = true;
            // Only the loop checks see this cancellation. A read that is already waiting ends when
            // the stream is closed below, and ReadSocket's error paths check Disconnecting before
            // they reconnect.
            internalTokenSource?.Cancel();
            // Blocks the calling thread for one second before the socket is closed.
            Thread.Sleep(1000);

            if (Connected)
            {
                try
                {
                    client?.GetStream().Close();
                    client?.Close();
                }
                catch
                {
                    log.Error($"Source RCON failed to disconnect");
                }

                // Raised only when the socket still reported itself as connected.
                RConDisconnected?.InvokeSafe(this, EventArgs.Empty);
            }

            loggedIn = false;
            // Cleared at the end so that a following Connect, such as the one in Reconnect, is
            // accepted.
            Disconnecting = false;

            log.Info($"Source RCON disconnected");
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON disconnect cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to disconnect:\n{ex.Message}");
            log.WriteException(ex);
        }
        finally
        {
            StartupCheck = false;
        }
    }

    /// <summary>
    /// Called fire-and-forget from Connect and ReadSocket. Disconnect cancels the old internal
    /// token, but Connect creates a new one, so the checks inside the new attempt pass.
    /// </summary>
    private async void Reconnect()
    {
        try
        {
            // An explicit Disconnect or a cancelled startup token ends the retry chain here.
            if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                Disconnect();

                await Connect(Host, Port, Password, StartupCancelToken);
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON reconnect cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to reconnect:\n{ex.Message}");
            log.WriteException(ex);
        }
    }

    /// <summary>
    /// Runs as an unawaited loop. Each frame is a 4-byte length followed by that many bytes, which
    /// are handed to SourceRconPacket.TryParse. Every failure path logs, reconnects unless the
    /// client is stopping, and returns. The new Connect then starts a fresh loop, so only one loop
    /// is meant to be active per connection.
    /// </summary>
    private async void ReadSocket()
    {
        try
        {
            while (Connected && !Disconnecting && !startupToken.IsCancellationRequested &&
                   !internalToken.IsCancellationRequested)
            {
                if (stream == null)
                {
                    log.Error($"Source RCON stream is null.");

                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        Reconnect();

                    return;
                }

                var packetLen = new byte[4];

                try
                {
                    log.Developer($"Source RCON ReadSocket waiting for packet...");
                    // ReadExactlyAsync keeps reading until all 4 bytes have arrived, or throws if
                    // the stream ends first.
                    await stream.ReadExactlyAsync(packetLen, 0, 4, startupToken);
                }
                catch (ObjectDisposedException)
                {
                    // Closing the stream from Disconnect lands here, and the loop returns without
                    // reconnecting.
                    log.Warning($"Source RCON ReadSocket failed to read packet due to object being disposed of. If the server was stopped, this is normal.");
                    return;
                }
                catch
                {
                    log.Error($"Source RCON failed to read packet length.");
                    
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        Reconnect();
                    
                    return;
                }

                // BitConverter uses the machine's byte order. On a little-endian machine the bytes
                // 0A 00 00 00 give 10, so 10 more bytes are read.
                var packetLength = BitConverter.ToInt32(packetLen, 0);

                // Zero passes this check and is handled by the empty-data branch below.
                if (packetLength > MaxPacketLen || packetLength < 0)
                {
                    log.Error($"Source RCON received malformed packet. Length too long or too short.");

                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        Reconnect();

                    return;
                }

                var data = new byte[packetLength];

                if (stream != null)
                    try
                    {
                        log.Developer($"Source RCON reading data from packet...");
                        await stream.ReadExactlyAsync(data, 0, packetLength, startupToken);
                    }
                    catch
                    {
                        log.Error($"Source RCON failed to read packet data.");

                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                            Reconnect();

                        return;
                    }

                // Reached only when the length prefix was 0, because ReadExactlyAsync otherwise
                // fills the whole buffer.
                if (data.Length == 0)
                {
                    log.Warning(
                        $"Source RCON packet data empty. This typically means the server closed the connection.");
                    
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        Reconnect();

                    return;
                }

                SourceRconPacket packet;

                if (!SourceRconPacket.TryParse(data, out packet))
                {
                    log.Error($"Source RCON unable to parse packet.");
                    
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        Reconnect();

                    return;
                }

                if (packet == null)
                {
                    log.Error($"Source RCON packet is null.");
                    
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        Reconnect();

                    return;
                }

                // DataReceived fires for every parsed packet, before the type-specific events. The
                // reply handlers of pending requests are attached here, so they see packets of
                // every type.
                DataReceived?.InvokeSafe(this, packet);
                RConDataReceived?.InvokeSafe(this, packet);

                // Response and ExecCommand are suppressed while disconnecting, but DataReceived
                // and RConDataReceived are not.
                if (packet.Type == SourceRconPacket.PacketType.Response_Value && !Disconnecting)
                    Response?.InvokeSafe(this, packet);

                if (packet.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse && !Disconnecting)
                    ExecCommand?.InvokeSafe(this, packet);
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON ReadSocket cancelled");
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop without a reconnect.
            log.Error($"Source RCON failed to ReadSocket:\n{ex.Message}");
            log.WriteException(ex);
        }
    }

    /// <summary>
    /// Sends a command packet without waiting for any reply. It returns silently when the client is
    /// disconnecting, unconnected or cancelled.
    /// </summary>
    public async Task SendMessage(string Message)
    {
        if (Disconnecting)
        {
            log.Debug($"Source RCON is disconnecting, not sending message...");
            return;
        }
        
        if (!Connected)
        {
            log.Debug($"Source RCON not connected when sending message. Not sending...");
            return;
        }

        if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
        {
            log.Debug($"Source RCON SendMessage cancelled");
            return;
        }

        int sendAttempts = 0;

        // Polls loggedIn every 5 seconds, at most 12 times (about 60 seconds). The delay does not
        // observe either token.
        while (!loggedIn && sendAttempts < 12)
        {
            log.Debug("Source RCON waiting for login before sending message...");
            await Task.Delay(5000);
            sendAttempts++;
        }

        if (sendAttempts >= 12)
        {
            log.Error("Source RCON failed to login before sending message. Not sending...");
            return;
        }
        
        // A null message is sent with an empty body.
        await SendPacket(new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, Message ?? ""));
    }

    /// <summary>
    /// Writes one packet to the stream. Write errors are raised through the Error event instead of
    /// being thrown.
    /// </summary>
    private async Task SendPacket(SourceRconPacket data)
    {
        try
        {
            if (!Connected)
            {
                log.Debug($"Source RCON tried to send packet when disconnected. Not sending...");
                return;
            }

            var currentTime = DateTime.Now;

            // Spaces sends at least one second apart. For example, with the last send at 0.4 s and
            // now at 0.9 s the gap is 0.5 s, so it waits 1 s, rechecks at 1.9 s and proceeds.
            while ((currentTime - lastPacketTime).TotalSeconds < 1)
            {
                await Task.Delay(1000);
                currentTime = DateTime.Now;
                
                log.Info("Waiting for a second before sending next packet...");
            }
            
            var packet = data.GetBytes();

            // The write is skipped when the stream is null or a token is cancelled, yet
            // lastPacketTime is still updated.
            if (stream != null && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                try
                {
                    await stream.WriteAsync(packet, 0, packet.Length, startupToken);
                    await stream.FlushAsync(startupToken);
                }
                catch (Exception e)
                {
                    // A failed write does not fail the caller. A caller awaiting a reply only
                    // gives up when its 10-second wait runs out.
                    Error?.InvokeSafe(this, new ErrorEventArgs(e));
                }
            
            // Stores the time taken before the write, not after it.
            lastPacketTime = currentTime;
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON SendPacket cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to SendPacket:\n{ex.Message}");
            log.WriteException(ex);
        }
    }

    /// <summary>
    /// Besides serving outside subscribers, DataReceived is the channel through which the request
    /// methods receive their replies.
    /// </summary>
    public event EventHandler<SourceRconPacket> DataReceived;
    public event EventHandler<IRconPacket> RConDataReceived;
    public event EventHandler<SourceRconPacket> ExecCommand;
    public event EventHandler<SourceRconPacket> Response;
    public event EventHandler<ErrorEventArgs> Error;
    public event EventHandler<EventArgs> RConDisconnected;


    /// <summary>
    /// Sends the packet and returns once it is written, without registering a reply handler.
    /// </summary>
    public async Task PostMessage(SourceRconPacket data)
    {
        await SendMessage(data, true);
    }

    /// <summary>
    ///     Sends an RCON packet with an exec command packet type.
    /// </summary>
    /// <param name="data">The data that will be sent to the server.</param>
    /// <param name="ignoreResponse">
    ///     DO NOT SET TO TRUE IF THE RESPONSE TO THE PACKET IS(SHOULD BE)
    ///     MULTIPACKET (SUCH AS A PLAYER LIST).
    /// </param>
    /// <returns></returns>
    public async Task<SourceRconPacket> SendMessage(SourceRconPacket data, bool ignoreResponse = false)
    {
        try
        {
            if (Disconnecting)
            {
                log.Debug($"Source RCON is disconnecting, not sending message...");
                return null;
            }
            
            if (!Connected)
            {
                log.Debug($"Source RCON not connected when sending message. Not sending...");
                return null;
            }

            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug($"Source RCON SendMessage cancelled");
                return null;
            }

            int sendAttempts = 0;

            // Same login wait as the string overload: 12 polls of 5 seconds.
            while (!loggedIn && sendAttempts < 12)
            {
                log.Debug("Source RCON waiting for login before sending message...");
                await Task.Delay(5000);
                sendAttempts++;
            }

            if (sendAttempts >= 12)
            {
                log.Error("Source RCON failed to login before sending message. Not sending...");
                return null;
            }

            var tcs = new TaskCompletionSource<SourceRconPacket>();

            if (!ignoreResponse)
            {
                // hate this hack but oh well
                PacketQueue.TryAdd(data.ID, HandlePacket);

                // The handler is subscribed before the packet is sent, so a fast reply cannot
                // arrive unobserved.
                DataReceived += HandlePacket;

                // Matches on ID alone, regardless of packet type. The first matching packet
                // completes the task and the handler then unsubscribes, so with a multi-packet
                // reply only the first packet is returned.
                void HandlePacket(object s, SourceRconPacket e)
                {
                    if (e.ID == data.ID)
                    {
                        PacketQueue.TryRemove(data.ID, out var handler);
                        DataReceived -= handler;
                        tcs.TrySetResult(e);
                    }
                }
            }

            await SendPacket(data);

            // With ignoreResponse set, no handler was registered and tcs is never completed.
            if (ignoreResponse) return null;
            // gives up when no reply comes within the stream's 10 second timeout
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10), startupToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON SendMessage cancelled");
            return null;
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to SendMessage:\n{ex.Message}");
            log.WriteException(ex);
            return null;
        }
        finally
        {
            // On timeout or error, WaitAsync's exception is logged by the catch above and null is
            // returned. This block then unsubscribes the handler if it is still recorded.
            if (PacketQueue?.TryRemove(data.ID, out var handler) == true) DataReceived -= handler;
        }
    }

    /// <summary>
    ///     Sends an RCON login packet.
    /// </summary>
    /// <param name="data">The data that will be sent to the server.</param>
    /// <returns></returns>
    private async Task<SourceRconPacket> SendMismatchedMessage(SourceRconPacket data, int AlternateID)
    {
        // Used by Login. It accepts a reply carrying the request's ID with type
        // ExecCommandOrAuthResponse, or any packet carrying AlternateID.
        try
        {
            if (Disconnecting)
            {
                log.Debug($"Source RCON is disconnecting, not sending mismatched message...");
                return null;
            }
            
            if (!Connected)
            {
                log.Debug($"Source RCON not connected when sending mismatched message. Not sending...");
                return null;
            }

            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug($"Source RCON SendMismatchedMessage cancelled");
                return null;
            }

            var tcs = new TaskCompletionSource<SourceRconPacket>();

            // hate this hack but oh well
            PacketQueue.TryAdd(data.ID, HandlePacket);

            DataReceived += HandlePacket;

            void HandlePacket(object s, SourceRconPacket e)
            {
                // the empty response value that some servers send first is not the auth response
                if ((e.ID == data.ID && e.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse) || e.ID == AlternateID)
                {
                    PacketQueue.TryRemove(data.ID, out var handler);
                    DataReceived -= handler;
                    tcs.TrySetResult(e);
                }
            }

            await SendPacket(data);

            // Returns null through the catch blocks if no acceptable packet arrives within 10
            // seconds.
            return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10), startupToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON SendMismatchedMessage cancelled");
            return null;
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to SendMismatchedMessage:\n{ex.Message}");
            log.WriteException(ex);
            return null;
        }
        finally
        {
            // Removes the handler when no reply matched, so later packets are not offered to this
            // finished request.
            if (PacketQueue?.TryRemove(data.ID, out var handler) == true) DataReceived -= handler;
        }
    }

    /// <summary>
    ///     Login to the source RCON server.
    /// </summary>
    /// <returns>true if logged in, false if not.</returns>
    public async Task<bool> Login()
    {
        // Sends the stored password as an Auth packet with ID 0.
        try
        {
            if (Disconnecting)
            {
                log.Debug($"Source RCON is disconnecting, not logging in...");
                return false;
            }
            
            if (!Connected)
            {
                log.Error($"Source RCON not connected, cannot login...");
                return false;
            }

            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug($"Source RCON Login cancelled");
                return false;
            }

            log.Debug($"Source RCON sending login request...");
            var loginPacket = new SourceRconPacket
            {
                Type = SourceRconPacket.PacketType.Auth,
                Body = Password,
                ID = 0
            };

            try
            {
                // Login passes -1 as the alternate ID, which is the ID a Source RCON server uses
                // to reject a password. A reply with ID 0 gives true, while a -1 reply or a
                // timeout (null) gives false.
                return (await SendMismatchedMessage(loginPacket, -1))?.ID == loginPacket.ID;
            }
            catch (InvalidOperationException)
            {
                log.Debug("Tried to send a login packet while not connected. Connection was probably dropped very quickly.");
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug($"Source RCON Login cancelled");
            return false;
        }
        catch (Exception ex)
        {
            log.Error($"Source RCON failed to Login:\n{ex.Message}");
            log.WriteException(ex);
            return false;
        }
    }
}
