/*
 * Code-behind for the main chat view that handles leaving a group, per-room chat backgrounds and
 * the post list. Leaving branches on whether the current user owns a multi-member group: an owner
 * first picks a successor, whose user ID goes to a server call before the leave event is
 * dispatched. Background choices are stored as one DataManager list of file names keyed by room,
 * and that list is saved as a semicolon-joined setting. Post clicks and context menus walk up from
 * the clicked element to its ListViewItem to find the PostData they act on.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 的互動邏輯
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
        #region context menu
        /// <summary>
        /// Two dialogs are possible. Group type 1 rooms, rooms the user does not own and groups
        /// with one member get a plain confirm that dispatches the leave event. An owner of a
        /// larger group must first choose a successor.
        /// </summary>
        private void MenuItemLeaveGroup(CompoundChatRoom room)
        {
            // The owner check compares DataManager's owner for the group with the user name
            // CommonUtil returns for the same group.
            if (room.GroupInfo != null && room.GroupInfo.GroupType != 1 && DataManager.GetInstance().CheckGroupOwner(room.GroupInfo) == CommonUtil.GetMyUserName(room.GroupInfo, true) && room.GroupInfo.MemberCount > 1)
            {

                // The message text depends on MainChatroomId: zero uses the plain leave text, any
                // other value uses the text for a group bound to a main chat room.
                CustomDialog dialog = new CustomDialog
                {
                    DialogTitle = Application.Current.Resources["DialogTitle"].ToString(),
                    DialogMessage = room.GroupInfo.MainChatroomId == 0 ?
                                    Application.Current.Resources["DialogMessageLeaveChatroom"].ToString() :
                                    Application.Current.Resources["DialogMessageLeaveWithBindGroupGroup"].ToString(),
                    Button1Label = Application.Current.Resources["Button1Cancel"].ToString(),
                    Button2Label = Application.Current.Resources["Button2Yes"].ToString(),
                    Button2Click = (obj, e) =>
                    {
                        // The empty list is passed to AddAdminDialog, and only what that dialog
                        // adds to it is read once the modal call returns.
                        List<Contact> selectedContacts = new List<Contact>();
                        AddAdminDialog addAdminDialog = new AddAdminDialog(null, selectedContacts, room.GroupInfo,DataManager.GetInstance().GetAccount() );
                        addAdminDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        addAdminDialog.Owner = DialogUtil.FindOwnerWindow(this);
                        addAdminDialog.ShowDialog();

                        // Closing the picker without a choice leaves the list empty, so nothing is
                        // sent and the user stays in the group. With several picks, only the first
                        // becomes the new owner.
                        if (selectedContacts.Count > 0)
                        {
                            OwnerLeave(room.GroupInfo, selectedContacts[0].UserId);    
                        }
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
            else
            {

                // A missing room or missing GroupInfo counts as not bound, which selects the plain
                // leave message.
                bool isBind = room != null && room.GroupInfo != null ? room.GroupInfo.MainChatroomId > 0 : false;
                CustomDialog dialog = new CustomDialog
                {
                    DialogTitle = Application.Current.Resources["DialogTitle"].ToString(),
                    DialogMessage = isBind ? Application.Current.Resources["DialogMessageLeaveWithBindGroupGroup"].ToString() : Application.Current.Resources["DialogMessageLeaveChatroom"].ToString(),
                    Button1Label = Application.Current.Resources["Button1Yes"].ToString(),
                    Button2Label = Application.Current.Resources["Button2Cancel"].ToString(),
                    Button2Click = (obj, e1) =>
                    {
                        // The true argument separates this direct leave from the false passed
                        // after an ownership transfer in OwnerLeave.
                        MqttEvent.GetInstance().DispatchLeaveGroup(room.GroupInfo, true);
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                // SetBtnStyle(0) is applied only to this dialog, not to the owner dialog above.
                dialog.SetBtnStyle(0);
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// Sends the transfer-and-leave request with the account, the saved token, the group ID and
        /// the successor's user ID, then shows a progress dialog. The success, parse-failure and
        /// error callbacks each queue their UI work through DispatcherUtil, and each path closes
        /// that progress dialog.
        /// </summary>
        private void OwnerLeave(GroupInfo groupInfo, long userId)
        {
            AccountManager.GetInstance().PostChatroomOwnerLeave(delegate (object data)
            {
                try
                {
                    JsonObject Data = data as JsonObject;
                    // A reply whose status field is missing or not an integer throws here and is
                    // handled by the catch below, which shows the same service error.
                    int status = int.Parse(Data["status"].ToString());
                    
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Only status 1 counts as success. Then the leave event is dispatched with
                        // false and the owner window is brought to the front. Any other status
                        // shows a service error and logs the status, group ID and successor ID.
                        if (status == 1)
                        {
                            CloseProgressDialog();

                            MqttEvent.GetInstance().DispatchLeaveGroup(groupInfo, false);
                            DialogUtil.FindOwnerWindow(this).Activate();
                        }
                        else
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog(Application.Current.Resources["ErrorMessageServiceError"].ToString());

                            LogUtil.GetInstance().Debug(this.GetType(), string.Format(Application.Current.Resources["LogTransferOwner"].ToString(), status.ToString(), groupInfo.ID, userId));
                        }
                    }, 0);
                }
                catch (Exception err)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog(Application.Current.Resources["ErrorMessageServiceError"].ToString());

                        LogUtil.GetInstance().Debug(this.GetType(), string.Format(Application.Current.Resources["LogTransferOwner"].ToString(), err.Message, groupInfo.ID, userId));
                    }, 0);
                }
            },
            delegate (Exception error)
            {

                DispatcherUtil.BeginInvoke(() =>
                {
                    CloseProgressDialog();
                    ShowServiceErrorDialog(Application.Current.Resources["ErrorMessageServiceError"].ToString());

                    LogUtil.GetInstance().Debug(this.GetType(), string.Format(Application.Current.Resources["LogTransferOwner"].ToString(), error.Message, groupInfo.ID, userId));
                }, 0);

            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupInfo.ID, userId ); 
            // The progress dialog opens after the request call has returned, so it is visible
            // while the callbacks are pending.
            ShowProgressDialog();
        }

        #endregion

        #region middle part

        /// <summary>
        /// Opens the tag editor as a modal window centred on the window that hosts this control.
        /// </summary>
        private void ShowEditTag(TagData tagData)
        {
            CreateTagWindow createTagWindow = new CreateTagWindow(tagData);

            createTagWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            createTagWindow.Owner = DialogUtil.FindOwnerWindow(this);
            createTagWindow.ShowDialog();
        }

        /// <summary>
        /// Works out a storage key for the current room. Contacts and official accounts use the
        /// account name with its domain suffix removed, and groups use "chatroom" plus the group
        /// ID, so group 42 gives "chatroom42". The chosen image is then recorded under that key.
        /// </summary>
        private void ChangeChatBackground(string selectfile)
        {
            CompoundChatRoom currentroom = viewModel.GetLastroom();
            string fileName = "";

            viewModel.ChatBackground = selectfile;

            // A room of any other type keeps an empty key.
            if (currentroom.Type == DB.Data.Types.ChatRoomType.CONTACT || currentroom.Type == DB.Data.Types.ChatRoomType.OFFICIAL)
                fileName = currentroom.ChatRoom.Contact.AccountName.Replace("@chat.example", "");

            if (currentroom.Type == DB.Data.Types.ChatRoomType.GROUP)
                fileName = "chatroom" + currentroom.GroupInfo.ID.ToString();

            // A path containing "DEFAULT" clears the view model's background, and the entry saved
            // is the key plus ".png".
            if (selectfile.IndexOf("DEFAULT") > 0)
            {
                viewModel.ChatBackground = "";
                SaveBackgroundSetting(currentroom, fileName + ".png");
            }
            else if (selectfile.IndexOf("default") > 0 && selectfile.IndexOf(".jpg") > 0) //Default image
            {
                // For built-in images, the two characters just before the four-character ".jpg"
                // extension are stored after a slash. A path ending in "default_03.jpg" for group
                // 42 is saved as "chatroom42/03".
                SaveBackgroundSetting(currentroom, fileName + "/" + selectfile.Substring(selectfile.Length - 6, 2));
            }
            else
            {
                // A custom image is copied into resources/backgroundImage under the room key plus
                // the source extension, overwriting any earlier copy. For group 42, a source of
                // "sea.jpg" becomes "chatroom42.jpg".
                fileName += Path.GetExtension(selectfile);

                try
                {
                    if (File.Exists(@DataManager.GetInstance().GetFolder() + "\\resources\\backgroundImage\\" + fileName))
                        File.Copy(@selectfile, @DataManager.GetInstance().GetFolder() + "/resources/backgroundImage/" + fileName, true);
                    else
                        File.Copy(@selectfile, @DataManager.GetInstance().GetFolder() + "\\resources\\backgroundImage\\" + fileName, true);
                }
                catch (Exception e)
                {
                    // A failed copy is only logged; the setting below is still saved for the new
                    // file name.
                    LogUtil.GetInstance().Debug(this.GetType(), "[ChangeChatBackground]" + e.Message);
                }

                SaveBackgroundSetting(currentroom, fileName);
            }
        }

        /// <summary>
        /// Keeps at most one entry per room. Entries whose text before the first dot equals the
        /// room's key are removed, the new file name is added, and the whole list is written back
        /// as one setting.
        /// </summary>
        private void SaveBackgroundSetting(CompoundChatRoom chatRoom, string filename)
        {
            //Clear old setting
            for (int i = DataManager.GetInstance().GetBackgroundInfoList().Count - 1; i >= 0; i--)
            {
                // The loop runs from the end because RemoveBackgroundInfo shrinks the same list
                // during iteration, and going backwards keeps the remaining indices valid.
                string backgroundInfo = DataManager.GetInstance().GetBackgroundInfoList()[i];
                string roomName = backgroundInfo.Split('.')[0];

                if ((((chatRoom.Type == DB.Data.Types.ChatRoomType.CONTACT || chatRoom.Type == DB.Data.Types.ChatRoomType.OFFICIAL) && roomName.Equals(chatRoom.ChatRoom.Contact.AccountName.Replace("@chat.example", "")))) ||
                    ((chatRoom.Type == DB.Data.Types.ChatRoomType.GROUP) && roomName.Equals("chatroom" + chatRoom.GroupInfo.ID.ToString())))
                {
                    DataManager.GetInstance().RemoveBackgroundInfo(backgroundInfo);
                }
            }

            DataManager.GetInstance().AddBackgroundInfoList(filename);

            //Save setting
            String settingValue = "";
            foreach (string i in DataManager.GetInstance().GetBackgroundInfoList())
            {
                // Each entry is followed by a semicolon, so two entries "a.png" and
                // "chatroom42.jpg" are saved as "a.png;chatroom42.jpg;".
                settingValue += i + ";";
            }
            DBManager.GetInstance().SetSetting(SettingKeys.BackgroundImageInfo, settingValue);
        }

        /// <summary>
        /// Loads the saved semicolon-joined setting into DataManager's background list; an empty
        /// setting adds nothing.
        /// </summary>
        private void ReadBackgroundSetting()
        {
            string backgroundImageInfo = DBManager.GetInstance().GetSetting(SettingKeys.BackgroundImageInfo);

            if (backgroundImageInfo.Equals("")) return;

            foreach (string bImageInfo in backgroundImageInfo.Split(new string[] { ";" }, StringSplitOptions.None))
            {
                // Keeps entries that have a dot after their first character, or that are exactly
                // "DEFAULT". This also drops the empty piece left after the trailing semicolon.
                if (bImageInfo.IndexOf('.') > 0 || bImageInfo.Equals("DEFAULT"))
                    DataManager.GetInstance().AddBackgroundInfoList(bImageInfo);
            }
        }

        /// <summary>
        /// When sending is blocked, a toast is shown through the AlertAction storyboard instead of
        /// the menu. In both cases the click is marked handled.
        /// </summary>
        private void CreatePost_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.BlockSendMessage)
            {
                e.Handled = true;

                viewModel.AlertMsg = Application.Current.Resources["ToastMessageCannotPostInKeywordTag"].ToString();
                ((Storyboard)(this.FindResource("AlertAction"))).Begin();
            }
            else
            {
                e.Handled = true;
                (sender as Button).ContextMenu = BuildCratePostMenu();
                (sender as Button).ContextMenu.IsOpen = true;
                // The opened menu is kept in CurrentContextMenu so other code in the class can
                // reach the menu that is showing.
                CurrentContextMenu = (sender as Button).ContextMenu;
            }
        }

        /// <summary>
        /// A new menu with two items is built on every click. One item starts a topic with
        /// ChatApi's post type, and the other creates an announcement with the Constants moment
        /// type. Neither passes existing post data.
        /// </summary>
        private ContextMenu BuildCratePostMenu()
        {
            ContextMenu contextMenu = new ContextMenu();

            MenuItem menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["ActionStarttopic"].ToString();
            menuItem.Click += (sender1, e1) =>
            {
                ShowCreatePostDialog(null, LorraRex.DB.Data.ChatApi.POST_TYPE_POST);
            };
            contextMenu.Items.Add(menuItem);

            menuItem = new MenuItem();
            menuItem.Header = Application.Current.Resources["ActionCreateAnnounceMent"].ToString();
            menuItem.Click += (sender1, e1) =>
            {
                ShowCreatePostDialog(null, LorraRex.Util.Constants.POST_TYPE_MOMENT);
            };
            contextMenu.Items.Add(menuItem);

            return contextMenu;
        }

        /// <summary>
        /// Ignores right clicks so the context-menu handler deals with them. Other clicks are
        /// marked handled and the visual tree is walked up to the ListViewItem under the pointer.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {

            try
            {
                if (e.ChangedButton == MouseButton.Right)
                {
                    return;
                }
            }
            catch (Exception out1)
            {
                LogUtil.GetInstance().Debug(this.GetType(), out1.Message);
            }

            e.Handled = true;

            DependencyObject parent = (DependencyObject)e.OriginalSource;
            while (parent != null && !(parent is ListViewItem))
                parent = VisualTreeHelper.GetParent(parent);
            // A click outside any list item does nothing more, though the event has already been
            // marked handled.
            if (parent == null)
                return;

            if (listPosts.ItemContainerGenerator.ItemFromContainer(parent) is PostData)
            {
                PostData postData = (PostData)listPosts.ItemContainerGenerator.ItemFromContainer(parent);

                // An unfinished post is cancelled on click. A finished one is marked read by note
                // and room ID, and its details are then requested by note ID and type.
                if (postData.IsUnfinished)
                {
                    CancelPost(sender, postData);
                }
                else
                {
                    viewModel.SetPostRead(postData.NoteId, postData.RoomId);
                    GetPostDetail(postData.NoteId, postData.Type);
                }
            }
        }

        /// <summary>
        /// Finds the element that should own the menu and the ListViewItem of the post under the
        /// pointer, then opens a menu built for that post.
        /// </summary>
        private void Grid_ContextMenuOpening_1(object sender, ContextMenuEventArgs e)
        {
            FrameworkElement src;
            DependencyObject parent = (DependencyObject)e.OriginalSource;
            // Run, Hyperlink, FlowDocument and Paragraph are content elements, not Visuals, so
            // VisualTreeHelper.GetParent cannot be used on them. Their parent is taken from the
            // logical tree until the walk reaches visual elements again.
            if (parent is System.Windows.Documents.Run ||
                parent is System.Windows.Documents.Hyperlink ||
                parent is System.Windows.Documents.FlowDocument ||
                parent is System.Windows.Documents.Paragraph)
            {
                while (parent != null && !(parent is RichTextBox))
                {
                    if (parent is System.Windows.Documents.Run ||
                        parent is System.Windows.Documents.Hyperlink ||
                        parent is System.Windows.Documents.FlowDocument ||
                        parent is System.Windows.Documents.Paragraph)
                    {
                        parent = LogicalTreeHelper.GetParent(parent);
                    }
                    else
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }
                }

                // For text inside a post, the menu is attached to the enclosing RichTextBox rather
                // than to the text element itself.
                src = parent as FrameworkElement;
            }
            else
            {
                src = e.Source as FrameworkElement;
            }

            // The walk continues from where the search above stopped, using the same
            // logical-or-visual parent rule, until it reaches the list item.
            while (parent != null && !(parent is ListViewItem))
            {
                if (parent is System.Windows.Documents.Run ||
                        parent is System.Windows.Documents.Hyperlink ||
                        parent is System.Windows.Documents.FlowDocument ||
                        parent is System.Windows.Documents.Paragraph)
                {
                    parent = LogicalTreeHelper.GetParent(parent);
                }
                else
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
            if (parent == null)
            {
                return;
            }

            if (listPosts.ItemContainerGenerator.ItemFromContainer(parent) is PostData)
            {
                // The event is marked handled before the checks below, so an unfinished moment
                // shows no menu at all.
                e.Handled = true;

                PostData postData = (PostData)listPosts.ItemContainerGenerator.ItemFromContainer(parent);
                if (postData.Type == LorraRex.Util.Constants.POST_TYPE_MOMENT)
                {
                    if (postData.IsUnfinished)
                    {
                        return;
                    }
                }

                src.ContextMenu = BuildPostMenu(postData);
                // The menu opens only when it has items. For a post the user may neither edit nor
                // delete, nothing appears.
                if (src.ContextMenu.Items.Count > 0)
                {
                    src.ContextMenu.IsOpen = true;
                    CurrentContextMenu = src.ContextMenu;
                }
            }
        }

        /// <summary>
        /// Edit is offered for finished moments and for non-moment posts created by the current
        /// account. Delete is offered in the same cases, and also to group admins for non-moment
        /// posts.
        /// </summary>
        private ContextMenu BuildPostMenu(PostData postData)
        {
            ContextMenu contextMenu = new ContextMenu();

            if ((postData.Type == LorraRex.Util.Constants.POST_TYPE_MOMENT && !postData.IsUnfinished) ||
                (postData.Type != LorraRex.Util.Constants.POST_TYPE_MOMENT && postData.CreatorId == DataManager.GetInstance().GetAccountId()))
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Click += delegate (object sender, RoutedEventArgs e)
                {
                    EditPost(postData);
                };
                menuItem.Header = Application.Current.Resources["GeneralEdit"].ToString();
                contextMenu.Items.Add(menuItem);
            }

            // The admin check comes from the view model and applies only to non-moment posts, so
            // an admin who did not write a post can delete it but not edit it.
            if ((postData.Type == LorraRex.Util.Constants.POST_TYPE_MOMENT && !postData.IsUnfinished) ||
                (postData.Type != LorraRex.Util.Constants.POST_TYPE_MOMENT && (postData.CreatorId == DataManager.GetInstance().GetAccountId() || viewModel.CheckIsSelfAdmin())))
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Click += delegate (object sender, RoutedEventArgs e)
                {
                    DeletePost(postData);
                };
                menuItem.Header = Application.Current.Resources["GeneralDelete"].ToString();
                contextMenu.Items.Add(menuItem);
            }

            return contextMenu;
        }

        #endregion
    }
}
