/*
 * Two kinds of task: importing a file or exporting one.
 */
namespace GaldaTro.Orilla.Common.Enums
{
    public enum TaskType
    {
        FileImport,
        FileExport
    }
}
