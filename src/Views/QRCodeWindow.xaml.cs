/*
 * Shows a QR code for a token, with the group's name when a group is given. Unlike the other
 * windows, GetInstance closes any open one and builds a new window on each call through the
 * private constructor. That constructor fills the view model and asks it to draw the code.
 * OnClosed clears the static field only while it still points at this window.
 */
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// Shows the QR code of a room's ticket (the token the server gave); one at a time.
    /// </summary>
    public partial class QRCodeWindow : Window
    {
        private static QRCodeWindow instance = null;
        private readonly QRCodeWindowViewModel viewModel;

        /// <summary>
        /// Private, so windows come only from GetInstance. A null group gives IsGroup false and an
        /// empty name.
        /// </summary>
        private QRCodeWindow(GroupInfo group, string token)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new QRCodeWindowViewModel();
            DataContext = viewModel;
            viewModel.Group = group;
            viewModel.IsGroup = group != null;
            viewModel.DisplayName = group != null ? group.GroupName : "";
            viewModel.QrCodeToken = token;
            viewModel.ShowTicketQrCode(token);
        }

        public static QRCodeWindow GetInstance(GroupInfo group, string token)
        {
            // Closing the old window runs its OnClosed, which clears the field before the new
            // window takes it.
            instance?.Close();
            instance = new QRCodeWindow(group, token);
            return instance;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Only the window the field still points at clears it, so a close never drops a newer
            // window.
            if (instance == this)
            {
                instance = null;
            }
            base.OnClosed(e);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only the left button drags; DragMove throws when the button is up, and the catch
                // ignores that.
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
            }
        }
    }
}
