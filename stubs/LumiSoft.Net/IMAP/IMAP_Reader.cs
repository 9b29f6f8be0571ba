// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: reads IMAP command lines, strings and literals from a connection.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// Reads a client's command lines from a connection and splits them into tokens (RFC 3501 9). A literal
    /// ("{n}" at the end of a line) is read when a token asks for it: the reader sends the continuation
    /// request for a synchronizing literal, reads the n octets and goes on with the next line, which
    /// continues the same command.
    /// </summary>
    internal sealed class IMAP_Reader
    {
        private readonly Stream stream;
        private readonly Action<string> sendContinuation;
        private readonly byte[] buffer = new byte[16384];
        private int bufferPos;
        private int bufferLength;
        private string line = string.Empty;
        private int pos;

        /// <summary>
        /// Initializes a reader over a connection.
        /// </summary>
        /// <param name="stream">Connection stream.</param>
        /// <param name="sendContinuation">Sends a continuation request line ("+ text").</param>
        internal IMAP_Reader(Stream stream, Action<string> sendContinuation)
        {
            this.stream = stream;
            this.sendContinuation = sendContinuation;
        }

        /// <summary>
        /// Gets whether the current command has no more characters.
        /// </summary>
        internal bool AtEnd => this.pos >= this.line.Length;

        /// <summary>
        /// Gets the next character, or '\0' at the end.
        /// </summary>
        internal char Peek => this.AtEnd ? '\0' : this.line[this.pos];

        /// <summary>
        /// Reads one line from the connection and makes it the current command; null when the connection closed.
        /// </summary>
        internal string ReadLine()
        {
            var bytes = new MemoryStream();
            while (true)
            {
                if (this.bufferPos >= this.bufferLength)
                {
                    this.bufferLength = this.stream.Read(this.buffer, 0, this.buffer.Length);
                    this.bufferPos = 0;
                    if (this.bufferLength <= 0)
                    {
                        return null;
                    }
                }

                byte b = this.buffer[this.bufferPos++];
                if (b == '\n')
                {
                    break;
                }

                bytes.WriteByte(b);
            }

            byte[] data = bytes.ToArray();
            int length = data.Length > 0 && data[data.Length - 1] == '\r' ? data.Length - 1 : data.Length;
            this.line = Encoding.UTF8.GetString(data, 0, length);
            this.pos = 0;
            return this.line;
        }

        /// <summary>
        /// Skips the separating space(s).
        /// </summary>
        /// <exception cref="FormatException">No space follows.</exception>
        internal void Space()
        {
            if (this.Peek != ' ')
            {
                throw new FormatException("Space expected.");
            }

            while (this.Peek == ' ')
            {
                this.pos++;
            }
        }

        /// <summary>
        /// Reads the expected character.
        /// </summary>
        /// <exception cref="FormatException">Another character follows.</exception>
        internal void Expect(char c)
        {
            if (this.Peek != c)
            {
                throw new FormatException("'" + c + "' expected.");
            }

            this.pos++;
        }

        /// <summary>
        /// Reads an atom: the characters up to a space, a parenthesis or the end.
        /// </summary>
        /// <exception cref="FormatException">There is no atom.</exception>
        internal string Atom()
        {
            int start = this.pos;
            while (!this.AtEnd && this.Peek != ' ' && this.Peek != '(' && this.Peek != ')')
            {
                this.pos++;
            }

            if (this.pos == start)
            {
                throw new FormatException("Atom expected.");
            }

            return this.line.Substring(start, this.pos - start);
        }

        /// <summary>
        /// Reads the characters while the predicate holds.
        /// </summary>
        internal string ReadWhile(Func<char, bool> predicate)
        {
            int start = this.pos;
            while (!this.AtEnd && predicate(this.Peek))
            {
                this.pos++;
            }

            return this.line.Substring(start, this.pos - start);
        }

        /// <summary>
        /// Reads an astring: a quoted string, a literal or an atom.
        /// </summary>
        /// <exception cref="FormatException">There is no string.</exception>
        internal string AString()
        {
            if (this.Peek == '"')
            {
                var sb = new StringBuilder();
                for (this.pos++; this.Peek != '"'; this.pos++)
                {
                    if (this.AtEnd)
                    {
                        throw new FormatException("Unterminated quoted string.");
                    }

                    if (this.Peek == '\\')
                    {
                        this.pos++;
                    }

                    sb.Append(this.Peek);
                }

                this.pos++;
                return sb.ToString();
            }

            if (this.TryLiteral(out long size, out bool sync))
            {
                var data = new MemoryStream();
                this.ReadLiteral(data, size, sync);
                return Encoding.UTF8.GetString(data.ToArray());
            }

            return this.Atom();
        }

        /// <summary>
        /// Reads a parenthesized list of astrings.
        /// </summary>
        /// <exception cref="FormatException">There is no list.</exception>
        internal List<string> List()
        {
            var items = new List<string>();
            this.Expect('(');
            while (this.Peek != ')')
            {
                if (items.Count > 0)
                {
                    this.Space();
                }

                items.Add(this.AString());
            }

            this.pos++;
            return items;
        }

        /// <summary>
        /// Reads a literal announcement ("{n}" or "{n+}") that ends the line, without reading the literal.
        /// </summary>
        internal bool TryLiteral(out long size, out bool sync)
        {
            size = 0;
            sync = true;
            if (this.Peek != '{' || !this.line.EndsWith("}", StringComparison.Ordinal))
            {
                return false;
            }

            string spec = this.line.Substring(this.pos + 1, this.line.Length - this.pos - 2);
            if (spec.EndsWith("+", StringComparison.Ordinal))
            {
                sync = false;
                spec = spec.Substring(0, spec.Length - 1);
            }

            if (!long.TryParse(spec, NumberStyles.None, CultureInfo.InvariantCulture, out size))
            {
                throw new FormatException("Invalid literal.");
            }

            this.pos = this.line.Length;
            return true;
        }

        /// <summary>
        /// Reads an announced literal into the target, then reads the line that continues the command.
        /// </summary>
        /// <param name="target">Stream that receives the literal's octets.</param>
        /// <param name="size">Octet count.</param>
        /// <param name="sync">Whether the client waits for a continuation request first.</param>
        /// <exception cref="IOException">The connection closed.</exception>
        internal void ReadLiteral(Stream target, long size, bool sync)
        {
            if (sync)
            {
                this.sendContinuation("+ Ready for literal data.");
            }

            while (size > 0)
            {
                if (this.bufferPos >= this.bufferLength)
                {
                    this.bufferLength = this.stream.Read(this.buffer, 0, this.buffer.Length);
                    this.bufferPos = 0;
                    if (this.bufferLength <= 0)
                    {
                        throw new IOException("The connection closed inside a literal.");
                    }
                }

                int count = (int)Math.Min(size, this.bufferLength - this.bufferPos);
                target.Write(this.buffer, this.bufferPos, count);
                this.bufferPos += count;
                size -= count;
            }

            if (this.ReadLine() == null)
            {
                throw new IOException("The connection closed inside a command.");
            }
        }
    }
}
