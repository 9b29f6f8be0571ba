namespace GaldaTro.Orilla.Common.Enums
{
    /// <summary>
    /// Transport security of a listener. The settings store the number (uint), so the values are
    /// fixed: 0 none, 1 STARTTLS, 2 implicit SSL/TLS.
    /// </summary>
    public enum SecurityType : uint
    {
        /// <summary>
        /// Plain text only
        /// </summary>
        None = 0,

        /// <summary>
        /// Plain text that can be upgraded with STARTTLS (or STLS)
        /// </summary>
        Starttls = 1,

        /// <summary>
        /// TLS from the first byte
        /// </summary>
        SslTls = 2
    }
}
