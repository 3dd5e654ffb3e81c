/*
 * Stands in for a GoldSrc game server's remote console over UDP: "challenge rcon" is answered with
 * a new challenge number, and "rcon <challenge> "<password>" <command>" with the command's text
 * when the challenge and password are right, or with a bad-password line.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;

namespace GameServers
{
	public class GoldSrcServer : UdpServer
	{
		private static readonly Regex RconLine = new Regex("^rcon (\\S+) \"(.*?)\" (.*)$", RegexOptions.Singleline);
		private readonly string password;
		private readonly ConcurrentDictionary<IPEndPoint, string> challenges = new ConcurrentDictionary<IPEndPoint, string>();

		public GoldSrcServer(int port, string password) : base(port)
		{
			this.password = password;
		}

		protected override void Handle(byte[] datagram, IPEndPoint from)
		{
			string text = ConnectionlessText(datagram);
			if (text == "challenge rcon")
			{
				string challenge = challenges[from] = Random.Shared.Next(100000000, int.MaxValue).ToString();
				SendConnectionless($"challenge rcon {challenge}\n\0", from);
				return;
			}
			Match match = RconLine.Match(text ?? "");
			if (!match.Success)
			{
				return;
			}
			Console.WriteLine($"GoldSrc rcon from {from}: {match.Groups[3].Value}");
			bool allowed = challenges.TryGetValue(from, out string challenge2) && match.Groups[1].Value == challenge2 && match.Groups[2].Value == password;
			SendConnectionless(allowed ? $"{match.Groups[3].Value}\n" : "Bad rcon_password.\n", from);
		}
	}
}
