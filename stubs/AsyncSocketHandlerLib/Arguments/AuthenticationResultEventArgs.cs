// Part of the working replacement of the maker's socket-server library: the argument of the login result event.

using System;

namespace AsyncSocketHandlerLib.Arguments
{
    /// <summary>
    /// The argument of the event that reports the outcome of a login.
    /// </summary>
    public class AuthenticationResultEventArgs : EventArgs
    {
        /// <summary>
        /// Create the argument.
        /// </summary>
        /// <param name="result">The outcome of the login.</param>
        public AuthenticationResultEventArgs(AuthenticationResult result)
        {
            this.Result = result;
        }

        /// <summary>
        /// Gets the outcome of the login.
        /// </summary>
        public AuthenticationResult Result { get; }
    }
}
