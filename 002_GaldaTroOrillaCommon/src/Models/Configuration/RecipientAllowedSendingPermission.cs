namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// Implicit values start at 0, so NeedsAuthentication is the default value of this type.
    /// </summary>
    public enum RecipientAllowedSendingPermission
    {
        /// <summary>
        /// Sender needs to authenticate first
        /// </summary>
        NeedsAuthentication,

        /// <summary>
        /// Sending is denied
        /// </summary>
        DeniedUnspecified,

        /// <summary>
        /// Sending is denied because destination is outside of local domain
        /// </summary>
        DeniedLocalOnly,

        /// <summary>
        /// Sending is allowed to external domain
        /// </summary>
        AllowedExternal,

        /// <summary>
        /// Sending is allowed internal to local domain 
        /// </summary>
        AllowedInternal
    }
}
