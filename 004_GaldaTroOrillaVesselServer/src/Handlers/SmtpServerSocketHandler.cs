using FrameworkClasses.Configuration;
using FrameworkClasses.Helpers;
using FrameworkClasses.MemoryManagement;
using Ninject;
using Org.BouncyCastle.Asn1.X509;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using AsyncSocketHandlerLib.Handlers;
using AsyncSocketHandlerLib.Logging;
using AsyncSocketHandlerLib.Arguments;
using MimeKit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// SMTP submission server for the crew's mail clients, the file export task and webmail:
    /// STARTTLS (or implicit TLS, or TLS detected from the first byte), AUTH PLAIN, LOGIN and
    /// CRAM-MD5, and MAIL/RCPT/DATA. Every accepted message is written into the tenant in-queue
    /// as a content file followed by its manifest, from where the mail processor routes it.
    /// </summary>
    public class SmtpServerSocketHandler : SocketHandlerBase
    {
        private static readonly byte[] _EndOfLine = new byte[] { 0x0d, 0x0a };

        private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
        private readonly ASCIIEncoding _asciiEncoding = new ASCIIEncoding();
        private readonly List<string> _recipients = new List<string>();
        private SmtpServerSocketHandlerState _state;
        private OrillaVesselServerConfigurationTenant _serverPortTenant;
        private OrillaVesselServerConfigurationTenant _userTenant;
        private OrillaVesselServerConfigurationTenantMailbox _userMailbox;
        private string _userName = string.Empty;
        private string _userPassword;
        private string _cramMd5Challenge;
        private byte[] _cramMd5Response;
        private string _envelopeSender;
        private string _messageTemporaryFile;
        private Stream _messageStream;
        private int _lastEoLsearchIndex;

        /// <summary>
        /// Created by the "SmtpHost" handler pool through Ninject, one handler per pooled connection.
        /// </summary>
        [Inject]
        public SmtpServerSocketHandler(IKernel kernel, IMemoryManagerConfiguration memoryConfiguration, IServiceMemoryManager memoryManager, AutoLoadedOrillaVesselServerConfiguration configuration, string serviceName, IServiceLogger logger, object pool = null) : base(kernel, memoryConfiguration, memoryManager, serviceName, logger, pool)
        {
            _configuration = configuration;
        }

        private void OnNewLineReceived(HandleSocketBEventArgs e, string line)
        {
            switch (_state)
            {
                case SmtpServerSocketHandlerState.AuthPlain:
                    OnResponse_AuthPlain(e, line);
                    return;

                case SmtpServerSocketHandlerState.AuthLogin1:
                case SmtpServerSocketHandlerState.AuthLogin2:
                    OnResponse_AuthLogin(e, line);
                    return;

                case SmtpServerSocketHandlerState.AuthCramMd5:
                    OnResponse_AuthCramMd5(e, line);
                    return;
            }

            var separator = line.IndexOf(' ');
            var command = (separator < 0 ? line : line.Substring(0, separator)).ToUpperInvariant();
            var argument = separator < 0 ? string.Empty : line.Substring(separator + 1).Trim();

            switch (command)
            {
                case "EHLO":
                    OnRequest_EHLO(e, argument);
                    return;
                case "HELO":
                    ResetEnvelope();
                    SendLine(e, 250, Dns.GetHostName());
                    return;
                case "STARTTLS":
                    OnRequest_STARTTLS(e);
                    return;
                case "AUTH":
                    OnRequest_AUTH(e, argument);
                    return;
                case "MAIL":
                    OnRequest_MAIL(e, argument);
                    return;
                case "RCPT":
                    OnRequest_RCPT(e, argument);
                    return;
                case "DATA":
                    OnRequest_DATA(e);
                    return;
                case "RSET":
                    ResetEnvelope();
                    SendLine(e, 250, "2.0.0 OK");
                    return;
                case "NOOP":
                    SendLine(e, 250, "2.0.0 OK");
                    return;
                case "QUIT":
                    SetState(SmtpServerSocketHandlerState.Disconnect);
                    SendLine(e, 221, "2.0.0 Bye");
                    return;
            }

            SendLine(e, 500, "5.5.1 Command unrecognized");
        }

#region EHLO and STARTTLS commands

        private void OnRequest_EHLO(HandleSocketBEventArgs e, string clientName)
        {
            ResetEnvelope();

            var lines = new List<string> { $"{Dns.GetHostName()} Hello {clientName}" };
            if (!SslStarted && _serverPortTenant is object)
            {
                lines.Add("STARTTLS");
            }

            lines.Add("AUTH PLAIN LOGIN CRAM-MD5");
            lines.Add("8BITMIME");
            lines.Add("PIPELINING");
            SendLines(e, 250, lines);
        }

        private void OnRequest_STARTTLS(HandleSocketBEventArgs e)
        {
            if (SslStarted)
            {
                SendLine(e, 503, "5.5.1 TLS already active");
                return;
            }

            if (_serverPortTenant is null)
            {
                SendLine(e, 454, "4.7.0 TLS not available due to temporary reason");
                return;
            }

            SetState(SmtpServerSocketHandlerState.StartTls);
            SendLine(e, 220, "2.0.0 Ready to start TLS");
        }

#endregion

#region AUTH command

        private void OnRequest_AUTH(HandleSocketBEventArgs e, string argument)
        {
            if (_state != SmtpServerSocketHandlerState.Request || _userMailbox is object)
            {
                SendLine(e, 503, "5.5.1 Bad sequence of commands");
                return;
            }

            var parts = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var initialResponse = parts.Length > 1 ? parts[1] : null;

            switch (parts.Length > 0 ? parts[0].ToUpperInvariant() : string.Empty)
            {
                case "PLAIN":
                    SetState(SmtpServerSocketHandlerState.AuthPlain);
                    if (initialResponse is null)
                    {
                        SendLine(e, 334, string.Empty);
                        return;
                    }

                    OnResponse_AuthPlain(e, initialResponse);
                    return;

                case "LOGIN":
                    SetState(SmtpServerSocketHandlerState.AuthLogin1);
                    if (initialResponse is null)
                    {
                        SendLine(e, 334, Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:")));
                        return;
                    }

                    OnResponse_AuthLogin(e, initialResponse);
                    return;

                case "CRAM-MD5":
                    _cramMd5Challenge = $"<{Guid.NewGuid():N}.{DateTime.UtcNow.Ticks}@{Dns.GetHostName()}>";
                    SetState(SmtpServerSocketHandlerState.AuthCramMd5);
                    SendLine(e, 334, Convert.ToBase64String(Encoding.ASCII.GetBytes(_cramMd5Challenge)));
                    return;
            }

            SendLine(e, 504, "5.5.4 Unrecognized authentication type");
        }

        private void OnResponse_AuthPlain(HandleSocketBEventArgs e, string line)
        {
            // authorization identity NUL authentication identity NUL password
            var fields = TryDecodeResponse(e, line)?.Split('\0');
            if (fields is null)
            {
                return;
            }

            if (fields.Length != 3)
            {
                SetState(SmtpServerSocketHandlerState.Request);
                SendLine(e, 501, "5.5.2 Invalid AUTH PLAIN response");
                return;
            }

            _userName = fields[1];
            _userPassword = fields[2];
            DelayOrAuthenticate(e);
        }

        private void OnResponse_AuthLogin(HandleSocketBEventArgs e, string line)
        {
            var value = TryDecodeResponse(e, line);
            if (value is null)
            {
                return;
            }

            if (_state == SmtpServerSocketHandlerState.AuthLogin1)
            {
                _userName = value;
                SetState(SmtpServerSocketHandlerState.AuthLogin2);
                SendLine(e, 334, Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
                return;
            }

            _userPassword = value;
            DelayOrAuthenticate(e);
        }

        private void OnResponse_AuthCramMd5(HandleSocketBEventArgs e, string line)
        {
            // user name SP hex digest
            var value = TryDecodeResponse(e, line);
            if (value is null)
            {
                return;
            }

            _cramMd5Response = Convert.FromBase64String(line.Trim());
            var separator = value.LastIndexOf(' ');
            _userName = separator > 0 ? value.Substring(0, separator) : value;
            DelayOrAuthenticate(e);
        }

        /// <summary>
        /// Decodes a base64 SASL response; a cancelled or undecodable response ends the exchange
        /// with an error reply and gives null.
        /// </summary>
        private string TryDecodeResponse(HandleSocketBEventArgs e, string line)
        {
            if (line.Trim() == "*")
            {
                SetState(SmtpServerSocketHandlerState.Request);
                SendLine(e, 501, "5.0.0 Authentication cancelled");
                return null;
            }

            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(line.Trim()));
            }
            catch (FormatException)
            {
                SetState(SmtpServerSocketHandlerState.Request);
                SendLine(e, 501, "5.5.2 Cannot decode response");
                return null;
            }
        }

        /// <summary>
        /// As on the POP3 server, a login while an earlier attempt of the same user is still current
        /// (within 5 seconds) is checked only after a delay of 5 seconds; the state stays on the
        /// mechanism until then.
        /// </summary>
        private void DelayOrAuthenticate(HandleSocketBEventArgs e)
        {
            if (!TaskHelpers.HadRecentActivity("SmtpMailBoxAuthentication", _userName, TimeSpan.FromSeconds(5)))
            {
                e.NextAction = NextRequestedHandlerAction.Wait;
                return;
            }

            Authenticate(e);
        }

        private void Authenticate(HandleSocketBEventArgs e)
        {
            var method = _state == SmtpServerSocketHandlerState.AuthPlain ? "PLAIN" : _state == SmtpServerSocketHandlerState.AuthCramMd5 ? "CRAM-MD5" : "LOGIN";
            OrillaVesselServerConfigurationTenant tenant;
            OrillaVesselServerConfigurationTenantMailbox mailbox;

            var found = _state == SmtpServerSocketHandlerState.AuthCramMd5
                ? _configuration.TryFindMailboxByCramMd5Response(_cramMd5Challenge, _cramMd5Response, out tenant, out mailbox)
                : _configuration.TryFindMailbox(_userName, _userPassword, out tenant, out mailbox);

            _userPassword = null;
            _cramMd5Response = null;
            SetState(SmtpServerSocketHandlerState.Request);

            if (!found || !mailbox.Enabled)
            {
                SecurityLogger.Log($"Login failure on SMTP server, method {method}, user name: {_userName}\r\n", true);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "SmtpServer", $"A login attempt failed while connecting to the SMTP server (user: {_userName}).");

                SendLine(e, 535, "5.7.8 Authentication credentials invalid");
                return;
            }

            VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "SmtpServer", $"A mail client has successfully connected to the SMTP server (user '{mailbox.PrimaryAccount}').");
            TaskHelpers.ClearOutCurrentlyActiveExpiration("SmtpMailBoxAuthentication", _userName);
            _userTenant = tenant;
            _userMailbox = mailbox;
            SendLine(e, 235, "2.7.0 Authentication successful");
        }

