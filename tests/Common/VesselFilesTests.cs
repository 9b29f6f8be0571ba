using System;
using System.IO;
using System.Linq;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Common.Models.Statistics;
using MimeKit;
using Xunit;

namespace GaldaTro.Orilla.Tests.Common
{
    /// <summary>
    /// The files of the data root the mail pipeline rests on: what kind of file in which folder the
    /// watcher sees, the out-queue choice, message manifests and the run logs of file tasks.
    /// </summary>
    [Collection("VesselDataRoot")]
    public class VesselFilesTests
    {
        private readonly string _root = DataRoot.Ensure();

        [Fact]
        public void PathsAreClassifiedByTenantFolderAndFileKind()
        {
            var configuration = new AutoLoadedOrillaVesselServerConfiguration();
            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = 42, Enabled = true };
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 3, PrimaryAccount = "bosun@ship.example" });
            configuration.Tenant = tenant;

            var content = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(42), "a1.content.msg");
            Directory.CreateDirectory(Path.GetDirectoryName(content));
            File.WriteAllText(content, "Subject: x\r\n\r\nbody\r\n");

            // The content file alone: the manifest is still being written.
            Assert.True(OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(content, configuration, out var folderType, out var fileType, out var foundTenant));
            Assert.Equal(VesselFolderType.EnabledTenantInQueue, folderType);
            Assert.Equal(OrillaFileType.MessageFileThatHasNoManifest, fileType);
            Assert.Same(tenant, foundTenant);

            File.WriteAllText(content + ".manifest.json", "{}");
            OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(content, configuration, out _, out fileType, out _);
            Assert.Equal(OrillaFileType.MessageFile, fileType);
            OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(content + ".manifest.json", configuration, out _, out fileType, out _);
            Assert.Equal(OrillaFileType.MessageFileManifestThatHasMsg, fileType);

            var outQueue = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(42);
            Assert.Equal(VesselFolderType.EnabledTenantPriorityOutQueue, OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(Path.Combine(outQueue, OutQueue.Priority, "b.content.msg"), configuration, out _));
            Assert.Equal(VesselFolderType.EnabledTenantOutQueueHold, OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueHoldFolder(42), "b.content.msg"), configuration, out _));
            // The IMAP code joins paths with a backslash.
            Assert.Equal(VesselFolderType.EnabledTenantInboxKnown, OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(42, 3) + @"\c.content.msg", configuration, out _));
            Assert.Equal(VesselFolderType.EnabledTenantInboxUnknown, OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(42, 4), "c.content.msg"), configuration, out _));

            Assert.Equal(VesselFolderType.UnexistingTenantInQueue, OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(43), "d.content.msg"), configuration, out foundTenant));
            Assert.Null(foundTenant);
            tenant.Enabled = false;
            Assert.Equal(VesselFolderType.DisabledTenantInQueue, OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(content, configuration, out _));

            Assert.False(OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(Path.Combine(Path.GetTempPath(), "elsewhere", "e.content.msg"), configuration, out folderType, out _, out _));
            Assert.Equal(VesselFolderType.Unknown, folderType);
        }

        [Fact]
        public void OutQueueIsChosenBySizeAndMessagePriority()
        {
            var folder = Path.Combine(this._root, "outqueue-choice");
            Directory.CreateDirectory(folder);
            var low = WriteMessage(folder, "low", "X-Priority: 5 (Lowest)\r\nSubject: later\r\n\r\nbody\r\n");
            var high = WriteMessage(folder, "high", "X-Priority: 1\r\nSubject: now\r\n\r\nbody\r\n");
            var big = WriteMessage(folder, "big", "Subject: big\r\n\r\n" + new string('x', 200000));

            // Without mailbox settings only the size counts (200000 bytes and less go first).
            Assert.Equal(OutQueue.Priority, OutQueue.DetermineOutQueue(low));
            Assert.Equal(OutQueue.Normal, OutQueue.DetermineOutQueue(big));

            var byPriority = new OrillaVesselServerConfigurationTenantMailboxPrioritySettings { use_message_priority = true };
            Assert.Equal(OutQueue.Normal, OutQueue.DetermineOutQueue(low, byPriority));
            Assert.Equal(OutQueue.Priority, OutQueue.DetermineOutQueue(high, byPriority));
            Assert.Equal(OutQueue.Priority, OutQueue.DetermineOutQueue(big, byPriority));

            var bySize = new OrillaVesselServerConfigurationTenantMailboxPrioritySettings { priority_maximum_size = 20 };
            Assert.Equal(OutQueue.Normal, OutQueue.DetermineOutQueue(high, bySize));
        }

        [Fact]
        public void MessageManifestsLoadOnlyAsMessages()
        {
            var folder = Path.Combine(this._root, "manifests");
            var path = Path.Combine(folder, "m.content.msg.manifest.json");
            Assert.True(new MessageFileManifest { MessageId = "<m@ship.example>", Recipients = new[] { "cook@ship.example" }, Inbound = true }.ToJsonFile(path));

            Assert.True(FileManifestBase.FromFile(path, out MessageFileManifest manifest));
            Assert.Equal("<m@ship.example>", manifest.MessageId);
            Assert.True(manifest.Inbound);
            Assert.Equal("cook@ship.example", manifest.Clone().Recipients.Single());

            Assert.True(new RetryableManifest().ToJsonFile(path));
            Assert.False(FileManifestBase.FromFile(path, out FileManifestBase _));
            Assert.False(FileManifestBase.FromFile(Path.Combine(folder, "missing.json"), out FileManifestBase _));
        }

        [Fact]
        public void MessageSizeCountsAnInlineEmbeddedMessageByItsSerializedForm()
        {
            var embedded = new MimeMessage { Subject = "Forwarded", Body = new TextPart("plain") { Text = "Cargo manifest follows." } };
            var message = new MimeMessage { Body = new Multipart("mixed") { new TextPart("plain") { Text = "See below." }, new MessagePart { Message = embedded } } };
            var serialized = new MemoryStream();
            embedded.WriteTo(serialized);

            Assert.Equal("See below.".Length + serialized.Length, MailboxMessagingStatistics.GetMessageSize(message));
        }

        [Fact]
        public void TaskRunLogsKeepTheNewestRunsAndQueueOneResultPerTask()
        {
            var log = new TaskRunLogsHelper(44, TaskType.FileImport, "3");
            for (var i = 0; i < 55; i++)
            {
                log.LogItems.Add(new TaskRunLogItem { TaskId = "3", TaskType = TaskType.FileImport, DateTime = new DateTime(2024, 1, 1).AddMinutes(i) });
            }

            log.WriteToDisk();

            var reloaded = new TaskRunLogsHelper(44, TaskType.FileImport, "3").LogItems;
            Assert.Equal(50, reloaded.Count);
            Assert.Equal(new DateTime(2024, 1, 1).AddMinutes(54), reloaded.First().DateTime);
            Assert.Empty(new TaskRunLogsHelper(44, TaskType.FileExport, "3").LogItems);

            RunLogApiRequest.AddToQueue(44, TaskType.FileImport, new RunLogApiRequest.Item { Id = "3", TimeStamp = 1 });
            RunLogApiRequest.AddToQueue(44, TaskType.FileImport, new RunLogApiRequest.Item { Id = "3", TimeStamp = 2 });
            RunLogApiRequest.AddToQueue(44, TaskType.FileExport, new RunLogApiRequest.Item { Id = "x", TimeStamp = 3 });

            var request = RunLogApiRequest.GetAndClear(44);
            Assert.Equal(2, request.Imports.Single().TimeStamp);
            Assert.Equal("x", request.Exports.Single().Id);
            Assert.Null(RunLogApiRequest.GetAndClear(44));
        }

        private static FileInfo WriteMessage(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name + ".content.msg");
            File.WriteAllText(path, text);
            return new FileInfo(path);
        }
    }
}
