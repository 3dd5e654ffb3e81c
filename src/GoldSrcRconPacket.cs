/*
 * Builds and reads the UDP datagrams the GoldSrc client exchanges. Each outgoing message is four
 * 0xFF bytes, then ASCII text, then a trailing zero byte. Incoming data is decoded by skipping the
 * first four bytes.
 */
using System;
using System.IO;
using System.Text;

namespace RCONPlugin {
    public class GoldSrcRconPacket : EventArgs, IRconPacket {
        public string Body { get; set; }
        public enum PacketTypes { getstatus, getinfo, getchallenge, connect, rcon }
        public PacketTypes PacketType { get; set; } = PacketTypes.rcon;
        /// <summary>
        /// Internal, so code outside this assembly cannot read the password or challenge from
        /// packets handed to RConDataReceived subscribers.
        /// </summary>
        internal string Password { get; set; }
        internal string Challenge { get; set; }

        public byte[] GetBytes() {
            return GetMessage(
                this.Body,
                this.Password,
                this.PacketType,
                this.Challenge
            );
        }

        public byte[] GetBytesChallenge() {
            return GetMessageChallenge(
                this.PacketType,
                this.Challenge
            );
        }

        public override string ToString() {
            return this.Body;
        }

        public static byte[] GetMessage(string Body, string Password, PacketTypes PacketType, string Challenge) {
            // Format: "A01_00000668 65 6C 70 00" -> "help"
            byte[] messageContent = Encoding.ASCII.GetBytes($"{PacketType} {Challenge} \"{Password}\" {Body}");
            // Sized exactly, so the fixed MemoryStream over it is filled completely and the array
            // itself is returned.
            byte[] returnBytes = new byte[messageContent.Length + 5]; // 4 + 1

            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(returnBytes))) {
                //write 0xFF 0xFF 0xFF 0xFF
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);

                //write the message followed by a null byte
                bw.Write(messageContent);
                bw.Write((byte)0);
                bw.Flush();

                return returnBytes;
            }
        }

        public static byte[] GetMessageChallenge(PacketTypes PacketType, string Challenge) {
            // Format: "A00_000000FF00FFFFFFFF6368616C6C656E6765207263" -> "challenge rcon"
            byte[] messageContent = Encoding.ASCII.GetBytes("challenge rcon");
            byte[] returnBytes = new byte[messageContent.Length + 5]; // 4 + 1

            using (BinaryWriter bw = new BinaryWriter(new MemoryStream(returnBytes))) {
                //write 0xFF 0xFF 0xFF 0xFF
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);
                bw.Write((byte)0xFF);

                //write the message followed by a null byte
                bw.Write(messageContent);
                bw.Write((byte)0);
                bw.Flush();

                return returnBytes;
            }
        }

        public static GoldSrcRconPacket Parse(byte[] buffer) {
            if (buffer == null || buffer.Length < 4) {
                return null;
            }

            // Decoding starts after the four header bytes. ASCII turns any byte above 0x7F into
            // '?', and Trim strips surrounding whitespace. A 4-byte buffer gives an empty Body
            // rather than null.
            string message = Encoding.ASCII.GetString(buffer, 4, buffer.Length - 4).Trim();

            return new GoldSrcRconPacket() {
                PacketType = PacketTypes.rcon,
                Body = message
            };
        }
    }
}
