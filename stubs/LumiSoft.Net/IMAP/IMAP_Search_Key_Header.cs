// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key HEADER.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// HEADER: matches messages whose header field contains the string.
    /// </summary>
    public class IMAP_Search_Key_Header : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="fieldName">Header field name.</param>
        /// <param name="value">String to look for.</param>
        public IMAP_Search_Key_Header(string fieldName, string value)
        {
            this.FieldName = fieldName;
            this.Value = value;
        }

        /// <summary>
        /// Gets the header field name.
        /// </summary>
        public string FieldName { get; }

        /// <summary>
        /// Gets the string to look for.
        /// </summary>
        public string Value { get; }
    }
}
