/*
 * A window that lists the groups the current account shares with a given user. The constructor
 * builds the view model and immediately asks AccountManager for the joint groups, passing account,
 * token and user name. The success callback parses the reply and, on the UI dispatcher, builds
 * list items only for rooms that DataManager already knows locally. Clicking an item brings that
 * group's chat window forward, or sends a GoChat message when none is open, and then closes the
 * dialog. Parse or request failures close any progress dialog, log the problem and show a server
 * error dialog tagged "6".
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// JointGroupDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class JointGroupDialog : Window
    {
        private JointGroupDialogViewModel viewModel = null;
        private Window progressDialog = null;

        public JointGroupDialog(string userName)
        {
            // Called before InitializeComponent so the chosen language is already in place when
            // the XAML is loaded.
            LanguageUtil.SetLanguage();

            InitializeComponent();
            viewModel = new JointGroupDialogViewModel(userName);
            this.DataContext = viewModel;

            // The request starts only after DataContext is set, because its callbacks write
            // straight into viewModel.
            GetJointGroup(userName);
        }

        /// <summary>
        /// The override does not call base.OnClosed, so handlers attached to the Closed event are
        /// not raised.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
        }

        #region Dialog Event Handler

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+W closes the window; Escape closes it only when Control is not held. Handled
            // stops the key from routing any further.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    e.Handled = true;
                    btnClose_Click(null, null);
                }
            }
            else
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    btnClose_Click(null, null);
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception) { }
        }

        private void ShowProgressDialog()
        {
            // ShowDialog blocks until the progress window closes; the field keeps a reference so
            // that CloseProgressDialog can close it from a callback.
            progressDialog = new ProgressDialog();
            progressDialog.Owner = this;
            progressDialog.ShowDialog();
        }

        private void CloseProgressDialog()
        {
            // The null check and reset make repeated calls harmless when no progress dialog is
            // open.
            if (progressDialog != null)
            {
                progressDialog.Close();
                progressDialog = null;
            }
        }

        private void ShowErrorDialog(string context="")
        {
            Window errorDialog = new ServerErrorDialog(true);
            errorDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ((ServerErrorDialog)errorDialog).Sub2 = (context == "" ? "" : "(" + context + ")");
            errorDialog.Owner = this;
            errorDialog.ShowDialog();
        }
        private void Group_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The sender is the item template's panel, and its DataContext is the bound
                // JointGroupListItem.
                var jointGroupData = (sender as VirtualizingStackPanel).DataContext as JointGroupListItem;

                var groupInfo = DataManager.GetInstance().GetGroupInfo(jointGroupData.Id);
                if (groupInfo != null)
                {
                    // An already open chat window is restored from minimized and activated;
                    // otherwise a messenger request asks another component to open the chat.
                    var chatWindow = DataManager.GetInstance().GetChatWindow(null, groupInfo);
                    if (chatWindow != null)
                    {
                        if (chatWindow.WindowState == WindowState.Minimized)
                        {
                            chatWindow.WindowState = WindowState.Normal;
                        }
                        chatWindow.Activate();
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction()
                        {
                            Type = EditGroupWindowViewModel.EditGroupWindowActionType.GoChat,
                            Param = groupInfo
                        });
                    }
                }
            }
            catch
            {
            }
            // Runs whether a group was found or an exception was swallowed, so a click always
            // closes the dialog.
            Close();
        }
        #endregion


        private void CancelSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.SearchText = "";
        }

        private void GetJointGroup(string userName)
        {
            AccountManager.GetInstance().GetJointGroup(
                (data) =>
                {
                    JsonObject jsonData = data as JsonObject;
                    try
                    {
                        // Only data_code 1 is treated as success; any other code just closes the
                        // progress dialog and leaves the list unchanged.
                        var resultCode = int.Parse(jsonData["data_code"].ToString());
                        if (resultCode == 1)
                        {
                            // The rooms field is serialized to text and parsed again to obtain a
                            // JsonArray.
                            var rooms = JsonNode.Parse(jsonData["rooms"].ToString()) as JsonArray;
                            // List building is marshalled to the UI thread because it replaces
                            // bound view model properties.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (rooms.Count > 0)
                                {
                                    viewModel.Empty = false;
                                }
                                else
                                {
                                    viewModel.Empty = true;
                                }
                                var items = new ObservableCollection<JointGroupListItem>();
                                foreach (var room in rooms)
                                {
                                    var item = room as JsonObject;
                                    long roomId = CommonUtil.GetLongFromJson(item, "room_id");
                                    GroupInfo room_info = null;
                                    // Rooms with a non-positive id, or whose group is not known
                                    // locally, are skipped, so Empty reflects the server count
                                    // rather than the number of items shown.
                                    if (roomId > 0)
                                    {
                                        room_info = DataManager.GetInstance().GetGroupInfo(roomId);
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                    if (room_info == null)
                                        continue;

                                    var data = new JointGroupListItem();
                                    data.DisplayName = CommonUtil.GetStringFromJson(item, "room_name");
                                    data.Id = roomId;
                                    data.SeedText = roomId.ToString();
                                    // Any value other than "0", including an empty one, marks the
                                    // room as official.
                                    data.IsOfficial = CommonUtil.GetStringFromJson(item, "official_room") == "0" ? false : true;
                                    data.Photo = CommonUtil.GetStringFromJson(item, "room_photo");
                                    data.DisbandTimestamp = CommonUtil.GetLongFromJson(item, "disband_timestamp");
                                    data.MemberCount = room_info.MemberCount;

                                    // The avatar background colour is derived from the room id, so
                                    // the same room always gets the same colour; it is converted
                                    // from a System.Drawing colour to a WPF colour.
                                    System.Drawing.Color bgColor = ImageUtil.getAvatarBGColor(roomId);

                                    data.DefaultThumbColor = System.Windows.Media.Color.FromArgb(bgColor.A, bgColor.R, bgColor.G, bgColor.B);
                                    // The placeholder text is at most the first two characters of
                                    // the name, e.g. "Team" gives "Te" and "A" gives "A".
                                    data.DefaultThumbText = data.DisplayName.Substring(0, Math.Min(data.DisplayName.Length, 2));
                                    data.SetThumb();
                                    data.MainChatroomId = room_info.MainChatroomId;
                                    data.Favorite = room_info.Favorite;
                                    items.Add(data);
                                }
                                // A fresh collection is assigned in one step, replacing the
                                // previous list as a whole.
                                viewModel.GroupList = items;
                            }, 0);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                CloseProgressDialog();
                            }, 0);
                        }
                    }
                    catch (Exception e)
                    {
                        // A malformed reply logs the raw JSON together with the exception message
                        // before showing the error dialog.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            CloseProgressDialog();
                            LogUtil.GetInstance().Debug(GetType(), jsonData.ToString() + ", " + e.Message);

                            ShowErrorDialog("6");
                        }, 0);
                    }
                },
                (err) =>
                {
                    // Handles request-level failures with the same cleanup and error dialog as a
                    // malformed reply.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        CloseProgressDialog();
                        LogUtil.GetInstance().Debug(GetType(), err.Message);

                        ShowErrorDialog("6");
                    }, 0);
                }, DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token), userName);
        }

        public void DiffUserClose(string accountName)
        {
            // Closes the dialog when the given account name differs from the one held by the view
            // model, and leaves it open when they match.
            if (accountName != viewModel.AccountName)
            {
                Close();
            }
        }
    }
}
