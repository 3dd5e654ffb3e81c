namespace RCONPlugin {
	/// <summary> Defines the required member signature of an RCON packet instance </summary>
	public interface IRconPacket {
		/// <summary> Body of the packet; Generally the command being sent </summary>
		string Body { get; set; }
		byte[] GetBytes();
	}
}
