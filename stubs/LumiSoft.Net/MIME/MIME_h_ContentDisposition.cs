// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a Content-Disposition header value.

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// A Content-Disposition header value.
    /// </summary>
    public class MIME_h_ContentDisposition
    {
        /// <summary>
        /// Initializes the value.
        /// </summary>
        /// <param name="dispositionType">Disposition type, e.g. "attachment".</param>
        public MIME_h_ContentDisposition(string dispositionType)
        {
            this.DispositionType = dispositionType;
        }

        /// <summary>
        /// Gets the disposition type.
        /// </summary>
        internal string DispositionType { get; }

        /// <summary>
        /// Gets or sets the filename parameter.
        /// </summary>
        public string Param_FileName { get; set; }
    }
}
