/*
 * String constants naming message kinds, where each value equals its constant's name, so nameof on
 * a constant gives the same text as the constant itself.
 */
namespace GaldaTro.Orilla.Common.Models.Messages
{
    public static class MessageNames
    {
        public const string TerminalInformation = "TerminalInformation";
        public const string SystemInformation = "SystemInformation";

        public const string Backup = "Backup";

        public const string SetRead = "SetRead";
        public const string SetFlagged = "SetFlagged";

        public const string UnsetMetadata = "UnsetMetadata";
        public const string SetMetadata = "SetMetadata";
        public const string SetDeleted = "SetDeleted";
        public const string SetRetrieved = "SetRetrieved";

        public const string UpdateMailboxInfo = "UpdateMailboxInfo";
        public const string RequestMailboxInfo = "RequestMailboxInfo";
    }
}
