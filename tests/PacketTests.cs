/*
 * Checks the byte forms of the three packet kinds: a Source RCON packet survives GetBytes and
 * TryParseComplete unchanged, too-short buffers are refused, and GoldSrc and Quake messages carry
 * the four 0xFF bytes that Net.Connectionless adds and parse back without them.
 */
using RCONPlugin;
using System.Linq;
using System.Text;

namespace Tests
{
	public class PacketTests
	{
		[Fact]
		public void SourcePacketBytesParseBackToTheSamePacket()
		{
			byte[] bytes = new SourceRconPacket(SourceRconPacket.PacketType.Auth, "status") { ID = 42 }.GetBytes();

			// The length field 16 counts ID (4) + type (4) + "status" (6) + two null terminators
			// (2), and Auth is type 3.
			Assert.Equal(new byte[] { 16, 0, 0, 0, 42, 0, 0, 0, 3, 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes("status")).Concat(new byte[] { 0, 0 }), bytes);
			Assert.True(SourceRconPacket.TryParseComplete(bytes, out SourceRconPacket packet));
			Assert.Equal(42, packet.ID);
			Assert.Equal(SourceRconPacket.PacketType.Auth, packet.Type);
			Assert.Equal("status", packet.Body);
		}

		[Fact]
		public void SourcePacketParsingRefusesShortData()
		{
			// TryParse takes the bytes after the length field, as Net.Read uses it, while
			// TryParseComplete takes the whole frame, as above.
			Assert.False(SourceRconPacket.TryParse(new byte[8], out _));
			Assert.False(SourceRconPacket.TryParse(new byte[0], out _));
			Assert.False(SourceRconPacket.TryParseComplete(new byte[9], out _));
		}

		[Fact]
		public void GoldSrcMessagesAreConnectionlessAndParseWithoutTheirPrefix()
		{
			Assert.Equal(Net.Connectionless("rcon 123 \"pw\" status\0"), GoldSrcRconPacket.GetMessage("status", "pw", GoldSrcRconPacket.PacketTypes.rcon, "123"));
			Assert.Equal(Net.Connectionless("challenge rcon\0"), GoldSrcRconPacket.GetMessageChallenge(GoldSrcRconPacket.PacketTypes.getchallenge, ""));
			// Parse drops the prefix and the trailing newline.
			Assert.Equal("hostname: test", GoldSrcRconPacket.Parse(Net.Connectionless("hostname: test\n")).Body);
			Assert.Null(GoldSrcRconPacket.Parse(new byte[0]));
		}

		[Fact]
		public void QuakeMessagesAreConnectionlessAndParseWithoutTheirPrefix()
		{
			Assert.Equal(Net.Connectionless("rcon pw status\0"), QuakeRconPacket.GetMessage("status", "pw", QuakeRconPacket.PacketTypes.rcon));
			// The "print\n" header stays in the body and only the final newline goes.
			Assert.Equal("print\nmap: q3dm17", QuakeRconPacket.Parse(Net.Connectionless("print\nmap: q3dm17\n")).Body);
			Assert.Null(QuakeRconPacket.Parse(null));
		}
	}
}
