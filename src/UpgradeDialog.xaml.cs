/*
 * Shows an upgrade prompt whose link and logout button open UpdateProgressWindow. When the cancel
 * button is visible, the progress window is modeless and cancelable. Otherwise it is modal and
 * non-cancelable, so closing it ends the app.
 */
using LorraRex.Util;
using System.Windows.Controls;
using System.Windows;
using System;

namespace LorraRex
{
    /// <summary>
    /// UpgradeDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class UpgradeDialog : UserControl
    {
        public event Action ShowUpgrade;
        public event Action UpgradeClick;
        public event Action CancelClick;

        public UpgradeDialog()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            runDownload.Text = ServerConstant.GetOfficialWebDomain();
        }

        private void link_Click(object sender, RoutedEventArgs e)
        {
            UpdateProgressWindow win = new UpdateProgressWindow();

            // The cancel button's visibility decides between an optional update and a mandatory
            // one.
            if(btnCancel.Visibility== Visibility.Visible)
            {
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.Cancelable = true;
                win.Show();
            }
            else
            {
                // The owner comes from the hosting window's owner, because the host itself is
                // closed right after this call.
                win.Owner = Window.GetWindow(this).Owner;
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                win.Cancelable = false;
                // Deferring ShowDialog lets link_Click return first, so btnLogout_Click can close
                // the host window and raise UpgradeClick before the modal loop blocks.
                DispatcherUtil.BeginInvoke(() =>
                {
                    
                    win.ShowDialog();
                });
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
            CancelClick?.Invoke();
        }

        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            // The update window is opened before the host is closed and the event is raised.
            link_Click(sender,e);
            Window.GetWindow(this).Close();
            UpgradeClick?.Invoke();
        }

		public string Text
		{
			set
			{
				labelContent.Text = value;
			}
		}

        /// <summary>
        /// Collapsed removes the button from layout, unlike Hidden; it is also the signal
        /// link_Click reads to choose modal mode.
        /// </summary>
        public bool CancelVisibility
        {
            set
            {
                if(value)
                {
					btnCancel.Visibility = Visibility.Visible;
				}
                else
                {
					btnCancel.Visibility = Visibility.Collapsed;
				}

			}
        }
	}
}
