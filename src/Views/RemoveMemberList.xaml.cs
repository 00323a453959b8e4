/*
 * Code-behind for a group member list control. For a mouse event it walks up the visual tree to
 * the row's ListViewItem and finds the Contact bound to that row. It then shows a contact card,
 * opens a confirmation dialog, or builds a context menu of role and removal entries. Role changes
 * and unblocking call AccountManager with a success handler and a fail handler. On success they
 * update the Contact on the dispatcher, the view model's GroupInfo, its counters and the database;
 * failures send a ServiceError message or show an error dialog. Kicking a member and showing a
 * card go out as EditGroupWindowAction messages through WeakReferenceMessenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace LorraRex.Views
{
    /// <summary>
    /// RemoveMemberList.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class RemoveMemberList : UserControl, IDisposable
    {
        /// <summary>
        /// Created once in the constructor and shared by every handler. Its GroupInfo,
        /// SelfPosition, AdminCount and MyUserName decide which actions are offered and which
        /// requests are sent.
        /// </summary>
        private RemoveMemberListViewModel viewModel;
        public RemoveMemberList()
        {
            // Runs before InitializeComponent, so whatever it sets is in place when the XAML is
            // loaded.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new RemoveMemberListViewModel();
            // From here on, bindings in the XAML resolve against the view model.
            DataContext = viewModel;
        }

        /// <summary>
        /// Disposing the control only disposes the view model. WPF doesn't dispose a UserControl by
        /// itself, so the owner has to call this.
        /// </summary>
        public void Dispose()
        {
            viewModel.Dispose();
        }

        /// <summary>
        /// Handles a click on the delete image in a row: it finds the row's Contact and asks for
        /// confirmation before the kick is sent.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element that was hit, such as an image inside the
            // row template, so the loop climbs parents until it reaches the ListViewItem
            // container.
            DependencyObject obj = (DependencyObject)e.OriginalSource;

            while (obj != null && !(obj is ListViewItem))
            {
                obj = VisualTreeHelper.GetParent(obj);
            }

            // Null means the click was outside any row, for example on empty list space, so there
            // is nothing to act on.
            if (obj is null) return;

            // ItemFromContainer maps the container back to its bound data item; the pattern check
            // skips rows whose item isn't a Contact.
            if (listContact.ItemContainerGenerator.ItemFromContainer(obj) is Contact contact)
            {
                ShowDeleteContactDialog(listContact.ItemContainerGenerator.ItemFromContainer(obj) as Contact);
            }
        }

        /// <summary>
        /// Builds a No/Yes dialog whose message puts the member's display name into the
        /// delete_to_member resource text. Only the Yes button has an action.
        /// </summary>
        private void ShowDeleteContactDialog(Contact contact)
        {
            CustomDialog dialog = new CustomDialog()
            {
                DialogMessage = string.Format(Application.Current.Resources["delete_to_member"].ToString(), contact.GetDisplayName()),

                Button1Label = Application.Current.Resources["No"].ToString(),
                Button2Label = Application.Current.Resources["Yes"].ToString(),
                Button2Click = (object obj, RoutedEventArgs e) =>
                {
                    // The kick isn't carried out here. It is sent as a KickContact action carrying
                    // the contact, to be handled by whatever receives EditGroupWindowAction
                    // messages.
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction
                    {
                        Type = EditGroupWindowViewModel.EditGroupWindowActionType.KickContact,
                        Param = contact
                    });
                },

                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            };

            // Owner is set before ShowDialog, so CenterOwner centers the dialog on the window that
            // holds this control and the dialog is modal to it.
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }


        /// <summary>
        /// Opens the contact card when a row thumbnail is pressed, unless it was the right button
        /// or the group's rules stop it.
        /// </summary>
        private void imgThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A right-button press ends here without sending anything.
                if (e.ChangedButton == MouseButton.Right)
                {
                    return;
                }
            }
            catch (Exception error)
            {

            }

            // When GroupType is 1, the thumbnail never opens a card.
            if (viewModel.GroupInfo != null && viewModel.GroupInfo.GroupType == 1)
            {
                return;
            }

            // In this case the user gets a warning dialog instead of the card.
            if (viewModel.GroupInfo != null && viewModel.GroupInfo.BlockPrivateChat()) // 조직도 개인 채팅 차단
            {
                ShowBlockPrivateChatDialog();
                return;
            }

            DependencyObject obj = (DependencyObject)e.OriginalSource;

            while (obj != null && !(obj is ListViewItem))
            {
                obj = VisualTreeHelper.GetParent(obj);
            }

            if (obj is null) return;

            if (listContact.ItemContainerGenerator.ItemFromContainer(obj) is Contact)
            {
                Contact contact = (Contact)listContact.ItemContainerGenerator.ItemFromContainer(obj);
                if (contact != null)
                {
                    
                    // Param2 is the mouse point converted to screen coordinates, so the receiver
                    // gets the click position on screen rather than relative to this control.
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction
                    {
                        Type = EditGroupWindowViewModel.EditGroupWindowActionType.ShowContactCard,
                        Param = contact,
                        Param2 = PointToScreen(Mouse.GetPosition(this))
                    });
                    
                }
            }
        }

        /// <summary>
        /// Shows a modal warning with the blocked_private_chat text, owned by the window that hosts
        /// this control.
        /// </summary>
        private void ShowBlockPrivateChatDialog()
        {
            Window toast = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["toast_warning"].ToString(),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["blocked_private_chat"].ToString(),
            };
            toast.Owner = DialogUtil.FindOwnerWindow(this);
            toast.ShowDialog();
        }

        /// <summary>
        /// Shows the server error dialog, modal to the hosting window. Contacts without a user id
        /// and failed unblock steps end up here.
        /// </summary>
        private void ShowServiceErrorDialog()
        {
            Window toast = new ServerErrorDialog(true)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            };
            toast.Owner = DialogUtil.FindOwnerWindow(this);
            toast.ShowDialog();
        }

        /// <summary>
        /// A left press on the menu element opens the same context menu as a right click, by
        /// passing its event args to the opening handler.
        /// </summary>
        private void Menu_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Menu_ContextMenuOpening(sender, e);
        }

        /// <summary>
        /// Builds and opens a context menu for the row under the event. The menu is rebuilt on
        /// every opening, so it reflects the current positions and admin count.
        /// </summary>
        private void Menu_ContextMenuOpening(object sender, RoutedEventArgs e)
        {

            // e.Source is the element that receives the new ContextMenu; OriginalSource is used
            // only to find the row.
            FrameworkElement image = e.Source as FrameworkElement;
            DependencyObject obj = (DependencyObject)e.OriginalSource;

            while (obj != null && !(obj is ListViewItem))
            {
                obj = VisualTreeHelper.GetParent(obj);
            }

            if (obj is null) { return; }

            if (listContact.ItemContainerGenerator.ItemFromContainer(obj) is Contact)
            {

                // Marking the event handled stops further routing, so only the menu built here is
                // acted on.
                e.Handled = true;

                Contact contact = (Contact)listContact.ItemContainerGenerator.ItemFromContainer(obj);

                // A contact whose UserId is zero or negative gets the error dialog instead of a
                // menu.
                if (contact.UserId <= 0)
                {
                    ShowServiceErrorDialog();
                    return;
                }

                image.ContextMenu = BuildMenu(contact);
                // BuildMenu adds a remove entry in both branches, so once this point is reached
                // the count is at least one and the menu opens.
                if (image.ContextMenu.Items.Count > 0)
                {
                    image.ContextMenu.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Picks entries by comparing the row with the current user and the positions. On the
        /// user's own row, a member gets the admin entry only while AdminCount is zero and an admin
        /// gets the revoke entry. A remove entry with a null contact is added on that row in every
        /// case. On another member's row, role entries appear only when SelfPosition isn't
        /// GROUP_NONE_POS, and a remove entry carrying the contact is always added.
        /// </summary>
        private ContextMenu BuildMenu(Contact contact)
        {
            ContextMenu contextMenu = new ContextMenu();

            if (contact.AccountName.Equals(viewModel.MyUserName))
            {
                if (contact.Position == ConstantUtil.GROUP_NONE_POS && !(viewModel.AdminCount > 0)) // 멤버인 경우
                {
                    contextMenu.Items.Add(MenuItemAdmin(contact));
                }
                else if (contact.Position == ConstantUtil.GROUP_ADMIN_POS) // 부방장인 경우
                {
                    contextMenu.Items.Add(MenuItemRemoveAdmin(contact));
                }
                contextMenu.Items.Add(MenuItemRemove(null));
            }
            else
            {
                if (viewModel.SelfPosition != ConstantUtil.GROUP_NONE_POS)
                {
                    if (contact.Position == ConstantUtil.GROUP_NONE_POS) // 멤버인 경우
                    {
                        contextMenu.Items.Add(MenuItemAdmin(contact));
                    }
                    else if (contact.Position == ConstantUtil.GROUP_ADMIN_POS) // 부방장인 경우
                    {
                        contextMenu.Items.Add(MenuItemRemoveAdmin(contact));
                    }
                }
                contextMenu.Items.Add(MenuItemRemove(contact));
            }

            return contextMenu;
        }

        /// <summary>
        /// A null contact marks the entry for the user's own row. It selects the delete_to_member
        /// header and the self variants of the confirmation text.
        /// </summary>
        private MenuItem MenuItemRemove(Contact contact)
        {
            MenuItem item = new MenuItem();

            if (contact == null)
            {
                item.Header = Application.Current.Resources["delete_to_member"].ToString();
            }
            else
            {
                item.Header = Application.Current.Resources["delete_to_name"].ToString();
            }

            item.Click += (object sender, RoutedEventArgs e) =>
            {
                // The message is chosen in two steps: first by whether a contact was passed, then
                // by whether MainChatroomId is 0. With no contact it is the direct or the general
                // remove message. With a contact and MainChatroomId 0, the display name is
                // formatted into the direct name message; any other case gives an empty message.
                CustomDialog dialog = new CustomDialog()
                {
                    DialogTitle = Application.Current.Resources["bot_confirm_remove_member_title"].ToString(),
                    DialogMessage = contact == null ? viewModel.GroupInfo.MainChatroomId == 0 ? Application.Current.Resources["bot_confirm_remove_direct_member_message"].ToString() : Application.Current.Resources["bot_confirm_remove_member_message"].ToString() : viewModel.GroupInfo.MainChatroomId == 0 ? string.Format(Application.Current.Resources["bot_confirm_remove_direct_member_name_message"].ToString(), contact.GetDisplayName()) : "",

                    Button1Label = Application.Current.Resources["No"].ToString(),
                    Button2Label = Application.Current.Resources["Yes"].ToString(),
                    Button2Click = (object obj, RoutedEventArgs e1) =>
                    {
                        // Confirming dispatches a leave-group event for the whole GroupInfo
                        // through MqttEvent, with the flag set to true. The contact itself isn't
                        // passed.
                        MqttEvent.GetInstance().DispatchLeaveGroup(viewModel.GroupInfo, true);
                    },

                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                };

                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                // The button style is set before ShowDialog, because ShowDialog blocks until the
                // dialog closes.
                dialog.SetBtnStyle(CustomDialog.ButtonStyle.Normal);
                dialog.ShowDialog();
            };

            return item;
        }

        /// <summary>
        /// Menu entry that sets the contact's position to 9. Bot accounts go through the bot
        /// request and everyone else through the regular position request.
        /// </summary>
        private MenuItem MenuItemAdmin(Contact contact)
        {
            MenuItem item = new MenuItem();
            item.Click += (object sender, RoutedEventArgs e) =>
            {
                if (contact.IsBotAccount())
                {
                    SetGroupBotPosition(contact, 9);
                }
                else 
                {
                    SetGroupPosition(contact, 9);
                }
            };
            item.Header = Application.Current.Resources["Yes"].ToString();
            return item;
        }

        /// <summary>
        /// Menu entry that sets the position to 0, with the same split between bots and other
        /// accounts as MenuItemAdmin.
        /// </summary>
        private MenuItem MenuItemRemoveAdmin(Contact contact)
        {
            MenuItem item = new MenuItem();
            item.Click += (object sender, RoutedEventArgs e) =>
            {
                if (contact.IsBotAccount())
                {
                    SetGroupBotPosition(contact, 0);
                }
                else
                {
                    SetGroupPosition(contact, 0);
                }
            };
            item.Header = Application.Current.Resources["bot_remove_admin_member"].ToString();
            return item;
        }

        /// <summary>
        /// Sends the bot position request. When R is 1, it applies the new position to the Contact
        /// and to GroupInfo and then requests fresh chatroom data. Any other status, a parse error
        /// or a failed request sends a ServiceError MainMenuAction. Unlike SetGroupPosition, it
        /// leaves AdminCount and the stored member list alone.
        /// </summary>
        private void SetGroupBotPosition(Contact contact, int position) 
        {
            // The room id is read before the request, so the callback uses the room that was
            // current when the entry was clicked.
            long roomId = viewModel.GroupInfo.ID;
            // The bot id is AccountName without its first character; an AccountName of "Xabc"
            // gives "abc".
            string botId = contact.AccountName.Substring(1, contact.AccountName.Length - 1);
            AccountManager.GetInstance().SetBotPosition(new AccountManager.OnRequestSuccessHandler((object data) =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    // R carries the status. If the key is missing or the value isn't a number,
                    // this throws and the catch reports a service error, the same as a status
                    // other than 1.
                    int status = int.Parse(response["R"].ToString());
                    if (status == 1)
                    {
                        // Position is set through the dispatcher because the contact is bound to
                        // the list. The GroupInfo update and the data request below run directly
                        // in the callback.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            contact.Position = position;

                        });
                        viewModel.GroupInfo.SetBotPosition(contact.UserId, position);
                        GetMessageManager.GetInstance().GetChatroomData(roomId.ToString());
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new MainMenuAction
                        {
                            Type = MainMenuActionType.ServiceError,
                        });
                    }
                }
                catch (Exception e)
                {
                    WeakReferenceMessenger.Default.Send(new MainMenuAction
                    {
                        Type = MainMenuActionType.ServiceError,
                    });
                }
            }), 
            new AccountManager.OnRequestFailHandler((Exception e) =>
            {
                WeakReferenceMessenger.Default.Send(new MainMenuAction
                {
                    Type = MainMenuActionType.ServiceError,
                });
            }), DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), roomId, botId, position);
        }

        /// <summary>
        /// Sends the user position request. When R is 1, it updates SelfPosition if the target is
        /// the current account, adjusts AdminCount, sets Position through the dispatcher and saves
        /// the member list. The last argument tells the request whether GroupType is 1.
        /// </summary>
        private void SetGroupPosition(Contact contact, int position)
        {
            long groupId = viewModel.GroupInfo.ID;
            AccountManager.GetInstance().SetPosition(new AccountManager.OnRequestSuccessHandler((object data) =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    int status = int.Parse(response["R"].ToString());
                    if (status == 1)
                    {
                        if (contact.UserId == DataManager.GetInstance().GetAccountId())
                        {
                            viewModel.SelfPosition = position;
                        }

                        // A position below GROUP_ADMIN_POS counts as a demotion; any other value
                        // counts as a promotion. A demotion from AdminCount 1 gives 0, and another
                        // demotion would give -1, which the clamp resets to 0.
                        if (position < ConstantUtil.GROUP_ADMIN_POS)
                        {
                            viewModel.AdminCount--;
                            if (viewModel.AdminCount < 0)
                            {
                                viewModel.AdminCount = 0;
                            }
                        }
                        else
                        {
                            viewModel.AdminCount++;
                        }

                        DispatcherUtil.BeginInvoke(() =>
                        {
                            contact.Position = position;

                        });
                        // Writes the change into GroupInfo's member list JSON and the database,
                        // then re-sorts the view model's list.
                        UpdateMemberList(contact);
                    }
                    else
                    {
                        WeakReferenceMessenger.Default.Send(new MainMenuAction
                        {
                            Type = MainMenuActionType.ServiceError,
                        });
                    }
                }
                catch (Exception e)
                {
                    WeakReferenceMessenger.Default.Send(new MainMenuAction
                    {
                        Type = MainMenuActionType.ServiceError,
                    });
                }
            }), new AccountManager.OnRequestFailHandler((Exception e) =>
            {
                WeakReferenceMessenger.Default.Send(new MainMenuAction
                {
                    Type = MainMenuActionType.ServiceError,
                });
            }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, contact.UserId, position, viewModel.GroupInfo.GroupType == 1);
        }

        /// <summary>
        /// Rewrites the matching member's position in GroupInfo.MemberList, matching on account
        /// name. It stores the JSON in the database and back on GroupInfo, then asks the view model
        /// to re-sort. Only the first match changes, and with no match the list is saved as it was.
        /// Any exception, such as a malformed list, ends the update without notice.
        /// </summary>
        private void UpdateMemberList(Contact contact)
        {
            GroupInfo groupInfo = viewModel.GroupInfo;
            try
            {
                JsonArray memberList = CommonUtil.GetJArray(groupInfo.MemberList);

                for (int i = 0; i < memberList.Count; i++)
                {
                    JsonObject item = memberList[i] as JsonObject;
                    if (item[GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT].ToString() == contact.AccountName)
                    {
                        item[GroupInfo.JSON_KEY_MEMBER_LIST_POSITION] = contact.Position;
                        break;
                    }
                }

                // The same serialized text goes to the database and then to GroupInfo.MemberList,
                // so the two stay equal.
                DBManager.GetInstance().UpdateGroupMember(groupInfo.ID, memberList.ToRelaxedJson());
                groupInfo.MemberList = memberList.ToRelaxedJson();

                viewModel.SortContactByRemove(contact);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Handles a click on a row's grid. It opens the contact card, or offers to unblock a
        /// blocked contact. It does neither for the user's own row, when GroupType is 1, or when
        /// private chat is blocked and the contact isn't a friend.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The row's DataContext is its bound item. Anything that isn't a Contact becomes null,
            // and the check below ends the handler.
            Contact contact = (sender as Grid).DataContext as Contact;

            if (contact == null || viewModel.GroupInfo == null ||
                contact.AccountName.Equals(CommonUtil.GetMyUserName(viewModel.GroupInfo, true)))
            {
                return;
            }

            if (viewModel.GroupInfo != null && viewModel.GroupInfo.GroupType == 1)
            {
                return;
            }

            // Unlike the thumbnail handler, this check lets friends through when private chat is
            // blocked.
            if (viewModel.GroupInfo != null && viewModel.GroupInfo.BlockPrivateChat() && !contact.Friend) 
            {
                ShowBlockPrivateChatDialog();
                return;
            }

            if (contact.Block)
            {
                // 차단중
                CustomDialog dialog = new CustomDialog()
                {
                    Title = string.Format(Application.Current.Resources["profile_unblock_name"].ToString(), contact.NameForDisplay),
                    WindowTitle = string.Format(Application.Current.Resources["profile_unblock_name"].ToString(), contact.NameForDisplay),
                    WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                    DialogMessage = string.Format(Application.Current.Resources["profile_unblock_confirm_name"].ToString(), contact.NameForDisplay),

                    Button1Label = Application.Current.Resources["Cancel"].ToString(),
                    Button2Label = Application.Current.Resources["profile_unblock_btn"].ToString(),
                    Button2Click = (object obj, RoutedEventArgs ee) =>
                    {
                        // Unblocking needs a user id. With a positive UserId it unblocks at once;
                        // otherwise it first looks the id up by account name.
                        if (contact.UserId > 0)
                        {
                            DoUnblockContact(contact);
                        }
                        else
                        {
                            GetUserIdAndUnBlock(contact);
                        }
                    },

                    ResizeMode = System.Windows.ResizeMode.NoResize,
                };
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            }
            else
            {
                if (contact != null)
                {
                    // The card receives the Contact held by DataManager, which is added to the
                    // database first if it is missing, and not the list's own row object.
                    Contact newContact = GetDbContact(contact);
                    WeakReferenceMessenger.Default.Send(new EditGroupWindowViewModel.EditGroupWindowAction
                    {
                        Type = EditGroupWindowViewModel.EditGroupWindowActionType.ShowContactCard,
                        Param = newContact,
                        Param2 = PointToScreen(Mouse.GetPosition(this))
                    });
                }
            }
        }

        /// <summary>
        /// Returns the stored contact for the account. When there is none, it creates one from the
        /// row's account name, display name and user id with an empty last argument. It then copies
        /// the photo key to the object and the database, sets the thumbnail path, refreshes
        /// DataManager's copy and requests the user's profile.
        /// </summary>
        private Contact GetDbContact(Contact contact)
        {
            Contact DbContact = DataManager.GetInstance().GetContact(contact.AccountName, false);

            if (DbContact == null)
            {
                DbContact = DBManager.GetInstance().AddContact(contact.AccountName, contact.DisplayName, contact.UserId, "");
                DbContact.PhotoKey = contact.PhotoKey;
                DbContact.SetThumbPath();
                DBManager.GetInstance().UpdatePhotoKey(DbContact, contact.PhotoKey);
                DataManager.GetInstance().RefreshContact(contact.AccountName);
                GetMessageManager.GetInstance().GetUserProfile(contact.AccountName);
            }

            return DbContact;
        }

        private void DoUnblockContact(Contact contact) 
        {
            // The request takes a JSON array of user ids; here the array holds only this contact's
            // id.
            JsonArray ids = new JsonArray { contact.UserId }; // userIds


            // The unblock endpoint depends on the account type: bot accounts use /bot/unblock, all
            // others /block/unblock.
            AccountManager.GetInstance().BlockOrUnBlock(new AccountManager.OnRequestSuccessHandler((object data) =>
            {
                JsonObject response = data as JsonObject;
                try
                {
                    int status = int.Parse(response["R"].ToString());
                    // Everything after parsing runs on the dispatcher, including the database and
                    // contact updates and the error dialog, because Block is bound and the dialog
                    // is a window.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (status == 1)
                        {
                            DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, contact.Status, false);

                            contact.Block = false;

                            DataManager.GetInstance().RefreshContact(contact.AccountName);
                            // After Block is cleared in the database and on the object,
                            // DataManager's copy is refreshed and a block-change event is
                            // dispatched for the account.
                            MqttEvent.GetInstance().DispatchContactBlockChange(contact.AccountName);
                        }
                        else
                        {
                            ShowServiceErrorDialog();
                        }
                    });
                }
                catch (Exception e)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowServiceErrorDialog();
                    });
                }
            }),
            new AccountManager.OnRequestFailHandler((Exception e) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    ShowServiceErrorDialog();
                });
            }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), ids, contact.IsBotAccount() ? "/bot/unblock" : "/block/unblock", false);
        }

        /// <summary>
        /// Looks up the user id for an account that has none, saves it on the contact and in the
        /// database, and then calls DoUnblockContact.
        /// </summary>
        private void GetUserIdAndUnBlock(Contact contact)
        {
            // Account names that IsInvalidGetProfileName rejects get the error dialog and no
            // request is sent.
            if (CommonUtil.IsInvalidGetProfileName(contact.AccountName))
            {
                ShowServiceErrorDialog();
                return;
            }

            List<string> ids = new List<string>();
            ids.Add(contact.AccountName);

            AccountManager.GetInstance().GetProfileByUserName(new AccountManager.OnRequestSuccessHandler((object data) =>
            {
                JsonObject response = data as JsonObject;
                int status = int.Parse(response["R"].ToString());

                DispatcherUtil.BeginInvoke(() =>
                {
                    if (status == 1)
                    {
                        JsonArray array = response["U"] as JsonArray;
                        // An empty U array means no profile matched, which is reported as a
                        // service error.
                        if (array.Count == 0)
                        {
                            ShowServiceErrorDialog();
                            return;
                        }

                        // Only the first entry is used, since the request asked for a single name;
                        // its U field becomes the user id.
                        JsonObject item = array[0] as JsonObject;
                        long userId = (long)item["U"];
                        contact.UserId = userId;
                        DBManager.GetInstance().UpdateUserId(contact.AccountName, userId);
                        DoUnblockContact(contact);
                    }
                    else
                    {
                        ShowServiceErrorDialog();
                    }
                });
            }), new AccountManager.OnRequestFailHandler((Exception error) =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    ShowServiceErrorDialog();
                });
            }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), ids);
        }
    }
}
