/*
 * Keeps at most one post detail window through a static instance: GetInstance builds it on the
 * first call, and OnClosed clears the field so the next call builds a new window, since a closed
 * WPF window can't be shown again. LoadMomentDetail hands the list to the view model, then shows,
 * restores and activates the window, and scrolls the asked line into view.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// A post with its replies (MomentWindow, MainChat and the notifications open it).
    /// </summary>
    public partial class MomentDetailWindow : Window
    {
        /// <summary>
        /// The open window, or null before the first GetInstance and after a close.
        /// </summary>
        private static MomentDetailWindow instance;

        private MomentDetailViewModel viewModel;

        public static MomentDetailWindow GetInstance()
        {
            if (instance == null)
            {
                instance = new MomentDetailWindow();
            }
            return instance;
        }

        public MomentDetailWindow()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new MomentDetailViewModel();
            DataContext = viewModel;
        }

        /// <summary>Shows the post (first line) and its replies, index the line to bring into view.</summary>
        public void LoadMomentDetail(ObservableCollection<MomentDetailData> momentDetailList, int index = 0, bool viewer = false)
        {
            viewModel.Viewer = viewer;
            viewModel.LoadMomentList(momentDetailList);

            Show();
            // Show alone leaves a minimized window minimized, so the state is set back to Normal
            // before Activate.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();

            // An index out of range, such as -1, or 5 for a 3-item list, scrolls nowhere; the
            // window still opens.
            if (index >= 0 && index < momentDetailList.Count)
            {
                // Deferred through DispatcherUtil.BeginInvoke so the scroll can run after the list
                // has bound the new items.
                DispatcherUtil.BeginInvoke(() =>
                {
                    listMomentDetail.ScrollIntoView(momentDetailList[index]);
                });
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; the empty catch ignores it.
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.W))
            {
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Without this, GetInstance would return this closed window.
            instance = null;
            base.OnClosed(e);
        }
    }
}
