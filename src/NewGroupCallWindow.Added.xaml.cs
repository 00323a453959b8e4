/*
 * Hosts a group call page in an embedded browser and answers the page's requests through
 * NewGroupCallCallback. It sets and clears the shared GroupCallWindow.IsCalling flag only when the
 * page opened. Leaving asks the user first, screen sharing is always declined with a notice, and
 * limit and error requests show dialogs. Closing the window disposes the browser once.
 */
using CefSharp.Wpf;
using LorraRex.Util;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace LorraRex
{
    /// <summary>
    /// A group call of the newer call page, run in a browser (NewGroupCallCallback answers the page).
    /// Without the browser engine the window closes as soon as it is shown.
    /// </summary>
    public partial class NewGroupCallWindow : Window
    {
        private readonly long groupId;
        private ChromiumWebBrowser webBrowser;

        public NewGroupCallWindow(long groupId)
        {
            InitializeComponent();
            this.groupId = groupId;
            // Returns null when the page can't be opened; then IsCalling is left alone.
            webBrowser = CallDialogs.OpenCallPage(this, browserHost, new NewGroupCallCallback(this), typeof(NewGroupCallWindow));
            if (webBrowser != null)
            {
                GroupCallWindow.IsCalling = true;
            }
        }

        public Task<bool> RequestLeaveAsync(string reason)
        {
            // The page receives the user's answer; the window closes only on yes.
            bool leave = CallDialogs.Confirm(this, "Call_ConfirmLeave");
            if (leave)
            {
                Close();
            }
            return Task.FromResult(leave);
        }

        /// <summary>
        /// Screen sharing always shows a notice and answers false.
        /// </summary>
        public Task<bool> RequestScreenShareSourceAsync()
        {
            CallDialogs.ShowInfo(this, "Call_CannotShareScreen");
            return Task.FromResult(false);
        }

        /// <summary>
        /// Nothing is captured here, so stopping only logs.
        /// </summary>
        public void StopScreenShareCapture()
        {
            LogUtil.GetInstance().Debug(typeof(NewGroupCallWindow), "StopScreenShareCapture");
        }

        public void ShowMicLimitDialog()
        {
            CallDialogs.ShowInfo(this, "Call_MicLimit");
        }

        public void ShowCameraLimitDialog()
        {
            CallDialogs.ShowInfo(this, "Call_CameraLimit");
        }

        public void ShowMicOrCameraLimitDialog()
        {
            CallDialogs.ShowInfo(this, "Call_MicOrCameraLimit");
        }

        public void ShowShareScreenLimitDialog()
        {
            CallDialogs.ShowInfo(this, "Call_ShareScreenLimit");
        }

        public void ShowServerErrorDialog()
        {
            Window dialog = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Only logs the members' JSON.
        /// </summary>
        public void ShowGroupCallMemberWindow(string participantsJson)
        {
            LogUtil.GetInstance().Debug(typeof(NewGroupCallWindow), "GroupCallMembers " + participantsJson);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The null check keeps the flag and disposal tied to a browser that was actually
            // opened, and runs them once.
            if (webBrowser != null)
            {
                GroupCallWindow.IsCalling = false;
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
                // DragMove throws if the left button is no longer pressed, so the exception is
                // ignored.
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
            }
        }
    }
}
