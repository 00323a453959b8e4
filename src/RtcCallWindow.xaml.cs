/*
 * Hosts a one-to-one call page in a browser, with CallbackObjectForJs answering the page. The
 * static IsCalling flag is true only while a window with an open page exists. The page drives the
 * call: it asks for share-screen dialogs, joins signalling through the account API, and hangs up
 * by closing the window. RtcCallWindowNew also uses CallDirectionConstants, as integers.
 */
using CefSharp.Wpf;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;

namespace LorraRex
{
    /// <summary>
    /// A one-to-one call, run by the call page in a browser (CallbackObjectForJs answers the page).
    /// Without the browser engine the window closes as soon as it is shown.
    /// </summary>
    public partial class RtcCallWindow : Window
    {
        public static bool IsCalling = false;

        /// <summary>
        /// RtcCallWindowNew casts these to int: OUTGOING is 0 and INCOMING is 1.
        /// </summary>
        public enum CallDirectionConstants
        {
            OUTGOING,
            INCOMING,
        }

        private readonly Contact contact;
        private readonly Call.CallDirection callDirection;
        private readonly JsonObject callData;
        private ChromiumWebBrowser webBrowser;

        public RtcCallWindow(Contact contact, Call.CallDirection callDirection, JsonObject callData)
        {
            InitializeComponent();
            this.contact = contact;
            this.callDirection = callDirection;
            this.callData = callData;
            // An empty title when no contact is given.
            Title = contact?.GetDisplayName() ?? "";
            webBrowser = CallDialogs.OpenCallPage(this, browserHost, new CallbackObjectForJs(this), typeof(RtcCallWindow));
            if (webBrowser != null)
            {
                // Set only when the page opened; OnClosed clears it under the same condition.
                IsCalling = true;
            }
        }

        public void ShowCannotShareScreenDialog()
        {
            CallDialogs.ShowInfo(this, "Call_CannotShareScreen");
        }

        public bool ShowAllowShareScreenDialog()
        {
            return CallDialogs.Confirm(this, "Call_AllowShareScreen");
        }

        // the page asks that the call's signalling be joined: the call's side and its chat hash (the incoming call's room) go to the server
        public void CheckSignalingConnect(string calleeUuid)
        {
            LogUtil.GetInstance().Debug(typeof(RtcCallWindow), "CheckSignalingConnect " + calleeUuid);
            AccountManager.GetInstance().SignalingConnect(
                data => LogUtil.GetInstance().Debug(typeof(RtcCallWindow), "SignalingConnect " + data),
                error => LogUtil.GetInstance().Debug(typeof(RtcCallWindow), "SignalingConnect fail " + error.Message),
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
                callDirection == Call.CallDirection.OUTGOING ? "caller" : "callee", CommonUtil.GetStringFromJson(callData, Json.CHAT_HASH, ""), calleeUuid);
        }

        public void HandleHangup(string msg, string statsReport)
        {
            LogUtil.GetInstance().Debug(typeof(RtcCallWindow), "Hangup " + msg);
            // Closing disposes the browser and clears IsCalling.
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs once, only for a window whose page opened.
            if (webBrowser != null)
            {
                IsCalling = false;
                webBrowser.Dispose();
                webBrowser = null;
            }
            base.OnClosed(e);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left button isn't down, so the error is swallowed.
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
            }
        }
    }
}
