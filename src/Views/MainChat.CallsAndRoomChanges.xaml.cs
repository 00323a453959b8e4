/*
 * Handles user actions in the chat view: keyboard shortcuts for the HTML editor, call requests,
 * selecting messages and album items, cancelling uploads, and contact or favorite changes that
 * arrive as events. Most handlers first read the current room through viewModel.GetLastroom() and
 * act only when the event concerns that room. They then either update view-model properties or
 * open a CustomDialog whose confirm button does the real work. UI changes are sent through
 * DispatcherUtil or the application dispatcher, and feedback names are looked up on a thread-pool
 * thread, then written back on the dispatcher. Alerts follow one pattern: set viewModel.AlertMsg,
 * then start the ShowAlert storyboard resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using LorraRex.DB.Data;
using Microsoft.Win32;
using NReco.VideoConverter;
using System.Windows.Input;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System.Windows.Controls.Primitives;
using CommunityToolkit.Mvvm.Messaging;
using CefSharp;
using LorraRex.DB;
using CefSharp.Wpf;
using System.Collections.ObjectModel;
using Windows.ApplicationModel.VoiceCommands;
using static LorraRex.ViewModel.MainChatViewModel;
using LorraRex.Data;

namespace LorraRex.Views
{
	/// <summary>
	/// MainChat.xaml 的互動邏輯
	/// </summary>
	public partial class MainChat : UserControl,IDisposable, IRecipient<MainChatAction>
	{
        /// <summary>
        /// Catches Ctrl shortcuts before the embedded browser sees them. Each matched key marks the
        /// event handled, so the browser's own binding does not also fire, and calls the same
        /// handler the toolbar uses with a null sender and null args, so those handlers must not
        /// rely on their arguments.
        /// </summary>
        private void Html_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            
            // HasFlag also matches when other modifiers are held, so Ctrl+Shift+B still toggles
            // bold.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                    if (e.Key == Key.B)
                    {
                        e.Handled = true;
                        SettingsBold_Click(null, null);
                    }
                    else if (e.Key == Key.I)
                    {
                        e.Handled = true;
                        SettingsItalic_Click(null, null);
                    }
                    else if (e.Key == Key.U)
                    {
                        e.Handled = true;
                        SettingsUnderLine_Click(null, null);
                    }
                    else if (e.Key == Key.OemTilde)
                    {
                        // Ctrl plus the OemTilde key (the backtick key on a US layout) maps to
                        // strikethrough.
                        e.Handled = true;
                        SettingsStrike_Click(null, null);
                    }
                    else if(e.Key == Key.R){
                        e.Handled = true;
                        if (webBrowser != null)
                        {
                            // Ctrl+R has no handler here; it clicks the page element with this id
                            // instead. The script checks that the element exists, so a page
                            // without it does nothing.
                            string id = "qa_force_change_color";
                            string script = "var element = document.getElementById('" + id + "');" +
                                "if (typeof (element) != 'undefined' && element != null){ document.getElementById('" + id + "').click();}";
                            // The script runs asynchronously and no result is awaited; if
                            // webBrowser is null the key is still consumed.
                            webBrowser.ExecuteScriptAsync(script);
                        }
                    }
                    else if(e.Key == Key.D8 || e.Key == Key.Multiply)
                    {
                        // Both the main-row 8 key and the numpad multiply key produce a bulleted
                        // list.
                        e.Handled = true;
                        SettingsBullets_Click(null, null);
                    }
                    else if (e.Key == Key.D1 || e.Key == Key.NumPad1)
                    {
                        // Both the main-row 1 key and numpad 1 produce an ordered list.
                        e.Handled = true;
                    SettingsInsertOrderedList_Click(null, null);
                    }
                    else if (e.Key == Key.L || e.Key == Key.O)
                    {
                        // Ctrl+L and Ctrl+O are consumed with no action, which only stops the
                        // browser from acting on them.
                        e.Handled = true;
                    }
            }
            
        }
        /// <summary>
        /// Updates the schedule counter only when the given room is still the room being shown;
        /// counts for any other room are dropped. The assignment is queued on the dispatcher, so a
        /// caller on another thread can use this method.
        /// </summary>
        private void RefreshScheduleCount(CompoundChatRoom room, int count, Reminder reminder = null)
        {
            // This is a reference comparison, so the room object must be the same instance that
            // GetLastroom() returns, not just an equal one.
            if (viewModel.GetLastroom() == room)
            {
                DispatcherUtil.BeginInvoke(new Action(() => {
                    viewModel.ScheduleCount = count.ToString();
                }), 0);
            }
        }
        /// <summary>
        /// Opens the settings window for a one-on-one room. For a secret-base contact, tab index 1
        /// is always chosen and the tab argument is ignored. Otherwise a non-negative tab selects
        /// that tab, and the default -1 leaves the window's own selection. The selection is queued
        /// on the dispatcher, not set at once.
        /// </summary>
        private void ShowChatRoomSettingWindow(ChatRoom chatRoom, int tab = -1)
        {
            ChatRoomSetting chatRoomSetting = ChatRoomSetting.GetInstance(chatRoom);
            chatRoomSetting.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (chatRoom.Contact.IsSecretBase())
            {
                DispatcherUtil.BeginInvoke(new Action(() => {
                    chatRoomSetting.MainTab.SelectedIndex = 1;
                }), 0);
            }
            else if(tab >= 0)
            {
                DispatcherUtil.BeginInvoke(new Action(() => {
                    chatRoomSetting.MainTab.SelectedIndex = tab;
                }), 0);
            }
            chatRoomSetting.ShowWindow();
        }   
        /// <summary>
        /// Handles contact-change events. For Friend, events that came from MainChat itself are
        /// ignored. If param1's text equals the shown contact's account name and param2 is the bool
        /// true, the contact stops being a friend and the view switches to stranger mode. For
        /// Favorite, the change goes to FavoriteChange whatever its source. Other change types are
        /// ignored.
        /// </summary>
        private void ContactChange(MqttEvent.MqttEventFrom from, MqttEvent.MqttContactChangeType type, Object param1, Object param2)
        {
            switch (type)
            {
                case MqttEvent.MqttContactChangeType.Friend:
                    {
                        if (from != MqttEvent.MqttEventFrom.MainChat)
                        {
                            CompoundChatRoom room = viewModel.GetLastroom();
                            // From here on, only a one-on-one room with a contact can be affected;
                            // group rooms fall through without change.
                            if (room.ChatRoom != null)
                            {
                                Contact contact = room.ChatRoom.Contact;

                                if (contact != null)
                                {
                                    if (param1.ToString() == contact.AccountName)
                                    {
                                        if (param2 is bool)
                                        {
                                            // param2 is already a bool, so this round trip keeps
                                            // its value: true becomes "True" and then true. A
                                            // false value leaves the friend state unchanged.
                                            if (Boolean.Parse(param2.ToString()))
                                            {
                                                //刪除，只影響我方
                                                contact.Friend = false;
                                                viewModel.IsStranger = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
                case MqttEvent.MqttContactChangeType.Favorite:
                    {
                        if (param2 is bool)
                        {
                            FavoriteChange(param1, from, Boolean.Parse(param2.ToString()));
                        }
                    }
                    break;
                default:
                    break;
            }
            
        }
        /// <summary>
        /// Sets the Favorite flag on the shown room when obj names it. A Contact matches by
        /// AccountName against the one-on-one room's contact, and a GroupInfo matches by ID against
        /// the room's group. Other object types or rooms that don't match change nothing, and any
        /// exception is caught and dropped so the event source never sees it.
        /// </summary>
        private void FavoriteChange(Object obj, MqttEvent.MqttEventFrom from, bool isFavorite)
        {
            try
            {
                if (obj is Contact)
                {
                    CompoundChatRoom room = viewModel.GetLastroom();
                    if (room != null)
                    {
                        if (room.ChatRoom != null)
                        {
                            if (room.ChatRoom.Contact != null)
                            {
                                if ((obj as Contact).AccountName == room.ChatRoom.Contact.AccountName)
                                {
                                    room.Favorite = isFavorite;
                                }
                            }

                        }
                    }
                }
                else if (obj is GroupInfo)
                {
                    CompoundChatRoom room = viewModel.GetLastroom();
                    if (room != null)
                    {
                        if (room.GroupInfo != null)
                        {
                            if ((obj as GroupInfo).ID == room.GroupInfo.ID)
                            {
                                room.Favorite = isFavorite;
                            }
                        }
                    }
                }

            }
            catch
            {
               
            }
        }
        /// <summary>
        /// Starts a call after checks in a fixed order: blocked contact, blocked group, disabled
        /// account, stranger, then room type. The first match wins, so the stranger prompt appears
        /// only when nothing is blocked. Only the confirm buttons of the last two dialogs send a
        /// call request.
        /// </summary>
        private void Call_Click(object sender, RoutedEventArgs e)
		{
            if (viewModel.GetLastroom() == null)
                return;

            if (this.viewModel.BlockedContact)
            {
                // Dispatcher.Invoke runs synchronously, so from the UI thread the dialog is shown
                // before this handler returns.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.ShowBlockedDialog();
                });
            }
            else if (viewModel.BlockedGroup)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.ShowBlockedGroupDialog();
                });
            }
            else if (this.viewModel.BlockSendMessage)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    viewModel.AlertMsg = Application.Current.Resources["YOURACCOUNTISDISABLED"].ToString();
                    Storyboard sb = (Storyboard)this.FindResource("ShowAlert");
                    sb.Begin();
                });
            }
            else if (viewModel.IsStranger)
			{

                // A stranger cannot be called from here. Confirming only adds them as a contact
                // through AddStranger; no call is started by this click.
                CustomDialog confirmDialog = new CustomDialog()
                {
                    Title = Application.Current.Resources["STR_ADDCONTACT_TITLE"].ToString(),
                    DialogMessage = Application.Current.Resources["STR_ADDCONTACT_NOTICE"].ToString(),
                    Button1Label = Application.Current.Resources["STR_ADDCONTACT_NOTADD_BTN"].ToString(),
                    Button2Label = Application.Current.Resources["STR_ADDCONTACT_OK_BTN"].ToString(),
                    Button2Click = (obj, ex) =>
                    {
                        viewModel.AddStranger(null);
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                confirmDialog.Owner = DialogUtil.FindOwnerWindow(this);
                confirmDialog.ShowDialog();
            }
            else if (viewModel.GetLastroom().ChatRoom != null)
            {
                // One-on-one room: the contact's display name fills the format placeholder in the
                // STR_CALL_ANSWER text.
                CustomDialog confirmDialog = new CustomDialog()
                {
                    DialogMessage = String.Format(Application.Current.Resources["STR_CALL_ANSWER"].ToString(), viewModel.GetLastroom().ChatRoom.Contact.GetDisplayName()),
                    Button1Label = Application.Current.Resources["STR_ADDCONTACT_NOTADD_BTN"].ToString(),
                    Button2Label = Application.Current.Resources["STR_ADDCONTACT_OK_BTN"].ToString(),
                    Button2Click = (obj, ex) =>
                    {
                        // The room is read again when the button is clicked, not captured earlier,
                        // so the call goes to the room that is current at confirmation.
                        Contact contact = viewModel.GetLastroom().ChatRoom.Contact;
                        // The request is broadcast through WeakReferenceMessenger to
                        // MainMenuAction recipients; this view does not start the call itself.
                        WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction()
                        {
                            Type = MainMenuActionType.Call,
                            Param = contact
                        });
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                confirmDialog.Owner = DialogUtil.FindOwnerWindow(this);
                confirmDialog.ShowDialog();
            }
            else if(viewModel.GetLastroom().GroupInfo != null)
            {
                // Group room: same flow, using the group name in the text and sending a GroupCall
                // action with the GroupInfo.
                CustomDialog confirmDialog = new CustomDialog()
                {
                    DialogMessage = String.Format(Application.Current.Resources["STR_GROUP_CALL_ANSWER"].ToString(), viewModel.GetLastroom().GroupInfo.GroupName),
                    Button1Label = Application.Current.Resources["STR_ADDCONTACT_NOTADD_BTN"].ToString(),
                    Button2Label = Application.Current.Resources["STR_ADDCONTACT_OK_BTN"].ToString(),
                    Button2Click = (obj, ex) =>
                    {
                        GroupInfo groupInfo = viewModel.GetLastroom().GroupInfo;
                        WeakReferenceMessenger.Default.Send<MainMenuAction>(new MainMenuAction()
                        {
                            Type = MainMenuActionType.GroupCall,
                            Param = groupInfo
                        });
                    },
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };
                confirmDialog.Owner = DialogUtil.FindOwnerWindow(this);
                confirmDialog.ShowDialog();
            }
		}
        /// <summary>
        /// Handles a message's check box in selection mode. Checking a media album is refused if
        /// adding its unchecked items would go over 50 selections. For example, 45 selected plus an
        /// album with 6 unchecked items gives 51, which is over 50, so the box is cleared and an
        /// alert shown. Otherwise the album's items take the message's checked state.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled first so the click does not also reach the message's containers, even
            // when it is refused below.
            e.Handled = true;
            BaseMessage message = (sender as CheckBox).DataContext as BaseMessage;
            if (message != null)
            {
                if (message.MsgType == MsgType.Media && message.IsChecked)
                {
                    int maxSelectCount = 50;
                    // Only the album's unchecked items count as new selections, so re-checking a
                    // partly selected album is measured by what it would add.
                    int notSelectCount = message.AlbumMedias.Where(x=> !x.IsChecked).Count();
                    if (viewModel.SelectedList.Count + notSelectCount > maxSelectCount)
                    {
                        (sender as CheckBox).IsChecked = false;
                        viewModel.AlertMsg = maxSelectCount == 10 ? Application.Current.Resources["STR_BACKUP_LIMIT_TO_10_PRO"].ToString() :  Application.Current.Resources["STR_BACKUP_LIMIT_10"].ToString();
                        Storyboard sb = (Storyboard)this.FindResource("ShowAlert");
                        sb.Begin();
                        return;
                    }
                }
                // The album-wide check is called on each concrete message type, so a BaseMessage
                // of any other type only changes its own box.
                if (message is Message mmessage)
                {
                    mmessage.SetAllAlbumMediaIsChecked(message.IsChecked, viewModel.ShowCheckType == 1);
                }
                else if (message is GroupMessage gmessage)
                {
                    gmessage.SetAllAlbumMediaIsChecked(message.IsChecked, viewModel.ShowCheckType == 1);
                }
            }
            
        }
        /// <summary>
        /// Left click on an album item. Status 0 cancels the upload, marks the item 404 in memory
        /// and in the database, and asks the view model to re-check whether the album failed. Any
        /// other status builds a context menu for the item and opens it only if it has entries.
        /// </summary>
        private void Border_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            AlbumMediaData item = (sender as Border).DataContext as AlbumMediaData;
            if (item != null)
            {
                if (item.Status == 0)
                {
                    UploadUtil.GetInstance().Cancel(item);
                    // 404 is the same status that CancelPost treats as a failed post; the database
                    // is updated so the status survives a reload.
                    item.Status = 404;
                    DBManager.GetInstance().UpdateAlbumMediaStatusById(item.ID, 404);
                    viewModel.CheckAlbumMsgFail(item);
                }
                else
                {
                    (sender as FrameworkElement).ContextMenu = this.BuildMenu(item, "");
                    if ((sender as FrameworkElement).ContextMenu.Items.Count > 0)
                    {
                        // CheckUnselectAll is called before the menu opens. The menu is stored in
                        // CurrentContextMenu so the rest of the view can reach the open menu.
                        CheckUnselectAll(item, false);
                        (sender as FrameworkElement).ContextMenu.IsOpen = true;
                        CurrentContextMenu = (sender as FrameworkElement).ContextMenu;
                    }
                }
            }
        }
        /// <summary>
        /// On hover, builds a '+'-joined list of the names who left feedback on the message. It
        /// runs only while FeedbackUsers is still null and ShowFeedbackUsers() is true. The lookup
        /// runs on the thread pool and the result is set through DispatcherUtil.Invoke. If no names
        /// are found, FeedbackUsers stays null, so the next hover queries again.
        /// </summary>
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            BaseMessage message = (sender as Border).DataContext as BaseMessage;
            if (message.FeedbackUsers == null && message.ShowFeedbackUsers())
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    // An album item carries its own group flag and room id; any other message
                    // counts as a group message only if it is a GroupMessage.
                    bool isGroup = message is AlbumMediaData ? (message as AlbumMediaData).IsGroup : message is GroupMessage;
                    GroupInfo groupInfo = null; 
                    if (isGroup)
                    {
                        long roomId = message is AlbumMediaData ? (message as AlbumMediaData).ChatRoomID : (message as GroupMessage).GroupID;
                        groupInfo = DataManager.GetInstance().GetGroupInfo(roomId);
                    }           
                    ObservableCollection<FeedbackMessage> feedbackMessages = DBManager.GetInstance().GetFeedbackMessagesByFeedbackGlobalId(message.GlobalID, isGroup, false);
                    String feedbackUsers = "";
                    foreach (FeedbackMessage feedback in feedbackMessages)
                    {
                        // MemberList stores accounts wrapped in '+' signs, so searching for
                        // "+owner+" avoids partial matches: "+ab+" is not found inside "+abc+".
                        // Feedback from members no longer listed is skipped; no member filter
                        // applies when the group info could not be loaded.
                        if (groupInfo != null && !groupInfo.MemberList.Contains("+" + feedback.Owner + "+"))
                        {//Member已被刪除
                            continue;
                        }
                        String name = feedback.Owner;
                        if (isGroup)
                        {
                            // For group type 1, owners are shown by their anonymous contact's
                            // name. The raw account name is kept when no such contact is found.
                            if (groupInfo != null && groupInfo.GroupType == 1)
                            {
                                Contact anonymousContact = DataManager.GetInstance().GetAnonymousContact(groupInfo, feedback.Owner);
                                if (anonymousContact != null)
                                {
                                    name = anonymousContact.GetDisplayName();
                                }
                            }
                            else
                            {
                                // Your own account shows the Nickname setting; other accounts show
                                // the contact's display name, or the raw account when no contact
                                // is known.
                                if (feedback.Owner == DataManager.GetInstance().GetAccount())
                                {
                                    name = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                                }
                                else
                                {
                                    Contact contact = DataManager.GetInstance().GetContact(feedback.Owner, false);
                                    if (contact != null)
                                    {
                                        name = contact.GetDisplayName();
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (feedback.Owner == DataManager.GetInstance().GetAccount())
                            {
                                name = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                            }
                            else
                            {
                                Contact contact = DataManager.GetInstance().GetContact(feedback.Owner, false);
                                if (contact != null)
                                {
                                    name = contact.GetDisplayName();
                                }
                            }
                        }
                        // Names are joined with '+', so owners A, then B, give "A+B".
                        if (feedbackUsers.Length > 0)
                        {
                            feedbackUsers += "+";
                        }
                        feedbackUsers += name;
                    }
                    if (feedbackUsers.Length > 0)
                    {
                        DispatcherUtil.Invoke(() => {
                            message.FeedbackUsers = feedbackUsers;
                        });
                    }
                });
            }
        }
        /// <summary>
        /// Click on a pending post. A failed post (status 404) opens the failed-post menu on the
        /// sender Grid; any other status asks the user to confirm cancelling its upload.
        /// </summary>
        private void CancelPost(object sender, PostData postData)
        {
            if (postData != null)
            {
                if (postData.Status == 404)
                {
                    Grid grid = sender as Grid;
                    grid.ContextMenu = BuildFailedPostMenu(postData);
                    grid.ContextMenu.IsOpen = true;
                    CurrentContextMenu = grid.ContextMenu;
                }
                else
                {
                    this.ShowConfirmCancelUploadDialog(postData, true);
                }
            }
        }
        /// <summary>
        /// Shows a confirm dialog for a post. On confirm, the post is first removed from
        /// PostMessages. Then its upload is cancelled when doCancel is true, or the unfinished note
        /// is deleted when it is false. Closing the dialog or pressing the first button changes
        /// nothing.
        /// </summary>
        private void ShowConfirmCancelUploadDialog(PostData postData, bool doCancel)
        {
           
            CustomDialog confirmDialog = new CustomDialog()
            {
                WindowTitle = Application.Current.Resources["STR_DO_CANCEL_TITLE"].ToString(),
                DialogMessage = Application.Current.Resources["STR_DO_CANCEL_CONTENT"].ToString(),
                Button1Label = Application.Current.Resources["STR_ADDCONTACT_NOTADD_BTN"].ToString(),
                Button2Label = Application.Current.Resources["STR_ADDCONTACT_OK_BTN"].ToString(),
                Button2Click = (obj, ex) =>
                {
                    this.viewModel.PostMessages.Remove(postData);
                    if (doCancel)
                    {
                        UploadNoteUtil.GetInstance().Cancel(postData);
                    }
                    else
                    {
                        UploadNoteUtil.GetInstance().DeleteUnfinishedNote(postData);
                    }
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            confirmDialog.Owner = DialogUtil.FindOwnerWindow(this);
            confirmDialog.ShowDialog();
        }
    }
}
