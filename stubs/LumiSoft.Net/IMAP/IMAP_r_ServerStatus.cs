// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a tagged command completion.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// A tagged command completion: "tag OK|NO|BAD [code] text".
    /// </summary>
    public class IMAP_r_ServerStatus : IMAP_r
    {
        private readonly IMAP_t_orc optionalResponse;
        private readonly string responseText;

        /// <summary>
        /// Initializes a completion without a response code.
        /// </summary>
        /// <param name="commandTag">Tag of the command.</param>
        /// <param name="responseCode">"OK", "NO" or "BAD".</param>
        /// <param name="responseText">Human-readable text.</param>
        public IMAP_r_ServerStatus(string commandTag, string responseCode, string responseText)
            : this(commandTag, responseCode, null, responseText)
        {
        }

        /// <summary>
        /// Initializes a completion with a response code.
        /// </summary>
        /// <param name="commandTag">Tag of the command.</param>
        /// <param name="responseCode">"OK", "NO" or "BAD".</param>
        /// <param name="optionalResponse">Response code sent in brackets; null for none.</param>
        /// <param name="responseText">Human-readable text.</param>
        public IMAP_r_ServerStatus(string commandTag, string responseCode, IMAP_t_orc optionalResponse, string responseText)
        {
            this.CommandTag = commandTag;
            this.ResponseCode = responseCode;
            this.optionalResponse = optionalResponse;
            this.responseText = responseText;
        }

        /// <summary>
        /// Gets the tag of the command.
        /// </summary>
        public string CommandTag { get; }

        /// <summary>
        /// Gets the status word: "OK", "NO" or "BAD".
        /// </summary>
        internal string ResponseCode { get; }

        /// <summary>
        /// Gets whether the status is OK.
        /// </summary>
        internal bool IsOk => string.Equals(this.ResponseCode, "OK", System.StringComparison.OrdinalIgnoreCase);

        /// <inheritdoc />
        internal override string ToWire()
        {
            string code = this.optionalResponse == null ? string.Empty : "[" + this.optionalResponse.ToWire() + "] ";
            // Line breaks in a text (e.g. from an exception message) would end the response early.
            string text = (this.responseText ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            return this.CommandTag + " " + this.ResponseCode + " " + code + text;
        }
    }
}
