using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Models.Statistics
{
    /// <summary>
    /// Reply to a statistics post; ServerTime is kept as the raw string the server sends.
    /// </summary>
    public class OrillaShoreServerStatisticsPostResponse
    {
        /// <summary>
        /// Gets or sets the server time.
        /// </summary>
        [JsonProperty("server_time")]
        public string ServerTime { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        [JsonProperty("result")]
        public bool Result { get; set; }
    }
}
