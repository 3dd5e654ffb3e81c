/*
 * Encodes Quake-style rcon datagrams as four 0xFF bytes, then the ASCII text "{type} {password}
 * {body}", then a closing zero byte. Replies are decoded by dropping their first four bytes and
 * trimming the rest.
 */
using System;
using System.IO;
using System.Text;

namespace RCONPlugin {
    public class QuakeRconPacket : EventArgs, IRconPacket {
        public string Body { get; set; }
        public enum PacketTypes { getstatus, getinfo, getchallenge, connect, rcon }
        public PacketTypes PacketType { get; set; } = PacketTypes.rcon;
        /// <summary>
        /// Internal, so code outside this assembly cannot read the password from these packets.
        /// </summary>
        internal string Password { get; set; }

        public byte[] GetBytes() {
            return GetMessage(
                this.Body,
                this.Password,
                this.PacketType
            );
        }

        public override string ToString() {
            return this.Body;
        }

        public static byte[] GetMessage(string Body, string Password, PacketTypes PacketType) {
            // Format: "FF FF FF FF 72 63 6F 6E 20 70 61 73 73 77 6F 72 64 20 63 6F 6D 6D 61 6E 64 00" -> "rcon password command"
            byte[] messageContent = Encoding.ASCII.GetBytes($"{PacketType} {Password} {Body}");
            // Sized exactly for the four prefix bytes and the closing zero, so the fixed
            // MemoryStream is filled completely.
            byte[] returnBytes = new byte[messageContent.Length + 5]; // 4 + 1

            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(returnBytes))) {
                // write quake connectionless prefix
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write(messageContent);
                bw.Write((byte)0);
                bw.Flush();

                return returnBytes;
            }
        }

        public static QuakeRconPacket Parse(byte[] buffer) {
            if (buffer == null || buffer.Length < 4) {
                return null;
            }

            // Format: 00000000 6E 24 70 50 72 69 6E 74 20 46 72 61 6D 65 20 33 30
            string message = Encoding.ASCII.GetString(buffer, 4, buffer.Length - 4).Trim();

            return new QuakeRconPacket() {
                PacketType = PacketTypes.rcon,
                Body = message
            };
        }
    }
}
