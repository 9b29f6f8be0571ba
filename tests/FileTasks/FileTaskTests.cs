using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using AsyncSocketHandlerLib.Logging;
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Tests.Server;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using Ninject;
using Xunit;

namespace GaldaTro.Orilla.Tests.FileTasks
{
    /// <summary>
    /// File export (folder → mail through the vessel's own SMTP) and file import (mail through its own
    /// POP3 → folder), run by FileExportHandler / FileImportHandler as the server starts them.
    /// </summary>
    public class FileTaskTests
    {
        public FileTaskTests()
        {
            // The export task's SmtpClient starts TLS (SecurityType 1); the machine is taken to trust the
            // vessel server's own certificate, as one that holds the vessel CA does.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        [Fact]
        public void ExportMailsTheFolderToTheRecipientDeletesTheFilesAndLogsTheRun()
        {
            var folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "noon.txt"), "Position 12N 45E");
            File.WriteAllText(Path.Combine(folder, "fuel.txt"), "MGO 200 t");
            File.WriteAllText(Path.Combine(folder, "keep.dat"), "not in the mask");

            using (var vessel = new TestVessel(t => t.FileExports.Add(Export("exp-1", folder, "Reports", "delete"))))
            {
                var mails = WaitForMails(vessel, 1);
                Assert.Equal("Reports", mails[0].Subject);
                Assert.Equal(TestVessel.Alice, mails[0].From.Mailboxes.Single().Address);
                Assert.Equal(new[] { "fuel.txt", "noon.txt" }, mails[0].Attachments.Select(a => a.ContentDisposition.FileName).OrderBy(n => n));

                Assert.True(TestVessel.WaitFor(() => !File.Exists(Path.Combine(folder, "noon.txt")) && !File.Exists(Path.Combine(folder, "fuel.txt"))));
                Assert.True(File.Exists(Path.Combine(folder, "keep.dat")));

                var log = Assert.Single(TrayService(vessel).GetImportExportLogItems(vessel.TenantUid, TaskType.FileExport, "exp-1"));
                Assert.True(log.SuccessfulRun);
                Assert.Equal(1, log.GetMetaData<int>("message_count"));
                Assert.Equal(2, log.GetMetaData<List<string>>("attachments").Count);
            }
        }

        [Fact]
        public void ImportSavesMatchingAttachmentsOfMatchingMailsAndDeletesThem()
        {
            var folder = NewFolder();
            var import = Import(7, folder, "Weather", deleteWhenProcessed: true);

            // Windows hosts: the impersonation (advapi32 LogonUser) and the post-import command (cmd.exe) fail
            // under Mono and are caught, so the import runs as the server's own user.
            import.Domain = "SHIP";
            import.Username = "filetasks";
            import.Password = "secret";
            import.PostImportCommand = "echo imported";
            using (var vessel = new TestVessel(t => t.FileImports.Add(import)))
            {
                Send(vessel, TestVessel.Alice, "Weather", ("grib.csv", "12N;45E;NW5"), ("notes.txt", "not in the mask"));
                Send(vessel, TestVessel.Alice, "Other subject", ("other.csv", "no"));
                Send(vessel, TestVessel.Bob, "Weather", ("bob.csv", "wrong sender"));

                Assert.True(TestVessel.WaitFor(() => File.Exists(Path.Combine(folder, "grib.csv"))));
                Assert.Equal("12N;45E;NW5", File.ReadAllText(Path.Combine(folder, "grib.csv")));

                Assert.True(TestVessel.WaitFor(() => Subjects(vessel).Count == 2));
                Assert.Equal(new[] { "Other subject", "Weather" }, Subjects(vessel).OrderBy(s => s));
                Assert.Equal(new[] { "grib.csv" }, Directory.GetFiles(folder).Select(Path.GetFileName));

                var log = Assert.Single(TrayService(vessel).GetImportExportLogItems(vessel.TenantUid, TaskType.FileImport, "7"));
                Assert.Equal(new[] { "grib.csv" }, log.GetMetaData<List<string>>("attachments"));
            }
        }

