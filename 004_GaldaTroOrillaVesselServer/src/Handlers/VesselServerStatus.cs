/*
 * Holds the vessel server's live status as a single process-wide instance that other components
 * update and the tray agent service reads. Alongside plain status properties, it keeps a list of
 * server messages that is loaded from a JSON file in the Orilla vessel root folder when the type
 * is first used and rewritten to that file after every change. When the list already holds 1000
 * messages, each add drops the oldest. Adding a message may raise HighestNewTrayMessageLevel, and
 * GetVesselServerBackgroundStatus reports that level and then resets it.
 */
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Vessel.Server.Helpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// VESSEL 서버 상태.
    /// </summary>
    public class VesselServerStatus
    {
        /// <summary>
        /// 메시지 파일명.
        /// </summary>
        private const string MessagesFileName = "GaldaTro.Orilla.Vessel.Server.Messages.json";

        /// <summary>
        /// 메시지 파일 저장 폴더.
        /// </summary>
        private static readonly string MessagesFileFolder;

        /// <summary>
        /// 인스턴스 오브젝트.
        /// </summary>
        private static readonly VesselServerStatus _Instance;

        /// <summary>
        /// Created and loaded by the static constructor, after the messages are loaded.
        /// </summary>
        public ProcessedFileCache processedMessageFileCache;

        public bool ConnectedToShoreServer { get; set; }

        public bool PendingConnectRequest { get; set; }

        public bool PendingDisconnectRequest { get; set; }

        public bool? WasLastShoreServerConnectionSuccessful { get; set; }

        public DateTime? LastShoreServerConnection { get; set; }

        public bool? WasLastApiConnectionSuccessful { get; set; }

        public DateTime? LastApiConnection { get; set; }



        public double? ProgressMaximum { get; set; }

        public double? ProgressValue { get; set; }

        public string ProgressMessage { get; set; }


        public int? MailboxCount { get; set; }

        public int? InboxCount { get; set; }



        public int? TotalMessageCount { get; set; }

        public int? ItemsInInQueue { get; set; }

        public int? ItemsInPriorityOutQueue { get; set; }

        public int? ItemsInNormalOutQueue { get; set; }

        public int? ItemsInHoldQueue { get; set; }

        public double? BytesReceivedPerSecond { get; set; }

        public double? BytesSentPerSecond { get; set; }

        /// <summary>
        /// Also serves as the lock object for every read and write of the message list and its
        /// file.
        /// </summary>
        private readonly List<ServerMessage> _messages = new List<ServerMessage>();

        public bool OlderMessagesDeleted { get; set; }

        /// <summary>
        /// Changed only by AddMessage, which can raise it, and by GetVesselServerBackgroundStatus,
        /// which resets it to Information.
        /// </summary>
        public MessageLevel HighestNewTrayMessageLevel { get; private set; }

        public bool BackupModeActive { get; set; }

        /// <summary>
        /// Runs once, on the first use of the type. MessagesFileFolder must be assigned before
        /// LoadMessages because GetMessagesFilePath reads it.
        /// </summary>
        static VesselServerStatus()
        {
            MessagesFileFolder = OrillaFileSystemHelpers.GetOrillaVesselRootFolder();
            _Instance = new VesselServerStatus();
            _Instance.LoadMessages();
            _Instance.processedMessageFileCache = new ProcessedFileCache();
            _Instance.processedMessageFileCache.Load();
        }

        /// <summary>
        /// 메시지 파일경로
        /// </summary>
        /// <returns></returns>
        private static string GetMessagesFilePath()
        {
            return Path.Combine(MessagesFileFolder, MessagesFileName);
        }

        /// <summary>
        /// 메시지 목록.
        /// </summary>
        public IList<ServerMessage> Messages
        {
            // Returns the internal list itself rather than a copy, so it reflects later additions
            // and clears.
            get { return _messages; }
        }

        /// <summary>
        /// 인스턴스.
        /// </summary>
        public static VesselServerStatus Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// 서버시간.
        /// </summary>
        public DateTime ServerTimeUtc
        {
            // Read fresh from the clock on every access.
            get { return DateTime.UtcNow; }
        }

        /// <summary>
        /// 메시지를 추가한다.
        /// </summary>
        /// <param name="level">메시지 레벨.</param>
        /// <param name="category">메시지 분류.</param>
        /// <param name="text">메시지.</param>
        /// <param name="additionalDetails">추가 정보.</param>
        public void AddMessage(MessageLevel level, string category, string text, string additionalDetails = null)
        {
            lock (this._messages)
            {
                // Example: with 1000 messages stored, adding one removes index 0, the oldest, and
                // sets OlderMessagesDeleted, leaving the count at 1000.
                if (this._messages.Count == 1000)
                {
                    this._messages.RemoveAt(0);
                    this.OlderMessagesDeleted = true;
                }

                var message = new ServerMessage()
                {
                    Id = Guid.NewGuid(),
                    TimeStamp = DateTime.UtcNow,
                    Level = level,
                    Category = category,
                    Text = text,
                    AdditionalDetails = additionalDetails
                };

                this._messages.Add(message);
                // Error always sets the level, Warning sets it only when it is not already Error,
                // and Information leaves it unchanged. So Warning then Error gives Error, while
                // Error then Warning stays Error.
                if (level == MessageLevel.Error)
                {
                    this.HighestNewTrayMessageLevel = level;
                }
                else if (level == MessageLevel.Warning && this.HighestNewTrayMessageLevel != MessageLevel.Error)
                {
                    this.HighestNewTrayMessageLevel = level;
                }


                // The whole list is serialized on every add, while the lock is still held.
                this.SaveMessages();
            }
        }

        public VesselServerBackgroundStatus GetVesselServerBackgroundStatus()
        {
            var status = new VesselServerBackgroundStatus();

            // 가장 높은 레벨의 메시지.
            status.HighestNewTrayMessageLevel = this.HighestNewTrayMessageLevel;
            // Reset after reading, so the next call reports Information unless a Warning or Error
            // was added in between.
            this.HighestNewTrayMessageLevel = MessageLevel.Information;

            return status;
        }

        /// <summary>
        /// 메시지를 정리한다.
        /// </summary>
        public void ClearMessages()
        {
            // Clears only the list and its file; OlderMessagesDeleted and
            // HighestNewTrayMessageLevel keep their values.
            lock (this._messages)
            {
                this._messages.Clear();
                this.SaveMessages();
            }
        }

        /// <summary>
        /// 메시지를 읽는다.
        /// </summary>
        private void LoadMessages()
        {
            lock (this._messages)
            {
                var fileName = GetMessagesFilePath();
                // A missing file, whitespace-only text, a parse error or a null result all leave
                // the list as it was, which is empty at startup.
                if (File.Exists(fileName))
                {
                    var text = File.ReadAllText(fileName);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        try
                        {
                            var configuration = text.FromJson<IList<ServerMessage>>();
                            if (configuration != null)
                            {
                                // Loaded messages go to the front, ahead of any already in the
                                // list.
                                this._messages.InsertRange(0, configuration);
                            }
                        }
                        catch
                        {
                            // 무시.
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 메시지를 저장한다.
        /// </summary>
        private void SaveMessages()
        {
            // Monitor locks are reentrant, so taking the lock again here works when AddMessage or
            // ClearMessages already holds it.
            lock (this._messages)
            {
                var fileName = GetMessagesFilePath();
                try
                {
                    // Write errors are swallowed, so the file can fall behind the in-memory list
                    // without any sign to the caller.
                    File.WriteAllText(fileName, this._messages.ToJson(true));
                }
                catch
                {
                    // Ignore all.
                }
            }
        }
    }
}
