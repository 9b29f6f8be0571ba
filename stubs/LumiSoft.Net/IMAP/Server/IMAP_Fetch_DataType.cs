// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: how much of a message a FETCH needs.

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// How much of a message the server needs to answer a FETCH, from least to most.
    /// </summary>
    public enum IMAP_Fetch_DataType
    {
        /// <summary>
        /// The header block only (ENVELOPE, header sections).
        /// </summary>
        MessageHeader,

        /// <summary>
        /// The MIME structure (BODY, BODYSTRUCTURE).
        /// </summary>
        MessageStructure,

        /// <summary>
        /// The whole message (body sections, RFC822, RFC822.TEXT).
        /// </summary>
        FullMessage,
    }
}
