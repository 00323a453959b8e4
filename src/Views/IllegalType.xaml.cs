/*
 * A modal dialog that lets the user pick a report category with radio buttons and send it to the
 * main chat view model. SelectedType starts at 0 and takes the integer Tag of whichever radio
 * button was last checked. Submit passes that value to ReportIllegal only if SetMainChatViewModel
 * was called beforehand, then closes. The close button, Cancel and Escape all close the window
 * without reporting.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using log4net;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// IllegalType.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class IllegalTypeDialog : Window
    {
        private MainChatViewModel mainChatViewModel = null;

        public IllegalTypeDialog()
        {
            InitializeComponent();
            // The window is its own DataContext so that XAML bindings such as AppIcon resolve
            // against these properties.
            this.DataContext = this;

            AppIcon = "/Images/AppIcon.png";
        }

        internal void SetMainChatViewModel(MainChatViewModel viewModel)
        {
            mainChatViewModel = viewModel;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ButtonSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Without a prior SetMainChatViewModel call, submitting closes the dialog without
            // reporting anything.
            if (mainChatViewModel != null)
            {
                mainChatViewModel.ReportIllegal(SelectedType);
            }
            Close();
        }

        int SelectedType = 0;
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tag must hold integer text; a missing or non-numeric Tag throws, the exception
                // is swallowed, and SelectedType keeps its previous value.
                SelectedType = int.Parse((sender as RadioButton).Tag.ToString());
            }
            catch (Exception)
            {
            }
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            (sender as RadioButton).IsChecked = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                btnClose_Click(sender, e);
            }
        }

        public string AppIcon { get; set; }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is no longer pressed, so any exception here
                // is ignored and the window simply does not move.
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
            }
        }
    }
}
