using System;
using System.IO;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
  /// <summary>
  /// POP3 dot-stuffing for RETR / TOP. Per RFC 1939 §3:
  ///
  /// - Any line beginning with "." gets prefixed with another "." on transmit.
  /// - A line starts after an LF.
  /// </summary>
  public static class Pop3DotStuffing
  {
    private const byte LineFeed = (byte)'\n';
    private const byte Dot = (byte)'.';

    /// <summary>
    /// Stuff a byte buffer for POP3 RETR. <paramref name="atLineStart"/>
    /// must be passed in from the prior chunk's state (true on the very
    /// first chunk of a message). On return it holds the state to pass
    /// in with the next chunk.
    /// </summary>
    public static byte[] Stuff(byte[] buffer, int count, ref bool atLineStart)
    {
      if (buffer == null) throw new ArgumentNullException(nameof(buffer));
      // Count may be zero, which yields an empty array and leaves atLineStart unchanged.
      if (count < 0 || count > buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));

      // Capacity of count * 2 covers the worst case where every byte is a line-starting dot; e.g.
      // ".\n.\n" (4 bytes) grows to 6.
      using (var output = new MemoryStream(count * 2))
      {
        for (var i = 0; i < count; i++)
        {
          var b = buffer[i];

          // Only the first byte of a line is checked, so "a.b" passes through unchanged.
          if (atLineStart && b == Dot)
          {
            output.WriteByte(Dot);
          }

          output.WriteByte(b);
          // Carrying this out via ref lets a line split across chunks be stuffed correctly; a CR
          // alone never starts a line.
          atLineStart = (b == LineFeed);
        }

        return output.ToArray();
      }
    }
  }
}
