/*
 * Builds the context-menu items shown for Reminder entries in MeWindow and carries out the actions
 * they start: opening the related chat, editing a schedule, reminders, saving to the safe box, and
 * deleting. Each MenuItem factory captures its Reminder in a click handler and returns null if
 * building the item throws. Deleting runs in two steps: ShowDeleteConfirmDialog loads the message
 * from DBManager by global id and decides whether delete-for-everyone is allowed. Confirming then
 * runs DeleteSingleSummary, which marks the record deleted, dispatches MqttEvent notifications,
 * may send a remote delete and finishes with a DataType-specific refresh. A voice image click
 * plays a local voice or downloads it first.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using ResourceDefine = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// MeWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MeWindow : Window
    {
        /// <summary>
        /// Picks the table to search from IsGroup and IsAlbum, computes whether delete-for-everyone
        /// may be offered, and shows the modal dialog. Its confirm button hands the loaded message
        /// and the user's choice to DeleteSingleSummary.
        /// </summary>
        private void ShowDeleteConfirmDialog(Reminder item)
        {
            // Starts false, so a message that is not found or a group that is not known leaves the
            // dialog offering delete-for-me only.
            bool enableForEveryone = false;
            BaseMessage deleteMsg = null;
            if (item.IsGroup)
            {
                // Album items are read from the album media table; other group items are read from
                // the group message table.
                if(item.IsAlbum)
                {
                    deleteMsg = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(item.GlobalId);
                }
                else
                {
                    deleteMsg = DBManager.GetInstance().GetGroupMessageByGlobalID(item.GlobalId);
                }
                // For DataType 1, a missing message or MsgType 400 ends here with the no-message
                // dialog. Other DataTypes continue with a possibly null deleteMsg, and
                // DeleteSingleSummary then skips every type branch and runs only the DataType
                // follow-up.
                if(item.DataType == 1 && (deleteMsg == null || deleteMsg.MsgType == 400))
                {
                    ShowNoMsg();
                    return;
                }
                if(deleteMsg != null)
                {
                    // The group id comes from ChatRoomID for album data and from GroupID for group
                    // messages. Both casts rely on IsAlbum matching the lookup chosen above.
                    long groupId = item.IsAlbum ? (deleteMsg as AlbumMediaData).ChatRoomID : (deleteMsg as GroupMessage).GroupID;
                    GroupInfo group = DataManager.GetInstance().GetGroupInfo(groupId);
                    if(group != null)
                    {
                        // The user's own name in this group is what EnableDeleteForEveryone checks
                        // the message against.
                        string callUser = CommonUtil.GetMyUserName(group, true);
                        enableForEveryone = CommonUtil.EnableDeleteForEveryone(deleteMsg, callUser);
                    }
                }
                
            }
            else
            {
                if (item.IsAlbum)
                {
                    deleteMsg = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(item.GlobalId);
                }
                else
                {
                    deleteMsg = DBManager.GetInstance().GetMessageByGlobalID(item.GlobalId);
                }
                if (item.DataType == 1 && (deleteMsg == null || deleteMsg.MsgType == 400))
                {
                    ShowNoMsg();
                    return;
                }
                if(deleteMsg != null)
                {
                    // One-to-one messages are checked against the account from DataManager instead
                    // of a per-group user name.
                    enableForEveryone = CommonUtil.EnableDeleteForEveryone(deleteMsg, DataManager.GetInstance().GetAccount());
                }
            }
            DeleteConfirmDialog deleteConfirm = new DeleteConfirmDialog();
            deleteConfirm.Title = Application.Current.Resources[ResourceDefine.KEEP_CONFIRM_TITLE_KEY].ToString();
            deleteConfirm.DialogMessage = Application.Current.Resources[ResourceDefine.KEEP_DEL_DIALOG_MESSAGE_KEY].ToString();
            deleteConfirm.Button1Label = Application.Current.Resources[ResourceDefine.COMMON_CANCEL_KEY].ToString();
            deleteConfirm.Button2Label = Application.Current.Resources[ResourceDefine.KEEP_CONFIRM_TITLE_KEY].ToString();
            deleteConfirm.EnableDeleteForMe = true;
            deleteConfirm.EnableDeleteForEveryone = enableForEveryone;
            // When delete-for-everyone is allowed it also starts selected; when it is not, it is
            // both disabled and unselected.
            deleteConfirm.IsDeleteForEveryone = enableForEveryone;
            // The format string is filled with the safe box menu label.
            deleteConfirm.DeleteForEveryoneContent = string.Format(Application.Current.Resources[ResourceDefine.MORE_CONFIRM_DELETE_FOR_EVERYONE].ToString(), Application.Current.Resources[ResourceDefine.MENU_SAFE_BOX_KEY].ToString());
            deleteConfirm.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            deleteConfirm.ResizeMode = ResizeMode.NoResize;
            deleteConfirm.Owner = DialogUtil.FindOwnerWindow(this);
            // The flag is read from the dialog when the button is clicked, so the user's final
            // choice is used rather than the preset from above.
            deleteConfirm.Button2Click = (obj, e) =>
            {
                DeleteSingleSummary(deleteMsg, deleteConfirm.IsDeleteForEveryone, item);
            };
            deleteConfirm.ShowDialog();
        }

        /// <summary>
        /// Branches on the runtime type of deleteMsg, and only the first matching branch runs.
        /// After any branch, or none, the DataType switch decides the follow-up. Any exception is
        /// caught here, and the method then shows an error and refreshes instead of completing.
        /// </summary>
        private void DeleteSingleSummary(BaseMessage deleteMsg, bool forEveryone, Reminder item)
        {
            try
            {
                if (deleteMsg is GroupMessage)
                {
                    var deleteMessage = deleteMsg as GroupMessage;
                    if (deleteMessage != null)
                    {
                        // Marks the record deleted locally before the event is dispatched, so
                        // views that react to the event see the deleted state.
                        DBManager.GetInstance().SetGroupMessageDelete(deleteMessage.ID, 0, deleteMessage.GlobalID) ;
                        MqttEvent.GetInstance().DipatchGroupMessageDelete(deleteMessage.GroupID, deleteMessage.ID);
                        GroupInfo group = DataManager.GetInstance().GetGroupInfo(deleteMessage.GroupID);
                        // The DELETE message goes to the group only when the user chose
                        // delete-for-everyone and the group is known locally.
                        if (forEveryone && group != null)
                        {
                            SendMessageManager.SendGroupMessage("", group, Mqtt.MqttMessage.MessageType.DELETE, deleteMessage.ID, "");
                        }
                        // If the deleted message was the group's last message, the stored last
                        // message is reset and a refresh is dispatched so list previews stop
                        // showing it.
                        if (group != null && group.LastMsgID == deleteMessage.ID)
                        {
                            DBManager.GetInstance().ResetGroupLastMessage(group.ID);
                            MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(group.ID);
                        }
                    }
                }
                else if (deleteMsg is Message)
                {
                    
                    var deleteMessage = deleteMsg as Message;
                    if (deleteMessage != null)
                    {
                            // The message is marked deleted even if its room cannot be found. In
                            // that case no event, remote delete or last-message reset follows.
                            DBManager.GetInstance().SetMessageDelete(deleteMessage.ID, 0, deleteMessage.GlobalID);
                        ChatRoom room = DataManager.GetInstance().GetChatRoomByID(deleteMessage.ChatRoomID);
                        if (room != null)
                        {
                            MqttEvent.GetInstance().DipatchMessageDelete(room.AccountName, deleteMessage.ID);
                            if (forEveryone)
                            {
                                SendMessageManager.SendMessage("", room.Contact, Mqtt.MqttMessage.MessageType.DELETE, deleteMessage.ID, "");
                            }
                            if (room.LastMsgID == deleteMessage.ID)
                            {
                                DBManager.GetInstance().ResetLastMessage(room.AccountName);
                                MqttEvent.GetInstance().DipatchRefreshLastMessage(room.AccountName);
                            }
                        }
                    }
                }
                else if(deleteMsg is AlbumMediaData)
                {
                    var deleteMessage = deleteMsg as AlbumMediaData;
                    if(deleteMessage != null)
                    {
                        DBManager.GetInstance().SetAlbumMediaDelete(deleteMessage.ID, 0, deleteMessage.GlobalID);
                        CommonUtil.CheckDeleteFiles(deleteMessage);
                        // An album item belongs to a parent message found by using AlbumId as its
                        // unique id. The parent is deleted or refreshed depending on whether it
                        // still lists any media.
                        if(deleteMessage.IsGroup)
                        {
                            GroupMessage gm = DBManager.GetInstance().GetGroupMessageByUniqueID(deleteMessage.AlbumId);
                            GroupInfo group = gm == null ? null : DataManager.GetInstance().GetGroupInfo(gm.GroupID);
                            if (gm != null)
                            {
                                // The parent is loaded after the media was marked deleted, so an
                                // empty AlbumMedias list means the deleted media was its last one.
                                // The parent message is then deleted as well.
                                if(gm.AlbumMedias.Count == 0)
                                {
                                    DBManager.GetInstance().SetGroupMessageDelete(gm.ID, 0, 0);
                                    MqttEvent.GetInstance().DipatchGroupMessageDelete(gm.GroupID, gm.ID);
                                    // A missing group gives -1, so the comparison can run without
                                    // a null check.
                                    long groupLastId = group == null ? -1 : group.LastMsgID;
                                    if (groupLastId == gm.ID)
                                    {
                                        MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(gm.GroupID);
                                    }
                                }
                                else
                                {
                                    // The parent still has media, so a change event is sent for it
                                    // to be redrawn with what remains.
                                    MqttEvent.GetInstance().DispatchGroupMessageChange(gm.GroupID, gm);
                                }
                            }
                        }
                        else
                        {
                            Message m = DBManager.GetInstance().GetMessageByUniqueID(deleteMessage.AlbumId);
                            ChatRoom room = DataManager.GetInstance().GetChatRoomByID(deleteMessage.ChatRoomID);
                            // Both the parent message and the room are needed; if either is
                            // missing, nothing is dispatched for the parent.
                            if (m != null && room != null)
                            {
                                if (m.AlbumMedias.Count == 0)
                                {
                                    DBManager.GetInstance().SetMessageDelete(m.ID, 0, 0);
                                    MqttEvent.GetInstance().DipatchMessageDelete(room.AccountName, m.ID);
                                    if (room.LastMsgID == m.ID)
                                    {
                                        MqttEvent.GetInstance().DipatchRefreshLastMessage(room.AccountName);
                                    }
                                }
                                else
                                {
                                    MqttEvent.GetInstance().DispatchMessageChange(room.AccountName, m);
                                }
                            }
                        }
                        // The remote album delete is sent whenever delete-for-everyone was chosen,
                        // whether or not the parent message was found.
                        if (forEveryone)
                        {
                            SendMessageManager.SendAlbumDelete(deleteMessage, false);
                        }
                    }
                }
                // Runs only after a delete without errors. DataType 2 reloads the selected date's
                // summary, DataType 1 goes on to DeleteSingleSchedule for the same item, and any
                // other value does nothing more.
                switch (item.DataType)
                {
                    case 2:
                        RefreshSelectedDateSummary();
                        break;
                    case 1:
                        DeleteSingleSchedule(item);
                        break;
                }
            }
            catch
            {
                // After any failure, the error dialog is shown and the list for DataType 1 or 2 is
                // reloaded, so the view matches what was actually stored. DataType 1 reloads here
                // instead of deleting.
                ShowServiceErrorDialog();
                switch (item.DataType)
                {
                    case 2:
                        RefreshSelectedDateSummary();
                        break;
                    case 1:
                        RefreshSelectedDateSchedule();
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the item that opens the reminder's chat and scrolls to its message.
        /// </summary>
        private MenuItem MenuItemChatRoom(Reminder item)
        {
            // The try only covers building the item. Exceptions thrown later inside the click
            // handler are not caught here.
            try
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Click += (sender, e) =>
                {
                    // Only a positive GlobalId can be scrolled to; otherwise the no-message dialog
                    // is shown.
                    if (item.GlobalId > 0)
                    {
                        if (item.IsGroup)
                        {
                            GroupInfo group = DataManager.GetInstance().GetGroupInfo(item.ChatroomId);
                            if (group == null)
                            {
                                ShowNoMsg();
                            }
                            else
                            {
                                // If no chat window is open for the group, a SearchSelectionChange
                                // is sent with a CompoundChatRoom that carries ScrollToMessage.
                                // Otherwise a ScrollToMessage action with {GlobalId, 1} is sent to
                                // the open chat.
                                ChatWindow window = DataManager.GetInstance().GetChatWindow(null, group);
                                if (window == null)
                                {
                                    CompoundChatRoom chatRoom = null;
                                    chatRoom = new CompoundChatRoom(1, null, group);
                                    chatRoom.ScrollToMessage = item.GlobalId;
                                    WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SearchSelectionChange, Param = chatRoom });
                                }
                                else
                                {
                                    long[] param = new long[] { item.GlobalId, 1 };
                                    WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.ScrollToMessage, Param = param });
                                }
                            }

                        }
                        else
                        {
                            // Topic must contain a '/'. The contact account name is its second
                            // segment, so for example "x/alice/y" gives "alice".
                            Contact contact = DataManager.GetInstance().GetContact(item.Topic.Split('/')[1], false);
                            if (contact == null)
                            {
                                ShowNoMsg();
                            }
                            else
                            {
                                ChatWindow window = DataManager.GetInstance().GetChatWindow(contact, null);
                                if (window == null)
                                {
                                    CompoundChatRoom chatRoom = null;
                                    chatRoom = new CompoundChatRoom(0, DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName), null);
                                    chatRoom.ScrollToMessage = item.GlobalId;
                                    WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SearchSelectionChange, Param = chatRoom });
                                }
                                else
                                {
                                    // The second element is 0 here and 1 in the group branch,
                                    // matching the first argument each branch passes to
                                    // CompoundChatRoom.
                                    long[] param = new long[] { item.GlobalId, 0 };
                                    WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction() { Type = MainChatViewModel.MainChatActionType.ScrollToMessage, Param = param });
                                }
                            }
                        }
                    }
                    else
                    {
                        ShowNoMsg();
                    }
                };
                menuItem.Header = Application.Current.Resources[ResourceDefine.MENU_MOVE_CHAT_ROOM_KEY].ToString();
                return menuItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Modal notice with an empty title, owned by the window found from this one. It is shared
        /// by every handler in this file that cannot find the message, group or contact.
        /// </summary>
        private void ShowNoMsg()
        {
            Window normalDialog = new SingleCustomDialog();
            normalDialog.Title = "";
            normalDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            (normalDialog as SingleCustomDialog).Text = Application.Current.Resources[ResourceDefine.MORE_NO_MESSAGE_INFO].ToString();
            normalDialog.Owner = DialogUtil.FindOwnerWindow(this);
            normalDialog.ShowDialog();
        }

        /// <summary>
        /// Resolves the chat room in the same way as MenuItemChatRoom, but does not check GlobalId.
        /// It then opens EditScheduleWindow modally for that room at the reminder's DueDate. A
        /// missing group or contact shows the no-message dialog and returns before any window is
        /// built.
        /// </summary>
        private MenuItem MenuItemScheduleSetting(Reminder item)
        {
            try
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Click += (sender, e) =>
                {
                    CompoundChatRoom chatRoom = null;
                    if (item.IsGroup)
                    {
                        GroupInfo group = DataManager.GetInstance().GetGroupInfo(item.ChatroomId);
                        if (group == null)
                        {
                            ShowNoMsg();
                            return;
                        }
                        chatRoom = new CompoundChatRoom(1, null, group);
                    }
                    else
                    {
                        Contact contact = DataManager.GetInstance().GetContact(item.Topic.Split('/')[1], false);
                        if (contact == null)
                        {
                            ShowNoMsg();
                            return;
                        }
                        chatRoom = new CompoundChatRoom(0, DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName), null);
                    }
                    EditScheduleWindow scheduleWindow = new EditScheduleWindow(chatRoom, item.DueDate);
                    scheduleWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    scheduleWindow.Owner = DialogUtil.FindOwnerWindow(this);
                    scheduleWindow.ShowDialog();
                };
                menuItem.Header = Application.Current.Resources[ResourceDefine.MORE_MOVE_SCHEDULE_KEY].ToString();
                return menuItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Delegates all work to ShowDeleteConfirmDialog, which loads the message again on every
        /// click.
        /// </summary>
        private MenuItem MenuItemDeleteMessage(Reminder item)
        {
            try
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Click += (sender, e) =>
                {

                    ShowDeleteConfirmDialog(item);

                };
                menuItem.Header = Application.Current.Resources[ResourceDefine.KEEP_CONFIRM_TITLE_KEY].ToString();
                return menuItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Asks for confirmation and then calls DeleteSingleSchedule directly, without loading any
        /// message or sending anything remotely. Unlike the other dialogs here, it is owned by this
        /// window itself rather than by the result of FindOwnerWindow.
        /// </summary>
        private MenuItem MenuItemDeleteScheduleHistory(Reminder item)
        {
            try
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Click += delegate (object sender, RoutedEventArgs e)
                {
                    CustomDialog customDialog = new CustomDialog();
                    customDialog.DialogMessage = Application.Current.Resources[ResourceDefine.MORE_SCHEDULE_HISTORY_DELETE_INFO].ToString();
                    customDialog.Button1Label = Application.Current.Resources[ResourceDefine.COMMON_CANCEL_KEY].ToString();
                    customDialog.Button2Label = Application.Current.Resources[ResourceDefine.KEEP_CONFIRM_TITLE_KEY].ToString();
                    customDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    customDialog.ResizeMode = ResizeMode.NoResize;
                    customDialog.Owner = this;
                    customDialog.SetBtnStyle(1);
                    customDialog.Button2Click = (obj, ex) =>
                    {
                        DeleteSingleSchedule(item);
                    };
                    customDialog.ShowDialog();
                };
                menuItem.Header = Application.Current.Resources[ResourceDefine.KEEP_CONFIRM_TITLE_KEY].ToString();
                return menuItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Here IsAlbum is checked before IsGroup, so album items go to the album table whether or
        /// not they belong to a group. If no record is found, the click does nothing.
        /// </summary>
        private MenuItem MenuItemSafeBox(Reminder item)
        {
            try
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Click += (sender, e) =>
                {
                    BaseMessage deleteMsg = null;
                    if (item.IsAlbum)
                    {
                        deleteMsg = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(item.GlobalId);
                    }
                    else
                    {
                        if(item.IsGroup)
                        {
                            deleteMsg = DBManager.GetInstance().GetGroupMessageByGlobalID(item.GlobalId);
                        }
                        else
                        {
                            deleteMsg = DBManager.GetInstance().GetMessageByGlobalID(item.GlobalId);
                        }
                    }
                    if (deleteMsg != null)
                    {

                        // Passes the loaded message together with this window to KeepManager.
                        KeepManager.GetInstance().SaveToSafeBox(deleteMsg, this);
                    }

                };
                menuItem.Header = Application.Current.Resources[ResourceDefine.MENU_SAFE_BOX_KEY].ToString();
                return menuItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For groups, RemindWindow opens only if CheckIsSelfAdmin accepts the group, which is
        /// looked up by ChatroomId and may be null. Other users get a dialog with the all-member
        /// remind title and empty text. One-to-one chats open RemindWindow directly, and each case
        /// ends by toggling Topmost.
        /// </summary>
        private MenuItem MenuItemReminderOthers(Reminder item)
        {
            try
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = Application.Current.Resources[ResourceDefine.MORE_REMIND_OTHERS_KEY].ToString();
                menuItem.Click += (object subsender, RoutedEventArgs sube) =>
                {
                    if (item.IsGroup)
                    {
                        var group = DataManager.GetInstance().GetGroupInfo(item.ChatroomId);
                        if (DataManager.GetInstance().CheckIsSelfAdmin(group))
                        {
                            RemindWindow remindWindow = new RemindWindow(false, item.Topic, item.GlobalId);
                            remindWindow.Title = Application.Current.Resources[ResourceDefine.MORE_REMIND_OTHERS_KEY].ToString();
                            remindWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            remindWindow.Owner = DialogUtil.FindOwnerWindow(this);
                            remindWindow.ShowDialog();

                            // Setting Topmost to true and then back to false brings MeWindow to
                            // the front after the modal closes, without leaving it topmost.
                            Topmost = true;
                            Topmost = false;
                        }
                        else
                        {
                            Window adminDlg = new SingleCustomDialog();
                            adminDlg.Title = Application.Current.Resources[ResourceDefine.GROUP_ALL_MEMBER_REMIND_KEY].ToString();
                            adminDlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            (adminDlg as SingleCustomDialog).Text = "";
                            adminDlg.Owner = DialogUtil.FindOwnerWindow(this);
                            adminDlg.ShowDialog();

                            Topmost = true;
                            Topmost = false;
                        }
                    }
                    else
                    {
                        RemindWindow remindWindow = new RemindWindow(false, item.Topic, item.GlobalId);
                        remindWindow.Title = Application.Current.Resources[ResourceDefine.MORE_REMIND_OTHERS_KEY].ToString();
                        remindWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        remindWindow.Owner = DialogUtil.FindOwnerWindow(this);
                        remindWindow.ShowDialog();

                        Topmost = true;
                        Topmost = false;
                    }
                };
                return menuItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens RemindWindow with true as its first argument, where MenuItemReminderOthers passes
        /// false. It uses Show rather than ShowDialog, so the handler returns at once and no
        /// Topmost toggle follows.
        /// </summary>
        private MenuItem MenuItemReminderMe(Reminder item)
        {
            try
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = Application.Current.Resources[ResourceDefine.MORE_REMIND_ME_KEY].ToString();
                menuItem.Click += (object subsender, RoutedEventArgs sube) =>
                {
                    RemindWindow remindWindow = new RemindWindow(true, item.Topic, item.GlobalId);
                    remindWindow.Title = Application.Current.Resources[ResourceDefine.MORE_REMIND_ME_KEY].ToString();
                    remindWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    remindWindow.Owner = DialogUtil.FindOwnerWindow(this);
                    remindWindow.Show();
                };
                return menuItem;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The Reminder comes from the DataContext of the clicked Image. A voice that
        /// CheckVoiceExists confirms is played through HandleClickVoice; otherwise it is downloaded
        /// first.
        /// </summary>
        private void Voice_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Reminder voice = ((sender as System.Windows.Controls.Image).DataContext as Reminder);
                if (CheckVoiceExists(voice))
                {
                    HandleClickVoice(voice);
                }
                else
                {
                    if (voice.DataType == 1)
                    {
                        // For DataType 1, the file name is read from the "fileName" field of the
                        // OriMsg JSON with every "add_" removed, so for example "add_v.m4a" gives
                        // "v.m4a". The local path is then built from that name and ReminderId.
                        var json = CommonUtil.GetJsonObjectFromString(voice.OriMsg);
                        var fileName = CommonUtil.GetStringFromJson(json, "fileName", "").Replace("add_", "");
                        var path = DataManager.GetInstance().GetScheduleFilePath(fileName, voice.ReminderId);
                        DownloadScheduleVoiceAndOpen(voice, path, fileName);
                    }
                    else
                    {
                        DownloadVoice(voice);
                    }
                }
            }
            catch (Exception)
            {
                // Playback is stopped only when VoiceTimer is running; otherwise the exception is
                // ignored.
                if (VoiceTimer.IsEnabled)
                {
                    StopVoice(null);
                }
            }
        }
    }
}
