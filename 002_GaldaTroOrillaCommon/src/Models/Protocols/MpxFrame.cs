using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Handlers;

namespace GaldaTro.Orilla.Common.Models.Protocols
{
    /// <summary>
    /// One frame of the vessel-shore session: a 6-byte header (type, channel, payload length as a
    /// little-endian 32-bit integer) followed by the payload. The payload of each type is described
    /// on <see cref="MpxFrameType"/>.
    /// </summary>
    public class MpxFrame
    {
        /// <summary>
        /// Size of the header in bytes.
        /// </summary>
        public const int HeaderSize = 6;

        /// <summary>
        /// Largest payload accepted; anything larger is treated as a broken stream.
        /// </summary>
        public const int MaxPayloadSize = 256 * 1024 * 1024;

        /// <summary>
        /// Initializes a new frame.
        /// </summary>
        public MpxFrame(MpxFrameType type, int channel, byte[] payload = null)
        {
            Type = type;
            Channel = channel;
            Payload = payload ?? new byte[0];
        }

        /// <summary>
        /// The kind of frame.
        /// </summary>
        public MpxFrameType Type { get; private set; }

        /// <summary>
        /// The channel the frame belongs to.
        /// </summary>
        public int Channel { get; private set; }

        /// <summary>
        /// The payload.
        /// </summary>
        public byte[] Payload { get; private set; }

        /// <summary>
        /// Returns the frame as it goes over the wire.
        /// </summary>
        public byte[] ToArray()
        {
            var result = new byte[HeaderSize + Payload.Length];
            result[0] = (byte)Type;
            result[1] = (byte)Channel;
            Buffer.BlockCopy(BitConverter.GetBytes(Payload.Length), 0, result, 2, 4);
            Buffer.BlockCopy(Payload, 0, result, HeaderSize, Payload.Length);
            return result;
        }

        /// <summary>
        /// Returns the payload length a header announces.
        /// </summary>
        public static int GetPayloadLength(byte[] header)
        {
            var length = BitConverter.ToInt32(header, 2);
            if (length < 0 || length > MaxPayloadSize || header[0] < (byte)MpxFrameType.Authenticate || header[0] > (byte)MpxFrameType.End)
            {
                throw new InvalidDataException($"Invalid frame header (type {header[0]}, length {length}).");
            }
            return length;
        }

        /// <summary>
        /// Builds a frame from its bytes as they came over the wire.
        /// </summary>
        public static MpxFrame FromArray(byte[] frame)
        {
            var payload = new byte[GetPayloadLength(frame)];
            Buffer.BlockCopy(frame, HeaderSize, payload, 0, payload.Length);
            return new MpxFrame((MpxFrameType)frame[0], frame[1], payload);
        }

        /// <summary>
        /// A frame whose payload is one byte.
        /// </summary>
        public static MpxFrame CreateByte(MpxFrameType type, int channel, byte value)
        {
            return new MpxFrame(type, channel, new[] { value });
        }

        /// <summary>
        /// A frame whose payload is an 8-byte number.
        /// </summary>
        public static MpxFrame CreateInt64(MpxFrameType type, int channel, long value)
        {
            return new MpxFrame(type, channel, BitConverter.GetBytes(value));
        }

        /// <summary>
        /// A <see cref="MpxFrameType.FileStart"/> frame.
        /// </summary>
        public static MpxFrame CreateFileStart(int channel, string fileName, long size)
        {
            var name = Encoding.UTF8.GetBytes(fileName);
            var payload = new byte[8 + name.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(size), 0, payload, 0, 8);
            Buffer.BlockCopy(name, 0, payload, 8, name.Length);
            return new MpxFrame(MpxFrameType.FileStart, channel, payload);
        }

        /// <summary>
        /// A <see cref="MpxFrameType.FileEnd"/> frame.
        /// </summary>
        public static MpxFrame CreateFileEnd(int channel, uint crc32)
        {
            return new MpxFrame(MpxFrameType.FileEnd, channel, BitConverter.GetBytes(crc32));
        }

        /// <summary>
        /// A <see cref="MpxFrameType.Catalog"/> frame.
        /// </summary>
        public static MpxFrame CreateCatalog(int channel, IDictionary<string, long> catalog)
        {
            return new MpxFrame(MpxFrameType.Catalog, channel, Encoding.UTF8.GetBytes(SerializationHelpers.ToJson(catalog)));
        }

        /// <summary>
        /// A <see cref="MpxFrameType.Message"/> frame.
        /// </summary>
        public static MpxFrame CreateMessage(Message message)
        {
            return new MpxFrame(MpxFrameType.Message, 0, Encoding.UTF8.GetBytes(CompressionHelpers.Compress(SerializationHelpers.ToJson(message))));
        }

        /// <summary>
        /// The payload byte at <paramref name="index"/> (the first by default).
        /// </summary>
        public byte ReadByte(int index = 0)
        {
            return Payload[index];
        }

        /// <summary>
        /// The 8-byte number at the start of the payload.
        /// </summary>
        public long ReadInt64()
        {
            return BitConverter.ToInt64(Payload, 0);
        }

        /// <summary>
        /// The CRC-32 of a <see cref="MpxFrameType.FileEnd"/> frame.
        /// </summary>
        public uint ReadCrc32()
        {
            return BitConverter.ToUInt32(Payload, 0);
        }

        /// <summary>
        /// The file name of a <see cref="MpxFrameType.FileStart"/> frame, reduced to a bare, safe
        /// name; empty when nothing usable is left.
        /// </summary>
        public string ReadFileName()
        {
            return FileSystemHelpers.SanitizeUntrustedFileName(Encoding.UTF8.GetString(Payload, 8, Payload.Length - 8), string.Empty);
        }

        /// <summary>
        /// The catalog of a <see cref="MpxFrameType.Catalog"/> frame.
        /// </summary>
        public Dictionary<string, long> ReadCatalog()
        {
            return Encoding.UTF8.GetString(Payload).FromJson<Dictionary<string, long>>();
        }

        /// <summary>
        /// The message of a <see cref="MpxFrameType.Message"/> frame.
        /// </summary>
        public Message ReadMessage()
        {
            return CompressionHelpers.Decompress(Encoding.UTF8.GetString(Payload)).FromJson<Message>();
        }
    }
}
