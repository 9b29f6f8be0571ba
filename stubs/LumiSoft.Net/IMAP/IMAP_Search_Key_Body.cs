// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key BODY.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// BODY: Matches messages whose body contains the string.
    /// </summary>
    public class IMAP_Search_Key_Body : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">String to look for.</param>
        public IMAP_Search_Key_Body(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the string to look for.
        /// </summary>
        public string Value { get; }
    }
}
