/*
 * Stands in for a Quake game server's remote console over UDP: "rcon <password> <command>" is
 * answered with "print\n" and the command's text, or with a bad-password line.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace GameServers
{
	public class QuakeServer : UdpServer
	{
		private static readonly Regex RconLine = new Regex("^rcon (\\S+) (.*)$", RegexOptions.Singleline);
		private readonly string password;

		public QuakeServer(int port, string password) : base(port)
		{
			this.password = password;
		}

		protected override void Handle(byte[] datagram, IPEndPoint from)
		{
			Match match = RconLine.Match(ConnectionlessText(datagram) ?? "");
			if (!match.Success)
			{
				return;
			}
			Console.WriteLine($"Quake rcon from {from}: {match.Groups[2].Value}");
			SendConnectionless(match.Groups[1].Value == password ? $"print\n{match.Groups[2].Value}\n" : "print\nBad rcon_password.\n", from);
		}
	}
}
