/*
 * Builds and parses BattlEye RCON datagrams. GetBytes writes a payload of the 0xFF prefix, a wire
 * type byte and, by type, an ID and an ASCII body. It then puts 'B', 'E' and a CRC32 of that
 * payload in front. TryParse reads the same layout back into a packet. The PacketType values name
 * packets for the rest of the code and differ from the wire bytes, which are 0x00 for login, 0x01
 * for commands and 0x02 for messages and acknowledgements. Sequence IDs come from one static
 * counter shared by every instance.
 */
using System;
using System.IO;
using System.Text;
using ModuleShared;

#pragma warning disable S109  // Magic numbers should not be used
// ReSharper disable BuiltInTypeReferenceStyle
#pragma warning disable IDE1006 // Naming Styles

namespace RCONPlugin
{
    /// <summary>
    /// BattlEye RCON packet implementation
    /// </summary>
    public class BattlEyePacket : EventArgs, IRconPacket
    {
        public enum PacketType
        {
            Login = 0x00,
            LoginSuccess = 0x01,
            LoginFailed = 0x02,
            CommandSend = 0x03,
            CommandAck = 0x04,
            CommandPartial = 0x05,
            Message = 0x06,
            MessageAck = 0x07
        }

        /// <summary>
        /// A byte, so it wraps from 255 back to 0, and it is shared by every client in the process.
        /// </summary>
        private static byte LastPacketID;

        public byte ID { get; set; }
        public PacketType Type { get; set; }
        public string? Body { get; set; }


        public override string ToString()
        {
            return
                $"{Type} : {Body ?? "No Body"}";
        }



        /// <summary>
        /// Gets the next packet ID, and increments
        /// </summary>
        public BattlEyePacket()
        {
            // Takes the current value and then increments, so after ResetID the first packet built
            // here gets ID 0.
            ID = LastPacketID++;
        }

        public static void ResetID()
        {
            // Used for reconnects. All we are missing is double packets.
            LastPacketID = 0;
        }

        /// <summary>
        /// With HasID true it increments first, so after ResetID the first such packet gets ID 1.
        /// With false the ID stays 0 until it is set.
        /// </summary>
        internal BattlEyePacket(bool HasID = true)
        {
            if (HasID)
                ID = ++LastPacketID;
        }

        public byte[] GetBytes()
        {
            // Bodies are ASCII-encoded, so any non-ASCII character becomes '?'.
            var body = Body == null ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(Body);

            // Setup header without the CRC32 checksum
            byte[] data;
            long length;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)0xFF); // Packet prefix (0xFF)

                // Login writes no ID, and LoginSuccess, LoginFailed and the remaining types write
                // nothing after the prefix.
                switch (Type)
                {
                    case PacketType.Login:
                        writer.Write((byte)0x00);
                        // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix.
                        writer.Write(body);
                        break;

                    case PacketType.CommandSend:
                        writer.Write((byte)0x01);
                        writer.Write(ID);
                        writer.Write(body);
                        break;

                    case PacketType.CommandAck:
                    case PacketType.MessageAck:
                        writer.Write((byte)0x02);
                        writer.Write(ID);
                        break;
                    case PacketType.LoginSuccess:
                        break;
                    case PacketType.LoginFailed:
                        break;
                }

                writer.Flush();
                // GetBuffer can return more than was written, so only the first length bytes are
                // used below.
                length = writer.BaseStream.Position;
                data = stream.GetBuffer();
            }

            // Setup the whole packet
            var buffer = new byte[length + 6];
            // The checksum covers the payload from the 0xFF prefix on. For example, Login with
            // body "abc" gives the payload FF 00 61 62 63, which is 5 bytes long, and an 11-byte
            // packet of 'B', 'E', 4 checksum bytes and the payload.
            var crc32 = CRC32.Compute(data, 0, (int)length);
            using (var writer = new BinaryWriter(new MemoryStream(buffer)))
            {
                writer.Write((byte)'B'); // Header B
                writer.Write((byte)'E'); // Header E
                writer.Write(crc32); // The 4 byte checksum
                writer.Write(data, 0, (int)length);
                writer.Flush();
            }
            return buffer;
        }

        /// <summary>
        /// Reads a 7-byte header and checks only its 'B' and 'E' bytes, then reads the wire type
        /// byte. The result is created without taking an ID from the counter.
        /// </summary>
        public static bool TryParse(byte[] data, out BattlEyePacket? result)
        {
            result = new BattlEyePacket(false);
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var header = reader.ReadBytes(7);
                if (header[0] != 'B' || header[1] != 'E')
                    return false;

                var packetType = reader.ReadByte();
                switch (packetType)
                {
                    case 0x00:
                        // A login reply is 9 bytes: the 7-byte header, type 0x00 and a result
                        // byte, where 0x01 means success. Other lengths leave Type at its default,
                        // Login.
                        if (data.Length == 9) // no ID
                        {
                            var loginResult = reader.ReadByte();
                            result.Type = loginResult == 0x01 ? PacketType.LoginSuccess : PacketType.LoginFailed;
                        }
                        break;
                    case 0x01:
                        // only the non-multi packet structure is implemented.
                        var id = reader.ReadByte();

                        // multi-part messages are possible
                        var body = reader.ReadBytes(data.Length - (int)reader.BaseStream.Position);

                        // A 0x01 datagram is reported as CommandSend, with the rest of the
                        // datagram as its body.
                        result.Type = PacketType.CommandSend;
                        result.ID = id;
                        result.Body = Encoding.ASCII.GetString(body);
                        break;
                    case 0x02:
                        // Example: a 12-byte 0x02 datagram holds 7 header bytes, the type, the ID
                        // and a 3-byte body.
                        result.Type = PacketType.Message;
                        result.ID = reader.ReadByte();
                        result.Body = Encoding.ASCII.GetString(reader.ReadBytes(data.Length - (int)reader.BaseStream.Position));
                        break;

                    // Unknown types still return true, with Type left at Login.
                    default:
                        break;
                }
            }

            return true;
        }
    }
}
