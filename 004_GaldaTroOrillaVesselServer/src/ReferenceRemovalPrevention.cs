/*
 * Sets assembly-level product and version metadata, and declares an internal class whose only
 * method is private, static and empty.
 */
using System.Reflection;
using System.Runtime.Versioning;

[assembly: AssemblyConfiguration("")]
[assembly: AssemblyProduct("VesselServer")]
[assembly: AssemblyFileVersion("1.22.1.1751")]
[assembly: AssemblyInformationalVersion("1.22.1.1751")]

namespace GaldaTro.Orilla.Vessel.Server
{
    class ReferenceRemovalPrevention
    {
        static void PreventRemovalOfUnusedReference()
        {
        }
    }
}
