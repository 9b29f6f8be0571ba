/*
 * Declares an internal class with one empty private static method.
 */
namespace GaldaTro.Orilla.Common
{
    internal class ReferenceRemovalPrevention
    {
        // ReSharper disable once UnusedMember.Local
        private static void PreventRemovalOfUnusedReference()
        {
        }
    }
}
