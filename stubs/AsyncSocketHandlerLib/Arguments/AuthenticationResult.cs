// Part of the working replacement of the maker's socket-server library: the outcome of a session login.

namespace AsyncSocketHandlerLib.Arguments
{
    /// <summary>
    /// The outcome of the login of a client session.
    /// </summary>
    public enum AuthenticationResult
    {
        /// <summary>The credentials were accepted.</summary>
        Succeeded = 0,

        /// <summary>The user name or password is wrong.</summary>
        BadCredentials,

        /// <summary>The account is disabled.</summary>
        AccountDisabled,

        /// <summary>The service is disabled.</summary>
        ServiceDisabled,

        /// <summary>The client's address or machine may not connect.</summary>
        AddressDenied
    }
}
