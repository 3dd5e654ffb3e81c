/*
 * Starts one stand-in for a game server or a remote panel on 127.0.0.1, for the RCON clients to
 * speak to: dotnet run --project stubs/GameServers -- <name> <port> <password> [username]
 * Each checks the password and answers each command with its text. It runs until it is stopped.
 */
using System;
using System.Threading;

namespace GameServers
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 3 || !int.TryParse(args[1], out int port))
			{
				Console.Error.WriteLine("usage: <GoldSrc|Quake|BattlEye|Telnet|Web|AMP> <port> <password> [username]");
				return 2;
			}
			string password = args[2];
			using IDisposable server = args[0] switch
			{
				"GoldSrc" => new GoldSrcServer(port, password),
				"Quake" => new QuakeServer(port, password),
				"BattlEye" => new BattlEyeServer(port, password),
				"Telnet" => new TelnetServer(port, password),
				"Web" => new WebRconServer(port, password),
				"AMP" => new PanelServer(port, args.Length > 3 ? args[3] : "admin", password),
				_ => null
			};
			if (server == null)
			{
				Console.Error.WriteLine($"Unknown stand-in {args[0]}");
				return 2;
			}
			Console.WriteLine($"{args[0]} stand-in listening on 127.0.0.1:{port}");
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
