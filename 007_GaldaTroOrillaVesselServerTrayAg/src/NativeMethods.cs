using System;
using System.Runtime.InteropServices;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    /// <summary>
    /// The user32 functions the tray agent calls to bring its other instance to the front.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>Brings the window's thread to the foreground and activates the window.</summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Sets the window's show state (e.g. 1 = SW_SHOWNORMAL).</summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindow(int hWnd, int nCmdShow);
    }
}
