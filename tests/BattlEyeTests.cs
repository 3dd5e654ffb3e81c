using GameServers;
using RCONPlugin;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tests
{
	/// <summary>
	/// Packets and client in one class, since packet IDs come from one shared counter.
	/// </summary>
	public class BattlEyeTests
	{
		/// <summary>
		/// A packet from a server: the CRC is not read by TryParse, so it is left zero.
		/// </summary>
		private static byte[] FromServer(params byte[] payload)
		{
			return new byte[] { (byte)'B', (byte)'E', 0, 0, 0, 0, 0xFF }.Concat(payload).ToArray();
		}

		[Fact]
		public void PacketBytesCarryTheCrcOfWhatFollowsTheHeader()
		{
			// The CRC-32 values were worked out with Python's zlib.crc32.
			Assert.Equal(new byte[] { 0x42, 0x45, 0xC9, 0x90, 0x09, 0xAE, 0xFF, 0x00, 0x73, 0x65, 0x63, 0x72, 0x65, 0x74 },
				new BattlEyePacket { Type = BattlEyePacket.PacketType.Login, Body = "secret" }.GetBytes());
			Assert.Equal(new byte[] { 0x42, 0x45, 0x9D, 0x39, 0x74, 0xE6, 0xFF, 0x01, 0x05, 0x70, 0x6C, 0x61, 0x79, 0x65, 0x72, 0x73 },
				new BattlEyePacket { Type = BattlEyePacket.PacketType.CommandSend, ID = 5, Body = "players" }.GetBytes());
		}

		[Fact]
		public void TryParseReadsEachKindOfReply()
		{
			// A login reply is type 0x00, and its next byte picks the result: 0x01 gives
			// LoginSuccess and 0x00 gives LoginFailed.
			Assert.True(BattlEyePacket.TryParse(FromServer(0x00, 0x01), out BattlEyePacket success));
			Assert.Equal(BattlEyePacket.PacketType.LoginSuccess, success.Type);
			Assert.True(BattlEyePacket.TryParse(FromServer(0x00, 0x00), out BattlEyePacket failure));
			Assert.Equal(BattlEyePacket.PacketType.LoginFailed, failure.Type);

			Assert.True(BattlEyePacket.TryParse(FromServer(new byte[] { 0x01, 0x05 }.Concat(Encoding.ASCII.GetBytes("2 players")).ToArray()), out BattlEyePacket reply));
			Assert.Equal((BattlEyePacket.PacketType.CommandSend, (byte)5, "2 players"), (reply.Type, reply.ID, reply.Body));
			Assert.True(BattlEyePacket.TryParse(FromServer(new byte[] { 0x02, 0x07 }.Concat(Encoding.ASCII.GetBytes("hello")).ToArray()), out BattlEyePacket message));
			Assert.Equal((BattlEyePacket.PacketType.Message, (byte)7, "hello"), (message.Type, message.ID, message.Body));

			// The payload here would be valid, so only the wrong header makes TryParse fail.
			Assert.False(BattlEyePacket.TryParse(new byte[] { (byte)'X', (byte)'X', 0, 0, 0, 0, 0xFF, 0x00 }, out _));
		}

		[Fact]
		public async Task ClientLogsInRunsCommandsAndAcknowledgesServerMessages()
		{
			int port = Net.FreePort();
			using var server = new BattlEyeServer(port, "secret");
			var acknowledged = new TaskCompletionSource<byte>();
			server.MessageAcknowledged += (s, sequence) => acknowledged.TrySetResult(sequence);
			var client = new BattlEyeClient();
			var wrong = new BattlEyeClient();
			var message = new TaskCompletionSource<BattlEyePacket>();
			var reply = new TaskCompletionSource<BattlEyePacket>();
			// Message packets complete message and CommandSend replies complete reply. Any other
			// type, such as a login reply, selects null, so ?. skips it.
			client.DataReceived += (s, packet) =>
				(packet.Type == BattlEyePacket.PacketType.Message ? message : packet.Type == BattlEyePacket.PacketType.CommandSend ? reply : null)?.TrySetResult(packet);

			await Task.WhenAll(client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None),
				wrong.Connect(IPAddress.Loopback, port, "wrong", CancellationToken.None));
			Assert.True(client.StartupCheck);
			Assert.False(wrong.StartupCheck);

			Assert.Equal((await Net.Within(message.Task)).ID, await Net.Within(acknowledged.Task));
			await client.SendMessage("players");
			BattlEyePacket output = await Net.Within(reply.Task);
			// The connect reset the sequence, so the first command is number 0.
			Assert.Equal(((byte)0, "players"), (output.ID, output.Body));
			client.Disconnect();
		}
	}
}