#endregion

#region MAIL, RCPT and DATA commands

        private void OnRequest_MAIL(HandleSocketBEventArgs e, string argument)
        {
            if (_state != SmtpServerSocketHandlerState.Request)
            {
                SendLine(e, 503, "5.5.1 Bad sequence of commands");
                return;
            }

            var address = ParsePath(argument, "FROM:");
            if (address is null)
            {
                SendLine(e, 501, "5.5.4 Syntax: MAIL FROM:<address>");
                return;
            }

            // an authenticated client sends as its own mailbox: a local address of another
            // mailbox is refused
            if (_userMailbox is object && _configuration.FindAccount(address, out _, out var senderMailboxes) && senderMailboxes.All(q => q.MailboxUid != _userMailbox.MailboxUid))
            {
                SendLine(e, 553, "5.7.1 Sender address belongs to another mailbox");
                return;
            }

            _envelopeSender = address;
            SetState(SmtpServerSocketHandlerState.NeedRecipients);
            SendLine(e, 250, "2.1.0 Sender OK");
        }

        private void OnRequest_RCPT(HandleSocketBEventArgs e, string argument)
        {
            if (_state != SmtpServerSocketHandlerState.NeedRecipients && _state != SmtpServerSocketHandlerState.NeedData)
            {
                SendLine(e, 503, "5.5.1 Need MAIL command");
                return;
            }

            var address = ParsePath(argument, "TO:");
            if (string.IsNullOrEmpty(address) || address.IndexOf('@') <= 0)
            {
                SendLine(e, 501, "5.5.4 Syntax: RCPT TO:<address>");
                return;
            }

            switch (_configuration.GetSendingPermissions(_userTenant, _userMailbox, null, address, out _))
            {
                case RecipientAllowedSendingPermission.AllowedInternal:
                case RecipientAllowedSendingPermission.AllowedExternal:
                    _recipients.Add(address);
                    SetState(SmtpServerSocketHandlerState.NeedData);
                    SendLine(e, 250, "2.1.5 Recipient OK");
                    return;

                case RecipientAllowedSendingPermission.NeedsAuthentication:
                    SendLine(e, 530, "5.7.0 Authentication required");
                    return;

                case RecipientAllowedSendingPermission.DeniedLocalOnly:
                    SendLine(e, 550, "5.7.1 This mailbox may only send internal messages");
                    return;
            }

            SendLine(e, 550, "5.7.1 Recipient not allowed");
        }

        private void OnRequest_DATA(HandleSocketBEventArgs e)
        {
            if (_state != SmtpServerSocketHandlerState.NeedData)
            {
                SendLine(e, _state == SmtpServerSocketHandlerState.NeedRecipients ? 554 : 503, _state == SmtpServerSocketHandlerState.NeedRecipients ? "5.5.1 No valid recipients" : "5.5.1 Need MAIL command");
                return;
            }

            _messageTemporaryFile = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantTemporaryFolder(_userTenant.TenantUid), $"{OrillaEmailHelpers.CreateNewMessageInstanceId()}.smtp.tmp");
            FileSystemHelpers.ForciblyPrepareTargetFilePath(_messageTemporaryFile);
            _messageStream = new FileStream(_messageTemporaryFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);

            SetState(SmtpServerSocketHandlerState.MessageContentStream);
            SendLine(e, 354, "Start mail input; end with <CRLF>.<CRLF>");
        }

        /// <summary>
        /// One line of message content: a lone dot ends the message, a leading dot of any other
        /// line is the client's dot-stuffing and is removed.
        /// </summary>
        private void OnDataLineReceived(HandleSocketBEventArgs e, byte[] line)
        {
            if (line.Length == 1 && line[0] == 0x2e)
            {
                CommitMessage(e);
                return;
            }

            var offset = line.Length > 0 && line[0] == 0x2e ? 1 : 0;
            _messageStream.Write(line, offset, line.Length - offset);
            _messageStream.Write(_EndOfLine, 0, _EndOfLine.Length);
        }

        /// <summary>
        /// Writes the received message into the tenant in-queue, once for each recipient whose
        /// mailbox allows internal bypass and once for all others: first the content file, with a
        /// generated Message-ID header when the client sent none, then, last, its manifest.
        /// </summary>
        private void CommitMessage(HandleSocketBEventArgs e)
        {
            SetState(SmtpServerSocketHandlerState.Commit);
            _messageStream.Dispose();
            _messageStream = null;

            try
            {
                var headers = HeaderList.Load(_messageTemporaryFile);
                var messageId = headers[HeaderId.MessageId]?.Trim();
                var addMessageId = string.IsNullOrEmpty(messageId);
                if (addMessageId)
                {
                    messageId = MessageIdGenerator.GenerateMessageId(_userTenant);
                }

                var fromIndex = headers.IndexOf(HeaderId.From);
                var from = fromIndex >= 0 && InternetAddressList.TryParse(ParserOptions.Default, headers[fromIndex].RawValue, out var fromList) ? fromList.Mailboxes.FirstOrDefault() : null;

                // routing decides from the first recipient alone: each recipient whose mailbox
                // allows internal bypass gets a message of its own, all others share one
                var bypassRecipients = _recipients.Where(q => _userTenant.TryFindMailbox(q, out var mailbox) && mailbox.InternalByPassAllowed).ToList();
                var recipientGroups = bypassRecipients.Select(q => new[] { q }).ToList();
                if (_recipients.Count > bypassRecipients.Count)
                {
                    recipientGroups.Add(_recipients.Where(q => !bypassRecipients.Contains(q)).ToArray());
                }

                var contentFile = string.Empty;
                foreach (var recipients in recipientGroups)
                {
                    contentFile = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(_userTenant.TenantUid), $"{OrillaEmailHelpers.CreateNewMessageInstanceId()}.content.msg");
                    var manifestFile = $"{contentFile}.manifest.json";

                    FileSystemHelpers.ForciblyPrepareTargetFilePath(contentFile);
                    using (var target = new FileStream(contentFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        if (addMessageId)
                        {
                            var header = _asciiEncoding.GetBytes($"Message-ID: {messageId}\r\n");
                            target.Write(header, 0, header.Length);
                        }

                        using (var source = File.OpenRead(_messageTemporaryFile))
                        {
                            source.CopyTo(target);
                        }
                    }

                    var manifest = new MessageFileManifest
                    {
                        MailboxAddress = _userMailbox.PrimaryAccount,
                        SenderAddress = from?.Address ?? _envelopeSender,
                        SenderName = from?.Name ?? string.Empty,
                        Subject = headers[HeaderId.Subject] ?? string.Empty,
                        Recipients = recipients,
                        MessageId = messageId
                    };
                    if (!SerializationHelpers.ToJsonFile(manifest, manifestFile, true))
                    {
                        FileSystemHelpers.ForciblyDeleteFile(contentFile, true);
                        throw new IOException($"Could not write the manifest {manifestFile}");
                    }


                    SecurityLogger.LogMessageActivity("User has sent message using SMTP", manifest, manifestFile);
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "SmtpServer", $"Message {messageId} was received by the SMTP server.", _userMailbox.CrewMailbox && !Debugger.IsAttached ? "No additional details are available, because this message was sent from a crew mailbox." : manifest.ToAdditionalDetailsString());
                }

                ResetEnvelope();
                SendLine(e, 250, $"2.0.0 OK queued as {Path.GetFileName(contentFile)}");
            }
            catch (Exception ex)
            {
                Logger.LogSocketHandlerException(ex, SaeaHandler, "Could not queue the received message");
                ResetEnvelope();
                SendLine(e, 451, "4.3.0 Requested action aborted: local error in processing");
            }
        }

        /// <summary>
        /// Gives the address of "FROM:&lt;address&gt; [parameters]" or "TO:&lt;address&gt;",
        /// an empty string for the null path, or null on a syntax error.
        /// </summary>
        private static string ParsePath(string argument, string keyword)
        {
            if (!argument.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var path = argument.Substring(keyword.Length).TrimStart();
            if (path.StartsWith("<"))
            {
                var end = path.IndexOf('>');
                return end < 0 ? null : path.Substring(1, end - 1).Trim();
            }

            var space = path.IndexOf(' ');
            return space < 0 ? path : path.Substring(0, space);
        }

        private void ResetEnvelope()
        {
            _envelopeSender = null;
            _recipients.Clear();
            if (_messageStream is object)
            {
                _messageStream.Dispose();
                _messageStream = null;
            }

            if (_messageTemporaryFile is object)
            {
                FileSystemHelpers.ForciblyDeleteFile(_messageTemporaryFile, true);
                _messageTemporaryFile = null;
            }

            if (_state == SmtpServerSocketHandlerState.NeedRecipients || _state == SmtpServerSocketHandlerState.NeedData || _state == SmtpServerSocketHandlerState.MessageContentStream || _state == SmtpServerSocketHandlerState.Commit)
            {
                SetState(SmtpServerSocketHandlerState.Request);
            }
        }

#endregion

        protected override void SetupHandlers()
        {
            OnHandleInitialize += _OnHandleInitialize;
            OnHandleAsyncAction += _OnHandleAsyncAction;
            OnHandleReceive += _OnHandleReceive;
            OnHandlePoll += _OnHandlePoll;
            OnHandleSend += _OnHandleSend;
            OnHandleReset += _OnHandleReset;
        }

        private void _OnHandleInitialize(object sender, HandleSocketBEventArgs e)
        {
            Logger.LogSocketFlowMessage(SaeaHandler, "Got new request, sending greeting");
            SetCurrentStageTimeoutSeconds(600);
            SetPollIntervalMs(250);
            SetActivityTimestamp();
            _serverPortTenant = null;

            if (_configuration.Tenant is object)
            {
                _serverPortTenant = _configuration.Tenant;
                if (_serverPortTenant.ServerSettings.VesselServer.SmtpServer.SecurityType == 2)
                {
                    SetState(SmtpServerSocketHandlerState.InitiatingTransportSecurity);
                    e.NextAction = NextRequestedHandlerAction.Wait;
                    return;
                }
            }

            e.NextAction = NextRequestedHandlerAction.Poll;
            SetState(SmtpServerSocketHandlerState.CheckingForTransportSecurity);
        }

        private async Task _OnHandleAsyncAction(object sender, HandleSocketBEventArgs e)
        {
            switch (_state)
            {
                case SmtpServerSocketHandlerState.SendGreeting:
                    SendGreeting(e);
                    break;

                case SmtpServerSocketHandlerState.AuthPlain:
                case SmtpServerSocketHandlerState.AuthLogin2:
                case SmtpServerSocketHandlerState.AuthCramMd5:
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    Authenticate(e);
                    break;

                case SmtpServerSocketHandlerState.StartTls:
                    await _OnHandleStartTransportSecurity();

                    // the client starts over with EHLO: nothing learned before TLS is kept
                    ResetEnvelope();
                    _userMailbox = null;
                    _userTenant = null;
                    SetState(SmtpServerSocketHandlerState.Request);
                    ProcessReceivedData(e);
                    break;

                case SmtpServerSocketHandlerState.InitiatingTransportSecurity:
                    await _OnHandleStartTransportSecurity();

                    SetState(SmtpServerSocketHandlerState.SendGreeting);
                    SendGreeting(e);
                    break;
            }
        }

        private async Task _OnHandleStartTransportSecurity()
        {
            await StartSslAsServer("OrillaSmtpServer", SslProtocols.None, EncryptionPolicy.RequireEncryption, false, OnLocalCertificateSelection, false, OnRemoteCertificateValidation, LoadServerCertificate());
        }

        private X509Certificate LoadServerCertificate()
        {
            return LoadOrCreateServerCertificate("SmtpServer", Dns.GetHostName().ToLower(), _serverPortTenant.AllDomainNames(true, true), new KeyPurposeID[] { KeyPurposeID.IdKPServerAuth, KeyPurposeID.IdKPEmailProtection, KeyPurposeID.IdKPClientAuth }, CertificateHelper.VesselServerCertificateAuthorityName, CertificateHelper.GetSmtpServerCertificatePath(_serverPortTenant.TenantUid), CertificateHelper.VesselServerCertificateAuthorityCertificatePath);
        }

        private X509Certificate OnLocalCertificateSelection(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            return LoadServerCertificate();
        }

        private bool OnRemoteCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        private void SendGreeting(HandleSocketBEventArgs e)
        {
            SetState(SmtpServerSocketHandlerState.Request);
            SendLine(e, 220, $"{Dns.GetHostName()} ESMTP GaldaTro Orilla SMTP server ready");
        }

        private void _OnHandleReceive(object sender, HandleSocketBEventArgs e)
        {
            SetActivityTimestamp();

            if (_state == SmtpServerSocketHandlerState.CheckingForTransportSecurity)
            {
                _OnHandleReceive_CheckForTransportSecurity(e);
                return;
            }

            ProcessReceivedData(e);
        }

        private void _OnHandleReceive_CheckForTransportSecurity(HandleSocketBEventArgs e)
        {
            e.NextAction = NextRequestedHandlerAction.Wait;

            if (e.RxBuffer[0] == 0x16 && _serverPortTenant is object) // 22, SSL IO Operation
            {
                SetState(SmtpServerSocketHandlerState.InitiatingTransportSecurity);
            }
            else
            {
                SetState(SmtpServerSocketHandlerState.SendGreeting);
            }
        }

        private void _OnHandlePoll(object sender, HandleSocketBEventArgs e)
        {
            if (Timer.Duration - HandlerStartTimestamp > 2.0)
            {
                SetState(SmtpServerSocketHandlerState.SendGreeting);
                e.NextAction = NextRequestedHandlerAction.Wait;
                return;
            }

            if (DataAvailable)
            {
                e.NextAction = NextRequestedHandlerAction.Receive;
                e.Count = 1;
            }
            else
            {
                e.NextAction = NextRequestedHandlerAction.Poll;
            }
        }

        private void _OnHandleSend(object sender, HandleSocketBEventArgs e)
        {
            SetActivityTimestamp();

            if (e.TxBuffer.Count > 0)
            {
                Logger.LogSocketFlowMessage(SaeaHandler, $"Sending, left: {e.TxBuffer.Count} bytes");
                e.NextAction = NextRequestedHandlerAction.Send;
                return;
            }

            switch (_state)
            {
                case SmtpServerSocketHandlerState.StartTls:
                    e.NextAction = NextRequestedHandlerAction.Wait;
                    return;

                case SmtpServerSocketHandlerState.Disconnect:
                    e.NextAction = NextRequestedHandlerAction.Disconnect;
                    return;
            }

            ProcessReceivedData(e);
        }

        private void _OnHandleReset(object sender, System.EventArgs e)
        {
            ResetEnvelope();
            _userMailbox = null;
            _userTenant = null;
            _userName = string.Empty;
            _userPassword = null;
            _cramMd5Challenge = null;
            _cramMd5Response = null;
            _serverPortTenant = null;
            _lastEoLsearchIndex = 0;
            _state = SmtpServerSocketHandlerState.CheckingForTransportSecurity;
        }

        /// <summary>
        /// Hands each complete line in the receive buffer on, one at a time: command lines until a
        /// reply is due (so pipelined commands are answered in order), message content lines while
        /// DATA is streamed.
        /// </summary>
        private void ProcessReceivedData(HandleSocketBEventArgs e)
        {
            int? remainingByteCount = null;
            e.NextAction = NextRequestedHandlerAction.Receive;

            var indexOfEol = e.RxBuffer.IndexOf(ref _lastEoLsearchIndex, ref remainingByteCount, SslStarted, _EndOfLine);
            while (indexOfEol >= 0)
            {
                _lastEoLsearchIndex = 0;
                var bufferPopped = new byte[indexOfEol];
                e.RxBuffer.Remove(bufferPopped, 0, indexOfEol);
                e.RxBuffer.Remove(2); // remove the length of _EndOfLine

                if (_state == SmtpServerSocketHandlerState.MessageContentStream)
                {
                    OnDataLineReceived(e, bufferPopped);
                }
                else
                {
                    var line = _asciiEncoding.GetString(bufferPopped);
                    var suppress = _state == SmtpServerSocketHandlerState.AuthPlain || _state == SmtpServerSocketHandlerState.AuthLogin1 || _state == SmtpServerSocketHandlerState.AuthLogin2 || _state == SmtpServerSocketHandlerState.AuthCramMd5 || line.StartsWith("AUTH ", true, CultureInfo.InvariantCulture);
                    Logger.LogHandlerFlowMessage(SaeaHandler, $"{Enum.GetName(typeof(SmtpServerSocketHandlerState), _state)} | C->S | {(suppress ? "<suppressed for security reasons>" : line)}");
                    OnNewLineReceived(e, line);
                }

                // stop as soon as the handled line asked for anything other than more data
                if (e.NextAction != NextRequestedHandlerAction.Receive)
                {
                    return;
                }

                indexOfEol = e.RxBuffer.IndexOf(ref _lastEoLsearchIndex, ref remainingByteCount, SslStarted, _EndOfLine);
            }

            // what is left is part of one line
            if (e.RxBuffer.Count > MemoryConfiguration.ReceiveBufferSize)
            {
                throw new InvalidDataException();
            }

            // read the rest
            e.Count = remainingByteCount ?? MemoryConfiguration.ReceiveBufferSize;
        }

        private void SendLine(HandleSocketBEventArgs e, int code, string text)
        {
            Logger.LogHandlerFlowMessage(SaeaHandler, $"{Enum.GetName(typeof(SmtpServerSocketHandlerState), _state)} | S->C | {code} {text}");
            e.TxBuffer.Add(_asciiEncoding.GetBytes($"{code} {text}\r\n"));
            e.NextAction = NextRequestedHandlerAction.Send;
        }

        private void SendLines(HandleSocketBEventArgs e, int code, IList<string> lines)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                var line = $"{code}{(i < lines.Count - 1 ? "-" : " ")}{lines[i]}";
                Logger.LogHandlerFlowMessage(SaeaHandler, $"{Enum.GetName(typeof(SmtpServerSocketHandlerState), _state)} | S->C | {line}");
                e.TxBuffer.Add(_asciiEncoding.GetBytes(line + "\r\n"));
            }

            e.NextAction = NextRequestedHandlerAction.Send;
        }

        private void SetState(SmtpServerSocketHandlerState state)
        {
            _state = state;
            Logger.LogSocketFlowMessage(SaeaHandler, $"Setting state: {Enum.GetName(typeof(SmtpServerSocketHandlerState), state)}");
        }
    }
}
