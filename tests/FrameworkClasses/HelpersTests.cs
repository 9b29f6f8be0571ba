using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FrameworkClasses.Containers;
using FrameworkClasses.Helpers;
using Newtonsoft.Json;
using Xunit;

namespace GaldaTro.Orilla.Tests.FrameworkClasses
{
    /// <summary>
    /// JSON files, named locks and throttles, robust file moves and the hashes that POP3 APOP and
    /// the password encryption rest on.
    /// </summary>
    public class HelpersTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fc-tests-" + Guid.NewGuid().ToString("N"));

        public class Manifest
        {
            public string MessageId { get; set; }
            public List<string> Recipients { get; set; }
        }

        public void Dispose()
        {
            FileSystemHelpers.ForciblyDeleteDirectory(this._folder);
        }

        [Fact]
        public void JsonRoundTripsThroughAFile()
        {
            var manifest = new Manifest { MessageId = "m1", Recipients = new List<string> { "a@ship.example", "b@ship.example" } };
            string path = Path.Combine(this._folder, "sub", "m1.manifest.json");

            Assert.True(manifest.ToJsonFile(path, true));
            Manifest read = File.ReadAllText(path).FromJson<Manifest>();
            Assert.Equal("m1", read.MessageId);
            Assert.Equal(manifest.Recipients, read.Recipients);
            Assert.Equal(SerializationHelpers.ToJson(manifest), SerializationHelpers.ToJson(read, false));

            Assert.ThrowsAny<JsonException>(() => SerializationHelpers.FromJson<Manifest>("{ broken"));
            // A folder in the way makes writing fail; that is reported, not thrown.
            Assert.False(SerializationHelpers.ToJsonFile(manifest, Path.Combine(this._folder, "sub")));
        }

        [Fact]
        public void NamedLockExpiresAfterItsHoldOff()
        {
            string scope = Guid.NewGuid().ToString();
            Assert.True(TaskHelpers.TryLockIfExpired(scope, "queue", out TaskInfo taskInfo));
            Assert.False(TaskHelpers.TryLockIfExpired(scope, "queue", out _));
            Assert.False(TaskHelpers.TryLock(scope, "queue", out _));

            taskInfo.UnLock(TimeSpan.FromSeconds(1));
            Assert.False(TaskHelpers.TryLockIfExpired(scope, "queue", out _));
            // TryLock takes an unexpired entry and keeps its schedule.
            Assert.True(TaskHelpers.TryLock(scope, "queue", out taskInfo));
            Assert.False(taskInfo.IsExpired());
            taskInfo.UnLock(taskInfo.Expires - DateTime.UtcNow);

            Thread.Sleep(1200);
            Assert.True(TaskHelpers.TryLockIfExpired(scope, "queue", out taskInfo));
            taskInfo.UnLock();
            Assert.True(TaskHelpers.TryLockIfExpired(scope, "queue", out _));
        }

        [Fact]
        public void ThrottlesPassOnceAWindowAndLoginThrottleClearsOnSuccess()
        {
            string scope = Guid.NewGuid().ToString();
            Assert.True(TaskHelpers.NotLockedOrExpired(scope, "reload", TimeSpan.FromMinutes(1), false));
            Assert.False(TaskHelpers.NotLockedOrExpired(scope, "reload", TimeSpan.FromMinutes(1), false));

            // A second login attempt within the window is throttled until a success clears it.
            Assert.True(TaskHelpers.HadRecentActivity(scope, "user", TimeSpan.FromMinutes(1)));
            Assert.False(TaskHelpers.HadRecentActivity(scope, "user", TimeSpan.FromMinutes(1)));
            TaskHelpers.ClearOutCurrentlyActiveExpiration(scope, "user");
            Assert.True(TaskHelpers.HadRecentActivity(scope, "user", TimeSpan.FromMinutes(1)));
        }

        [Fact]
        public void ThreadSafeListIsEnumeratedWhileAnotherThreadAddsToIt()
        {
            var list = new ThreadSafeList<int> { 1, 2 };
            var seen = new List<int>();
            foreach (int item in list)
            {
                seen.Add(item);
                AddOnAnotherThread(list, item + 10);
            }

            foreach (int item in list.Where(i => i > 10))
            {
                seen.Add(item);
                AddOnAnotherThread(list, item + 10);
            }

            Assert.Equal(new[] { 1, 2, 11, 12 }, seen);
            Assert.Equal(6, list.Count);
        }

        [Fact]
        public void MovesReplaceTargetsButNeverLoseTheSource()
        {
            string source = Path.Combine(this._folder, "in", "a.msg");
            string target = Path.Combine(this._folder, "out", "normal", "a.msg");
            FileSystemHelpers.ForciblyPrepareTargetFilePath(source);
            File.WriteAllText(source, "new");
            FileSystemHelpers.ForciblyPrepareTargetFilePath(target);
            File.WriteAllText(target, "old");

            // Onto itself: nothing happens.
            Assert.True(FileSystemHelpers.ForciblyMoveFile(source, source));
            Assert.Equal("new", File.ReadAllText(source));

            string moved = source;
            FileSystemHelpers.ForciblyMoveFile(ref moved, target);
            Assert.Equal(target, moved);
            Assert.Equal("new", File.ReadAllText(target));
            Assert.False(File.Exists(source));

            // A missing source fails and leaves the target alone.
            Assert.False(FileSystemHelpers.ForciblyMoveFile(source, target, false, out Exception exception));
            Assert.IsType<FileNotFoundException>(exception);
            Assert.Equal("new", File.ReadAllText(target));
            Assert.Throws<FileNotFoundException>(() => FileSystemHelpers.ForciblyMoveFile(ref source, target));

            Assert.Equal("boot.ini", FileSystemHelpers.SanitizeUntrustedFileName(@"..\..\boot.ini", "fallback"));
            Assert.Equal("fallback", FileSystemHelpers.SanitizeUntrustedFileName("../..", "fallback"));
            Assert.True(FileSystemHelpers.PathIsInsideDirectory(Path.Combine(this._folder, "x.txt"), this._folder));
            Assert.False(FileSystemHelpers.PathIsInsideDirectory(Path.Combine(this._folder, "..", "x.txt"), this._folder));
        }

        [Fact]
        public void HashesMatchTheStandardVectors()
        {
            // RFC 1939 APOP example.
            Assert.Equal("c4c9334bac560ecc979e58001b3e22fb", global::FrameworkClasses.Security.MD5.CalculateMD5Hash("<1896.697170952@dbc.mtview.ca.us>tanstaaf"));
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", HashHelper.GetSha256HexStringOfString("abc", new UTF8Encoding(true)));
            Assert.Equal(32, HashHelper.GetSha256BytesOfString("abc", null).Length);
        }

        private static void AddOnAnotherThread(ThreadSafeList<int> list, int item)
        {
            var writer = new Thread(() => list.Add(item));
            writer.Start();
            writer.Join();
        }
    }
}
