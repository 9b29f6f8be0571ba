using System;
using System.Net;
using GaldaTro.Terminals;
using SatelliteTerminalStandIn;
using Xunit;

namespace GaldaTro.Orilla.Tests.Terminals
{
    /// <summary>
    /// A TCP terminal driven through 008's Telnet session against the terminal stand-in on 127.0.0.1.
    /// </summary>
    public class SatelliteTerminalTests : IDisposable
    {
        private readonly TerminalStandIn _standIn = new TerminalStandIn { FirmwareVersion = "2.1.0", GpsInformation = "_IGPS: 59.91,10.75" };
        private readonly Telnet _telnet = new Telnet();

        public SatelliteTerminalTests()
        {
            this._standIn.Start(0);
        }

        public void Dispose()
        {
            this._telnet.Dispose();
            this._standIn.Stop();
        }

        [Fact]
        public void ActivatesReportsAndDeactivatesTheDataConnection()
        {
            // The logger is null, as DataConnectionHelper passes it.
            var terminal = SatelliteTerminalHelper.GetTerminalByDeviceModel("Intellian", this._telnet, null);
            this._telnet.Connect("127.0.0.1", this._standIn.Port);

            Assert.Equal("2.1.0", terminal.GetFirmwareVersion());
            Assert.Equal("_IGPS: 59.91,10.75", terminal.GetGpsInformation());
            Assert.Equal(IPAddress.Parse("10.0.0.2"), terminal.ActivateConnection("apn", 1, "user", "secret"));
            Assert.Equal(IPAddress.Parse("10.0.0.2"), terminal.GetIPAddress());
            Assert.True(terminal.DeactivateConnection(1));
            Assert.Null(terminal.GetIPAddress());
            // The context stays defined, so the next activation only activates it.
            Assert.Equal(IPAddress.Parse("10.0.0.2"), terminal.ActivateConnection("apn", 1, "user", "secret"));
            this._telnet.Disconnect();
        }

        [Fact]
        public void ErrorAnswersAndUnknownModelsAreFailures()
        {
            Assert.Null(SatelliteTerminalHelper.GetTerminalByDeviceModel("Unknown", this._telnet, null));
            var terminal = SatelliteTerminalHelper.GetTerminalByDeviceModel("Satlink", this._telnet, null);
            this._standIn.AnswerError = true;
            this._telnet.Connect("127.0.0.1", this._standIn.Port);

            Assert.Null(terminal.ActivateConnection("apn", 1, null, null));
            Assert.False(terminal.DeactivateConnection(1));
            Assert.Null(terminal.GetIPAddress());
        }
    }
}
