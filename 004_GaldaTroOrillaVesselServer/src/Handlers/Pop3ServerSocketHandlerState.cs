/*
 * Lists POP3 server connection states covering transport security, greeting, several
 * authentication paths, requests, message streaming, commit and disconnect.
 */
namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
  public enum Pop3ServerSocketHandlerState
  {
    CheckingForTransportSecurity,
    InitiatingTransportSecurity,
    StartTls,
    SendHelo,
    AuthRequest,
    AuthResponse,
    AuthPlain,
    AuthCramMd5,
    WaitingForPass,
    DelayingPass,
    DelayingApop,
    ApopResponse,
    PassResponse,
    Request,
    MessageContentStream,
    Commit,
    Disconnect
  }
}
