/*
 * Shows MainChat's dialogs, builds its message context menu items, plays voice messages, handles
 * @-mentions in the chat box and runs its single-window mode. Voice playback shares playingItem,
 * playDuration, soundPlayer and playCountTimer: PlayVoice starts the player and the timer, the
 * timer copies the position into the message, and StopVoice, also called on MediaEnded, resets all
 * of them. @-mentions share viewModel.UseAtSign and AtStartPointer between the text-input,
 * selection and pick handlers, and talk to the member list through WeakReferenceMessenger. Most
 * dialogs read their texts from Application.Current.Resources and go through ShowInfoDialog.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat members its other pieces call and no piece holds: dialogs, menu items, voice playing, single window.
    /// </summary>
    public partial class MainChat
    {
        #region single window

        public void SetSingleWindow(Contact contact, GroupInfo groupInfo, int type, long searchId)
        {
            // The single-window flag is set here, before the view model is switched to the given
            // chat.
            SingleWindow = 2;
            viewModel.SetSingleWindow(contact, groupInfo, type, searchId);
        }

        public void ScorllToSearch(long searchId)
        {
            // Nothing is scrolled when no room is open.
            CompoundChatRoom room = viewModel.GetLastroom();
            if (room != null)
            {
                viewModel.ScrollToMessage(searchId, room.Type == 1, true);
            }
        }

        private void ChatroomTitle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the title does nothing without a current room.
            CompoundChatRoom chatRoom = viewModel.GetLastroom();
            if (chatRoom == null)
            {
                return;
            }
            // A room with a contact opens the chat settings. Otherwise a room with group info
            // opens the group editor, and DataManager decides whether the user is an admin of that
            // group.
            if (chatRoom.ChatRoom != null && chatRoom.ChatRoom.Contact != null)
            {
                ShowChatRoomSettingWindow(chatRoom.ChatRoom);
            }
            else if (chatRoom.GroupInfo != null)
            {
                ShowEditGroupWindow(chatRoom.GroupInfo, DataManager.GetInstance().CheckIsSelfAdmin(chatRoom.GroupInfo));
            }
        }

        private void ShowEditGroupWindow(GroupInfo groupInfo, bool isAdmin, int tab = -1)
        {
            AnonymousSetting settingWindow = AnonymousSetting.GetInstance(groupInfo);
            settingWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The default tab of -1, like any negative value, leaves the window's selected tab as
            // it is. The selection is queued through DispatcherUtil, not set directly.
            if (tab >= 0)
            {
                DispatcherUtil.BeginInvoke(new Action(() => {
                    settingWindow.MainTab.SelectedIndex = tab;
                }), 0);
            }
            settingWindow.ShowWindow();
        }

        #endregion

        #region dialogs

        private void ShowServiceErrorDialog(string Msg = "")
        {
            // A non-empty Msg is shown in parentheses as the subtitle, so "timeout" becomes
            // "(timeout)". An empty Msg gives an empty subtitle.
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = Msg != "" ? "(" + Msg + ")" : ""
            };
            // The owner is set so that CenterOwner centers the dialog on the window that holds
            // this view. ShowDialog blocks until the dialog is closed.
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
        }

        private void ShowErrorDialog(string context = "")
        {
            // Forwards to the service error dialog, so the context is shown as its parenthesised
            // subtitle.
            ShowServiceErrorDialog(context);
        }

        private void ShowBlockedDialog()
        {
            ShowInfoDialog(Application.Current.Resources["dialog_title_blocked"].ToString(), Application.Current.Resources["dialog_content_blocked_contact"].ToString());
        }

        private void ShowBlockedGroupDialog()
        {
            ShowInfoDialog(Application.Current.Resources["dialog_title_blocked"].ToString(), Application.Current.Resources["dialog_content_blocked_group"].ToString());
        }

        private void ShowBlockPrivateChatDialog()
        {
            ShowInfoDialog("", Application.Current.Resources["dialog_content_block_private_chat"].ToString());
        }

        private void ShowVoiceErrorDialog()
        {
            ShowInfoDialog(Application.Current.Resources["str_dialog_title_message"].ToString(), Application.Current.Resources["dialog_content_voice_error"].ToString());
        }

        private void ShowUnactivatedDialog()
        {
            ShowInfoDialog(Application.Current.Resources["str_dialog_title_message"].ToString(), Application.Current.Resources["dialog_content_unactivated"].ToString());
        }

        private void ShowBroadcastLimitDialog(int limit)
        {
            // The limit fills the resource string's format placeholder.
            ShowInfoDialog(Application.Current.Resources["str_dialog_title_message"].ToString(), string.Format(Application.Current.Resources["dialog_content_broadcast_limit"].ToString(), limit));
        }

        private void ShowCantScheduleDialog()
        {
            ShowInfoDialog(Application.Current.Resources["str_dialog_title_message"].ToString(), Application.Current.Resources["dialog_content_cant_schedule"].ToString());
        }

        private void ShowNoPermissionDialog()
        {
            ShowInfoDialog(Application.Current.Resources["str_dialog_title_message"].ToString(), Application.Current.Resources["dialog_content_no_permission"].ToString());
        }

        private void ShowQrCodeOffDialog()
        {
            ShowInfoDialog(Application.Current.Resources["str_dialog_title_message"].ToString(), Application.Current.Resources["dialog_content_qrcode_off"].ToString());
        }

        private void ShowCusBan()
        {
            ShowInfoDialog(Application.Current.Resources["dialog_title_cus_ban"].ToString(), Application.Current.Resources["dialog_content_cus_ban"].ToString());
        }

        private void ShowTryTooMuchDialog()
        {
            ShowInfoDialog(Application.Current.Resources["str_dialog_title_message"].ToString(), Application.Current.Resources["dialog_content_try_too_much"].ToString());
        }

        private void ShowHCaptchaVerifyWindow()
        {
            VerifyWindow window = new VerifyWindow();
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowDialog();

            // The stranger is added only when the verify window returned a non-empty response.
            // Closing it without a response adds no one.
            if (window.HCaptchaResponse.Length > 0)
            {
                viewModel.AddStranger(window.HCaptchaResponse);
            }
        }

        #endregion

        #region @ mention

        private void AtSignTextHandle(Contact contact)
        {
            string useText = textBoxChatRoom.Text;
            // Keeps the text up to and including the last '@' and replaces what follows with the
            // contact's display name and a space. For example, "hi @jo" with the name "John"
            // becomes "hi @John ".
            useText = useText.Substring(0, useText.LastIndexOf('@') + 1) + contact.GetDisplayNameForOther() + " ";
            textBoxChatRoom.Text = useText;
            // The inserted name and the contact go into AtNames and MentionList, which hold the
            // mentions the message will carry.
            AtNames.Add(contact.GetDisplayNameForOther());
            MentionList.Add(contact);
            // Resetting to -1 ends mention tracking, so the selection handler stops watching the
            // caret.
            AtStartPointer = -1;
            textBoxChatRoom.Focus();
            // The caret is put after the inserted space, so typing continues after the mention.
            textBoxChatRoom.Select(useText.Length, 0);
        }

        // an @ typed in a group's chat box opens the member list (AtStartPointer -2: TextChanged keeps where the name starts), what
        // follows it filters the list, as KanbanCardWindow's box does
        private void textBoxChatRoom_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // Mentions work only in group rooms. In a contact chat, or with no room open,
                // typing is left alone.
                GroupInfo groupInfo = viewModel.GetLastroom()?.GroupInfo;
                if (groupInfo == null)
                {
                    return;
                }

                // Only the first '@' opens mention mode. An '@' typed while the mode is on goes to
                // the filtering branch below.
                if (!viewModel.UseAtSign && e.Text == ConstantUtil.AT)
                {
                    viewModel.UseAtSign = true;
                    AtStartPointer = -2;
                    WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel.AtSignAction
                    {
                        Type = AtSignMemberListViewModel.AtSignActionType.LoadData,
                        Param = groupInfo
                    });
                }
                else if (viewModel.UseAtSign)
                {
                    // PreviewTextInput runs before the character is inserted, so the text typed
                    // before the caret is joined with e.Text to get the box as it will read.
                    string text = textBoxChatRoom.Text.Substring(0, textBoxChatRoom.SelectionStart) + e.Text;
                    // The typed text is still part of a name while its last '@' comes after its
                    // last space. For "hi @jo" the filter is "jo". For "hi @jo " the space ends
                    // mention mode without picking anyone.
                    if (text.LastIndexOf('@') > text.LastIndexOf(' '))
                    {
                        WeakReferenceMessenger.Default.Send(new AtSignMemberListViewModel.AtSignAction
                        {
                            Type = AtSignMemberListViewModel.AtSignActionType.LoadWithFilter,
                            Param = groupInfo,
                            Text = text.Substring(text.LastIndexOf('@') + 1)
                        });
                    }
                    else
                    {
                        viewModel.UseAtSign = false;
                    }
                }
            }
            catch (Exception edx)
            {
                // Errors are only logged, so typing is never blocked by a failure in the mention
                // handling.
                LogUtil.GetInstance().Debug(typeof(MainChat), "textBoxChatRoom_PreviewTextInput is error: " + edx.Message);
            }
        }

        private void TextBoxChatRoom_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Moving the caret before the mention's start cancels the mention. This applies only
            // once the start is known (AtStartPointer >= 0), not in the pending state -2 or the
            // idle state -1.
            if (viewModel != null && viewModel.UseAtSign && AtStartPointer >= 0 && textBoxChatRoom.SelectionStart < AtStartPointer)
            {
                viewModel.UseAtSign = false;
                AtStartPointer = -1;
            }
        }

        #endregion

        #region voice

        private void PlayVoice(BaseMessage message, string path, long duration)
        {
            // "same" has to be computed before StopVoice, because StopVoice clears playingItem.
            // Clicking the message that is playing therefore only stops it, and the click works as
            // a toggle.
            bool same = playingItem != null && playingItem.ID == message.ID;
            StopVoice();
            if (same)
            {
                return;
            }
            playingItem = message;
            // totalDuration is kept from the caller's value. The elapsed time is then read from
            // the player's position by the timer.
            totalDuration = duration;
            playDuration = 0;
            soundPlayer.Open(new Uri(path));
            soundPlayer.Play();
            message.VoicePlaying = true;
            message.PlayDuration = 0;
            // From here on, the timer copies the elapsed playing time into the message.
            playCountTimer.Start();
        }

        private void StopVoice()
        {
            // The timer is stopped first, so a tick cannot write a position after the player has
            // closed.
            playCountTimer.Stop();
            soundPlayer?.Stop();
            soundPlayer?.Close();
            // Clears the playing flag and the elapsed seconds of the message that was playing, so
            // its display goes back to the idle state.
            if (playingItem != null)
            {
                playingItem.VoicePlaying = false;
                playingItem.PlayDuration = 0;
            }
            playingItem = null;
            playDuration = 0;
        }

        private void SetPlayingVoice(BaseMessage message)
        {
            // Marks a message as the playing one and restores its elapsed seconds from
            // playDuration. It does not touch soundPlayer or the timer. For example, 2500 ms gives
            // 2.
            playingItem = message;
            message.VoicePlaying = true;
            message.PlayDuration = (int)(playDuration / 1000);
        }

        private void SoundPlayer_MediaEnded(object sender, EventArgs e)
        {
            // When playback ends by itself, the same reset runs as for a manual stop.
            StopVoice();
        }

        private void PlayCountTimer_Tick(object sender, EventArgs e)
        {
            // With nothing playing, the timer stops itself instead of ticking on.
            if (playingItem == null)
            {
                playCountTimer.Stop();
                return;
            }
            // The position is whole milliseconds, and the message shows whole seconds. For
            // example, 4999 ms shows as 4.
            playDuration = (long)soundPlayer.Position.TotalMilliseconds;
            playingItem.PlayDuration = (int)(playDuration / 1000);
        }

        #endregion

        #region message menu

        private void AddMenuCopy(ContextMenu menu, BaseMessage msg, string strCopy)
        {
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                // Messages that carry a file go through AddToClipboard. Other messages copy text:
                // strCopy when it is non-empty, else the message's display text. A message with no
                // file and a null Msg copies nothing.
                if (CheckHaveFile(msg))
                {
                    AddToClipboard(msg);
                }
                else if (msg.Msg != null)
                {
                    Clipboard.SetDataObject(strCopy != "" ? strCopy : GetDisplayMessage(msg));
                }
            };
            menuItem.Header = Application.Current.Resources["menu_copy"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuCopyMsg(ContextMenu menu, BaseMessage msg)
        {
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                CopyToClipboard(new List<BaseMessage> { msg });
            };
            menuItem.Header = Application.Current.Resources["menu_copy_msg"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuPost(ContextMenu menu, BaseMessage msg)
        {
            // The item is left out when the view model does not allow posts. AddMenuKanban works
            // the same way with CanKanban.
            if (!viewModel.CanCreatePost)
            {
                return;
            }
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                AddToPost(new List<BaseMessage> { msg });
            };
            menuItem.Header = Application.Current.Resources["menu_add_post"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuKanban(ContextMenu menu, BaseMessage msg)
        {
            if (!viewModel.CanKanban)
            {
                return;
            }
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                AddToKanban(new List<BaseMessage> { msg });
            };
            menuItem.Header = Application.Current.Resources["menu_add_kanban"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuAlbum(ContextMenu menu, BaseMessage msg)
        {
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                AddToAlbum(new List<BaseMessage> { msg });
            };
            menuItem.Header = Application.Current.Resources["menu_add_album"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuReminder(ContextMenu menu, BaseMessage msg)
        {
            // Messages without a positive GlobalID get no reminder item, because the reminder
            // window is opened for that id.
            if (msg.GlobalID <= 0)
            {
                return;
            }
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                RemindWindow remindWindow = new RemindWindow(true, GetTopic(), msg.GlobalID);
                remindWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                remindWindow.Owner = DialogUtil.FindOwnerWindow(this);
                remindWindow.ShowDialog();
            };
            menuItem.Header = Application.Current.Resources["menu_reminder"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuToSaveBox(ContextMenu menu, BaseMessage msg)
        {
            if (!EnableSaveToSafeBox(msg))
            {
                return;
            }
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                // The safe-box item is added only when EnableSaveToSafeBox accepts the message.
                KeepManager.GetInstance().SaveToSafeBox(msg, DialogUtil.FindOwnerWindow(this));
            };
            menuItem.Header = Application.Current.Resources["menu_save_to_safebox"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuSaveAs(ContextMenu menu, BaseMessage msg)
        {
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                DoSaveAs(msg, true, false);
            };
            menuItem.Header = Application.Current.Resources["menu_save_as"].ToString();
            menu.Items.Add(menuItem);
        }

        private void AddMenuResend(ContextMenu menu, BaseMessage msg)
        {
            var menuItem = new MenuItem();
            menuItem.Click += (object sender, RoutedEventArgs e) =>
            {
                viewModel.ResentMessage(msg);
            };
            menuItem.Header = Application.Current.Resources["menu_resend"].ToString();
            menu.Items.Add(menuItem);
        }

        private void BanGroupMemberToSpeak(GroupInfo groupInfo, string accountName)
        {
            ChangeGroupMemberToSpeak(groupInfo, accountName, true);
        }

        private void ApproveGroupMemberToSpeak(GroupInfo groupInfo, string accountName)
        {
            ChangeGroupMemberToSpeak(groupInfo, accountName, false);
        }

        private void ChangeGroupMemberToSpeak(GroupInfo groupInfo, string accountName, bool ban)
        {
            // The request takes a JSON array of account names, and here it holds only one.
            JsonArray jArray = new JsonArray();
            jArray.Add(accountName);
            AccountManager.OnRequestSuccessHandler onSuccess = data =>
            {
                JsonObject response = data as JsonObject;
                // Only status 1 counts as success. A missing status reads as 0 and shows the error
                // dialog.
                if (CommonUtil.GetIntFromJson(response, "status", 0) == 1)
                {
                    // On success, the local group info is updated first, then the chatroom data is
                    // fetched again and the ban change is dispatched through MqttEvent.
                    groupInfo.SetIsBanned(accountName, ban, null);
                    GetMessageManager.GetInstance().GetChatroomData(groupInfo.ID + "");
                    Mqtt.Event.MqttEvent.GetInstance().DispatchChangeBanStatus(groupInfo.ID, accountName, ban, null);
                }
                else
                {
                    // Error dialogs from the request callbacks are queued through
                    // DispatcherUtil.BeginInvoke instead of being shown directly.
                    DispatcherUtil.BeginInvoke(() => { ShowServiceErrorDialog(""); });
                }
            };
            AccountManager.OnRequestFailHandler onFail = error =>
            {
                DispatcherUtil.BeginInvoke(() => { ShowServiceErrorDialog(""); });
            };
            // The ban flag chooses the endpoint and is the same value passed to SetIsBanned on
            // success.
            if (ban)
            {
                AccountManager.GetInstance().BanGroupMemberToSpeak(onSuccess, onFail, DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token), groupInfo.ID, jArray, viewModel.IsAnonymous);
            }
            else
            {
                AccountManager.GetInstance().ApproveGroupMemberToSpeak(onSuccess, onFail, DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token), groupInfo.ID, jArray, viewModel.IsAnonymous);
            }
        }

        #endregion
    }
}
