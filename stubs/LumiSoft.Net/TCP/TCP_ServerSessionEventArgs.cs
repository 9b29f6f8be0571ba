// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the notice of a newly accepted connection.

using System;

namespace LumiSoft.Net.TCP
{
    /// <summary>
    /// Raised once for each accepted connection, before the session sends or reads anything.
    /// </summary>
    /// <typeparam name="T">Session type.</typeparam>
    public class TCP_ServerSessionEventArgs<T> : EventArgs
    {
        internal TCP_ServerSessionEventArgs(T session)
        {
            this.Session = session;
        }

        /// <summary>
        /// Gets the new session.
        /// </summary>
        public T Session { get; }
    }
}
