// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the LOGIN command.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// LOGIN: asks the handler whether the user name and password are valid.
    /// </summary>
    public class IMAP_e_Login : EventArgs
    {
        internal IMAP_e_Login(string userName, string password)
        {
            this.UserName = userName;
            this.Password = password;
        }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string UserName { get; }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password { get; }

        /// <summary>
        /// Gets or sets whether the user is authenticated; false unless the handler sets it.
        /// </summary>
        public bool IsAuthenticated { get; set; }
    }
}
