/*
 * A progress window that passes its cancel button's clicks on to whatever handler the caller
 * assigns to BtnCancel_Click.
 */
using System;
using System.Windows;

namespace LorraRex
{
    public partial class ProgressDialog : Window
    {
        public EventHandler BtnCancel_Click { get; set; }
        public ProgressDialog()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            // Bindings in the markup resolve against this window's own properties.
            this.DataContext = this;
        }

        public void SetCancelVisibility(bool visible)
        {
            cancelButton.Visibility = Visibility.Visible;
            Height = 250;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // If no handler is assigned, the click does nothing.
            BtnCancel_Click?.Invoke(sender, e);
        }
    }
}
