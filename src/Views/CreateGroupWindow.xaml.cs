/*
 * Hosts the group-creation window and passes its initial members to the view model through the
 * default messenger. The constructor registers for CreateGroupWindowAction before sending LoadData
 * with the given list, and later view-model actions come back to the same handler. That handler
 * opens the portrait file picker and crop window, closes the window on success, or shows warning
 * dialogs. The Create button sends a CreateGroup action. On close, the window unregisters and
 * disposes its two member-list controls and its view model. Escape and Ctrl+W close the window,
 * and a left-button drag on the grid moves it.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// CreateGroupWindow.xaml 的互動邏輯
    /// </summary>
    public partial class CreateGroupWindow : Window
    {
        private CreateGroupWindowViewModel viewModel;
        public CreateGroupWindow(List<Contact> defaultMember)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new CreateGroupWindowViewModel();
            this.DataContext = viewModel;
            // Registration comes first, so the handler is in place before any replies to LoadData
            // arrive. Because the default messenger is shared, any other registered recipient of
            // this action type also receives these messages.
            Messenger.Default.Register<CreateGroupWindowViewModel.CreateGroupWindowAction>(this, HandleCreateGroupWindowAction);
            // This window's own handler also receives LoadData, and it falls through to the
            // default case.
            Messenger.Default.Send<CreateGroupWindowViewModel.CreateGroupWindowAction>(new CreateGroupWindowViewModel.CreateGroupWindowAction() { Type = CreateGroupWindowViewModel.CreateGroupWindowActionType.LoadData, Param = defaultMember });
        }
        private void HandleCreateGroupWindowAction(CreateGroupWindowViewModel.CreateGroupWindowAction obj)
        {
            // Each handled case is queued through DispatcherUtil.BeginInvoke, so the handler
            // returns at once and the dialog or close runs afterwards.
            switch (obj.Type)
            {
                case CreateGroupWindowViewModel.CreateGroupWindowActionType.ShowFileWindow:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        // Param is cast with as, so a Param that is not a GroupInfo reaches
                        // ShowFileWindow as null.
                        ShowFileWindow(obj.Param as GroupInfo);
                    }));
                    break;
                case CreateGroupWindowViewModel.CreateGroupWindowActionType.CreateGroupSuccess:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        this.Close();
                    }));
                    break;
                case CreateGroupWindowViewModel.CreateGroupWindowActionType.ShowEmptyDisplayNameDialog:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowEmptyDisplayNameDialog();
                    }));
                    break;
                case CreateGroupWindowViewModel.CreateGroupWindowActionType.ShowServiceErrorDialog:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowServiceErrorDialog();
                    }));
                    break;
                case CreateGroupWindowViewModel.CreateGroupWindowActionType.OverLimit:
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        ShowOverLimitDialog();
                    }));
                    break;
                default:
                    break;
            }
        }

        private void ShowEmptyDisplayNameDialog()
        {
            // Modal notice whose title comes from the ConfirmButton resource, centred on the owner
            // window that DialogUtil finds.
            Window w = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["ConfirmButton"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["EmptyDisplayNameCreateGroupHint"].ToString()
            };
            w.Owner = DialogUtil.FindOwnerWindow(this);
            w.ShowDialog();
        }
        private void ShowServiceErrorDialog()
        {
            Window w = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            w.Owner = DialogUtil.FindOwnerWindow(this);
            w.ShowDialog();
        }
        private void ShowOverLimitDialog()
        {
            Window w = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["ConfirmButton"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["OverLimitMembersCreateGroupMessage"].ToString()
            };
            w.Owner = DialogUtil.FindOwnerWindow(this);
            w.ShowDialog();
        }
        private void ShowFileWindow(GroupInfo groupInfo)
        {
            // Several files may be selected, but only dialog.FileName, the first selected file, is
            // passed to the crop window.
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Multiselect = true,
                Filter = "JPEG(*.jpg)|*.jpg|PNG(*.png)|*.png|GIF(*.gif)|*.gif"
            };
            // ShowDialog returns a nullable bool, and only an explicit true, meaning files were
            // chosen, goes on to cropping.
            if (dialog.ShowDialog() == true)
            {
                CropImageWindow w = new CropImageWindow(dialog.FileName, groupInfo)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    PortraitType = CropImageWindow.ImageType.CreateGroupPortrait
                };
                w.Owner = DialogUtil.FindOwnerWindow(this);
                // Show rather than ShowDialog, so the crop window stays open alongside this one
                // and this method returns at once.
                w.Show();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregistering comes first, so no further actions reach controls that are about to be
            // disposed. Disposing createGroupMemberList also closes its settings dialog and
            // removes its own messenger registration.
            Messenger.Default.Unregister<CreateGroupWindowViewModel.CreateGroupWindowAction>(this, HandleCreateGroupWindowAction);
            addMemberList.Dispose();
            createGroupMemberList.Dispose();
            viewModel.Dispose();
            base.OnClosed(e);
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            // The create request carries no Param.
            Messenger.Default.Send<CreateGroupWindowViewModel.CreateGroupWindowAction>(new CreateGroupWindowViewModel.CreateGroupWindowAction() { Type = CreateGroupWindowViewModel.CreateGroupWindowActionType.CreateGroup });
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // The focused element is looked up in this window's focus scope. With Escape, a
                // focused, non-empty TextBox is only cleared, so a first press empties a search
                // box and a second press closes the window.
                var focusedElement = System.Windows.Input.FocusManager.GetFocusedElement(this) as IInputElement;
                if (focusedElement is TextBox && focusedElement.IsKeyboardFocused && (focusedElement as TextBox).Text != "")
                {
                    (focusedElement as TextBox).Text = "";
                }
                else
                {
                    btnClose_Click(sender, e);
                }
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    btnClose_Click(sender, e);
                }
            }
        }

        private void Grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left button is not actually
                // pressed, and the empty catch swallows it.
                if (e.ChangedButton == MouseButton.Left) this.DragMove();
            }
            catch (Exception)
            {
            }
        }
    }
}
