/*
 * Provides a user control that shows a version-specific page in its embedded browser, using the
 * URL built by formatting ServerConstant.SERVER_VERSION with the version passed to the
 * constructor. The title, button text and close-button visibility can only be set, not read.
 * Clicking button1 closes the hosting window first and then raises BtnOneClick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LorraRex.Util;
using Microsoft.Win32;
using log4net;

namespace LorraRex
{
    /// <summary>
    /// Interaction logic for VesionInfoWindow.xaml
    /// </summary>
    public partial class VersionInfoDialog : UserControl
    {
        public event RoutedEventHandler BtnOneClick;

        public string MyTitle
        {
            set
            {
                labelTitle.Text = value;
            }
        }

        public string ButtnOneTitle
        {
            set
            {
                button1.Content = value;
            }
        }

        public Boolean CloseVisibility
        { 
            set
            {
                // A value of true shows the close button, and false collapses it so it takes no
                // layout space.
                if (value)
                {
                    btnClose.Visibility = Visibility.Visible;
                }
                else
                {
                    btnClose.Visibility = Visibility.Collapsed;
                }
            }
        
        }
        public VersionInfoDialog(string version)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            webBrowser.Navigate(new Uri(string.Format(ServerConstant.SERVER_VERSION, version)));

            button1.Click += new RoutedEventHandler(button1_Click);
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();

            // Handlers receive the original sender and arguments; with no subscriber, clicking
            // button1 only closes the window.
            if (BtnOneClick != null)
            {
                BtnOneClick(sender, e);
            }
        }

        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();

        }



    }
}
