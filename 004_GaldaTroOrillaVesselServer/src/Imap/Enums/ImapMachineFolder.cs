/*
 * Enumerates two folder kinds, Inbox and Imap, with the implicit values 0 and 1.
 */
namespace GaldaTro.Orilla.Vessel.Server.Imap.Enums
{
  public enum ImapMachineFolder
  {
    Inbox,
    Imap
  }
}
