/*
 * Flashes a window's caption and taskbar button through the Win32 FlashWindowEx call. Flash
 * chooses the flags, and Send builds the FLASHWINFO record and passes it by reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LorraRex.Util
{
    // タスクバーのボタンを点滅させる
    internal class FlashWindowHelper
    {
        /// <summary>
        /// Sequential layout keeps the fields in the order FlashWindowEx reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        private const uint FLASHW_ALL = 3;
        private const uint FLASHW_TIMERNOFG = 12;

        private readonly Application application;

        public FlashWindowHelper(Application application)
        {
            this.application = application;
        }

        // 前面にない間、ウィンドウを点滅させる
        public static bool Flash(IntPtr hwnd)
        {
            // FLASHW_ALL flashes both the caption and the taskbar button, and FLASHW_TIMERNOFG
            // keeps it flashing until the window comes to the foreground.
            return Send(hwnd, FLASHW_ALL | FLASHW_TIMERNOFG);
        }

        private static bool Send(IntPtr hwnd, uint flags)
        {
            // A zero handle returns false without calling into user32.
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }
            FLASHWINFO info = new FLASHWINFO
            {
                hwnd = hwnd,
                dwFlags = flags,
                uCount = uint.MaxValue,
                dwTimeout = 0,
            };
            // The native size of the record is measured from the filled value and written into
            // cbSize before the call.
            info.cbSize = (uint)Marshal.SizeOf(info);
            return FlashWindowEx(ref info);
        }
    }
}
