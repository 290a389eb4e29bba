using System;

namespace ByteBuffer
{
    /// <summary>
    /// A binary packet: its first two bytes hold the OpCode in machine byte order, and the
    /// packed content follows. Only the first Size bytes of Buffer belong to the packet.
    /// </summary>
    public class NetPack
    {
        public byte[] Buffer;
        public uint Size;

        public NetPack(int capacity)
        {
            Buffer = new byte[capacity];
            Size = sizeof(ushort);
        }

        public NetPack(byte[] buf)
        {
            Buffer = buf;
            Size = (uint)buf.Length;
        }

        public ushort OpCode
        {
            get { return BitConverter.ToUInt16(Buffer, 0); }
            set { Array.Copy(BitConverter.GetBytes(value), Buffer, sizeof(ushort)); }
        }
    }
}
