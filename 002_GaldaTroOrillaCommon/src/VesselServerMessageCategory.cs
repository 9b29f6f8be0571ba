namespace GaldaTro.Orilla.Common
{
    /// <summary>
    /// Values are plain strings so they can be written into logs as category names; renaming one
    /// changes what appears in existing logs.
    /// </summary>
    public static class VesselServerMessageCategory
    {
        /// <summary>
        /// Configuration related messages
        /// </summary>
        public const string Configuration = "Configuration";

        /// <summary>
        /// Data connection related messages
        /// </summary>
        public const string DataConnection = "DataConnection";

        /// <summary>
        /// File export related messages
        /// </summary>
        public const string FileExport = "FileExport";

        /// <summary>
        /// File import related messages
        /// </summary>
        public const string FileImport = "FileImport";

        /// <summary>
        /// General connection related messages
        /// </summary>
        public const string General = "General";

        /// <summary>
        /// Incoming file transfer related messages
        /// </summary>
        public const string IncomingFileTransfer = "IncomingFileTransfer";

        /// <summary>
        /// Mail processor related messages
        /// </summary>
        public const string MailProcessor = "MailProcessor";

        /// <summary>
        /// Messaging related messages
        /// </summary>
        public const string Messaging = "Messaging";

        /// <summary>
        /// POP3 server connection related messages
        /// </summary>
        public const string Pop3Server = "Pop3Server";

        /// <summary>
        /// Outgoing file transfer related messages
        /// </summary>
        public const string OutgoingFileTransfer = "OutgoingFileTransfer";

        /// <summary>
        /// Shore server connection related messages
        /// </summary>
        public const string ShoreServer = "ShoreServer";

        /// <summary>
        /// SMTP server connection related messages
        /// </summary>
        public const string SmtpServer = "SmtpServer";

        /// <summary>
        /// IMAP4 server connection related messages
        /// </summary>
        public const string ImapServer = "ImapServer";
    }
}
