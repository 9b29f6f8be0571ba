/*
 * Describes one display: colour depth, bounds and working area as strings, and whether it is
 * primary.
 */
namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class ScreenInfo
    {
        public int BitsPerPixel { get; set; }

        public string Bounds { get; set; }

        public string WorkingArea { get; set; }

        public bool Primary { get; set; }
    }
}
