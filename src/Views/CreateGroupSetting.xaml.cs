/*
 * Code-behind for a group-settings window that relays user clicks into a
 * CreateGroupMemberListViewModel, which it holds and uses as the DataContext for bindings. Toggle
 * clicks flip boolean properties on the view model. Two image clicks build a fresh ContextMenu
 * whose items write fixed numeric values into the view model. A picture click loads a chosen file
 * into the wallpaper properties. Closing and Escape hide the window rather than close it, so the
 * same instance and view model stay usable.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static LorraRex.Views.ZoomBorder;
using System.Drawing;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for CreateGroupSetting.xaml
    /// </summary>
    public partial class CreateGroupSetting : Window
    {
        /// <summary>
        /// The view model passed to the constructor. Every handler reads and writes state only
        /// through it, and it is also the binding source.
        /// </summary>
        private CreateGroupMemberListViewModel viewModel;
        public CreateGroupSetting(CreateGroupMemberListViewModel vm)
        {
            // Runs before InitializeComponent, so any resource changes it makes are in place when
            // the XAML loads.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = vm;
            this.DataContext = viewModel;
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Hide keeps the window alive so it can be shown again; a closed WPF window cannot be
            // reopened with Show.
            this.Hide();
        }
        private void SwitchChat_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            viewModel.SwitchChat = !viewModel.SwitchChat;
        }

        private void RemoveBackGround_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            viewModel.GroupChatWallPaper = null;
        }

        private void ImgSpeakingFrequency_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // e.Source is the element that raised the event, which may be a child of sender; the
            // menu is attached to and opened on that element.
            FrameworkElement fe = e.Source as FrameworkElement;
            // A new menu is built on every click and replaces whatever ContextMenu the element had
            // before.
            fe.ContextMenu = BuildSpeakingFrequencyMenu();
            fe.ContextMenu.IsOpen = true;
        }
        /// <summary>
        /// Builds five items, each tied to one resource key. The value set is the number in the key
        /// times 1000, e.g. memberSpeakingFrequency5 sets 5000, and key 0 sets 0.
        /// </summary>
        private ContextMenu BuildSpeakingFrequencyMenu()
        {
            ContextMenu menu = new ContextMenu();
            MenuItem close = new MenuItem();
            // Each resource key must exist in the application resources; a missing key returns
            // null and ToString throws.
            close.Header = Application.Current.Resources["memberSpeakingFrequency0"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 0;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            // The leading spaces are part of the displayed header text, so changing them shifts
            // how labels line up in the menu.
            close.Header = "  " + Application.Current.Resources["memberSpeakingFrequency3"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 3000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "  " + Application.Current.Resources["memberSpeakingFrequency5"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 5000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "   " + Application.Current.Resources["memberSpeakingFrequency10"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 10000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "   " + Application.Current.Resources["memberSpeakingFrequency30"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 30000;
            };
            menu.Items.Add(close);
            return menu;
        }

        private void ImgMsgServive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = e.Source as FrameworkElement;

            // Marks the mouse-up event handled so it stops routing to ancestor elements once the
            // menu opens.
            e.Handled = true;
            fe.ContextMenu = BuildGroupMsgServiveMenu();
            fe.ContextMenu.IsOpen = true;
        }
        /// <summary>
        /// Builds eight items, one per resource key, each assigning a fixed value to
        /// MsgServiveValue; the first item assigns 0.
        /// </summary>
        private ContextMenu BuildGroupMsgServiveMenu()
        {
            ContextMenu menu = new ContextMenu();
            MenuItem close = new MenuItem();
            close.Header = Application.Current.Resources["Local_MsgServive_Not"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 0;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "   " + Application.Current.Resources["Local_MsgServive_30minutes"].ToString();
            close.Click += (subsender, sube) =>
            {
                // 30 × 60 × 1000 = 1800000, the 30-minute key's value in milliseconds.
                viewModel.MsgServiveValue = 1800000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "   " + Application.Current.Resources["Local_MsgServive_24hours"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 43200000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "  " + Application.Current.Resources["Local_MsgServive_48hours"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 86400000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "  " + Application.Current.Resources["Local_MsgServive_72hours"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 259200000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "  " + Application.Current.Resources["Local_MsgServive_7day"].ToString();
            close.Click += (subsender, sube) =>
            {
                // 7 × 24 × 60 × 60 × 1000 = 604800000, matching the 7-day key.
                viewModel.MsgServiveValue = 604800000;
            };
            menu.Items.Add(close);

            close = new MenuItem();
            close.Header = "   " + Application.Current.Resources["Local_MsgServive_15day"].ToString();
            close.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 1296000000;
            };
            menu.Items.Add(close);
            close = new MenuItem();
            close.Header = "   " + Application.Current.Resources["Local_MsgServive_30day"].ToString();
            close.Click += (subsender, sube) =>
            {
                // 2592000000 is above int.MaxValue (2147483647), so MsgServiveValue must have a
                // type that can hold it.
                viewModel.MsgServiveValue = 2592000000;
            };
            menu.Items.Add(close);
            return menu;
        }

        private void GroupWallPaper_Click(object sender, MouseButtonEventArgs e)
        {
        }

        private void GroupWallPaper_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens on the user's Pictures folder. The first filter entry limits the list to jpg,
            // jpeg and png, but the user can switch to all files.
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|All files (*.*)|*.*";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // ShowDialog returns a nullable bool, so the comparison with true treats both cancel
            // (false) and null as no selection and leaves the view model unchanged.
            if (dlg.ShowDialog() == true)
            {
                Bitmap bitmap = new Bitmap(dlg.FileName);
                // ImageUtil.BitmapOrientation receives the bitmap and its path before conversion,
                // so any change it makes to the bitmap is carried into the BitmapSource.
                ImageUtil.BitmapOrientation(bitmap, dlg.FileName);
                viewModel.GroupChatWallPaper = ImageUtil.ToBitmapSource(bitmap);
                // The image and its source path are both stored, so the view model has the path as
                // well as the rendered image.
                viewModel.WallPaperPath = dlg.FileName;
            }
        }

        private void InviteLinkQRCode_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each click flips CanQr, so two clicks return it to its earlier value.
            viewModel.CanQr = !viewModel.CanQr;
        }

        private void CanRemoveMembers_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void CanAddMembers_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void CanEditGroupName_Click(object sender, RoutedEventArgs e)
        {
      
        }

        private void CanEditProfilePhoto_Click(object sender, RoutedEventArgs e)
        {

        }

        private void CanRemindOthers_Click(object sender, RoutedEventArgs e)
        {
          
        }

        private void CanCreateEditPosts_Click(object sender, RoutedEventArgs e)
        {

        }

        private void CanGroupCall_Click(object sender, RoutedEventArgs e)
        {
    
        }

        private void CanChatPrivately_Click(object sender, RoutedEventArgs e)
        {
          
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove only runs for the left button, because WPF's DragMove requires the
                // primary button to be down.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {

            }

        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape behaves like the close button and only hides the window.
            if (e.Key == Key.Escape)
            {
                this.Hide();
            }
        }
    }
}
