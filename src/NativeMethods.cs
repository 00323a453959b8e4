using System;
using System.Runtime.InteropServices;

namespace LorraRex
{
    /// <summary>
    /// Win32 calls the windows use: WM_SHOWME is the window message (registered by name, the same in every
    /// instance of the program) that asks the running instance's login window to show itself.
    /// </summary>
    internal static class NativeMethods
    {
        public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME");
        public static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);
    }
}
