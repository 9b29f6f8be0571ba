using System;
using System.IO;

namespace GaldaTro.Orilla.Common.Models.Protocols
{
    /// <summary>
    /// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) of the file data sent over a channel.
    /// The value can be carried on in pieces, so a resumed transfer continues the checksum of the
    /// part that is already there.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] _Table = CreateTable();

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                var c = i;
                for (var k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// Returns the CRC-32 of the data that gave <paramref name="crc"/> followed by the given
        /// bytes. Start with 0.
        /// </summary>
        public static uint Append(uint crc, byte[] buffer, int offset, int count)
        {
            var c = crc ^ 0xFFFFFFFF;
            for (var i = offset; i < offset + count; i++)
            {
                c = _Table[(c ^ buffer[i]) & 0xFF] ^ (c >> 8);
            }
            return c ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// Returns the CRC-32 of the first <paramref name="count"/> bytes of a stream, which is left
        /// at that position.
        /// </summary>
        public static uint Compute(Stream stream, long count)
        {
            var crc = 0u;
            var buffer = new byte[32 * 1024];
            stream.Position = 0;
            while (count > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                crc = Append(crc, buffer, 0, read);
                count -= read;
            }
            return crc;
        }
    }
}
