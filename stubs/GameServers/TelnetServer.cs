/*
 * Stands in for a game server's line-based remote console over TCP: it asks for the password,
 * checks the first line, then answers each line with its text. A wrong password is told so and
 * the connection closed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace GameServers
{
	public class TelnetServer : IDisposable
	{
		private readonly TcpListener listener;
		private readonly string password;

		public TelnetServer(int port, string password)
		{
			this.password = password;
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Task.Run(Accept);
		}

		private async Task Accept()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = await listener.AcceptTcpClientAsync();
				}
				catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
				{
					return;
				}
				_ = Task.Run(() => Serve(client));
			}
		}

		private async Task Serve(TcpClient client)
		{
			using (client)
			using (var reader = new StreamReader(client.GetStream()))
			using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
			{
				try
				{
					await writer.WriteLineAsync("Please enter the password:");
					if (await reader.ReadLineAsync() != password)
					{
						await writer.WriteLineAsync("Wrong password.");
						return;
					}
					await writer.WriteLineAsync("Logged in.");
					string line;
					while ((line = await reader.ReadLineAsync()) != null)
					{
						Console.WriteLine($"Telnet command from {client.Client.RemoteEndPoint}: {line}");
						await writer.WriteLineAsync(line);
					}
				}
				catch (IOException)
				{
					// The client went away.
				}
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
