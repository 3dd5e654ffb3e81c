using System.Text;
using Newtonsoft.Json;

namespace RCONPlugin {
	/// <summary> Packet to be used by <see cref="WebRconClient"/> </summary>
	public class WebRconPacket : IRconPacket {
		[JsonProperty("Message")]
		public string Body { get; set; }
		public string Name { get; set; } = nameof(WebRconPacket).Replace("Packet", "");
		public string Type { get; set; }

		public int Identifier { get; set; } = LastIdentifier++;

		private static int LastIdentifier = 1;

		/// <summary> Serializes the packet instance </summary>
		/// <returns> The UTF-8 encoded JSON representation of the packet </returns>
		public byte[] GetBytes() => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));

		/// <summary> Converts the <see cref="WebRconPacket"/> to it's string format (<see cref="Body"/>) </summary>
		/// <returns> <see cref="Body"/></returns>
		public override string ToString() => Body;
	}
}
