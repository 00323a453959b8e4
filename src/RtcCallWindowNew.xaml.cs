/*
 * Hosts a one-to-one call page in a browser, with RtcCallbackObject answering the page. It shares
 * a static IsCalling flag with the same open-page rule as the other call windows. An outgoing call
 * invites the contact through the account API as soon as the page opens, and a failed invite
 * closes the window. The page reports the room id through SetRoomId and later hangs up. When the
 * page asks for it, the hang-up is sent to the server with that room, and the page's report is
 * uploaded.
 */
using CefSharp.Wpf;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;

namespace LorraRex
{
    /// <summary>
    /// A one-to-one call of the newer call page, run in a browser (RtcCallbackObject answers the page).
    /// Without the browser engine the window closes as soon as it is shown.
    /// </summary>
    public partial class RtcCallWindowNew : Window
    {
        public static bool IsCalling = false;

        private readonly Contact contact;
        /// <summary>
        /// Compared with RtcCallWindow.CallDirectionConstants cast to int; 0 means outgoing.
        /// </summary>
        private readonly int callDirection;
        private readonly string callType;
        private readonly JsonObject callData;
        /// <summary>
        /// Empty until the page calls SetRoomId, so an earlier API hang-up sends "?roomId=".
        /// </summary>
        private string roomId = "";
        private long startTime = 0;

        /// <summary>False when the call can't run here (no browser engine): the caller then shows nothing.</summary>
        public bool IsReadyToShow => webBrowser != null;
        private ChromiumWebBrowser webBrowser;

        public RtcCallWindowNew(Contact contact, int callDirection, string callType, JsonObject callData)
        {
            InitializeComponent();
            this.contact = contact;
            this.callDirection = callDirection;
            this.callType = callType;
            this.callData = callData;
            Title = contact?.GetDisplayName() ?? "";
            webBrowser = CallDialogs.OpenCallPage(this, browserHost, new RtcCallbackObject(this), typeof(RtcCallWindowNew));
            if (webBrowser != null)
            {
                IsCalling = true;
                // An incoming call sends no invite, and a window without a page never invites.
                if (callDirection == (int)RtcCallWindow.CallDirectionConstants.OUTGOING)
                {
                    InviteCall();
                }
            }
        }

        // an outgoing call: the server invites the contact
        private void InviteCall()
        {
            AccountManager.GetInstance().InviteCall(
                data => LogUtil.GetInstance().Debug(typeof(RtcCallWindowNew), "InviteCall " + data),
                error =>
                {
                    LogUtil.GetInstance().Debug(typeof(RtcCallWindowNew), "InviteCall fail " + error.Message);
                    // Close is queued through DispatcherUtil.BeginInvoke instead of being called
                    // from the callback, since a WPF window must be closed on its own thread.
                    DispatcherUtil.BeginInvoke(Close);
                },
                new JsonArray(), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName, callType);
        }

        public void ShowCannotShareScreenDialog()
        {
            CallDialogs.ShowInfo(this, "Call_CannotShareScreen");
        }

        public bool ShowAllowShareScreenDialog()
        {
            return CallDialogs.Confirm(this, "Call_AllowShareScreen");
        }

        public void ShowTurnOnCameraDialog()
        {
            CallDialogs.ShowInfo(this, "Call_TurnOnCamera");
        }

        public void SetRoomId(string roomId, long startTime)
        {
            this.roomId = roomId;
            this.startTime = startTime;
        }

        // the page hangs up; when it says the server must be told, the hang-up goes through the API with the call's room and the page's report follows
        public void HandleHangup(string msg, string statsReport, bool needHangupByApi)
        {
            LogUtil.GetInstance().Debug(typeof(RtcCallWindowNew), "Hangup " + msg);
            if (needHangupByApi)
            {
                string account = DataManager.GetInstance().GetAccount();
                string token = DataManager.GetInstance().GetSetting(SettingKeys.Token);
                // No success callback is given; only failures are logged.
                AccountManager.GetInstance().DoHangup(null,
                    error => LogUtil.GetInstance().Debug(typeof(RtcCallWindowNew), "DoHangup fail " + error.Message),
                    account, token, "?roomId=" + roomId);
                // The page's report string is parsed to JSON before the upload.
                AccountManager.GetInstance().UploadCallReport(null,
                    error => LogUtil.GetInstance().Debug(typeof(RtcCallWindowNew), "UploadCallReport fail " + error.Message),
                    account, token, CommonUtil.GetJsonObjectFromString(statsReport));
            }
            // The window closes whether or not the server was told; both API calls are only
            // started here, not awaited.
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Clears the flag and disposes the browser only for a window whose page opened, and
            // only once.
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
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
            }
        }
    }
}
