using System.IO;
using System.Net;
using System.Net.Mail;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace GaldaTro.Orilla.Tests.Smtp
{
    /// <summary>
    /// SMTP submission into the tenant in-queue, with the mail clients a user (or the file
    /// export task) would use.
    /// </summary>
    public class SmtpSubmissionTests : IClassFixture<SmtpServerFixture>
    {
        private readonly SmtpServerFixture _server;

        public SmtpSubmissionTests(SmtpServerFixture server)
        {
            this._server = server;
        }

        [Fact]
        public void StartTlsAndAuthLoginQueueTheMessage()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (var client = new SmtpClient("127.0.0.1", this._server.Port) { EnableSsl = true, Credentials = new NetworkCredential("alice@ship.example", "alice-secret") })
            {
                client.Send("alice@ship.example", "bob@ship.example", "Noon report", "Position 12N 45E");
            }

            var manifest = this._server.FindQueued("Noon report", out var contentFile);
            Assert.NotNull(manifest);
            Assert.False(manifest.Inbound || manifest.IsBackup);
            Assert.Equal("alice@ship.example", manifest.MailboxAddress);
            Assert.Equal("alice@ship.example", manifest.SenderAddress);
            Assert.Equal(new[] { "bob@ship.example" }, manifest.Recipients);
            Assert.False(string.IsNullOrEmpty(manifest.MessageId));
            Assert.Contains("Position 12N 45E", File.ReadAllText(contentFile));
        }

        [Fact]
        public void CramMd5SubmissionKeepsLinesThatStartWithADot()
        {
            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                client.Connect("127.0.0.1", this._server.Port, SecureSocketOptions.None);
                client.Authenticate(new SaslMechanismCramMd5("bob@ship.example", "bob-secret"));
                var message = new MimeMessage();
                message.From.Add(new MailboxAddress("Bob", "bob@ship.example"));
                message.To.Add(new MailboxAddress("Alice", "alice@ship.example"));
                message.Subject = "Dots";
                message.Body = new TextPart("plain") { Text = ".one dot\r\n..two dots\r\n" };
                client.Send(message);
                client.Disconnect(true);
            }

            var manifest = this._server.FindQueued("Dots", out var contentFile);
            Assert.Equal("Bob", manifest.SenderName);
            Assert.Equal("bob@ship.example", manifest.MailboxAddress);
            Assert.Contains("\r\n.one dot\r\n..two dots\r\n", File.ReadAllText(contentFile));
        }

        [Theory]
        [InlineData("Wrong password", "alice@ship.example", "not-the-password", "bob@ship.example")]
        [InlineData("Relay", null, null, "someone@shore.example")]
        public void RefusedSubmissionsQueueNothing(string subject, string user, string password, string recipient)
        {
            using (var client = new SmtpClient("127.0.0.1", this._server.Port) { Credentials = user == null ? null : new NetworkCredential(user, password) })
            {
                Assert.ThrowsAny<SmtpException>(() => client.Send("alice@ship.example", recipient, subject, "body"));
            }

            Assert.Null(this._server.FindQueued(subject, out _));
        }
    }
}
