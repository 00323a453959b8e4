/*
 * Code-behind for a toolbar whose button clicks each raise a matching public event: cancel, OK,
 * draw, copy, repost and save. Every handler passes the clicked element as sender and null as the
 * event args, and does nothing when no one has subscribed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SelraNor
{
    /// <summary>
    /// ToolBarControl.xaml 的交互逻辑
    /// </summary>
    public partial class ToolBarControl : UserControl
    {
        public event EventHandler CancelHandler;
        public event EventHandler OkHandler;
        public event EventHandler DrawHandler;

        public event EventHandler CopyHandler;
        public event EventHandler RepostHandler;
        public event EventHandler SaveHandler;

        public bool DrawS = false;

        public ToolBarControl()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Subscribers get null rather than EventArgs.Empty, so they must not read members of
            // the args.
            this.CancelHandler?.Invoke(sender, null);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.OkHandler?.Invoke(sender, null);
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The edit button raises DrawHandler; no event is named after editing.
            this.DrawHandler?.Invoke(sender, null);
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            this.CopyHandler?.Invoke(sender, null);
        }
        private void btnRepost_Click(object sender, RoutedEventArgs e)
        {
            this.RepostHandler?.Invoke(sender, null);
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            this.SaveHandler?.Invoke(sender, null);
        }
    }
}
