// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a server-level error report.

using System;

namespace LumiSoft.Net
{
    /// <summary>
    /// Reports an error that a server caught outside any command.
    /// </summary>
    public class Error_EventArgs : EventArgs
    {
        internal Error_EventArgs(Exception exception, string text)
        {
            this.Exception = exception;
            this.Text = text;
        }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// Gets a text that says where the error happened.
        /// </summary>
        public string Text { get; }
    }
}
