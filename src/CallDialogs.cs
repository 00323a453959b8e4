/*
 * Creates the browser for the call page and the modal information and confirmation dialogs that
 * the call windows use. Every visible text comes from the application's resource dictionary.
 * OpenCallPage builds the browser through RtcCallWindowNewBrowserFactory, exposes the callback
 * object to the page's script, attaches the browser to the host grid, and makes a window that
 * ended up without a browser close itself once it loads. ShowInfo and Confirm both block until the
 * dialog closes and are centered on their owner. Confirm reports whether the second (confirm)
 * button was clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Wpf;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex
{
    /// <summary>The call page and the information and yes/no dialogs the call windows show (RtcCallWindow, RtcCallWindowNew, NewGroupCallWindow).</summary>
    internal static class CallDialogs
    {
        /// <summary>
        /// The call page's browser in browserHost, callbackObject answering the page; null without the browser engine,
        /// and the window then closes as soon as it is shown.
        /// </summary>
        public static ChromiumWebBrowser OpenCallPage(Window window, Grid browserHost, object callbackObject, Type logType)
        {
            // The lambda only logs, tagged with logType, the exception the factory hands it; the
            // caller learns that creation failed only from the null return.
            ChromiumWebBrowser webBrowser = RtcCallWindowNewBrowserFactory.CreateBrowser(DataManager.CefInialized, null,
                ex => LogUtil.GetInstance().Error(logType, "CreateBrowser failed " + ex));
            if (webBrowser != null)
            {
                // The page's script reaches callbackObject under the name callbackObjectForJs, so
                // the name must match what the page calls.
                webBrowser.JavascriptObjectRepository.Register("callbackObjectForJs", callbackObject, options: BindingOptions.DefaultBinder);
                RtcCallWindowNewBrowserFactory.AttachBrowser(browserHost, webBrowser);
            }
            // The check waits for Loaded, so a window without a browser is still shown and then
            // closed at once; callers must also handle the null return value themselves.
            window.Loaded += (sender, e) =>
            {
                if (webBrowser == null)
                {
                    window.Close();
                }
            };
            return webBrowser;
        }

        public static void ShowInfo(Window owner, string textKey)
        {
            // Both resource keys must exist: a missing entry is null, and ToString on it throws
            // before the dialog opens.
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["Call_Title"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[textKey].ToString()
            };
            dialog.Owner = owner;
            dialog.ShowDialog();
        }

        public static bool Confirm(Window owner, string textKey)
        {
            // The lambda captures this local and is read only after ShowDialog returns. It stays
            // false unless Button2Click ran while the dialog was open.
            bool result = false;
            CustomDialog dialog = new CustomDialog
            {
                DialogMessage = Application.Current.Resources[textKey].ToString(),
                Button1Label = Application.Current.Resources["Common_Cancel"].ToString(),
                Button2Label = Application.Current.Resources["Common_Confirm"].ToString(),
                Button2Click = (sender, e) => { result = true; },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.Owner = owner;
            dialog.ShowDialog();
            return result;
        }
    }
}
