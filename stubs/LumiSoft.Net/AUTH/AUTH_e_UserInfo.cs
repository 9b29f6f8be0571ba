// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the password lookup of the challenge-response mechanisms.

using System;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// Asks the handler for the stored password of a user, so that a challenge-response mechanism can check
    /// the client's digest.
    /// </summary>
    public class AUTH_e_UserInfo : EventArgs
    {
        internal AUTH_e_UserInfo(string userName)
        {
            this.UserName = userName;
        }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// Gets or sets whether the user exists and may sign in; false unless the handler sets it.
        /// </summary>
        public bool UserExists { get; set; }

        /// <summary>
        /// Gets or sets the user's password in plain text.
        /// </summary>
        public string Password { get; set; }
    }
}
