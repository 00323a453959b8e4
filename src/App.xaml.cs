using System;
using System.Threading;
using System.Windows;

namespace LorraRex
{
    /// <summary>
    /// The start: opens LoginWindow (StartupUri); LoginWindow opens MainWindow after login.
    /// </summary>
    public partial class App : Application
    {
        public static string AppIcon { get; } = "/Resources/app_icon.png";

        // one program at a time: a second start asks the running one's window to show itself (WM_SHOWME) and ends
        private static Mutex instanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            instanceMutex = new Mutex(true, "LorraRex", out bool isFirst);
            if (!isFirst)
            {
                NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                Environment.Exit(0);
            }
            base.OnStartup(e);
        }

        public static void CloseApp()
        {
            Current.Shutdown();
        }
    }
}