        [Fact]
        public void ExportDryRunRecordsOnlyMoveKeepsTheLayoutAndAMaskMatchingNothingSendsNothing()
        {
            string dry = NewFolder(), move = NewFolder(), moved = NewFolder(), none = NewFolder();
            File.WriteAllText(Path.Combine(dry, "old.txt"), "already there");
            File.WriteAllText(Path.Combine(move, "top.txt"), "top");
            Directory.CreateDirectory(Path.Combine(move, "sub"));
            File.WriteAllText(Path.Combine(move, "sub", "deep.txt"), "deep");
            File.WriteAllText(Path.Combine(none, "report.txt"), "not in the mask");

            var dryRun = Export("dry", dry, "Dry", "move");
            dryRun.DryRun = true;
            dryRun.MoveToFolderAfterExport = NewFolder();
            var moving = Export("move", move, "Move", "move");
            moving.MoveToFolderAfterExport = moved;
            moving.IncludeSubdirectories = true;
            moving.MessagePerAttachment = true;
            var nothing = Export("none", none, "None", "delete");
            nothing.FileMask = "*.none";
            using (var vessel = new TestVessel(t => { t.FileExports.Add(dryRun); t.FileExports.Add(moving); t.FileExports.Add(nothing); }))
            {
                // the dry first run records the files it finds, sends nothing and leaves them in place
                var tray = TrayService(vessel);
                Assert.True(TestVessel.WaitFor(() => tray.GetImportExportLogItems(vessel.TenantUid, TaskType.FileExport, "dry").Count == 1));
                Assert.Equal(0, tray.GetImportExportLogItems(vessel.TenantUid, TaskType.FileExport, "dry")[0].GetMetaData<int>("message_count"));
                File.WriteAllText(Path.Combine(dry, "new.txt"), "written later");

                var mails = WaitForMails(vessel, 3);
                Assert.Equal(new[] { "new.txt" }, mails.Where(m => m.Subject == "Dry").SelectMany(m => m.Attachments).Select(a => a.ContentDisposition.FileName));
                Assert.Equal(new[] { "deep.txt", "top.txt" }, mails.Where(m => m.Subject == "Move").Select(m => m.Attachments.Single().ContentDisposition.FileName).OrderBy(n => n));
                Assert.True(File.Exists(Path.Combine(dry, "old.txt")));

                Assert.True(TestVessel.WaitFor(() => File.Exists(Path.Combine(moved, "sub", "deep.txt")) && File.Exists(Path.Combine(moved, "top.txt"))));
                Assert.Empty(Directory.GetFiles(move, "*", SearchOption.AllDirectories));

                Assert.DoesNotContain(mails, m => m.Subject == "None");
                Assert.True(File.Exists(Path.Combine(none, "report.txt")));
                Assert.Empty(tray.GetImportExportLogItems(vessel.TenantUid, TaskType.FileExport, "none"));
            }
        }

        [Fact]
        public void ImportSkipsAMailItAlreadyProcessedAndKeeps()
        {
            var folder = NewFolder();
            using (var vessel = new TestVessel(t => t.FileImports.Add(Import(8, folder, "*", deleteWhenProcessed: false))))
            {
                // a mail without a From header fails on every pass, and the mails after it are still imported
                using (var smtp = new MailKit.Net.Smtp.SmtpClient())
                {
                    smtp.Connect("127.0.0.1", (int)vessel.Tenant.ServerSettings.VesselServer.SmtpServer.Port, SecureSocketOptions.None);
                    smtp.Authenticate(TestVessel.Alice, TestVessel.Password);
                    var anonymous = new MimeMessage { Subject = "No sender", To = { MailboxAddress.Parse(TestVessel.Bob) }, Body = new TextPart("plain") { Text = "?" } };
                    smtp.Send(anonymous, MailboxAddress.Parse(TestVessel.Alice), anonymous.To.Mailboxes);
                    smtp.Disconnect(true);
                }
                Assert.True(TestVessel.WaitFor(() => Subjects(vessel).Count == 1));
                Send(vessel, TestVessel.Alice, "First", ("first.csv", "1"));
                Assert.True(TestVessel.WaitFor(() => File.Exists(Path.Combine(folder, "first.csv"))));
                File.Delete(Path.Combine(folder, "first.csv"));

                // the next pass sees the first mail again before the second one
                Send(vessel, TestVessel.Alice, "Second", ("second.csv", "2"));
                Assert.True(TestVessel.WaitFor(() => File.Exists(Path.Combine(folder, "second.csv"))));
                Assert.False(File.Exists(Path.Combine(folder, "first.csv")));
                Assert.Equal(new[] { "First", "No sender", "Second" }, Subjects(vessel).OrderBy(s => s));
                Assert.Equal(2, TrayService(vessel).GetImportExportLogItems(vessel.TenantUid, TaskType.FileImport, "8").Count);
            }
        }

