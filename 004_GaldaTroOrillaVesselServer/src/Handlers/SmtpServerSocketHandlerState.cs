namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
  /// <summary>
  /// Per-connection SMTP states; the transport security states come before the greeting.
  /// </summary>
  public enum SmtpServerSocketHandlerState
  {
    CheckingForTransportSecurity,
    InitiatingTransportSecurity,
    StartTls,
    SendGreeting,
    Request,

    /// <summary>
    /// AUTH PLAIN protocol.
    /// </summary>
    AuthPlain,

    /// <summary>
    /// AUTH CRAM-MD5 protocol.
    /// </summary>
    AuthCramMd5,

    /// <summary>
    /// AUTH LOGIN protocol, waiting username.
    /// </summary>
    AuthLogin1,

    /// <summary>
    /// AUTH LOGIN protocol, waiting password.
    /// </summary>
    AuthLogin2,
    /// <summary>
    /// Envelope order after authentication: recipients, then data, then streaming the content and
    /// committing.
    /// </summary>
    NeedRecipients,
    NeedData,
    MessageContentStream,
    Commit,
    Disconnect
  }
}
