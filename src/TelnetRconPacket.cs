/*
 * Wraps one line of remote-console text as a packet whose bytes are its UTF-8 encoding.
 */
using System.Text;

namespace RCONPlugin
{
	internal class TelnetRconPacket : IRconPacket
	{
		public TelnetRconPacket()
		{ }
		public TelnetRconPacket(string Body)
		{
			this.Body = Body;
		}
		public string Body { get; set; }

		public override string ToString()
		{
			return Body;
		}
		public byte[] GetBytes()
		{
			return Encoding.UTF8.GetBytes(Body);
		}
	}
}
