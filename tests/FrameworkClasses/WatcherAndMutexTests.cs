using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FrameworkClasses.Events;
using FrameworkClasses.Helpers;
using Xunit;

namespace GaldaTro.Orilla.Tests.FrameworkClasses
{
    /// <summary>
    /// The file watcher of the mail pipeline and the single-instance lock between processes.
    /// </summary>
    public class WatcherAndMutexTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "fc-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            FileSystemHelpers.ForciblyDeleteDirectory(this._folder);
        }

        [Fact]
        public void WatcherReportsAFileOnceItIsNoLongerWritten()
        {
            var watcher = new WatchedFileUpdateEventHandlerProperty(this._folder, "*", true, false);
            var announced = new AutoResetEvent(false);
            string announcedPath = null;
            watcher.OnFileAvailableAfterChange += (sender, e) => { announcedPath = e.FileInfo.FullName; announced.Set(); };
            watcher.Start();
            try
            {
                string path = Path.Combine(this._folder, "tenant_#1", "inqueue", "a.content.msg");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(new byte[100], 0, 100);
                    stream.Flush();
                    Assert.False(announced.WaitOne(1500));
                }

                Assert.True(announced.WaitOne(TimeSpan.FromSeconds(10)));
                Assert.Equal(path, announcedPath);
            }
            finally
            {
                watcher.Stop();
            }
        }

        [Fact]
        public void SecondProcessCannotTakeTheMutexWhileTheFirstHoldsIt()
        {
            Guid id = Guid.NewGuid();
            string program = this.CompileLockProbe();
            using (var mutex = new MultiEntranceMutex(id))
            {
                Assert.True(mutex.Lock(TimeSpan.Zero));
                Assert.True(mutex.Lock(TimeSpan.Zero));
                Assert.Equal(1, RunLockProbe(program, id));

                mutex.Unlock();
                Assert.Equal(1, RunLockProbe(program, id));
                mutex.Unlock();
                Assert.Equal(0, RunLockProbe(program, id));
            }
        }

        /// <summary>Builds a small program (with mcs) that tries the mutex for 300 ms and exits 0 when it got it.</summary>
        private string CompileLockProbe()
        {
            Directory.CreateDirectory(this._folder);
            string library = typeof(MultiEntranceMutex).Assembly.Location;
            File.Copy(library, Path.Combine(this._folder, Path.GetFileName(library)));
            string source = Path.Combine(this._folder, "probe.cs");
            File.WriteAllText(source, "class P { static int Main(string[] a) { return new FrameworkClasses.Helpers.MultiEntranceMutex(System.Guid.Parse(a[0])).Lock(System.TimeSpan.FromMilliseconds(300)) ? 0 : 1; } }");
            string program = Path.Combine(this._folder, "probe.exe");
            Assert.Equal(0, Run("mcs", $"-nologo -out:\"{program}\" -r:\"{library}\" \"{source}\""));
            return program;
        }

        private static int RunLockProbe(string program, Guid id)
        {
            return Run("mono", $"\"{program}\" {id}");
        }

        private static int Run(string fileName, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }
    }
}
