using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Tests.Shore;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using SatelliteTerminalStandIn;
using Xunit;
using static GaldaTro.Orilla.Tests.Shore.ShoreFixture;

namespace GaldaTro.Orilla.Tests.DataLink
{
    /// <summary>
    /// The satellite data link switched through the selected terminal profile (the terminal stand-in
    /// on 127.0.0.1) around a shore session. The link is the shore stand-in's own address on lo: the
    /// terminal's activation adds it and its deactivation removes it; while it is absent an
    /// unreachable route keeps pings and connections to it from leaving the machine. Needs root and
    /// the ip command (Debian package iproute2).
    /// </summary>
    public sealed class DataLinkTests : IDisposable
    {
        // One address per test process, so that runs side by side don't switch each other's link.
        private static readonly string ShoreAddress = $"198.18.{Process.GetCurrentProcess().Id >> 8 & 255}.{Process.GetCurrentProcess().Id & 255}";
        private const uint ProfileId = 7;
        private readonly TerminalStandIn _terminal = new TerminalStandIn();
        private readonly List<Tuple<DateTime, bool>> _switches = new List<Tuple<DateTime, bool>>();
        private readonly ShoreFixture _f;

        public DataLinkTests()
        {
            Ip($"route replace unreachable {ShoreAddress}/32", true);
            // The shore stand-in binds its address while the link is on.
            Ip($"addr replace {ShoreAddress}/32 dev lo", true);
            this._terminal.Start(0);
            this._f = new ShoreFixture(ShoreAddress, tenant => tenant.ServerSettings.VesselServer.TerminalProfiles.Add(
                new OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile { Id = ProfileId, Name = "Stand-in", DeviceModel = "Intellian", Address = "127.0.0.1", Port = (uint)this._terminal.Port, Apn = "sat.example" }));
            SwitchLink(false);
            this._terminal.LinkSwitched = on =>
            {
                lock (this._switches)
                {
                    this._switches.Add(Tuple.Create(DateTime.UtcNow, on));
                }

                SwitchLink(on);
            };
        }

        [Fact]
        public void ASessionSwitchesTheLinkOnAndAfterItOff()
        {
            Vessel.Server.Settings.Default.TerminalProfileId = ProfileId;
            this._f.RunSession();
            var ended = Messages().Last(m => m.Text == "The connection with Shore Server was disconnected.").TimeStamp;

            // Activated before the session, reported to shore in it, deactivated once it has ended.
            WaitFor(() => this._switches.Count == 2);
            Assert.Equal(new[] { true, false }, this._switches.Select(s => s.Item2));
            Assert.True(this._switches[1].Item1 > ended);
            Assert.Null(this._terminal.IpAddress);
            WaitFor(() => StatusSince(ended, "The data connection was successfully deactivated."));
            var information = (TerminalInformation)File.ReadAllText(Path.Combine(this._f.ShoreFolder, "TerminalInformation.json")).FromJson<Message>().Payload;
            Assert.True(information.ConnectionActivated);
            Assert.Equal(this._terminal.AddressToAssign, information.IpAddress);
            Assert.Equal(this._terminal.FirmwareVersion, information.FirmwareVersion);
        }

        [Fact]
        public void WithoutProfileTheTerminalIsLeftAloneAndAnErrorAnswerLeavesTheLinkOff()
        {
            // TCP/IP (profile 0): the link is taken as there and no terminal is contacted.
            Vessel.Server.Settings.Default.TerminalProfileId = 0;
            SwitchLink(true);
            this._f.RunSession();
            Assert.Equal(0, this._terminal.Sessions);

            SwitchLink(false);
            Vessel.Server.Settings.Default.TerminalProfileId = ProfileId;
            this._terminal.AnswerError = true;
            var started = DateTime.UtcNow;
            this._f.Tray.Connect();

            // Refused for the configuration download and for the shore session.
            const string Failed = "The data connection could not be activated. Please check your settings or try again later.";
            WaitFor(() => Messages().Count(m => m.TimeStamp >= started && m.Level == MessageLevel.Error && m.Text == Failed) == 2);
            Assert.True(this._terminal.Sessions > 0);
            Assert.Empty(this._switches);
            Assert.False(StatusSince(started, "A connection with Shore Server was successfully established."));
        }

        public void Dispose()
        {
            Vessel.Server.Settings.Default.TerminalProfileId = 0;
            this._f.Dispose();
            this._terminal.Stop();
            Ip($"addr del {ShoreAddress}/32 dev lo", false);
            Ip($"route del unreachable {ShoreAddress}/32", false);
        }

        private static ServerMessage[] Messages()
        {
            var messages = VesselServerStatus.Instance.Messages;
            lock (messages)
            {
                return messages.ToArray();
            }
        }

        private static void SwitchLink(bool on)
        {
            Ip($"addr {(on ? "replace" : "del")} {ShoreAddress}/32 dev lo", false);
        }

        /// <summary>
        /// Runs iproute2's ip; when asked to, fails with a clear message if it can't.
        /// </summary>
        private static void Ip(string arguments, bool check)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true }))
                {
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (check && process.ExitCode != 0)
                    {
                        throw new InvalidOperationException($"'ip {arguments}' failed ({error.Trim()}): the data link tests need root.");
                    }
                }
            }
            catch (Win32Exception e) when (check)
            {
                throw new InvalidOperationException("The data link tests need the ip command (Debian package iproute2): " + e.Message, e);
            }
        }
    }
}
