/*
 * Stands in for a BattlEye game server's remote console over UDP. Every packet is "BE", the CRC-32
 * of the rest, 0xFF and a payload; a packet whose CRC does not match is dropped. A login (0x00 and
 * the password) is answered with 0x00 0x01 or 0x00 0x00, and a good one is followed by a server
 * message (0x02, sequence, text) whose acknowledgement (0x02, sequence) is shown. A command (0x01,
 * sequence, text) from a logged-in client is answered with 0x01, the same sequence and its text.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Text;

namespace GameServers
{
	public class BattlEyeServer : UdpServer
	{
		private readonly string password;
		private readonly ConcurrentDictionary<IPEndPoint, bool> loggedIn = new ConcurrentDictionary<IPEndPoint, bool>();
		private int lastMessageSequence = -1;

		/// <summary>
		/// Raised with the sequence of each server message that a client acknowledges.
		/// </summary>
		public event EventHandler<byte> MessageAcknowledged;

		public BattlEyeServer(int port, string password) : base(port)
		{
			this.password = password;
		}

		protected override void Handle(byte[] datagram, IPEndPoint from)
		{
			if (datagram.Length < 8 || datagram[0] != 'B' || datagram[1] != 'E' || datagram[6] != 0xFF ||
				BitConverter.ToUInt32(datagram, 2) != Crc32.HashToUInt32(datagram.AsSpan(6)))
			{
				Console.WriteLine($"BattlEye dropped a bad packet from {from}");
				return;
			}
			switch (datagram[7])
			{
				case 0x00:
					bool success = Encoding.ASCII.GetString(datagram, 8, datagram.Length - 8) == password;
					Console.WriteLine($"BattlEye login from {from}: {(success ? "success" : "failed")}");
					Reply(from, 0x00, (byte)(success ? 0x01 : 0x00));
					if (success)
					{
						loggedIn[from] = true;
						byte sequence = (byte)System.Threading.Interlocked.Increment(ref lastMessageSequence);
						Reply(from, new byte[] { 0x02, sequence }.Concat(Encoding.ASCII.GetBytes($"RCon admin ({from}) logged in")).ToArray());
					}
					break;
				case 0x01 when datagram.Length > 8 && loggedIn.ContainsKey(from):
					string command = Encoding.ASCII.GetString(datagram, 9, datagram.Length - 9);
					Console.WriteLine($"BattlEye command {datagram[8]} from {from}: {command}");
					Reply(from, new byte[] { 0x01, datagram[8] }.Concat(Encoding.ASCII.GetBytes(command)).ToArray());
					break;
				case 0x02 when datagram.Length > 8:
					Console.WriteLine($"BattlEye server message {datagram[8]} acknowledged by {from}");
					MessageAcknowledged?.Invoke(this, datagram[8]);
					break;
			}
		}

		private void Reply(IPEndPoint to, params byte[] payload)
		{
			byte[] rest = new byte[] { 0xFF }.Concat(payload).ToArray();
			Send(new byte[] { (byte)'B', (byte)'E' }.Concat(BitConverter.GetBytes(Crc32.HashToUInt32(rest))).Concat(rest).ToArray(), to);
		}
	}
}
