using System;

namespace RCONPlugin
{
    /// <summary>
    /// AMP RCON packet implementation
    /// </summary>
    public class AMPRconPacket : IRconPacket
    {
        public string? Body { get; set; }

        public byte[] GetBytes()
        {
            throw new NotSupportedException();
        }
    }
}
