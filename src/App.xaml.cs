using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using LorraRex.Data;
using LorraRex.Properties;
using LorraRex.Util;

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
            // the hidden resource names (dbzi.ro9grkz0) read through the stand-in as the empty name: an empty label
            Resources[string.Empty] = string.Empty;
            // the call windows, the captcha and the incoming calls open once the browser engine is up
            DataManager.CefInialized = Cef.Initialize(new CefSettings());
            // a crash sends its logs at the next start (LoginWindow.CheckSendLogs)
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            base.OnStartup(e);
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogUtil.GetInstance().Error(e.Exception);
            Settings.Default.SendLogs = true;
            Settings.Default.Save();
        }

        public static void CloseApp()
        {
            Current.Shutdown();
        }
    }
}
