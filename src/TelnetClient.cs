/*
 * Connects to a game server's line-based remote console over TCP, logs in by sending a formatted
 * password line, then raises an event for every line the server sends. Connect runs the whole
 * startup under a one-at-a-time semaphore: fixed delays, the TCP connect, starting the background
 * reader, and login. A failed connect, login or read calls Reconnect, which disconnects and runs
 * Connect again unless a disconnect is under way or a token has been cancelled. The startup token
 * comes from the caller, while the internal token is created anew by each Connect and cancelled by
 * Disconnect.
 */
using ModuleShared;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
	public class TelnetClient : IRconClient
	{
		public bool Connected => client?.Connected ?? false;
		private TcpClient client;
		private Stream stream;
		/// <summary>
		/// True only while Disconnect runs; Connect, Login, SendMessage and Reconnect all do
		/// nothing while it is set.
		/// </summary>
		private bool Disconnecting;

		private readonly ILogger log;
		private CancellationTokenSource internalTokenSource;
		private CancellationToken internalToken;
		private CancellationTokenSource startupTokenSource;
		private CancellationToken startupToken;

		/// <summary>
		/// Set once a connect and login sequence completes; Disconnect does not clear it.
		/// </summary>
		public bool StartupCheck { get; private set; } = false;
		#region RCON Variables
		private string Password = "";
		private IPAddress Host = IPAddress.Loopback;
		private int Port = 7777;
		private CancellationToken StartupCancelToken;
		private readonly SemaphoreSlim ConnectSemaphore = new SemaphoreSlim(1, 1);
		#endregion

		#region Telnet Configs
		/// <summary>
		/// Formatted with the password as argument zero, so "{0}" sends the password alone.
		/// </summary>
		public string LoginFormat = "{0}";
		public string LineEnding = Environment.NewLine;
		#endregion
		public TelnetClient(ILogger log = null)
		{
			this.log = log;
			if (this.log == null)
				this.log = Utilities.DefaultLogger;
		}

		public event EventHandler<IRconPacket> RConDataReceived;
		public event EventHandler<EventArgs> RConDisconnected;

		public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
		{
			var semaphoreTaken = false;
			try
			{
				if (Disconnecting)
				{
					log.Error("Telnet is disconnecting, not connecting...");
					return;
				}

				if (string.IsNullOrWhiteSpace(password))
					throw new ArgumentException("Password cannot be null or empty", nameof(password));
				if (port < 1 || port > 65535)
					throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
				Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
				Port = port;
				Password = password;
				StartupCancelToken = startupCancelToken;

				// Linking lets the caller's token cancel startup while this instance keeps a
				// source of its own.
				startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
				startupToken = startupTokenSource.Token;
				internalTokenSource = new CancellationTokenSource();
				internalToken = internalTokenSource.Token;

				// Only one Connect runs the sequence at a time; others wait here and can be
				// cancelled through their own startup token.
				await ConnectSemaphore.WaitAsync(startupToken);
				semaphoreTaken = true;

				client = new TcpClient();
				// Cancelling the token ends the delay with OperationCanceledException, which is
				// caught below and logged at debug level.
				await Task.Delay(5 * 1000, startupToken); //give RCON server a chance to start

				try
				{
					await client.ConnectAsync(Host, Port);
				}
				catch (Exception ex)
				{
					log.Debug($"Telnet failed to connect:\n{ex.Message}");
				}

				// A cancelled startup skips the retry, so a cancelled caller does not start a
				// reconnect loop.
				if (!Connected && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
				{
					log.Warning($"Telnet RCON failed to connect.");
					// Reconnect is async void and not awaited, so this Connect returns and
					// releases the semaphore while the retry's own Connect waits for it.
					Reconnect();
					return;
				}

				stream = client?.GetStream();
				// Ten-second timeouts apply to the stream's reads and writes.
				stream.ReadTimeout = 10 * 1000;
				stream.WriteTimeout = 10 * 1000;

				// Started without awaiting, so lines from the server, including any login prompt,
				// are read while this method goes on waiting.
				WaitForInput(); //we should be requesting input when the socket is not full

				await Task.Delay(2 * 1000, startupToken); //wait for login request from server

				var loggedIn = false;
				if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
				{
					// Together with the previous delay, the client waits seven seconds after
					// connecting before it sends the password.
					await Task.Delay(5 * 1000, startupToken); //wait for login request from server
					loggedIn = await Login();
				}
				if (!loggedIn && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
				{
					log.Warning($"Telnet RCON failed to login.");
					Reconnect();
					return;
				}

				log.Debug($"Telnet RCON logged in successfully");
				StartupCheck = true;
			}
			catch (OperationCanceledException)
			{
				log.Debug($"Telnet connection cancelled");
				return;
			}
			catch (Exception ex)
			{
				log.Error($"Telnet failed to connect:\n{ex.Message}");
				log.WriteException(ex);
				return;
			}
			finally
			{
				if (semaphoreTaken)
				{
					ConnectSemaphore.Release();
				}
			}
		}

		private async void WaitForInput()
		{
			try
			{
				// Disposing the reader when the loop exits also closes the network stream.
				using (StreamReader sr = new StreamReader(stream))
				{
					while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
					{
						if (stream == null)
						{
							log.Error($"Telnet stream is null.");
							if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
							{
								Reconnect();
							}
							return;
						}
						string text;
						try
						{
							// Each line, without its line ending, becomes one TelnetRconPacket for
							// RConDataReceived; the end of the stream is a failed read.
							text = await sr.ReadLineAsync() ?? throw new EndOfStreamException();
							RConDataReceived.InvokeSafe(this, new TelnetRconPacket(text));
						}
						catch
						{
							log.Error($"Telnet failed to read packet data.");
							// A read failure leads to a retry only when it did not come from a
							// disconnect or a cancellation.
							if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
							{
								Reconnect();
							}
							return;
						}
					}
					return;
				}
			}
			catch (OperationCanceledException)
			{
				log.Debug($"Telnet ReadSocket cancelled");
			}
			catch (Exception ex)
			{
				log.Error($"Telnet ReadSocket failed due to the following exception:\n{ex}");
				Reconnect();
			}
		}

		public void Disconnect()
		{
			try
			{
				log.Info($"Telnet disconnecting...");
				Disconnecting = true;

				// Cancelling stops the read loop and makes later Login and SendMessage calls
				// return early; the one-second sleep gives waiting code time to see it before the
				// socket closes.
				internalTokenSource?.Cancel();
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
						log.Error($"Telnet failed to disconnect");
					}
					// Raised only when a live connection was closed here.
					RConDisconnected.InvokeSafe(this, EventArgs.Empty);
				}

				// Cleared before returning, so a Reconnect that called this can go on to Connect.
				Disconnecting = false;
				log.Info($"Telnet disconnected");
			}
			catch (OperationCanceledException)
			{
				log.Debug($"Telnet disconnect cancelled");
			}
			catch (Exception ex)
			{
				log.Error($"Telnet failed to disconnect:\n{ex}");
			}
		}

		private async void Reconnect()
		{
			try
			{
				if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
				{
					Disconnect();
					// Retries keep the caller's original token, so cancelling it stops them too.
					await Connect(Host, Port, Password, StartupCancelToken);
				}
			}
			catch (OperationCanceledException)
			{
				log.Debug($"Telnet reconnect cancelled");
			}
			catch (Exception ex)
			{
				log.Error($"Telnet failed to reconnect due to the following exception:\n{ex}");
			}
		}

		public async Task<bool> Login()
		{
			try
			{
				if (Disconnecting)
				{
					log.Debug($"Telnet is disconnecting, not logging in...");
					return false; //don't attempt to reauth if we're disconnecting
				}
				if (!Connected)
				{
					log.Error($"Telnet not connected, cannot login...");
					return false;
				}
				if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
				{
					log.Debug($"Telnet Login cancelled");
					return false; //don't attempt to login if we're cancelled
				}

				log.Debug($"Telnet sending login request...");
				// Example: LoginFormat "{0}" and password "secret" send the line "secret" followed
				// by LineEnding.
				var password = string.Format(LoginFormat, Password);
				await SendMessage(password);

				// True means only that the password line was written; the server's reply is not
				// checked.
				return Connected;
			}
			catch (OperationCanceledException)
			{
				log.Debug($"Telnet Login cancelled");
				return false;
			}
			catch (Exception ex)
			{
				log.Error($"Telnet failed to login due to the following exception:\n{ex}");
				return false;
			}
		}

		public async Task SendMessage(string Message)
		{
			try
			{
				if (Disconnecting)
				{
					log.Debug($"Telnet is disconnecting, not sending message...");
					return; //don't attempt to send message if we're disconnecting
				}
				if (!Connected && !Disconnecting)
				{
					log.Debug($"Telnet not connected when sending message. Not sending...");
					// we really shouldn't be here, it makes more sense to disconnect before we get here
					// if we're worried about annoying the user, we can requeue the message, but it should be done in RCONPlugin and not here
					return;
				}
				if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
				{
					log.Debug($"Telnet SendMessage cancelled");
					return; //don't attempt to send message if we're cancelled
				}

				// Every message is UTF-8 encoded and ends with LineEnding, which defaults to the
				// local platform's newline.
				var bytes = Encoding.UTF8.GetBytes($"{Message}{LineEnding}");
				// The write is tied to the startup token, not the internal one.
				await stream.WriteAsync(bytes, 0, bytes.Length, startupToken);
				return;
			}
			catch (OperationCanceledException)
			{
				log.Debug($"Telnet SendMessage cancelled");
				return;
			}
			catch (Exception ex)
			{
				// Write errors are logged and swallowed, so a failed send never reaches callers as
				// an exception.
				log.Error($"Telnet failed to send message due to the following exception:\n{ex}");
				return;
			}
		}
	}
}
