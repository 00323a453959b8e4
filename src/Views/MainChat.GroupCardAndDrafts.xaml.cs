/*
 * Handles several behaviours of the MainChat control: opening a scanned QR token as a group card,
 * contact card or info dialog; saving the draft input after typing pauses; and checking messages
 * in multi-select with a limit set by the selection mode. GetQRCodeInfo asks AccountManager about
 * the token and receives its result in callbacks, and the UI actions those callbacks take are
 * posted through DispatcherUtil.BeginInvoke. Any result the success handler does not consume, and
 * any error, ends with the original URL being opened in the shell. CheckActionTimer_Tick reads the
 * flags checkSearchSticker and checkSaveDraft and the timestamp lastTextChanged. Once a typing
 * pause passes ten seconds it calls StartSaveDraftThread, which cancels the previous draft thread
 * before starting a new one that posts SaveInputText back to the UI. GetTopic maps a chat room to
 * its MQTT topic string from the group type or the account name prefix.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Data;
using LorraRex.Api.Account;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using System.Drawing;
using System.Drawing.Imaging;
using LorraRex.ViewModel;
using System.Web;
using System.Reflection.Metadata;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using System.Threading;
using System.ComponentModel;
using CefSharp;
using LorraRex.DB;
using LorraRex.Mqtt.Handler;
using Google.Apis.Calendar.v3.Data;
using Image = System.Windows.Controls.Image;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using TextResourcesKey = LorraRex.Util.ResourceKeys;
#pragma warning disable XFIU1919 // XML documentation comment for publicly visible type is malformed
namespace LorraRex.Views
#pragma warning restore XFIU1919 // XML documentation comment for publicly visible type is malformed
{
    ///
    /// MainChat.xaml에 대한 상호 작용 논리
    ///
    public partial class MainChat : UserControl, IDisposable, IRecipient<ViewModel.MainChatViewModel.MainChatAction>
    {
#pragma warning disable XFIU1919 // XML documentation comment for publicly visible type is malformed
        /// <summary>
        /// Sends qrToken with the current account id and stored token setting. The first lambda
        /// handles a response and the second handles an error. Every path in the response handler
        /// that does not return early falls through to the shell fallback after the switch, which
        /// the error handler also uses.
        /// </summary>
        private void GetQRCodeInfo(string qrToken, string oriUrl)
        {
            AccountManager.GetInstance().GetQRCodeInfo((object data) =>
            {
                var jsonObject = data as JsonObject;
                // Status 1 carries an info object whose type selects the card to show. The other
                // listed statuses only show a dialog, and any status matching no case goes
                // straight to the URL fallback.
                var status = CommonUtil.GetIntFromJson(jsonObject, LorraRex.Util.Constants.STATUS, 0);
                switch (status)
                {
                    case 1:
                        {
                            var info = CommonUtil.GetJsonObjectFromJson(jsonObject, LorraRex.Util.Constants.KEY_INFO);
                            var type = (int)info[LorraRex.Util.Constants.KEY_TYPE];
                            // Common groups, sub-groups and type 5 all open a group card. Common
                            // users and bots open a contact card instead.
                            if (type == (int)LorraRex.Util.ConstantUtil.QR_INFO_TYPE.CommonGroup || type == 5 || type == (int)LorraRex.Util.ConstantUtil.QR_INFO_TYPE.SubGroup)
                            {
                                var groupId = (long)info[LorraRex.Util.Constant.ID];
                                var groupName = CommonUtil.GetStringFromJson(info, LorraRex.Util.ConstantUtil.GROUP_NAME, "");
                                // A null introduction becomes an empty string, so the group card
                                // always receives text.
                                var groupIntroduction = info[LorraRex.DB.DBSchema.GROUP_INFO_INTRODUCTION] == null ? "" : CommonUtil.GetStringFromJson(info, LorraRex.DB.DBSchema.GROUP_INFO_INTRODUCTION, "");
                                var groupMemberCount = (int)info[LorraRex.Util.Constants.ChatRoom.MEMBER_COUNT];
                                var groupPhoto = info[LorraRex.DB.DBSchema.GROUP_INFO_PHOTO_KEY].ToString();

                                // Read before posting to the dispatcher. It is null when
                                // DataManager has no entry for the group, and that null decides
                                // which sub-group branch runs below.
                                var groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);

                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    // Sub-groups use the SimpleSubGroup overload of
                                    // GroupCardWindow.GetInstance. Every other group type goes
                                    // through ShowGroupCard, which also receives the QR token and
                                    // type.
                                    if (type == (int)LorraRex.Util.ConstantUtil.QR_INFO_TYPE.SubGroup)
                                    {
                                        var messageId = CommonUtil.GetLongFromJson(info, LorraRex.Util.ConstantUtil.MESSAGE_LAST_MESSAGE_ID);
                                        var chatroomId = CommonUtil.GetStringFromJson(info, LorraRex.Util.Constants.MqttMessage.CHATROOM_ID);

                                        // For a known group, the name, privacy, favourite and
                                        // official flags come from the local GroupInfo, and the
                                        // card opens at its MainChatroomId with an empty string.
                                        // For an unknown group, the name comes from the QR info,
                                        // those flags are false, and the message id and chatroom
                                        // id come from the response.
                                        if (groupInfo != null)
                                        {
                                            var subGroup = new SimpleSubGroup(groupId, groupMemberCount, groupInfo.GroupName, groupPhoto, false, groupInfo != null, groupInfo.IsPrivate, groupInfo.Favorite, 0, groupInfo.IsOfficial == 1);
                                            var groupCardWindow = GroupCardWindow.GetInstance(groupInfo, subGroup, groupInfo.MainChatroomId, "");

                                            groupCardWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                            // The owner is resolved from this control, so
                                            // CenterOwner places the card over the window that
                                            // contains the chat.
                                            groupCardWindow.Owner = DialogUtil.FindOwnerWindow(this);

                                            groupCardWindow.ShowWindow();
                                        }
                                        else
                                        {
                                            var subGroup = new SimpleSubGroup(groupId, groupMemberCount, groupName, groupPhoto, false, groupInfo != null, false, false, 0, false);
                                            var groupCardWindow = GroupCardWindow.GetInstance(groupInfo, subGroup, messageId, chatroomId);

                                            groupCardWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                            groupCardWindow.Owner = DialogUtil.FindOwnerWindow(this);


                                            groupCardWindow.ShowWindow();
                                        }
                                    }
                                    else
                                    {
                                        // ShowGroupCard posts to the dispatcher again, so this
                                        // card opens on a later dispatcher pass than the sub-group
                                        // cards.
                                        ShowGroupCard(groupInfo, groupId, groupName, groupIntroduction, groupMemberCount, groupPhoto, qrToken, type);
                                    }
                                }, 0);

                                // Returning here skips the URL fallback that runs after the
                                // switch.
                                return;
                            }
                            else if (type == (int)LorraRex.Util.ConstantUtil.QR_INFO_TYPE.CommonUser)
                            {
                                var mateAccountID = (long)info[LorraRex.Util.Constant.ID];
                                var mateAccountName = CommonUtil.GetStringFromJson(info, LorraRex.Util.Constant.KEY_USER, "");
                                // A missing name or the signed-in account's own name skips the
                                // card and reaches the break below. Scanning your own QR code
                                // therefore opens oriUrl instead.
                                if (mateAccountName != string.Empty && mateAccountName != DataManager.GetInstance().GetAccount())
                                {
                                    var mate = DataManager.GetInstance().GetContact(mateAccountName);

                                    // A contact not held by DataManager is created through
                                    // DBManager, using the KEY_USER value both as the account name
                                    // and as the second name argument.
                                    if (mate == null)
                                        mate = DBManager.GetInstance().AddContact(mateAccountName, CommonUtil.GetStringFromJson(info, LorraRex.Util.Constant.KEY_USER, ""), mateAccountID, "");

                                    // Only a changed photo key triggers work. The key is written
                                    // to the contact and the database before the cached thumbnail
                                    // is replaced, so the download task receives the new key.
                                    if (!ProfileHandler.IsSamePhotoKey(CommonUtil.GetStringFromJson(info, LorraRex.DB.DBSchema.GROUP_INFO_PHOTO_KEY, ""), mate.PhotoKey))
                                    {
                                        mate.PhotoKey = CommonUtil.GetStringFromJson(info, LorraRex.DB.DBSchema.GROUP_INFO_PHOTO_KEY, "");
                                        DBManager.GetInstance().UpdatePhotoKey(mate, mate.PhotoKey);

                                        //기존 썸네일지우기
                                        HeadPortraitUtil.GetInstance().DeleteThumb(mate.AccountName);
                                        //다운로드 요청
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(mate.AccountName, mate.PhotoKey);

                                    }

                                    // The status message is written to the database only when it
                                    // differs, so rescanning an unchanged profile causes no write.
                                    if (CommonUtil.GetStringFromJson(info, LorraRex.DB.DBSchema.CONTACT_STATUS_MESSAGE, "") != mate.StatusMessage)
                                    {
                                        mate.StatusMessage = CommonUtil.GetStringFromJson(info, LorraRex.DB.DBSchema.CONTACT_STATUS_MESSAGE, "");
                                        DBManager.GetInstance().UpdateStatusMessage(mate, mate.StatusMessage);
                                    }

                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        // The mouse position is converted to screen coordinates
                                        // inside the posted callback, because PointToScreen needs
                                        // the UI thread. The card is placed at the pointer's
                                        // position when the callback runs.
                                        WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction() { 
                                                                                                            Type = NewMvvmAction.MainMenuActionType.ShowContactCard,
                                                                                                            Param = mate,
                                                                                                            Param2 = PointToScreen(System.Windows.Input.Mouse.GetPosition(this)),
                                                                                                            Param3 = (int)LorraRex.Util.ConstantUtil.QR_INFO_TYPE.CommonUser});
                                    }, 0);

                                    return;
                                }
                            }
                            else if (type == (int)LorraRex.Util.ConstantUtil.QR_INFO_TYPE.Bot)
                            {
                                var mateAccountID = (long)info[LorraRex.Util.Constant.ID];
                                // Bot contacts are keyed by BotPrefix plus the GROUP_NAME value.
                                // This is the same form GetTopic tests with StartsWith to choose
                                // the bot topic.
                                var mateAccountName = LorraRex.Util.Constants.BotPrefix + CommonUtil.GetStringFromJson(info, LorraRex.Util.ConstantUtil.GROUP_NAME, "");
                                if (mateAccountName != string.Empty)
                                {
                                    var mate = DataManager.GetInstance().GetContact(mateAccountName);

                                    if (mate == null)
                                        mate = DBManager.GetInstance().AddContact(mateAccountName, CommonUtil.GetStringFromJson(info, LorraRex.Util.ConstantUtil.GROUP_NAME, ""), mateAccountID, "");

                                    if (!ProfileHandler.IsSamePhotoKey(CommonUtil.GetStringFromJson(info, LorraRex.DB.DBSchema.GROUP_INFO_PHOTO_KEY, ""), mate.PhotoKey))
                                    {
                                        mate.PhotoKey = CommonUtil.GetStringFromJson(info, LorraRex.DB.DBSchema.GROUP_INFO_PHOTO_KEY, "");
                                        DBManager.GetInstance().UpdatePhotoKey(mate, mate.PhotoKey);

                                        //기존 썸네일지우기
                                        HeadPortraitUtil.GetInstance().DeleteThumb(mate.AccountName);
                                        //다운로드 요청
                                        HeadPortraitUtil.GetInstance().AddDownloadTask(mate.AccountName, mate.PhotoKey);

                                    }

                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        // Bots are announced with the same ShowContactCard action
                                        // and CommonUser type as ordinary users.
                                        WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction()
                                        {
                                            Type = NewMvvmAction.MainMenuActionType.ShowContactCard,
                                            Param = mate,
                                            Param2 = PointToScreen(System.Windows.Input.Mouse.GetPosition(this)),
                                            Param3 = (int)LorraRex.Util.ConstantUtil.QR_INFO_TYPE.CommonUser
                                        });
                                    }, 0);

                                    return;
                                }
                            }

                            // Reached when the type matches no branch or the user name check
                            // fails. Control then continues to the URL fallback.
                            break;
                        }
                    case 56: //Auto confirm 그룹 qr 코드 채팅방
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                ShowInfoDialog(LanguageUtil.GetString(TextResourcesKey.Info), ((string)(Application.Current.Resources[TextResourcesKey.EndAvailablePeriodGroup])), 1);
                            }, 0);
                            return;
                        }
                    case 57: //공개 그룹 if Member Public is false
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                ShowInfoDialog(((string)(Application.Current.Resources[TextResourcesKey.Notice])), ((string)(Application.Current.Resources[TextResourcesKey.CantParticipatePublicGroup])), 0);
                            }, 0);
                            return;
                        }
                    // Both not-found codes show the same service error dialog and skip the URL
                    // fallback.
                    case (int)LorraRex.Api.Account.AccountConstants.Note.NOT_FOUND:
                    case (int)LorraRex.Util.Constants.HttpResponseCode.QR_CODE_NOT_EXIST:
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                ShowServiceErrorDialog(LanguageUtil.GetString(TextResourcesKey.Confirm));
                            }, 0);
                            return;
                        }
                    case (int)LorraRex.Util.Constants.HttpResponseCode.QR_CODE_WRONG: //프로필과 그룹을 제외한 타입 클릭 (빽 솔루션 채팅방 타입 클릭)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                ShowInfoDialog(LanguageUtil.GetString(TextResourcesKey.Notice), ((string)(Application.Current.Resources[TextResourcesKey.BackSolutionQRCode])), 1);
                            }, 0);
                            return;
                        }
                }

                // Exceptions from starting the process are logged only, so a failed launch leaves
                // no visible error.
                try
                {
                    if (CommonUtil.IsValidUrl(oriUrl))
                    {
                        Process.Start(new ProcessStartInfo(oriUrl) { UseShellExecute = true });
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(MainChat), "Process Start Exception " + exception.Message);
                }
            }, e =>
            {

                try
                {
                    if (CommonUtil.IsValidUrl(oriUrl))
                    {
                        Process.Start(new ProcessStartInfo(oriUrl) { UseShellExecute = true });
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(MainChat), "Process Start Exception " + exception.Message);
                }
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), qrToken);
        }

        //채팅방 그룹정보 카드 보여줌
        private void ShowGroupCard(GroupInfo groupInfo, long groupId, string title, string introduction, int memberCount, string photo, string qrCodeToken, int type)
        {
            // Posts to the dispatcher so the window is created on the UI thread even when this
            // method is called from a callback.
            DispatcherUtil.BeginInvoke(() =>
            {
                var groupCardWindow = GroupCardWindow.GetInstance(groupInfo, groupId, title, introduction, memberCount, photo, qrCodeToken, type);

                groupCardWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                groupCardWindow.Owner = DialogUtil.FindOwnerWindow(this);
                groupCardWindow.ShowWindow();
            }, 0);

        }

        /// 
        /// Clears the chat.
        /// 
        public void ClearChat()
        {
            // Clears the bound message list before the view model is disposed.
            viewModel.Messages.Clear();
            viewModel.Dispose();
        }

        private void ListMember_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The click does something only when the last room is a group and the view model is in
            // its ToBeConfirm state. In every other case it does nothing.
            var room = viewModel.GetLastroom();
            if (room != null && room.GroupInfo != null)
            {
                var group = room.GroupInfo;

                if (viewModel.ToBeConfirm)
                {
                    WeakReferenceMessenger.Default.Send(new NewMvvmAction.MainMenuAction()
                    {
                        Type = NewMvvmAction.MainMenuActionType.ShowGroupCardWithoutMe,
                        Param = group
                    });
                }
            }
        }
        /// 
        /// 임시 메시지 저장 쓰레드 중단
        /// 
        public void CancelSaveDraftThread()
        {
            // Cancelling the token stops a thread that has not yet passed its cancellation check.
            // This method does not wait for the thread, and the references are dropped right away.
            _saveDraftCts?.Cancel();
            _saveDraftCts = null;
            SaveDraftThread = null;
        }

        /// 
        /// 임시 메시지 저장을 위한 쓰레드 시작
        /// 
        public void StartSaveDraftThread()
        {
            // Cancelling first ensures only the newest thread holds a live token.
            CancelSaveDraftThread();

            _saveDraftCts = new CancellationTokenSource();
            var ct = _saveDraftCts.Token;

            // The token is captured in a local variable, so the lambda keeps its own token even
            // after _saveDraftCts is replaced or set to null.
            SaveDraftThread = new Thread(() => SaveDraft(ct));
            // A background thread does not keep the process alive when the application exits.
            SaveDraftThread.IsBackground = true;
            SaveDraftThread.Start();
        }

        /// 
        /// 마지막 입력 후 10초가 지난 메시지를 저장
        /// 
        private void SaveDraft(CancellationToken ct)
        {
            try
            {
                // Cancellation is checked only once, before posting. A save that has already been
                // posted still runs, but only while the view model is active.
                if (ct.IsCancellationRequested) return;
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (viewModel != null && viewModel.IsActive)
                    {
                        SaveInputText(viewModel.GetLastroom());
                    }
                }, 0);
            }
            catch (Exception e) { }
        }

        private void CheckActionTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The flag is cleared before the search, so each request is handled on exactly one
                // tick.
                if (checkSearchSticker) //메시지 추천상태
                {
                    checkSearchSticker = false;
                    var text = textBoxChatRoom.Text;
                    viewModel.StartSearchSticker(text);
                }

                if (checkSaveDraft) //임시메시지 저장상태
                {
                    var time = TimeUtil.GetCurrentMilliseconds();
                    // For example, with lastTextChanged at 1,000,000 ms, a tick at 1,010,001 saves
                    // (difference 10,001) and a tick at 1,010,000 does not. The first condition
                    // rejects a current time earlier than the last change.
                    if (time > lastTextChanged && time - lastTextChanged > 10 * 1000)
                    {
                        // Clearing the flag makes one pause produce one save until the flag is set
                        // again.
                        checkSaveDraft = false;
                        StartSaveDraftThread();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void StartCheckActionTimer()
        {
            // A running timer is left untouched. Removing the handler before adding it keeps
            // restarts from registering CheckActionTimer_Tick twice.
            if (!checkActionTimer.IsEnabled)
            {
                //틱 이벤트 중복 개체 클라이언트로 등록을 막기 위해 등록전 이벤트를 취소
                checkActionTimer.Tick -= CheckActionTimer_Tick;
                checkActionTimer.Tick += CheckActionTimer_Tick;
                checkActionTimer.Start();
            }
        }

        private void Grid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            //10. 이모티콘검색 검색어 바뀌면 gif주소값도 바뀜. 이전 이모티콘 이미지 남기기
            try
            {
                var oldData = e.OldValue as BaseMessage;
                var newData = e.NewValue as BaseMessage;

                // The swap happens only when the container moves from one BaseMessage to another
                // and the old one had a non-empty BindingGifUrl. A null BindingGifUrl on the old
                // item throws inside the try, and the new item is then left unchanged.
                if (oldData != null && newData != null && !oldData.BindingGifUrl.Equals(""))
                {
                    newData.BindingGifUrl = newData.GifUrl;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the given room, or the view model's last room when none is passed.
        /// </summary>
        private string GetTopic(CompoundChatRoom? room = null)
        {
            CompoundChatRoom? cr;
            if (room != null)
            {
                cr = room;
            }
            else
            {
                cr = viewModel.GetLastroom();
            }

            string topic = "";

            if (cr.IsGroup == 1)
            {
                // Groups with GroupType 1 get the anonymous topic and all other groups get the
                // group messagebox topic, both formatted with the group ID.
                topic = cr.GroupInfo.GroupType == 1 ? string.Format(LorraRex.Mqtt.MqttTopics.TOPIC_ANONYMOUS, cr.GroupInfo.ID) : string.Format(LorraRex.Mqtt.MqttTopics.TOPIC_GROUP_MESSAGEBOX, cr.GroupInfo.ID);
            }
            else
            {
                var accountName = cr.ChatRoom.AccountName;
                if (accountName.StartsWith(LorraRex.Util.COSNT.ChatInternalPrefix))
                {
                    // An internal account name is formatted with its first 12 characters removed.
                    // Bot names keep their prefix in the topic, and any other name is used as is.
                    topic = string.Format(LorraRex.Mqtt.MqttTopics.TOPIC_MESSAGEBOX, accountName.Substring(12));
                }
                else if (accountName.StartsWith(LorraRex.Util.Constants.BotPrefix))
                {
                    topic = string.Format(LorraRex.Mqtt.MqttTopics.TOPIC_BOT_MESSAGEBOX, accountName);
                }
                else
                {
                    topic = string.Format(LorraRex.Mqtt.MqttTopics.TOPIC_MESSAGEBOX, accountName);
                }
            }

            return topic;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The limit is 100 by default, 10 for calendar create or reserve, and 50 for calendar
            // share.
            var sendMsgCnt = 100;

            //일정 생성 or 예약발송은 10, 일정 공유는 50
            switch (viewModel.ShowCheckType)
            {
                case ViewModel.MainChatViewModel.CALENDAR_CREATE:
                case ViewModel.MainChatViewModel.CALENDAR_RESERVE:
                    sendMsgCnt = 10;
                    break;
                case ViewModel.MainChatViewModel.CALENDAR_SHARE:
                    sendMsgCnt = 50;
                    break;
            }

            var baseMsg = (sender as CheckBox).DataContext as BaseMessage;

            //체크 개수 초과
            if (viewModel.SelectedList.Count >= sendMsgCnt)
            {
                (sender as CheckBox).IsChecked = false;
                viewModel.AlertMsg = sendMsgCnt == 10 ? (string)Application.Current.Resources[TextResourcesKey.Maximum10CeckedMessage] : (string)Application.Current.Resources[TextResourcesKey.Maximum50CeckedMessage];
                (FindResource("Alert") as Storyboard).Begin();
            }
            //선택한 메시지가 만료됨
            else if (viewModel.ShowCheckType == ViewModel.MainChatViewModel.SHARE && IsForwardExpied(baseMsg.MsgType, baseMsg.ServerTime))
            {
                (sender as CheckBox).IsChecked = false;
                viewModel.AlertMsg = (string)Application.Current.Resources[TextResourcesKey.ExpiredMedia];
                (FindResource("Alert") as Storyboard).Begin();
            }
            //정상적으로 체크됨
            else
            {
                viewModel.SelectedList.Add(baseMsg);
                // The order is zero-based and follows check order, so the first message checked
                // gets 0 and the third gets 2.
                baseMsg.MultiSelectOrder = viewModel.SelectedList.Count - 1;
                SetMultiBtnTitle();

                //일정 멀티선택의 경우 사진,영상,음성의 그룹 메시지를 체크하면 모두 체크
                if (baseMsg is AlbumMediaData)
                {
                    // Album messages pass to the view model, which checks the rest of the group's
                    // messages.
                    viewModel.CheckAlbumMsgChecked(baseMsg as AlbumMediaData);
                }
            }
        }
    }
#pragma warning restore XFIU1919 // XML documentation comment for publicly visible type is malformed
}
