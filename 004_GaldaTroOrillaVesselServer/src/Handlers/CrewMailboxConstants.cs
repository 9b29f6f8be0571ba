/*
 * Holds fixed texts stating that no further details are available for a message that was sent
 * from, sent to, or belongs to a crew mailbox. The class is internal because no access modifier is
 * given.
 */
namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
  static class CrewMailboxConstants
  {
    public const string NoAdditionalDetailsBecauseSentFromCrewMailbox =
      "No additional details are available, because this message was sent from a crew mailbox.";

    public const string NoAdditionalDetailsBecauseSentToCrewMailbox =
      "No additional details are available, because this message is sent to a crew mailbox.";

    public const string NoAdditionalDetailsBecauseBelongsToCrewMailbox =
      "No additional details are available, because this message belongs to a crew mailbox.";
  }
}
