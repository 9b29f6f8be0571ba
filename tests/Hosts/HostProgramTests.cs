using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Tests.Common;
using GaldaTro.Orilla.Tests.Server;
using GaldaTro.Orilla.Vessel.Server.Console.IoC;
using Xunit;

namespace GaldaTro.Orilla.Tests.Hosts
{
    /// <summary>
    /// The console and the service programs run as a user starts them: processes of their own under
    /// mono (the console on a pseudo-terminal, where Q stops it), a data root of their own holding a
    /// configuration, listeners on free ports, the log file beside the program, and the takeover
    /// between instances (the lock file of the single-instance mutex lies in their TMPDIR).
    /// </summary>
    public class HostProgramTests : IDisposable
    {
        private static readonly string ConsoleProgram = typeof(ServiceKernel).Assembly.Location;

        // Copied beside the console by the tests project's reference to 006.
        private static readonly string ServiceProgram = Path.Combine(Path.GetDirectoryName(ConsoleProgram), "GaldaTro.Orilla.Vessel.Server.Service.exe");

        private readonly string _root = Path.Combine(Path.GetTempPath(), "Orilla-Hosts-" + Guid.NewGuid().ToString("N"));

        private readonly List<Process> _processes = new List<Process>();

        private readonly StringBuilder _output = new StringBuilder();

        private readonly uint[] _ports;

        /// <summary>What the programs wrote so far, read under the lock their output threads append under.</summary>
        private string Output
        {
            get { lock (this._output) return this._output.ToString(); }
        }

        // The programs stop each other by name machine-wide, so test runs of other developers take turns here.
        private readonly MultiEntranceMutex _turn = new MultiEntranceMutex(Guid.Parse("5a0f3c2e-8d1b-4e67-9c45-2b7e9f1d6a83"));

        public HostProgramTests()
        {
            Assert.True(this._turn.Lock(TimeSpan.FromMinutes(5)), "another test run kept the host programs for 5 minutes");
            // The test process's own data root is fixed before the configuration class is first used.
            DataRoot.Ensure();
            var tenant = TestVessel.CreateTenant(t => t.ServerSettings.VesselServer.WebServer.Enabled = true);
            var vesselServer = tenant.ServerSettings.VesselServer;
            this._ports = new[] { vesselServer.SmtpServer.Port, vesselServer.Pop3Server.Port, vesselServer.ImapServer.Port, vesselServer.WebServer.Port };
            Directory.CreateDirectory(this._root);
            new OrillaVesselServerConfiguration { Tenant = tenant }.ToJsonFile(Path.Combine(this._root, "GaldaTro.Orilla.Vessel.Server.Configuration.json"), true);
        }

        [Fact]
        public void ConsoleServesWritesItsLogIsTakenOverAndStopsOnQ()
        {
            var log = Path.ChangeExtension(ConsoleProgram, ".log");
            var logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
            var first = this.StartConsole();
            Assert.True(TestVessel.WaitFor(() => this.PortsListen(true), 60), "first console: " + this.Output);
            Assert.True(TestVessel.WaitFor(() => ReadLog(log, logStart).Contains($"IMAP connections on port {this._ports[2]}")), ReadLog(log, logStart));

            var second = this.StartConsole();
            Assert.True(first.WaitForExit(60000), "the second console did not stop the first: " + this.Output);
            Assert.True(TestVessel.WaitFor(() => this.PortsListen(true), 60), "second console: " + this.Output);

            second.StandardInput.Write('q');
            second.StandardInput.Flush();
            Assert.True(second.WaitForExit(30000), "Q did not stop the console: " + this.Output);
            Assert.True(this.PortsListen(false));
            Assert.Contains($"Stopped listening on port {this._ports[3]}", ReadLog(log, logStart));
        }

        [Fact]
        public void ServiceRunsUnderMonoServiceAndTheConsoleTakesOver()
        {
            Assert.True(File.Exists(ServiceProgram), "the tests project does not reference 006, the service");
            var log = Path.ChangeExtension(ServiceProgram, ".log");
            var logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
            var service = this.Start("mono-service", $"--no-daemon \"-d:{Path.GetDirectoryName(ServiceProgram)}\" \"-l:{Path.Combine(this._root, "service.lock")}\" \"{ServiceProgram}\"");
            Assert.True(TestVessel.WaitFor(() => this.PortsListen(true), 60), "service: " + this.Output);
            Assert.True(TestVessel.WaitFor(() => ReadLog(log, logStart).Contains($"IMAP connections on port {this._ports[2]}")), ReadLog(log, logStart));

            this.StartConsole();
            Assert.True(service.WaitForExit(60000), "the console did not stop the service: " + this.Output);
            Assert.True(TestVessel.WaitFor(() => this.PortsListen(true), 60), "console: " + this.Output);
        }

        /// <summary>The console under mono on a pseudo-terminal of its own (script); its standard input is the keyboard.</summary>
        private Process StartConsole()
        {
            return this.Start("script", $"-qc \"mono '{ConsoleProgram}'\" /dev/null");
        }

        private Process Start(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["ORILLA_VESSEL_ROOT"] = this._root;
            startInfo.EnvironmentVariables["TMPDIR"] = this._root;
            startInfo.EnvironmentVariables["TERM"] = "xterm";
            var process = Process.Start(startInfo);
            DataReceivedEventHandler collect = (sender, e) => { lock (this._output) this._output.AppendLine(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            this._processes.Add(process);
            return process;
        }

        private bool PortsListen(bool listening)
        {
            return this._ports.All(port =>
            {
                using (var client = new TcpClient())
                {
                    try
                    {
                        client.Connect("127.0.0.1", (int)port);
                        return listening;
                    }
                    catch (SocketException)
                    {
                        return !listening;
                    }
                }
            });
        }

        private static string ReadLog(string log, long start)
        {
            using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Position = Math.Min(start, stream.Length);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        public void Dispose()
        {
            // A console still running is stopped with Q, anything else (or a console that does not
            // stop) is killed.
            foreach (var process in this._processes.Where(p => !p.HasExited))
            {
                try
                {
                    process.StandardInput.Write('q');
                    process.StandardInput.Flush();
                }
                catch (IOException)
                {
                }

                if (!process.WaitForExit(20000))
                {
                    process.Kill();
                    process.WaitForExit(10000);
                }
            }

            FileSystemHelpers.ForciblyDeleteDirectory(this._root);
            this._turn.Dispose();
        }
    }
}
