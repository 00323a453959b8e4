using LorraRex.DB.Data;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// The summary entries of one chat of the day chosen in MeWindow's summary tab, with MeWindow's item menu.
    /// DeleteHandler tells MeWindow that an item menu action (delete, ...) was taken, so it reloads its summary.
    /// </summary>
    public partial class MeDetailSummary : Window
    {
        public event EventHandler DeleteHandler;

        public MeDetailSummary(ObservableCollection<Reminder> summaryData)
        {
            InitializeComponent();
            ListDetail.ItemsSource = summaryData;
            if (summaryData.Count > 0)
            {
                textTitle.Text = summaryData[0].ChatroomTitle;
            }
        }

        private void More_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Reminder item = (sender as FrameworkElement).DataContext as Reminder;
            MeWindow meWindow = Owner as MeWindow;
            if (item == null || meWindow == null)
            {
                return;
            }
            ContextMenu menu = meWindow.BuildItemMenu(item);
            menu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(MenuItem_Click));
            (sender as FrameworkElement).ContextMenu = menu;
            menu.IsOpen = true;
        }

        // after the item's own click handler has run
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            DeleteHandler?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
