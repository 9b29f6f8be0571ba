// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the LISTRIGHTS command (RFC 4314).

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// LISTRIGHTS: tells the handler that a client asked which rights may be granted; the server answers
    /// that every right may be granted, none of them always.
    /// </summary>
    public class IMAP_e_ListRights : EventArgs
    {
    }
}