        private static OrillaVesselServerConfigurationTenantFileExport Export(string id, string folder, string subject, string afterAction)
        {
            return new OrillaVesselServerConfigurationTenantFileExport
            {
                Id = id, Name = id, Enabled = true, Directory = folder, FileMask = "*.txt", SenderAddress = TestVessel.Alice,
                RecipientAddress = TestVessel.Bob, Subject = subject, ActionAfterExport = afterAction, OnlySendChangedFiles = true, IntervalSeconds = 1,
            };
        }

        private static OrillaVesselServerConfigurationTenantFileImport Import(int id, string folder, string subject, bool deleteWhenProcessed)
        {
            return new OrillaVesselServerConfigurationTenantFileImport
            {
                Id = id, Name = "import " + id, Enabled = true, Directory = folder, FileMask = "*.csv", SenderAddress = TestVessel.Alice,
                RecipientAddress = TestVessel.Bob, Subject = subject, DeleteWhenProcessed = deleteWhenProcessed, IntervalSeconds = 1,
            };
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "orilla-filetasks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The tray service as TrayAgentServiceHandler builds the one it hosts, from the kernel's parts.
        /// </summary>
        private static TrayAgentService TrayService(TestVessel vessel)
        {
            return new TrayAgentService(vessel.Kernel.Get<AutoLoadedOrillaVesselServerConfiguration>(), vessel.Kernel.Get<IServiceLogger>(), vessel.Kernel.Get<VesselServerProcessManager>());
        }

        private static void Send(TestVessel vessel, string from, string subject, params (string Name, string Text)[] files)
        {
            using (var client = new SmtpClient("127.0.0.1", (int)vessel.Tenant.ServerSettings.VesselServer.SmtpServer.Port) { Credentials = new NetworkCredential(from, TestVessel.Password) })
            using (var message = new MailMessage(from, TestVessel.Bob, subject, "see attached"))
            {
                foreach (var file in files)
                {
                    message.Attachments.Add(new Attachment(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(file.Text)), file.Name));
                }

                client.Send(message);
            }
        }

        /// <summary>
        /// Bob's inbox, read with the POP3 client a crew member would use.
        /// </summary>
        private static List<MimeMessage> Mails(TestVessel vessel)
        {
            using (var client = new Pop3Client())
            {
                client.Connect("127.0.0.1", (int)vessel.Tenant.ServerSettings.VesselServer.Pop3Server.Port, SecureSocketOptions.None);
                client.Authenticate(TestVessel.Bob, TestVessel.Password);
                var mails = Enumerable.Range(0, client.Count).Select(i => client.GetMessage(i)).ToList();
                client.Disconnect(true);
                return mails;
            }
        }

        private static List<string> Subjects(TestVessel vessel)
        {
            return Mails(vessel).Select(m => m.Subject).ToList();
        }

        private static List<MimeMessage> WaitForMails(TestVessel vessel, int count)
        {
            List<MimeMessage> mails = null;
            Assert.True(TestVessel.WaitFor(() => (mails = Mails(vessel)).Count >= count), "no mail arrived");
            return mails;
        }
    }
}
