// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: how STORE changes the flags.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// How a STORE command changes the flags of a message.
    /// </summary>
    public enum IMAP_Flags_SetType
    {
        /// <summary>
        /// +FLAGS: add the given flags.
        /// </summary>
        Add,

        /// <summary>
        /// -FLAGS: remove the given flags.
        /// </summary>
        Remove,

        /// <summary>
        /// FLAGS: replace the flags with the given ones.
        /// </summary>
        Replace,
    }
}
