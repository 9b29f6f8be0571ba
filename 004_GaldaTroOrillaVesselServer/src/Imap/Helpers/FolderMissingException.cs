/*
 * Thrown when an IMAP folder path does not exist; the message names it.
 */
using System;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    public sealed class FolderMissingException : Exception
    {
        public FolderMissingException(string folder) : base("Folder [" + folder + "] does not exist")
        {
        }
    }
}
