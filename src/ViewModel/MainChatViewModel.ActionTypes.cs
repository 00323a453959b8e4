/*
 * Covers the chat view model's note-type title, the action payload and enums it passes to the
 * view, and its reactions to contact and group changes. Blocking sends a request through
 * AccountManager. On success the result is written to the local database, caches and events; every
 * failure is raised as a ServiceError action through HandleMainchatAction. Album upload checks
 * walk Messages, and the room checks read lastRoom, the currently open room that these handlers
 * share.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using System.Windows.Threading;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using static LorraRex.Api.Account.AccountManager;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<MainMenuAction>, IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        private static Type classType = typeof(MainChatViewModel);

        public string CurrentNoteType
        {
            get
            {
                return currentNoteType;
            }
            set
            {
                // The title is only recomputed when the value really changes. Each branch reads a
                // string from application resources, so the three resource keys must exist; a
                // missing key yields null and ToString then throws.
                if (this.currentNoteType != value)
                {
                    this.currentNoteType = value;
                    OnPropertyChanged(nameof(CurrentNoteType));
                    // Any value other than remind or announce, including null, falls through to
                    // the plain message title.
                    if (value == ConstantUtil.NOTE_TYPE_REMIND)
                    {
                        NoteTypeTitle = Application.Current.Resources[Common.Constants.MainViewModel.RemindType]!.ToString();
                    }
                    else if (value == ConstantUtil.NOTE_TYPE_ANNOUNCE)
                    {
                        NoteTypeTitle = Application.Current.Resources[Common.Constants.MainViewModel.AnnounceType]!.ToString();
                    }
                    else
                    {
                        NoteTypeTitle = Application.Current.Resources[Common.Constants.MainViewModel.Message]!.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Normally set through CurrentNoteType; raises a change notification only when the text
        /// differs.
        /// </summary>
        public string NoteTypeTitle
        {
            get
            {
                return noteTypeTitle;
            }
            set
            {
                if (this.noteTypeTitle != value)
                {
                    this.noteTypeTitle = value;
                    OnPropertyChanged(nameof(NoteTypeTitle));
                }
            }
        }

        /// <summary>
        /// Pairs a message id with its receiver contact and an edit flag.
        /// </summary>
        private class WaitKeyMessage
        {
            public long msgId { get; set; }
            public Contact receiver { get; set; }

            public bool edit { get; set; }
        }

        /// <summary>
        /// The payload for view-facing requests: Type picks the reaction, and Param to Param3 are
        /// untyped, so their meaning depends on Type. BlockOrUnblock, for example, sends
        /// ServiceError with no parameters.
        /// </summary>
        public class MainChatAction
        {
            public MainChatActionType Type { get; set; }
            public object Param { get; set; }

            public object Param2 { get; set; }

            public object Param3 { get; set; }
        }

        /// <summary>
        /// Each value names one request the view model can raise as a MainChatAction, from dialogs
        /// and scrolling to window control and voice playback.
        /// </summary>
        public enum MainChatActionType
        {
            FlashIcon,
            ShowBollon,
            ShowMissCallBollon,
            SelectLast,
            SelectIndex,
            ShowUploadFileError,
            ShowUnSupportFormat,
            ScrollItemIntoView,
            ServiceError,
            UnActivated,
            ClearInputText,
            SaveInputText,
            LoadInputText,
            VoiceError,
            BlockedContact,
            BlockedGroup,
            MessageNotFound,
            PinMessageNotFound,
            ShowScheduleDialog,
            ShowStickerDialog,
            ShowSendScheduleResult,
            AtSignHandleByMouse,
            AtSignHandleByKey,
            AtSignClose,
            ShowSendContactDialog,
            ScrollPostToTop,
            DeletePost,
            Broadcast,
            BroadcastLimitDialog,
            ShowCantScheduleDialog,
            ReportIllegal,
            ReportSuccess,
            CloseWindow,
            ResizeWindow,
            AddUnsendText,
            ScrollToMessage,
            ScrollToMessageAndOpenReminder,
            ActiveWindow,
            ShowKanban,
            CloseHtmlMode,
            ChangeBubbleColor,
            ChangeWallPaper,
            NewReminder,
            HandleInSelectedList,
            SearchMemberHandleByMouse,
            SearchNoneMember,
            ResetSearchMemberId,
            ChangeSelfGroupWallPaper,
            ShowProgressDialog,
            HideProgressDialog,
            ShowNewFeedbackEmojiDialog,
            FocusText,
            ShowCusBan,
            FriendOverLimit,
            FontSizeChange,
            SetPlayingVoice,
            ShowHCaptchaVerify,
            StopVoice,
            OnceInRoom,
            StopStickerAnimation,
            ViaNotification,
        }

        /// <summary>
        /// Numbering starts at 1, so None is 1, Member 2 and Date 3; default(EnumSearchMode) is 0,
        /// which matches no named member.
        /// </summary>
        public enum EnumSearchMode
        {
            None = 1,
            Member,
            Date
        }

        /// <summary>
        /// Also starts at 1 (None 1, Mode 2, SearchText 3), so an unset field holds 0 rather than
        /// None.
        /// </summary>
        public enum EnumSearchStep
        {
            None = 1,
            Mode,
            SearchText
        }

        /// <summary>
        /// Only a one-to-one room matters here; the from argument is not used. The name is updated
        /// when the changed contact is the one shown in the open room.
        /// </summary>
        private void MainChatViewModel_OnNickNameChange(MqttEvent.MqttEventFrom from, Contact contact)
        {
            if (lastRoom != null && lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null)
            {
                var c = lastRoom.ChatRoom.Contact;
                // Contacts are matched by AccountName with a case-sensitive string comparison, not
                // by object identity.
                if (contact != null && c != null && contact.AccountName.Equals(c.AccountName))
                {
                    // The bound ChatRoomName is assigned through the dispatcher so the property
                    // change happens on the UI thread.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ChatRoomName = contact.GetDisplayName();
                    }, DispatcherPriority.Normal);
                }
            }
        }
        /// <summary>
        /// canGetChatrooms is ignored; leaving is handled the same way as after a successful group
        /// block, by the group id.
        /// </summary>
        private void MainChatViewModel_OnLeaveGroup(GroupInfo groupInfo, bool canGetChatrooms)
        {
            HandleLeaveGroup(groupInfo.ID);
        }

        /// <summary>
        /// 封鎖或解除封鎖
        /// </summary>
        public void BlockOrUnblock(Contact contact, GroupInfo groupInfo, bool isBlock)
        {
            // The request carries one id. If both arguments are given, the contact wins and the
            // group is ignored.
            JsonArray blockAccountIds = [];
            if (contact != null)
            {
                blockAccountIds.Add(contact.UserId);
            }
            else if (groupInfo != null)
            {
                blockAccountIds.Add(groupInfo.ID);
            }
            else
            {
                // With neither a contact nor a group, no request is sent; the view is told of a
                // service error and the method returns.
                HandleMainchatAction.Execute(new MainChatAction()
                {
                    Type = MainChatActionType.ServiceError,
                });
                return;
            }
            AccountManager.GetInstance().BlockOrUnBlock(data =>
            {
                JsonObject dataObject = data as JsonObject;
                try
                {
                    // The response must hold a Result field equal to 1. A missing field or a value
                    // that does not parse throws into the catch below, and any other number counts
                    // as a failed call. All of these show the same ServiceError.
                    int result = int.Parse(dataObject[Api.Constants.AccoutConstant.Result].ToString());
                    if (result == 1)
                    {
                        // The DB row keeps the contact's current Status and only the block flag
                        // changes. The in-memory contact, the shared cache and MQTT listeners are
                        // then updated in that order.
                        if (contact != null)
                        {
                            //封鎖或解除封鎖
                            DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, contact.Status, isBlock);
                            contact.Block = isBlock;
                            DataManager.GetInstance().RefreshContact(contact.AccountName);
                            MqttEvent.GetInstance().DispatchContactBlockChange(contact.AccountName);
                        }
                        else if (groupInfo != null)
                        {
                            //刪除本地端群組
                            DBManager.GetInstance().DeleteGroup(groupInfo.ID);
                            //清除群組金鑰
                            DataManager.GetInstance().ClearGroupKey(groupInfo.ID);
                            //通知主選單移除
                            WeakReferenceMessenger.Default.Send(new MainMenuAction()
                            {
                                Type = MainMenuActionType.RemoveGroup,
                                Param = groupInfo,
                            });
                            //離開群組
                            HandleLeaveGroup(groupInfo.ID);
                        }
                    }
                    else
                    {
                        HandleMainchatAction.Execute(new MainChatAction()
                        {
                            Type = MainChatActionType.ServiceError,
                        });
                    }
                }
                catch (Exception)
                {
                    HandleMainchatAction.Execute(new MainChatAction()
                    {
                        Type = MainChatActionType.ServiceError,
                    });
                }
                // Placed after the try/catch so the busy flag is cleared on every path through the
                // success callback, including errors.
                isBusy = false;
            }, e =>
            {
                HandleMainchatAction.Execute(new MainChatAction()
                {
                    Type = MainChatActionType.ServiceError,
                });
                isBusy = false;
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), blockAccountIds,
            contact != null ? contact.IsBotAccount() ? Api.Constants.AccoutConstant.ChangeKindBots : Api.Constants.AccoutConstant.ChangeKindMember : Api.Constants.AccoutConstant.ChangeKindGroup,
            isBlock);
        }

        /// <summary>
        /// Finds the media message whose UniqueId equals the album id and forwards ShowCheckType !=
        /// 1 to it. For example, ShowCheckType 1 passes false and any other value passes true. Only
        /// the first match is handled, and exceptions are swallowed.
        /// </summary>
        public void CheckAlbumMsgChecked(AlbumMediaData albumMedia)
        {
            try
            {
                foreach (var message in Messages)
                {
                    if (message.MsgType == MsgType.Media && message.UniqueId == albumMedia.AlbumId)
                    {
                        // The check is repeated per concrete type because Message and GroupMessage
                        // each define their own CheckAlbumMsgChecked.
                        if (message is Message msg)
                        {
                            msg.CheckAlbumMsgChecked(ShowCheckType != 1);
                        }
                        else if (message is GroupMessage gMsg)
                        {
                            gMsg.CheckAlbumMsgChecked(ShowCheckType != 1);
                        }
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike CheckAlbumMsgChecked this loop does not stop at the first match, so every media
        /// message with the album id is examined.
        /// </summary>
        public void CheckAlbumMsgFail(AlbumMediaData albumMedia)
        {
            try
            {
                foreach (var message in Messages)
                {
                    if (message.MsgType == MsgType.Media && message.UniqueId == albumMedia.AlbumId)
                    {
                        // A message is marked failed only when all of its album items failed;
                        // partial failures leave it untouched.
                        if (message.IsAllFailed())
                        {
                            DataManager.GetInstance().GetShowWarnList().Add(message);
                            //改變狀態
                            message.Status = 404;
                            message.Progress = 0;
                            if (message is Message)
                            {
                                (message as Message).NotifyShowWarning();
                                DBManager.GetInstance().UpdateMessageStatusById(message.ID, 404);
                            }
                            else if (message is GroupMessage)
                            {
                                (message as GroupMessage).NotifyShowWarning();
                                DBManager.GetInstance().UpdateGroupMessageStatusById(message.ID, 404);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false when no room is open, the room is not a group, or the lookup throws.
        /// </summary>
        public bool CheckIsSelfAdmin()
        {
            bool isSelfAdmin = false;
            try
            {
                if (lastRoom != null && lastRoom.GroupInfo != null)
                {
                    GroupInfo groupInfo = lastRoom.GroupInfo;
                    if (groupInfo != null)
                    {
                        isSelfAdmin = DataManager.GetInstance().CheckIsSelfAdmin(groupInfo);
                    }
                }

            }
            catch (Exception)
            {
            }
            return isSelfAdmin;
        }

        public bool IsSameRoom(long id, bool isGroup)
        {
            bool sameRoom = false;
            // lastRoom is read once into a local so every check below sees the same room even if
            // the field is reassigned meanwhile.
            var room = lastRoom;
            if (room != null)
            {
                // isGroup chooses which id is compared. For example, id 42 with isGroup false
                // matches only a one-to-one room whose ContactID is 42; the same id with isGroup
                // true is compared with GroupInfo.ID.
                if ((!isGroup && room.ChatRoom != null && id == room.ChatRoom.ContactID) ||
                    (isGroup && room.GroupInfo != null && id == room.GroupInfo.ID))
                {
                    sameRoom = true;
                }
            }
            return sameRoom;
        }
        /// <summary>
        /// Raises a change notification only when the visibility actually changes.
        /// </summary>
        public bool FullScreenStickerVisibility
        {
            get
            {
                return fullScreenStickerVisibility;
            }
            set
            {
                if (fullScreenStickerVisibility != value)
                {
                    fullScreenStickerVisibility = value;

                    OnPropertyChanged(nameof(FullScreenStickerVisibility));
                }
            }
        }
    }
}
