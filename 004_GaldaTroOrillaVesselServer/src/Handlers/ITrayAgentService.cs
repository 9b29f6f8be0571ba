/*
 * Declares a WCF service contract whose every member is an operation. Through it a client can ping
 * the server and query its status, background status, file transfers, mailbox and queue statistics
 * and settings. It can also update settings, clear messages, switch backup mode, connect or
 * disconnect, and read import/export task log items.
 */
namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
  using Common.Enums;
  using Common.Models.Statistics;
  using System.Collections.Generic;
  using System.ServiceModel;

  [ServiceContract]
  public interface ITrayAgentService
  {
    [OperationContract]
    string Ping();

    [OperationContract]
    VesselServerStatus GetServerStatus();

    [OperationContract]
    VesselServerBackgroundStatus GetServerBackgroundStatus();

    [OperationContract]
    void Connect();

    [OperationContract]
    void Disconnect();

    [OperationContract]
    System.Tuple<ICollection<FileTransfer>, ICollection<FileTransfer>> GetFileTransfers();

    [OperationContract]
    MailboxStatistics GetMailboxStatistics();

    [OperationContract]
    QueueStatistics GetQueueStatistics();

    [OperationContract]
    Settings GetSettings();

    [OperationContract]
    void UpdateSettings( Settings settings );

    [OperationContract]
    void ClearMessages();

    [OperationContract]
    void SetBackupMode( bool activate );

    [OperationContract]
    List<TaskRunLogItem> GetImportExportLogItems( long tenantUid, TaskType taskType, string taskId );
  }
}
