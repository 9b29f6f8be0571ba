// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the user name and password check of the PLAIN and LOGIN mechanisms.

using System;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// Asks the handler whether a user name and password are valid.
    /// </summary>
    public class AUTH_e_Authenticate : EventArgs
    {
        internal AUTH_e_Authenticate(string userName, string password)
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
