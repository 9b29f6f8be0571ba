/*
 * Choices for handling a file after export, with None as the default.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public enum AfterExportAction
    {
        None,
        Delete,
        Move
    }
}
