/*
 * Handles the chat view's multi-select mode, where the user ticks messages and then runs one bulk
 * action on them. The selection lives in viewModel.SelectedList, and each message records its
 * position there in MultiSelectOrder. viewModel.ShowCheckType chooses the action and the button
 * label: 1 is delete, 2 forward, 3 kanban, 4 post, 5 clipboard copy and 6 album. SetShowType
 * clears the selection and enters the mode, and btnCancel_Click unticks everything and leaves it.
 * btnOK_Click copies the selection before calling btnCancel_Click, because that call empties the
 * shared list the action needs.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using NReco.VideoConverter;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xaml;
using static LorraRex.ViewModel.MainChatViewModel;
using Point = System.Windows.Point;
using TranslateKey = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views;

/// <summary>
/// Interaction logic for MainChat.xaml
/// </summary>
public partial class MainChat : UserControl, IRecipient<MainChatAction>, IDisposable
    {

        /// <summary>
        /// Runs when a message's checkbox is unticked, and removes that message from the selection.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            BaseMessage message = (sender as CheckBox).DataContext as BaseMessage;
            // A checkbox whose DataContext is not a BaseMessage is ignored.
            if (message == null)
                return;
            // Kanban and post saving (types 3 and 4) hold at most ten messages. When ten are
            // selected and this message is not one of them, nothing changes.
            if (viewModel.SelectedList.Count == 10 //10개 이상 체크했으면
                && (viewModel.ShowCheckType == 3 || viewModel.ShowCheckType == 4) //그룹공유(칸반, 포스트)
                && !viewModel.SelectedList.Contains(message)) //체크 해제한 게 아니면
                return;

            if (viewModel.SelectedList.Contains(message))
            {
                // MultiSelectOrder is read before the removal, because the loop below renumbers
                // starting from that position.
                int index = message.MultiSelectOrder;
                // Renumbering is skipped when this was the only selected message, or when its
                // order equals the count before removal.
                bool isSetOrder = viewModel.SelectedList.Count - 1 > 0 && (index != viewModel.SelectedList.Count);
                viewModel.SelectedList.Remove(message);

                try {
                    if (isSetOrder)
                    {
                        // After the removal, each entry from the old position onward takes its
                        // list index as its order. For example, if the message with order 1 is
                        // removed from a list of four, the entries now at indexes 1 and 2 get
                        // orders 1 and 2.
                        for (int i = index; i < viewModel.SelectedList.Count; i++)
                        {
                            viewModel.SelectedList[i].MultiSelectOrder = i;
                        }
                    }
                }
                catch (Exception exception) {
                    // A failure while renumbering is only logged, so the rest of the unselect
                    // still runs.
                    LogUtil.GetInstance().Info(typeof(MainChat), "ERROR#MainChat#119: " + exception.Message);
                }
                // An order of -1 marks the message as not selected.
                message.MultiSelectOrder = -1;

                // Refreshes the button label so it shows the new, smaller count.
                SetMultiBtnTitle();
                // Album items also go to CheckAlbumMsgChecked, which updates the album's own
                // checked state.
                if (message is AlbumMediaData)
                {
                    viewModel.CheckAlbumMsgChecked(message as AlbumMediaData);
                }
            }
        }

        /// <summary>
        /// Tells whether a message is too old to forward, judged by its server time in
        /// milliseconds.
        /// </summary>
        private bool IsForwardExpied(int msgType, long serverTime)
        {
            // 2592000000 ms is 30 × 24 × 3600 × 1000, so the limit is the moment exactly 30 days
            // ago.
            long limit = TimeUtil.GetCurrentMilliseconds() - 2592000000L;

            // 텍스트~전송불가(< 30일)
            bool isExpired = (msgType == MsgType.Image && serverTime < limit) ||
                             (msgType == MsgType.Voice && serverTime < limit) ||
                             (msgType == MsgType.Video && serverTime < limit) ||
                             (msgType == MsgType.File && serverTime < limit) ||
                             (msgType == MsgType.Media && serverTime < limit);
            // Only image, voice, video, file and media messages can expire. Every other type
            // returns false at any age.
            return isExpired;
        }

        /// <summary>
        /// Leaves multi-select mode, unticks every selected message and empties the selection.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The loop walks from the end, so the indexes stay valid even if clearing IsChecked
            // removes entries from SelectedList along the way.
            for (int i = viewModel.SelectedList.Count - 1; i >= 0; i--)
            {
                if (viewModel.SelectedList[i] != null)
                    viewModel.SelectedList[i].IsChecked = false;
            }
            // Clear empties whatever entries are still in the list after the loop.
            viewModel.SelectedList.Clear();
            viewModel.ShowCheck = false;
        }

        /// <summary>
        /// Runs the bulk action for the current ShowCheckType on the selection. Nothing happens
        /// when no message is selected.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.SelectedList.Count == 0)
                return;

            if (viewModel.ShowCheckType == 1)
            {
                // Both delete checks read SelectedList, so they must run before btnCancel_Click
                // empties it.
                bool enableDeleteForEveryone = CheckCanDeleteForEveryone();
                bool enableAdminDelete = CheckCanAdminDelete();
                // Each branch copies the list first, because btnCancel_Click clears the shared
                // SelectedList.
                List<BaseMessage> copyList = new List<BaseMessage>(viewModel.SelectedList);
                btnCancel_Click(sender, e);
                ShowDeleteConfirmDialog(copyList, enableDeleteForEveryone, enableAdminDelete);
            }
            else if (viewModel.ShowCheckType == 2)
            {
                List<BaseMessage> copyList = new List<BaseMessage>(viewModel.SelectedList);
                // Forwarding sorts by server time and breaks ties with the local Time. Messages
                // with equal server times therefore keep their local order.
                copyList.Sort(delegate (BaseMessage x, BaseMessage y) {
                    if (x.ServerTime == y.ServerTime)
                        return x.Time.CompareTo(y.Time);
                    else
                        return x.ServerTime.CompareTo(y.ServerTime);
                });

                btnCancel_Click(sender, e);
                ShowForwardContactDialog(copyList);
            }
            else if (viewModel.ShowCheckType == 3)
            {
                // Kanban, post and album saving keep the selection's list order and do not sort.
                List<BaseMessage> copyList = new List<BaseMessage>(viewModel.SelectedList);
                btnCancel_Click(sender, e);
                AddToKanban(copyList);
            }
            else if (viewModel.ShowCheckType == 4) { //게시물보관
                List<BaseMessage> copyList = new List<BaseMessage>(viewModel.SelectedList);
                btnCancel_Click(sender, e);
                AddToPost(copyList);
            }
            else if (viewModel.ShowCheckType == 6)
            {
                List<BaseMessage> copyList = new List<BaseMessage>(viewModel.SelectedList);
                btnCancel_Click(sender, e);
                AddToAlbum(copyList);
            }
            else if (viewModel.ShowCheckType == 5)
            {
                List<BaseMessage> copyList = new List<BaseMessage>(viewModel.SelectedList);
                // Copying sorts by server time only. Messages with equal server times are not
                // ordered by a second key.
                copyList.Sort(delegate (BaseMessage x, BaseMessage y) { return x.ServerTime.CompareTo(y.ServerTime); });
                btnCancel_Click(sender, e);
                CopyToClipboard(copyList);
            }
        }

        /// <summary>
        /// Builds a plain-text transcript of the messages, groups it under date headers, and puts
        /// it on the clipboard.
        /// </summary>
        private void CopyToClipboard(List<BaseMessage> forwardList)
        {
            string sMsg = "";
            // Unix epoch; ServerTime is counted in milliseconds from this point.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            string prevDate = null;
            string SendTemplate = LorraRex.Util.Constants.COPY_MESSAGE_TEMPLATE;
            string InfoTemplate = LorraRex.Util.Constants.COPY_INFO_TEMPLATE;

            string userName = "";



            foreach (BaseMessage message in forwardList)
            {
                // Announce rows that are GroupMessage objects are left out of the copy. Only other
                // announce messages reach the announce case of the switch below.
                if (message.MsgType == (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_ANNOUNCE && message is GroupMessage)
                    continue;

                TimeSpan elapsedTime = CommonUtil.GetTimeSpan(message.ServerTime);

                // Treats the server time as UTC, converts it to local time, and formats it as the
                // date plus the weekday name. This string is also the key for date grouping.
                string currentTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(epoch.AddMilliseconds(message.ServerTime), DateTimeKind.Utc), TimeZoneInfo.Local).ToString("yyyy-MM-dd dddd");
                // A new header is written whenever the local date changes from the previous
                // message. Every header except the first has a blank line before it.
                if (prevDate == null || currentTime != prevDate)
                {
                    sMsg += sMsg == "" ? "" : "\n";
                    prevDate = currentTime;
                    sMsg += prevDate + "\n";
                }

                // The user's own messages are labelled with the nickname from settings. All other
                // messages use their display name.
                if (message.Owner.Equals(DataManager.GetInstance().GetAccount()))
                {
                    userName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                }
                else
                {
                    userName = message.DisplayUserName;
                }

                switch (message.MsgType)
                {
                    case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_MSG:
                        // Both templates take the display time as {0}, the user name as {1} and
                        // the text as {2}. Only plain messages use the send template and carry
                        // their real text.
                        sMsg += string.Format(SendTemplate, message.DisplayTrTime, userName, GetDisplayMessage(message)) + "\n";
                        break;
                    case (int)LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_ANNOUNCE:
                        switch (message.Status)
                        {
                            case (int)LorraRex.Mqtt.MqttMessage.AnnounceType.CHATROOM_CHANGE_TITLE:
                                //그룹원 정보 변경 joinType 값 
                                sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_CHANGE_GROUP_INFO]) + "\n";
                                break;
                            case (int)LorraRex.Mqtt.MqttMessage.AnnounceType.CHATROOM_CHANGE_PHOTO:
                                //그룹원 숨김 joinType 값 
                                sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_CHANGE_GROUP_INFO]) + "\n";
                                break;
                            case (int)LorraRex.Mqtt.MqttMessage.AnnounceType.CHATROOM_INVITE:
                                //최초입장 joinType 값 
                                sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_MEMBER_ENTER]) + "\n";
                                break;
                            case (int)LorraRex.Mqtt.MqttMessage.AnnounceType.ANONYMOUS_ROOM_LEAVE:
                                //그룹원 나감 joinType 값 
                                sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_MEMBER_LEAVE]) + "\n";
                                break;
                            case (int)LorraRex.Mqtt.MqttMessage.AnnounceType.CHATROOM_KICK:
                                {
                                    double time = 0;
                                    double.TryParse(message.OriMsg, out time);
                                    TimeSpan timeSpan = CommonUtil.GetTimeSpan(time);
                                    // For a kick, OriMsg is parsed as a number, which stays 0 if
                                    // parsing fails, and turned into a span. For example, 1 day 2
                                    // h 5 min is written as "01 Days 02:05".
                                    sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_MEMBER_EXPEL] + " " + timeSpan.ToString(@"dd\ \D\a\y\s\ hh\:mm")) + "\n";

                                }
                                break;
                            default:
                                break;
                        }
                        break;
                    case 2:
                    case 9:
                        // Message types 2 and 9 hold JSON. The announce subject is added on its
                        // own line, or an empty line if the field is missing.
                        var jsonObject2 = CommonUtil.GetJsonObjectFromString(GetDisplayMessage(message));
                        sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_CHANGED_PROFILE]) + "\n" + CommonUtil.GetStringFromJson(jsonObject2, LorraRex.DB.DBSchema.ANNOUNCE_SUBJECT, "") + "\n";
                        break;
                    case 3:
                        // Media and file types are copied as a localized placeholder, not as their
                        // content.
                        sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_SEND_PICTURE]) + "\n";
                        break;
                    case 6:
                        sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_SEND_VIDEO]) + "\n";
                        break;
                    case 7:
                        sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_PLAY_TIME_LIMIT]) + "\n"; break;
                    case 8:
                        sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_RESERVE_ALERT]) + "\n";
                        break;
                    case 33:
                        sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_ALERT_TIME]) + "\n";
                        break;
                    case 34:
                        sMsg += string.Format(InfoTemplate, message.DisplayTrTime, userName, App.Current.Resources[TranslateKey.MSG_FILE]) + "\n";
                        break;
                    // Types not listed here add nothing to the text.
                    default:
                        break;
                }
            }
            // Places the whole transcript on the clipboard. An empty string is placed if every
            // message was skipped.
            System.Windows.Clipboard.SetDataObject(sMsg);

            // Shows the "copied" notice by setting its text and starting the alert animation.
            viewModel.AlertMsg = App.Current.Resources[TranslateKey.CLIPBOARD_COPIED].ToString();
            ((Storyboard)FindResource("Storyboard_Open_New_File_Alert")).Begin();
        }

        /// <summary>
        /// Supplies the text used for plain messages and for JSON parsing in the copy, which here
        /// is the raw Msg.
        /// </summary>
        private string GetDisplayMessage(BaseMessage message)
        {
            return message.Msg;
        }

        /// <summary>
        /// Delete-for-everyone is offered only outside a secret base, and only when every selected
        /// message passes EnableDeleteForEveryone for the current user.
        /// </summary>
        private bool CheckCanDeleteForEveryone()
        {
            if (viewModel.IsSecretBase) return false;

            string account = viewModel.GetMyUserName();
            foreach (BaseMessage message in viewModel.SelectedList)
            {
                if (CommonUtil.EnableDeleteForEveryone(message, account) == false)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Admin delete needs the current room's group info, the current user to be an admin of it,
        /// and every selected message to have a server GlobalID of at least 1 and not already be a
        /// delete record.
        /// </summary>
        private bool CheckCanAdminDelete()
        {
            try
            {
                GroupInfo info = null;
                if (viewModel.GetLastroom() == null || viewModel.GetLastroom().GroupInfo == null)
                {
                    return false;
                }
                info = viewModel.GetLastroom().GroupInfo;
                if (info == null || !DataManager.GetInstance().CheckIsSelfAdmin(info))
                {
                    return false;
                }

                foreach (BaseMessage message in viewModel.SelectedList)
                {
                    if (message.GlobalID < 1 || message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DELETE)
                        return false;
                }
            }
            catch (Exception)
            {
                // 일단 무시
            }
            return true;
        }
        /// <summary>
        /// Sets the confirm button label to the localized action name, a space and the selection
        /// count; for example, three messages in forward mode show the forward label followed by "
        /// 3". Unknown types leave the label unchanged.
        /// </summary>
        private void SetMultiBtnTitle()
        {
            switch (viewModel.ShowCheckType)
            {
                // Kanban, post and album (3, 4 and 6) share the save label.
                case 2:
                    viewModel.MultiBtnTitle = App.Current.Resources[TranslateKey.FORWARD_WITH_COUNT].ToString() + " " + viewModel.SelectedList.Count.ToString() + "";
                    break;
                case 1:
                    viewModel.MultiBtnTitle = App.Current.Resources[TranslateKey.DELETE_WITH_COUNT].ToString() + " " + viewModel.SelectedList.Count.ToString() + "";
                    break;
                case 3:
                case 4:
                case 6:
                    viewModel.MultiBtnTitle = App.Current.Resources[TranslateKey.SAVE_WITH_COUNT].ToString() + " " + viewModel.SelectedList.Count.ToString() + "";
                    break;
                case 5:
                    viewModel.MultiBtnTitle = App.Current.Resources[TranslateKey.COPY_WITH_COUNT].ToString() + " " + viewModel.SelectedList.Count.ToString() + "";
                    break;
            }
        }

        /// <summary>
        /// Enters multi-select mode with the given action type. If a starting message is given, it
        /// is ticked first.
        /// </summary>
        private void SetShowType(BaseMessage msg, int showCheckType)
        {
            // Starts with an empty selection, so no earlier selection carries into the new mode.
            viewModel.SelectedList.Clear();
            bool isNotFist = true;
            if (msg != null)
            {
                msg.IsChecked = true;
                // If the starting message is part of a drawn selection, every drawn-selected
                // message in the chat is ticked as well.
                if (msg.IsDrawSelected)
                {
                    isNotFist = true;
                    for (int i = 0; i < viewModel.Messages.Count; i++)
                    {
                        if (viewModel.Messages[i].IsDrawSelected)
                        {
                            viewModel.Messages[i].IsChecked = true;
                        }
                    }
                }
            }

            // The type is set before the label is built, because SetMultiBtnTitle chooses its
            // label from ShowCheckType.
            viewModel.ShowCheckType = showCheckType;
            viewModel.ShowCheck = true;

            SetMultiBtnTitle();
            CheckUnselectAll(null, isNotFist);
        }

        /// <summary>
        /// Asks the user to confirm an admin delete of one message. The dialog's second button
        /// deletes the message, and the first only closes it.
        /// </summary>
        private void ShowAdminDeleteConfirmDialog(BaseMessage msg)
        {
            CustomDialog dialog = new CustomDialog
            {
                DialogMessage = App.Current.Resources[TranslateKey.MSG_ADMIN_DELETE_CONFIRM].ToString(),
                Button1Label = App.Current.Resources[TranslateKey.CLOSE].ToString(),
                Button2Label = App.Current.Resources[TranslateKey.DELETE].ToString(),
                Button2Click = new RoutedEventHandler((object obj, RoutedEventArgs e) =>
                {
                    // Both true flags are passed to MenuDelete on the admin delete path; this code
                    // does not show their meaning.
                    viewModel.MenuDelete(msg, true, true);
                }),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            // The dialog is owned by the window that holds this control, so CenterOwner places it
            // over that window.
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            // ShowDialog is modal, so this call blocks until the dialog closes.
            dialog.ShowDialog();
        }
    }
