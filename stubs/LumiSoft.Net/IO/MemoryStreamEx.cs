// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the buffer an APPEND literal is read into.

using System.IO;

namespace LumiSoft.Net.IO
{
    /// <summary>
    /// A writable, seekable in-memory buffer.
    /// </summary>
    public class MemoryStreamEx : MemoryStream
    {
        /// <summary>
        /// Initializes an empty buffer.
        /// </summary>
        /// <param name="memSize">Initial capacity in bytes; the buffer grows as needed.</param>
        public MemoryStreamEx(int memSize)
            : base(memSize)
        {
        }
    }
}
