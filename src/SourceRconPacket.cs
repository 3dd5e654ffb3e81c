/*
 * Builds and reads Source-style RCON packets: a little-endian length prefix, then ID, type, an
 * ASCII body and terminating null bytes. GetBytes writes the whole frame including the length
 * prefix, while TryParse expects data that starts at the ID and TryParseComplete strips the prefix
 * first. Each new instance takes the next value from a shared static ID counter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RCONPlugin
{
	public class SourceRconPacket : EventArgs, IRconPacket
	{
		/// <summary>
		/// Four bytes of ID, four of type and two null terminators; the length prefix itself is not
		/// counted.
		/// </summary>
		private const int BasePacketSize = 10;
		public SourceRconPacket()
		{
			ID = LastPacketID++;
		}
		public SourceRconPacket(PacketType packetType, string body)
		{
			ID = LastPacketID++;
			Type = packetType;
			Body = body;
		}
		public SourceRconPacket(string body)
		{
			ID = LastPacketID++;
			Type = PacketType.ExecCommandOrAuthResponse;
			Body = body;
		}

		public int ID { get; set; }
		public enum PacketType
		{
			Upgrade_Accepted = 1001,
			Upgrade_Connection = 1000,
			Response_Value = 0,
			ExecCommandOrAuthResponse = 2,
			Auth = 3
		}
		public PacketType Type { get; set; }
		public string Body { get; set; }

		/// <summary>
		/// Example: body "status" gives Size 16, and GetBytes then produces a 20-byte array.
		/// </summary>
		public int Size => (!String.IsNullOrEmpty(Body)) ? (Body.Length + BasePacketSize) : BasePacketSize;
		static int LastPacketID = 1;
		/// <summary>
		/// When false the second null is not written, but the buffer was sized for it and is
		/// already zero-filled, so the frame length stays the same.
		/// </summary>
		public static bool RequiresExtraNullByte = true;

		public byte[] GetBytes()
		{
			var data = new byte[Size + 4];

			using (var ms = new MemoryStream(data))
			{
				using (var bw = new BinaryWriter(ms))
				{
					bw.Write(Size);
					bw.Write(ID);
					bw.Write((int)Type);
					if (Body == null) Body = "";
					byte[] bodyData = Encoding.ASCII.GetBytes(Body);
					bw.Write(bodyData);
					bw.Write((byte)0);
					if (RequiresExtraNullByte)
					{
						bw.Write((byte)0);
					}
					bw.Flush();
				}
			}
			return data;
		}

		public static bool TryParse(byte[] data, out SourceRconPacket packet)
		{
			int length = data.Length;
			if (length == 0)
			{
				packet = null;
				return false;
			}

			try
			{
				using (var ms = new MemoryStream(data))
				{
					using (var br = new BinaryReader(ms))
					{
						int packetId = br.ReadInt32();
						PacketType packetType = (PacketType)br.ReadInt32();

						// Example: an ID, a type, "status" and two nulls make 16 bytes; 7 are read
						// here, "status\0", and the last one is dropped below.
						byte[] rawBody = br.ReadBytes(length - 9); // -10 for two nulls and then -1 because we added one to detect that there are multiple packets
						string body = Encoding.ASCII.GetString(rawBody, 0, rawBody.Length - 1);

						// The initializer overwrites the ID that the parameterless constructor
						// took from the counter, though the counter still advances.
						packet = new SourceRconPacket
						{
							ID = packetId,
							Type = packetType,
							Body = body
						};
						return true;
					}
				}
			}
			catch
			{
				// Data shorter than nine bytes makes one of the reads throw, and that comes out
				// here as a false result.
				packet = null;
				return false;
			}
		}
		/// <summary>
		/// Unlike TryParse, takes data that still begins with the four-byte length prefix.
		/// </summary>
		public static bool TryParseComplete(byte[] data, out SourceRconPacket packet)
		{
			packet = null;
			if (data.Length >= BasePacketSize)
			{
				var packetSize = BitConverter.ToInt32(data, 0);
				if (packetSize >= BasePacketSize && packetSize + 4 >= data.Length)
				{
					return TryParse(data.Skip(4).ToArray(), out packet);
				}
			}
			return false;
		}

		public override string ToString()
		{
			return Body;
		}
	}
}
