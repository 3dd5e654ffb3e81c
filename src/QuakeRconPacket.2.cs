using System;
using System.Text;
using System.IO;

namespace RCONPlugin
{
    public class QuakeRconPacket : EventArgs, IRconPacket
    {
        public string Body { get; set; }
        internal string Password { get; set; }

        #region IRconPacket Members

        public byte[] GetBytes()
        {
            return GetMessage(Body, Password, PacketType);
        }

        #endregion

        #region Packet Types

        public enum PacketTypes
        {
            getstatus,
            getinfo,
            getchallenge,
            connect,
            rcon
        }

        public PacketTypes PacketType { get; set; } = PacketTypes.rcon;

        #endregion

        #region Helper Methods

        public override string ToString()
        {
            return Body;
        }

        public static byte[] GetMessage(string Body, string Password, PacketTypes PacketType)
        {
            var msg = Encoding.ASCII.GetBytes(String.Format("{0} {1} {2}", PacketType, Password, Body));
            var data = new byte[msg.Length + 5];
            using (var stream = new BinaryWriter(new MemoryStream(data)))
            {
                // write quake connectionless prefix
                stream.Write((byte)0xFF);
                stream.Write((byte)0xFF);
                stream.Write((byte)0xFF);
                stream.Write((byte)0xFF);
                stream.Write(msg);
                stream.Write((byte)0x00);
                stream.Flush();
                return data;
            }
        }

        public static QuakeRconPacket Parse(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
                return null;

            var body = Encoding.ASCII.GetString(buffer, 4, buffer.Length - 4);
            body = body.Trim();
            return new QuakeRconPacket { PacketType = PacketTypes.rcon, Body = body };
        }

        #endregion
    }
}
