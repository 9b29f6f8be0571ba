/*
 * Makes the current thread run as another Windows account until disposed. The constructor calls
 * LogonUser with the given domain, user and password and impersonates the returned token; Dispose
 * restores the original identity and closes the token. A failed logon raises no error, so code
 * inside the block then runs under the original identity.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;

namespace GaldaTro.Orilla.Vessel.Server.Helpers
{
    /// <summary>
    /// Run code under another users credentials. As it uses P-Invoke, this will only work on Windows!
    /// </summary>
    public class NetworkCredentialsImpersonator : IDisposable
    {
        // Obtains user token
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
            int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        // Closes open handles returned by LogonUser
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Static, so every instance and caller shares this one lock object.
        /// </summary>
        internal static object ImpersonationLock = new Object();

        WindowsIdentity                 _newId;
        WindowsImpersonationContext     _windowsImpersonationContext;
        /// <summary>
        /// Stays zero unless LogonUser returns a token.
        /// </summary>
        IntPtr                          _tokenHandle = new IntPtr(0);

        public NetworkCredentialsImpersonator(string domain, string username, string password)
        {
            // Initialize tokens
            Impersonate(domain, username, password);
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        void Impersonate(string domain, string username, string password)
        {
            try
            {
                // Call LogonUser to get a token for the user
                _tokenHandle = IntPtr.Zero;
                bool returnValue = LogonUser(username,
                    domain,
                    password,
                    9,
                    0,
                    ref _tokenHandle);
                // On false, the context stays null, and a later Dispose has nothing to revert.
                if (returnValue)
                {
                    // Use the token to initialize a WindowsIdentity object. 
                    WindowsIdentity newId = new WindowsIdentity(_tokenHandle);
                    WindowsImpersonationContext impersonatedUser = newId.Impersonate();
                    _newId = newId;
                    _windowsImpersonationContext = impersonatedUser;
                }
            }
            catch (Exception)
            {
                // An exception from WindowsIdentity or Impersonate reverts whatever was already
                // set.
                UndoImpersonate();
            }
        }

        void UndoImpersonate()
        {
            // The token is closed only when a context exists.
            if (_windowsImpersonationContext != null)
            {
                _windowsImpersonationContext.Undo();
                if (!_tokenHandle.Equals(IntPtr.Zero))
                {
                    CloseHandle(_tokenHandle);
                }
            }

            _newId?.Dispose();
        }

        /// <summary>
        /// Must be called, usually through a using block, for the thread to get its own identity
        /// back.
        /// </summary>
        public void Dispose()
        {
            UndoImpersonate();
            GC.SuppressFinalize(this);
        }
    }
}
