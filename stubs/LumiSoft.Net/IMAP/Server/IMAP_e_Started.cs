// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the notice that a session started.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// Raised when a session starts, before it sends its greeting.
    /// </summary>
    public class IMAP_e_Started : EventArgs
    {
    }
}
