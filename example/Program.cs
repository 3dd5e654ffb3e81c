/*
 * Does the control panel's part for trying the project by hand: "plugin" loads PluginMain around an
 * application process, "client" drives one of the RCON clients from standard input and prints what
 * it receives, and "log" runs a UDPlogger and prints each message.
 */
using ModuleShared;
using RCONPlugin;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Example
{
	public static class Program
	{
		private const string Usage = @"usage:
  plugin <settings.json> <instanceId>:<token> <command> [args...]
  client <Source|GoldSrc|Quake|BattlEye|Telnet|Web|AMP> <host> <port> <password> [username]
  log [address]";

		public static async Task<int> Main(string[] args)
		{
			switch (args.FirstOrDefault())
			{
				case "plugin" when args.Length >= 4 && args[2].Contains(':'):
					return RunPlugin(args);
				case "client" when args.Length >= 5:
					await RunClient(args);
					return 0;
				case "log":
					RunLog(args);
					return 0;
			}
			Console.Error.WriteLine(Usage);
			return 2;
		}

		private static int RunPlugin(string[] args)
		{
			string[] login = args[2].Split(':', 2);
			using var app = new ProcessApplication(args[3], args.Skip(4));
			var plugin = new PluginMain(new TokenAuthProvider(login[0], login[1]), new JsonConfigSerializer(args[1]), app, Utilities.DefaultLogger);
			plugin.Init(out _);
			Utilities.DefaultLogger.Info($"Plugin loaded with {plugin.SettingStores.Count()} setting store(s); running until the application exits");
			app.WaitForExit();
			return app.ExitCode;
		}

		private static async Task RunClient(string[] args)
		{
			IRconClient client = args[1] switch
			{
				"Source" => new SourceRconClient(),
				"GoldSrc" => new GoldSrcRconClient(),
				"Quake" => new QuakeRconClient(),
				"BattlEye" => new BattlEyeClient(),
				"Telnet" => new TelnetClient(),
				"Web" => new WebRconClient(),
				// The panel stand-in serves plain HTTP.
				"AMP" => new AMPRconClient { SecureMode = false },
				_ => throw new ArgumentException($"Unknown client {args[1]}\n{Usage}")
			};
			client.RConDataReceived += (s, packet) => Console.WriteLine(packet.Body);
			await client.Connect(IPAddress.Parse(args[2]), int.Parse(args[3]), args[4], CancellationToken.None, args.Length > 5 ? args[5] : "");
			string line;
			// Connect can finish on the client's own reader thread; reading standard input from the
			// pool leaves that thread free to raise what arrives.
			while ((line = await Task.Run(Console.ReadLine)) != null)
			{
				await client.SendMessage(line);
			}
			// Gives the answers to the last lines time to arrive.
			await Task.Delay(2000);
			client.Disconnect();
		}

		private static void RunLog(string[] args)
		{
			using var logger = new UDPlogger(args.Length > 1 ? IPAddress.Parse(args[1]) : null);
			logger.MessageReceived += (s, message) => Console.WriteLine(message);
			Console.WriteLine($"Listening on {logger.ListeningIP}:{logger.ListeningPort}; press Enter to stop");
			logger.Listen();
			Console.ReadLine();
		}
	}
}
