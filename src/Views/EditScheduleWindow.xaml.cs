/*
 * Shows a room's scheduled messages, or with dueDate its due-date view (ScheduleMode false). It
 * loads the room and the sent list in the constructor. It listens for EditScheduleAction messages
 * on the weak messenger and answers each with a server error dialog; OnClosed unregisters and
 * disposes the view model.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// The scheduled and sent scheduled messages of a room (EditScheduleViewModel).
    /// </summary>
    public partial class EditScheduleWindow : Window, IRecipient<EditScheduleViewModel.EditScheduleAction>
    {
        private readonly EditScheduleViewModel viewModel;

        public EditScheduleWindow(CompoundChatRoom room, bool dueDate = false)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new EditScheduleViewModel();
            DataContext = viewModel;
            viewModel.ScheduleMode = !dueDate;
            viewModel.LoadData(room);
            viewModel.GetSentScheduleList();
            WeakReferenceMessenger.Default.Register<EditScheduleViewModel.EditScheduleAction>(this);
        }

        public void Receive(EditScheduleViewModel.EditScheduleAction action)
        {
            // Every EditScheduleAction, whatever it carries, opens the error dialog; it is queued
            // through DispatcherUtil.BeginInvoke instead of being shown inside the sender's call.
            DispatcherUtil.BeginInvoke(() =>
            {
                Window dialog = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
                dialog.Owner = this;
                dialog.ShowDialog();
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregistering before the dispose keeps a late message from reaching a closed window
            // while the weak reference is still alive.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            viewModel.Dispose();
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
                // DragMove throws when the left button is no longer down; the empty catch drops
                // that.
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception)
            {
            }
        }
    }
}
