using System.Collections.Generic;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// Canned terminal responses for <see cref="TelnetMock"/>, by command, as the terminal sends them after the
    /// command echo.
    /// </summary>
    public static class ResponseMocks
    {
        /// <summary>
        /// Responses of a serial terminal (Lars Thrane LT-3100S) that dials up.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> SerialResponseMock = new Dictionary<string, string>
        {
            { "ATE0V1", "\r\nOK\r\n" },
            { "AT+CBST=71,0,1", "\r\nOK\r\n" },
            { "ATDT00881600005006", "\r\nCONNECT\r\n" },
            { "+++", "\r\nOK\r\n" },
            { "ATH", "\r\nOK\r\n" }
        };

        /// <summary>
        /// Responses of a TCP terminal whose data context 7 is already active.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> SailorResponseMock = new Dictionary<string, string>
        {
            { "AT+CGMR", "\r\n1.0.0\r\n\r\nOK\r\n" },
            { "AT_IGPS?", "\r\n_IGPS: 0.000000,0.000000\r\n\r\nOK\r\n" },
            { "AT+CGDCONT?", "\r\n+CGDCONT: 7,\"IP\",\"mock\",\"10.0.0.2\",0,1\r\n\r\nOK\r\n" },
            { "AT+CGACT=1,7", "\r\nOK\r\n" },
            { "AT+CGACT=0,7", "\r\nOK\r\n" }
        };
    }
}
