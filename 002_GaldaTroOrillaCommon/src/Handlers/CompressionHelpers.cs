/*
 * Turns a string into UTF-8 bytes, deflates them and returns Base64 text whose first four decoded
 * bytes hold the uncompressed byte count. Decompress reverses each step and uses that prefix to
 * size its output buffer. The two methods only work as a pair, because the four-byte prefix is not
 * a standard gzip or zlib header.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GaldaTro.Orilla.Common.Handlers
{
    internal static class CompressionHelpers
    {
        public static string Compress(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);

            var ms = new MemoryStream();
            // leaveOpen is true so ms stays usable after the DeflateStream is disposed. Disposing
            // is what flushes the last compressed block, so the read below must come after this
            // block.
            using (var ds = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                ds.Write(bytes, 0, bytes.Length);
            }

            ms.Position = 0;

            var compressedBytes = new byte[ms.Length];
            ms.Read(compressedBytes, 0, compressedBytes.Length);

            var gzBuffer = new byte[compressedBytes.Length + 4];
            Buffer.BlockCopy(compressedBytes, 0, gzBuffer, 4, compressedBytes.Length);
            // BitConverter writes the length in the machine's byte order, so both ends must share
            // endianness.
            Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, gzBuffer, 0, 4);

            return Convert.ToBase64String(gzBuffer);
        }

        public static string Decompress(string s)
        {
            var gzBuffer = Convert.FromBase64String(s);
            using (var ms = new MemoryStream())
            {
                // For example, "abc" has 3 UTF-8 bytes, so the prefix reads 3 and a 3-byte buffer
                // is allocated.
                var msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                var buffer = new byte[msgLength];

                ms.Position = 0;
                using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    var totalRead = 0;
                    int read;
                    // Read may return fewer bytes than asked for, so it loops until msgLength
                    // bytes arrive or the stream ends. On truncated data only the bytes actually
                    // read are decoded.
                    while (totalRead < msgLength && (read = ds.Read(buffer, totalRead, msgLength - totalRead)) > 0)
                    {
                        totalRead += read;
                    }

                    return Encoding.UTF8.GetString(buffer, 0, totalRead);
                }
            }
        }
    }
}
