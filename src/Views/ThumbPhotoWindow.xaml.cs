/*
 * Shows a thumbnail in a window whose title comes from the caller. The constructor sets the window
 * as its own DataContext so the XAML can bind to ThumbPath and MyTitle. The close button or the
 * Escape key closes it.
 */
using CefSharp;
using CefSharp.Wpf;
using LorraRex;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Util;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for ThumbPhotoWindow.xaml
    /// </summary>
    public partial class ThumbPhotoWindow : Window
    {
        public ThumbPhotoWindow(string thumbPath,string title)
        {
            InitializeComponent();
            this.Title = title;
            this.MyTitle = title;
            this.ThumbPath= thumbPath;
            this.DataContext = this;
        }

        /// <summary>
        /// These are plain properties without change notification, so bindings show only the values
        /// set in the constructor.
        /// </summary>
        public string ThumbPath { get; set; }
        public string MyTitle { get; set; }

        private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }
    }
}
