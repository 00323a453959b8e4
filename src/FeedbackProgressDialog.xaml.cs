/*
 * A progress dialog that callers update by setting Progress. When cancelabel is true, the close
 * and cancel buttons both close the window that hosts the dialog and then raise DoCancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex
{
    /// <summary>
    /// Interaction logic for FeedbackProgressDialog.xaml
    /// </summary>
    public partial class FeedbackProgressDialog : UserControl
    {
        
        private Window parent;

        /// <summary>
        /// When cancelabel is false, both buttons are collapsed, so the user cannot dismiss the
        /// dialog and only code can close its window.
        /// </summary>
        public FeedbackProgressDialog(Window parent,bool cancelabel=true)
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
            if (parent != null)
            {
                this.parent = parent;
            }

            if (!cancelabel)
            {
                btnClose.Visibility = Visibility.Collapsed;
                btnCancel.Visibility = Visibility.Collapsed;
            }
        }

        public int Progress
        {
            set
            {
                // Progress can only be set, never read, and the value goes straight to the bar.
                pb.Value = value;
            }
        }

        bool cancelable = true;

        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // The window closes before DoCancel fires, so handlers run after the dialog is gone;
            // if nothing is subscribed, the window just closes.
            Window.GetWindow(this).Close();
            if (DoCancel != null) DoCancel();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
            if (DoCancel != null) DoCancel();
        }

        public event Action DoCancel;

        
    }
}
