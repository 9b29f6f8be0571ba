// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key BCC.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// BCC: Matches messages whose Bcc header contains the string.
    /// </summary>
    public class IMAP_Search_Key_Bcc : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">String to look for.</param>
        public IMAP_Search_Key_Bcc(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the string to look for.
        /// </summary>
        public string Value { get; }
    }
}
