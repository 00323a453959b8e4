/*
 * Code-behind for a borderless window that edits a group's settings through a
 * GroupManagementViewModel, which becomes the data context the first time SetViewModel is called.
 * Click, mouse and combo-box handlers mostly flip or set view-model properties, and two builders
 * make context menus of fixed millisecond values. Losing focus queues a hide of the window. Each
 * handler that opens a modal dialog unhooks Window_Deactivated first and hooks it back afterwards,
 * so the dialog taking focus does not hide the settings window behind it.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using LorraRex.Model;
using LorraRex.Util;
using LorraRex.ViewModel;
using System.Windows.Controls;
using log4net;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MessageBox = System.Windows.MessageBox;
using SystemColors = System.Windows.SystemColors;
using Application = System.Windows.Application;
using System.Net.Http;
using resxHelper = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// GroupManagement.xaml の相互作用ロジック
    /// </summary>
    public partial class GroupManagement : Window, IDisposable
    {
        public GroupManagementViewModel viewModel;
        public GroupManagement()
        {
            LanguageUtil.SetLanguage();
            this.InitializeComponent();
        }

        public void Dispose()
        {
        }

        private bool StayOpen = false;

        /// <summary>
        /// Called with null arguments from Window_Deactivated, so the null check on e is needed.
        /// The window is only hidden, not closed, so it and its view model can be shown again.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            if(e != null)
            {
                e.Handled = true;
            }
            Hide();
        }

        /// <summary>
        /// Does the same toggle as SwitchChat_Click, so either the label's mouse-up or the
        /// control's click flips the setting.
        /// </summary>
        private void SwitchChat_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            viewModel.SwitchChat = !viewModel.SwitchChat;
        }
        
        /// <summary>
        /// Only the wallpaper image is cleared. WallPaperPath keeps whatever value it had.
        /// </summary>
        private void RemoveBackGround_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            viewModel.GroupChatWallPaper = null;
        }

        /// <summary>
        /// Only the first call has any effect, because later calls see a non-null viewModel and are
        /// ignored, flags included. The flags are set after DataContext, so bindings get them
        /// through the view model's own change notification.
        /// </summary>
        public void SetViewModel(GroupManagementViewModel vm, bool isSubGroup, bool isTemporary)
        {
            if(viewModel == null)
            {
                viewModel = vm;
                DataContext = viewModel;
                viewModel.IsSubGroup = isSubGroup;
                viewModel.IsTemporary = isTemporary;
            }
        }

        /// <summary>
        /// Each item's click handler captures viewModel and writes a fixed delay in milliseconds.
        /// The first item writes 0. The others write 3000, 5000, 10000 and 30000, which are 3, 5,
        /// 10 and 30 seconds. Headers are read from the application resource dictionary when the
        /// menu is built, so a missing key fails here.
        /// </summary>
        private ContextMenu BuildSpeakingFrequencyMenu()
        {
            var contectMenu = new ContextMenu();
            var item = new MenuItem();
            item.Header = Application.Current.Resources[$"{resxHelper.savedText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 0;
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.preText}" + Application.Current.Resources[$"{resxHelper.secondsText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 3000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.preText}" + Application.Current.Resources[$"{resxHelper.secondsText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 5000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.suffixText}" + Application.Current.Resources[$"{resxHelper.secondsText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 10000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.suffixText}" + Application.Current.Resources[$"{resxHelper.secondsText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.SpeakingFrequency = 30000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            return contectMenu;
        }

        /// <summary>
        /// Builds a new menu on every click and replaces the clicked element's ContextMenu before
        /// opening it. e.Source must be a FrameworkElement. Marking the event handled keeps
        /// ancestor mouse handlers from also reacting.
        /// </summary>
        private void ImgMsgServive_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var element = e.Source as FrameworkElement;
            e.Handled = true;
            element.ContextMenu = BuildGroupMsgServiveMenu();
            element.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Each item sets MsgServiveValue in milliseconds, and 0 is the first choice. For example,
        /// 1,800,000 ms is 30 minutes, 43,200,000 is 12 hours, 86,400,000 is 1 day, 259,200,000 is
        /// 3 days, 604,800,000 is 7 days, 1,296,000,000 is 15 days and 2,592,000,000 is 30 days.
        /// </summary>
        private ContextMenu BuildGroupMsgServiveMenu()
        {
            var contectMenu = new ContextMenu();
            var item = new MenuItem();
            item.Header = Application.Current.Resources[$"{resxHelper.savedText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 0;
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.preText}" + Application.Current.Resources[$"{resxHelper.hourText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 1800000; //ミリ秒 0.5時間
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.preText}" + Application.Current.Resources[$"{resxHelper.dayText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 43200000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.suffixText}" + Application.Current.Resources[$"{resxHelper.dayText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 86400000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.suffixText}" + Application.Current.Resources[$"{resxHelper.dayText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 259200000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            item = new MenuItem();
            item.Header = $"{resxHelper.suffixText}" + Application.Current.Resources[$"{resxHelper.dayText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 604800000; //ミリ秒
            };
            contectMenu.Items.Add(item);


            item = new MenuItem();
            item.Header = $"{resxHelper.preText}" + Application.Current.Resources[$"{resxHelper.monthText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 1296000000; //ミリ秒
            };
            contectMenu.Items.Add(item);


            item = new MenuItem();
            item.Header = $"{resxHelper.preText}" + Application.Current.Resources[$"{resxHelper.monthText}"].ToString();
            item.Click += (subsender, sube) =>
            {
                viewModel.MsgServiveValue = 2592000000; //ミリ秒
            };
            contectMenu.Items.Add(item);

            return contectMenu;
        }



        #region btn event
        private void GroupWallPaper_Click(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Detaching Window_Deactivated keeps the file dialog's focus change from hiding this
        /// window while the user picks a file. It is reattached whether or not a file was chosen.
        /// </summary>
        private void GroupWallPaper_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            //ここに特定の文字列を指定すると、ファイルの種類を限定できます
            ofd.Filter = $"{LorraRex.Util.ConstantUtil.OPEN_IMAGE_FILTER}";
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            this.Deactivated -= Window_Deactivated;
            //ダイアログを表示する
            if (ofd.ShowDialog() == true)
            {
                // The bitmap is loaded from the chosen path and passed through ImageUtil before
                // conversion. The converted image and the source path are then stored together on
                // the view model.
                var bitmap = new System.Drawing.Bitmap(ofd.FileName);
                ImageUtil.BitmapOrientation(bitmap, ofd.FileName);
                viewModel.GroupChatWallPaper = ImageUtil.ToBitmapSource(bitmap);
                viewModel.WallPaperPath = ofd.FileName;
            }
            this.Deactivated += Window_Deactivated;
        }


        /// <summary>
        /// Only acts for sub-groups. The notice dialog is shown with an OK button, and the setting
        /// is toggled after it closes, whatever the dialog returned.
        /// </summary>
        private void CanChatPrivately_Click(object sender, RoutedEventArgs e)
        {
            if(viewModel.IsSubGroup)
            {
                this.Deactivated -= Window_Deactivated;
                var scDailog = new SingleCustomDialog()
                {
                    Title = Application.Current.Resources[$"{resxHelper.privateGroupMessageConfirmText}"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = Application.Current.Resources[$"{resxHelper.warningPrivateMessageText}"].ToString()
                };
                scDailog.Owner = this;
                scDailog.SetBtnStyle(ButtonType.OK);
                scDailog.ShowDialog();
                this.Deactivated += Window_Deactivated;

                viewModel.CanChatPrivately = !viewModel.CanChatPrivately;
            }

        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
            }
        }
        #endregion

        /// <summary>
        /// The combo box items must be boxed long values. The cast unboxes SelectedItem directly,
        /// so an item of another type throws.
        /// </summary>
        private void Frequency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var box = sender as System.Windows.Controls.ComboBox;
            viewModel.SpeakingFrequency = (long)box.SelectedItem;
        }

        private void MsgServive_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var box = sender as System.Windows.Controls.ComboBox;
            viewModel.MsgServiveValue = (long)box.SelectedItem;
        }

        /// <summary>
        /// The hide is queued through DispatcherUtil rather than run here, so it happens after the
        /// deactivation event has finished.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            DispatcherUtil.BeginInvoke(() => { btnClose_Click(null, null); }, 0);
        }

        /// <summary>
        /// DragMove lets the borderless window be dragged by any left-button press. It throws
        /// InvalidOperationException when the left button is no longer down, and the empty catch
        /// swallows that.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps the rule that private sub-groups are allowed only while sub-groups are allowed:
        /// turning sub-groups off also clears the private flag.
        /// </summary>
        private void CanCreateSubGroup_Click(object sender, RoutedEventArgs e)
        {
            if(!viewModel.CanCreateSubGroup && viewModel.CanCreatePrivateSubGroup)
            {
                viewModel.CanCreatePrivateSubGroup = false;
            }
        }

        /// <summary>
        /// When sub-groups are not allowed, the private option is refused. A notice is shown with
        /// Deactivated unhooked, and CanCreatePrivateSubGroup is then forced back to false.
        /// </summary>
        private void CanCreatePrivateSubGroup_Click(object sender, RoutedEventArgs e)
        {
            if (!viewModel.CanCreateSubGroup)
            {
                this.Deactivated -= Window_Deactivated;
                var scDailog = new SingleCustomDialog()
                {
                    Title = Application.Current.Resources[$"{resxHelper.privateGroupFolderConfirmText}"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = ""
                };
                scDailog.Owner = this;
                scDailog.ShowDialog();
                this.Deactivated += Window_Deactivated;

                viewModel.CanCreatePrivateSubGroup = false;

            }
        }

        /// <summary>
        /// Both setters dereference viewModel, so SetViewModel must have been called before either
        /// of them.
        /// </summary>
        public void SetSubGroupIsPrivate(bool isPrivate)
        {
            viewModel.SubGroupIsPrivate = isPrivate;
        }
        public void SetCanChatPrivately(bool canChatPrivately)
        {
            viewModel.CanChatPrivately = canChatPrivately;
        }

        /// <summary>
        /// Clicking the surrounding grid opens the combo box's drop-down. Marking the event handled
        /// keeps the press from also reaching ancestor handlers such as the window drag.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            comboBoxMsgServive.IsDropDownOpen = true;
        }
        private void Grid_MouseLeftButtonDown1(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            comboBoxFrequency.IsDropDownOpen = true;
        }

        private void SwitchChat_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SwitchChat = !viewModel.SwitchChat;
        }
    }
}
