using System;
using System.IO;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;

namespace GaldaTro.Orilla.Tests.Common
{
    /// <summary>
    /// The temporary data root of the test process. The configuration class reads the root once per
    /// process, so the first caller sets ORILLA_VESSEL_ROOT and everyone keeps it.
    /// </summary>
    internal static class DataRoot
    {
        private static readonly object _SyncRoot = new object();

        public static string Ensure()
        {
            lock (_SyncRoot)
            {
                if (Environment.GetEnvironmentVariable(EnvironmentHelper.VesselRootEnvironmentVariable) == null)
                {
                    Environment.SetEnvironmentVariable(EnvironmentHelper.VesselRootEnvironmentVariable, Path.Combine(Path.GetTempPath(), "Orilla-Tests-" + Guid.NewGuid().ToString("N")));
                }

                var root = OrillaFileSystemHelpers.GetOrillaVesselRootFolder();
                Directory.CreateDirectory(root);
                return root;
            }
        }
    }
}
