namespace GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper
{
  using LumiSoft.Net.IMAP;
  using GaldaTro.Orilla.Vessel.Server.Imap.Models;
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;

  /// <summary>
  /// The kind of change made to a message, either in the database or by copying between mailboxes.
  /// </summary>
  public enum MessageAction { DbInsert, DbUpdate, DbMove, DbDelete, MbxCopy }

  /// <summary>
  /// Async access to IMAP folders and messages kept in the embedded database.
  /// </summary>
  public interface IMailboxHelper
  {
    #region Folders

    /// <summary>
    /// Tries to find or create a folder.
    /// </summary>
    Task<MailFolder> FindFolder( long mailboxUid, string folder );
    Task<IEnumerable<MailFolder>> GetFolders( long mailboxUid );
    Task<IEnumerable<MailFolder>> GetSubscribedFolders( long mailboxUid );

    #endregion Folders

    #region Mails

    Task<IEnumerable<MailMessage>> GetMailMessages(ImapUser imapUser, string filename);
    Task<IEnumerable<MailMessage>> GetMailMessages( MailFolder folder );
    /// <summary>
    /// Only messages of this folder whose ids are in the given set.
    /// </summary>
    Task<IEnumerable<MailMessage>> GetMailMessages( MailFolder folder, IEnumerable<int> ids);

    Task<IEnumerable<MailMessage>> GetMailMessages( IEnumerable<int> folderIds );

    Task<int> GetMailMessagesCount( MailFolder folder );

    /// <summary>
    /// Counts messages carrying the flag, or lacking it when invertFlag is true.
    /// </summary>
    Task<int> GetMailMessagesCount( MailFolder folder, string flag, bool invertFlag = false );

    /// <summary>
    /// Highest message id across all folders.
    /// </summary>
    Task<int> GetMailMessagesHighestId();

    Task<int> GetMailMessagesHighestId( MailFolder folder );

    Task<MailMessage> GetMailMessage( MailFolder folder, int id );

    Task<MailMessage> GetMailMessage( int id );

    Task InsertOrUpdateMailMessage( MailMessage mailMessage );

    Task InsertOrUpdateMailMessages(IEnumerable<MailMessage> mailMessages);

    Task DeleteMessage(ImapUser user, int id);

    /// <summary>
    /// Starts a batch that must be closed by EndBatch; commit false discards the batched changes.
    /// </summary>
    Task BeginBatch();

    /// <summary>
    /// End batching
    /// </summary>
    /// <returns>false, if transaction commit failed, otherwise true</returns>
    Task<bool> EndBatch( bool commit );

    #endregion Mails

    #region Actions

    Task InsertOrUpdateMailFolder( MailFolder mailFolder );

    Task DeleteMailFolder( MailFolder mailFolder );

    Task SubscribeToFolder( MailFolder mailFolder );

    Task UnsubscribeFromFolder( MailFolder mailFolder );

    Task MoveFolder( MailFolder sourceFolder, MailFolder targetFolder );

    Task CopyMail( MailMessage mailMessage, MailFolder targetFolder );

    Task CopyMails( IEnumerable<MailMessage> mailMessages, MailFolder targetFolder );

    /// <summary>
    /// Permanently removes messages marked as deleted.
    /// </summary>
    Task Expunge();

    Task InsertOrUpdateMailFolders( IEnumerable<MailFolder> mailFolders );

    /// <summary>
    /// MailboxStore may use a different folder Id.
    /// </summary>
    Task<bool> HasMailFolder(int id, long? mailBoxId );

    /// <summary>
    /// Tells whether the folder with this id changed, so a client can decide to reload it.
    /// </summary>
    Task<bool> HasMailFolderChanged(int id);

    /// <summary>
    /// Checks for Messages in any Mailbox not particular to a more permanent "user" object reference
    /// </summary>
    Task<bool> HasMailMessage( string fileName, ImapUser user=null );
    /// <summary>
    /// Checks for messages with a particular name in a particular Mailbox
    /// </summary>
    Task<bool> HasMailMessage( string fileName, long mailboxId );

    /// <summary>
    /// Maintenance that removes records referring to missing folders or messages.
    /// </summary>
    Task CleanUpBrokenRelations();

    Task CleanUpInvalidFolders();

    #endregion Actions

    #region Search

    /// <summary>
    /// Returns ids of matching messages for the user across folders; the overloads narrow the
    /// search to one or several folders.
    /// </summary>
    Task<IEnumerable<int>> SearchForMessages( ImapUser user, IMAP_Search_Key searchKey);

    Task<IEnumerable<int>> SearchForMessages( ImapUser user, MailFolder mailFolder, IMAP_Search_Key searchKey);

    Task<IEnumerable<int>> SearchForMessages( ImapUser user, MailFolder[] mailFolder, IMAP_Search_Key searchKey);

    #endregion Search

    /// <summary>
    /// Must complete before the other members are used.
    /// </summary>
    Task Initialize();

    /// <summary>
    /// Should be called whenever VESSEL has made changes to underlying Mailboxes (mailbox and inbox).
    /// Refreshes in-memory index of Mailboxes prior to IMAP connection being established
    /// </summary>
    Task RefreshMailboxes( ICollection<string> primaryAccountFilter);

    /// <summary>
    /// Time of the most recent write, for comparing against a cached state.
    /// </summary>
    DateTime LastWrite();
  }
}
