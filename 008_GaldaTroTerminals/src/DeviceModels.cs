using System.Collections.Generic;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// The terminal models that can be selected in a terminal profile.
    /// </summary>
    public static class DeviceModels
    {
        /// <summary>
        /// Get the names of the supported terminal models.
        /// </summary>
        /// <returns>
        /// The model names.
        /// </returns>
        public static IEnumerable<string> GetDeviceModels()
        {
            return new[] { "Satlink", "Addvalue", "Intellian", "Lars Thrane LT-3100S" };
        }
    }
}
