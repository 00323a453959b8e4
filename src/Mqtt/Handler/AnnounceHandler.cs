/*
 * Fetches pending remote-control entries from the account service and applies each one to local
 * state. The entries cover profile and contact refreshes, group creation, invites and removals,
 * read-state reconciliation, missed-call notices, sticker and deletion syncs, and board changes.
 * HandleMessage only flags GetMessageManager that a fetch is needed. GetRemoteControl reads the
 * stored RemoteControlID, requests the entries after it, filters them with PreHandleRemoteControl,
 * runs HandleRemoteControl on each in order, then stores the newest id so the next round resumes
 * from there. The handlers share state only through the DataManager cache and settings, DBManager
 * storage, MqttEvent and messenger notifications, and further AccountManager requests, several of
 * which move parsing and database writes onto thread-pool threads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.Messages;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Singleton MqttHandler. Because the constructor is private, GetInstance is the only way to
    /// obtain it. HandleMessage requests a fetch, and GetRemoteControlAndAnnounce performs one.
    /// </summary>
    class AnnounceHandler : MqttHandler
    {
        /// <summary>
        /// Created on the first GetInstance call and returned unchanged by every later call.
        /// </summary>
        private static AnnounceHandler instance;
        /// <summary>
        /// Lower bound for CONTACT_CHANGE entries, which must have a start_date strictly greater
        /// than this. At -1, any start_date of 0 or more passes this half of the check.
        /// </summary>
        private long lastHandleContact = -1;

        private AnnounceHandler() : base()
        {

        }

        /// <summary>
        /// Lazily builds the single instance on first use, so callers never construct the handler
        /// themselves.
        /// </summary>
        public static AnnounceHandler GetInstance()
        {
            if (instance == null)
            {
                instance = new AnnounceHandler();
            }
            return instance;
        }

        public static void StopThread()
        {
        }

        /// <summary>
        /// Starts one fetch-and-apply round through the parameterless GetRemoteControl, which
        /// decides from the stored RemoteControlID whether to only record a baseline id or to apply
        /// entries.
        /// </summary>
        public void GetRemoteControlAndAnnounce()
        {
            GetRemoteControl();
        }

        /// <summary>
        /// Neither the topic nor the payload is read here. Any message on this handler only marks
        /// that remote controls must be fetched, leaving the actual fetch to GetMessageManager.
        /// </summary>
        public override void HandleMessage(string topic, string message)
        {
            GetMessageManager.GetInstance().SetNeedRemoteControl();
        }

        private void GetMessageTimer_Tick(object sender, EventArgs e)
        {
        }


        private void LeaveAnnonymousGroup(GroupInfo groupInfo)
        {
            MqttEvent.GetInstance().DispatchLeaveGroup(groupInfo, true);
        }

        /// <summary>
        /// Success callback for GetProfileV5. The response is cast to JsonObject, so a response of
        /// another shape reaches HandleSelfProfileV5 as null.
        /// </summary>
        private void OnGetProfileSuccess(Object data)
        {
            ProfileHandler.HandleSelfProfileV5(data as JsonObject);
        }

        /// <summary>
        /// Stores a greeting message for a contact in its one-to-one chat room, then raises the
        /// new-message and message-arrived events so open views and notifications pick it up.
        /// </summary>
        private void AddHelloMsg(Contact contact, long start_date)
        {
            // Gets the contact's chat room, creating it if needed, so the saved message has a room
            // ID to attach to.
            ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
            // start_date fills three of the time arguments, so the greeting sorts at the moment
            // the remote control was issued rather than at the local save time.
            long messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, 300, 1, -1, contact.AccountName, "",
                start_date, 0, "", 0, true, start_date, 0, start_date, DataManager.GetInstance().GetSetting(SettingKeys.UUID), 0, -1, 11, "", 0, -1);

            // Reloads the row by the returned id so the dispatched Message reflects exactly what
            // was stored.
            Message message = DBManager.GetInstance().GetMessageByID(messageId);
            MqttEvent.GetInstance().DispatchNewMessage(contact.AccountName, message);
            // The arrival event carries !Mute as its notify flag, so a muted contact still gets
            // the message but no alert.
            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), !chatRoom.Contact.Mute);
        }

        /// <summary>
        /// Leaves a group on the server and removes every local trace of it. The kick request is
        /// sent for the signed-in account with null callbacks, so the local cleanup below runs
        /// regardless of the request's outcome.
        /// </summary>
        private void leaveGroup(long groupId)
        {
            AccountManager.GetInstance().KickFromChatroom(null, null, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, DataManager.GetInstance().GetAccount());
            // The database row is deleted only when the group is present in the cache. The key and
            // cached info are cleared in either case.
            if (DataManager.GetInstance().GetGroupInfo(groupId) != null)
            {
                DBManager.GetInstance().DeleteGroup(groupId);
            }

            // The group key is cleared before the cached info is removed, and the refresh is
            // dispatched only after both steps, so listeners never see a half-removed group.
            DataManager.GetInstance().ClearGroupKey(groupId);
            DataManager.GetInstance().RemoveGroupInfo(groupId);

            // A contact-list Refresh with no payload makes listeners reload, so the group
            // disappears from any list built from the cache.
            MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.None, MqttEvent.MqttContactChangeType.Refresh, null, null);
        }
    
        /// <summary>
        /// Builds the list of entries to handle, preserving the server order. For CHATROOM_CREATE,
        /// CHATROOM_KICK, CHATROOM_DECLINE, REMOVE_MESSAGE and REMOVE_CHATROOM, a boolean set in
        /// the branch makes only the first matching entry in the batch survive. Every other type is
        /// always kept.
        /// </summary>
        private List<RemoteControl> PreHandleRemoteControl(JsonArray remoteControls)
        {
            List<RemoteControl> remoteControlRet = new List<RemoteControl>();

            bool needRefreshChatroom = false;
            bool needRefreshContact = false;
            bool needRefreshAccount = false;
            bool needRefreshSync = false;
            bool needReloadStickerBanner = false;
            bool needReloadStickerCustom = false;

            // The input array is walked by index, so the output keeps the same relative order the
            // server sent.
            for (int index = 0; index < remoteControls.Count; index++)
            {
                RemoteControl remoteControl = new RemoteControl(remoteControls[index] as JsonObject);
                // Example: a batch of CREATE, NICKNAME_CHANGE, CREATE yields CREATE,
                // NICKNAME_CHANGE, because needRefreshAccount is already true when the second
                // CREATE arrives.
                if (remoteControl.type == (int)MqttMessage.RemoteControlType.CHATROOM_CREATE)
                {
                    if (!needRefreshAccount)
                    {
                        needRefreshAccount = true;
                        remoteControlRet.Add(remoteControl);
                    }
                } else if (remoteControl.type == (int)MqttMessage.RemoteControlType.CHATROOM_INVITE) {
                    if (!needRefreshSync)
                    {
                        needRefreshChatroom = true;
                        remoteControlRet.Add(remoteControl);
                    }
                } else if (remoteControl.type == (int)MqttMessage.RemoteControlType.CHATROOM_KICK) {
                    if (!needRefreshChatroom)
                    {
                        needRefreshChatroom = true;
                        remoteControlRet.Add(remoteControl);
                    }
                } else if (remoteControl.type == (int)MqttMessage.RemoteControlType.CHATROOM_DECLINE) {
                    if (!needRefreshContact)
                    {
                        needRefreshContact = true;
                        remoteControlRet.Add(remoteControl);
                    }
                } else if (remoteControl.type == (int)MqttMessage.RemoteControlType.REMOVE_MESSAGE) {
                    // REMOVE_MESSAGE triggers a full SyncDeleteMessage in HandleRemoteControl, so
                    // one surviving entry per batch still starts that sync.
                    if (!needReloadStickerBanner)
                    {
                        needReloadStickerBanner = true;
                        remoteControlRet.Add(remoteControl);
                    }
                } else if (remoteControl.type == (int)MqttMessage.RemoteControlType.REMOVE_CHATROOM) {
                    // REMOVE_CHATROOM likewise maps to a single SyncDeleteChatroom call, and only
                    // the first such entry is kept.
                    if (!needReloadStickerCustom)
                    {
                        needReloadStickerCustom = true;
                        remoteControlRet.Add(remoteControl);
                    }
                }
                else
                {
                    remoteControlRet.Add(remoteControl);   // 其他需要处理的remote control请放到这里
                }
            }

            // The returned list is never longer than the input, and it is empty when the input is
            // empty.
            return remoteControlRet;
        }

        /// <summary>
        /// Dispatches one entry by its type. Most branches either call a service and apply the
        /// response in a callback, or update the database and cache directly and then raise
        /// MqttEvent notifications. Unrecognised types outside the board range fall through the
        /// default case with no effect.
        /// </summary>
        private void HandleRemoteControl(RemoteControl remoteControl)
        {
            // The raw int is cast to the enum without validation. Unknown values simply match no
            // case.
            MqttMessage.RemoteControlType type = (MqttMessage.RemoteControlType)remoteControl.type;
            switch (type)
            {
                case MqttMessage.RemoteControlType.NICKNAME_CHANGE:
                case MqttMessage.RemoteControlType.PHOTO_CHANGE:
                case MqttMessage.RemoteControlType.CHANGE_EMAIL:
                case MqttMessage.RemoteControlType.CHANGE_PHONE:
                    // All four profile-related types re-fetch the whole own profile rather than
                    // patching single fields. Errors are discarded, so a failed fetch leaves the
                    // old profile.
                    AccountManager.GetInstance().GetProfileV5(OnGetProfileSuccess, (Exception e) => { }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
                    break;

                case MqttMessage.RemoteControlType.CONTACT_CHANGE:
                    // Both bounds must hold. Example: with SyncContactTime 1000, an entry with
                    // start_date 900 is skipped even though it exceeds lastHandleContact, while
                    // 1200 triggers a reload.
                    if (lastHandleContact < remoteControl.start_date && remoteControl.start_date >= DataManager.SyncContactTime)
                    {
                        // The current time in milliseconds is passed with the request. The
                        // response is applied only when its status field equals 1, with 0 used
                        // when the field is missing.
                        AccountManager.GetInstance().GetContact((object data) =>
                        {
                            JsonObject response = data as JsonObject;
                            int status = CommonUtil.GetIntFromJson(response, Constants.Request.STATUS, 0);
                            if (status == 1)
                            {
                                ProfileHandler.HandleContactData(response);
                                // After the contact data is stored, the main menu is told through
                                // WeakReferenceMessenger to reload the contact list.
                                WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.ReloadContact });
                            }
                        }, (Exception e) => { }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), TimeUtil.GetCurrentMilliseconds());
                    }
                    break;

                case MqttMessage.RemoteControlType.DISPLAYNAME_CHANGE:
                case MqttMessage.RemoteControlType.CHANGE_FRIEND_REMARK:
                    try
                    {
                        // The content is parsed as JSON. A parse failure or a non-object root
                        // leaves the case through the empty catch.
                        JsonObject jobject = JsonNode.Parse(remoteControl.content) as JsonObject;
                        string account = CommonUtil.GetStringFromJson(jobject, Constants.ChatRoom.ACCOUNT, "");
                        // An empty account string, which is also the default when the field is
                        // missing, means there is no profile to fetch.
                        if (!account.Equals(""))
                        {
                            GetMessageManager.GetInstance().GetUserProfile(account);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;

                case MqttMessage.RemoteControlType.CHATROOM_CREATE:
                    // Requests the one chatroom named by remoteControl.chatroom_id. The status is
                    // parsed from the response text, and only the success status leads to local
                    // changes.
                    AccountManager.GetInstance().GetChatrooms(data =>
                    {
                        JsonObject response = data as JsonObject;
                        int status = int.Parse(response[Constants.Request.STATUS].ToString());
                        if (status == (int)MqttMessage.MqttMessageStatus.STATUS_SUCCESS)
                        {
                            // The field reads and database writes run on a thread-pool thread, so
                            // the request callback returns immediately.
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                List<long> needContacts = new List<long>();
                                JsonArray groupInfos = CommonUtil.GetJArrayFromJson(response, Constants.ChatRoom.USERS);
                                // Only the first element of the USERS array is used. An empty
                                // array means nothing is stored or dispatched.
                                if (groupInfos.Count > 0)
                                {
                                    JsonObject groupInfo = groupInfos[0] as JsonObject;
                                    long id = long.Parse(groupInfo[Constants.Request.ID].ToString());
                                    string bio = CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.BIO, "");
                                    string bmp = groupInfo[Constants.ChatRoom.BMP].ToString();
                                    long bmt = long.Parse(groupInfo[Constants.ChatRoom.BMT].ToString());
                                    long muctime = (long)groupInfo[Constants.Request.ID];
                                    string pc = groupInfo[Constants.ChatRoom.PC] == null ? "" : groupInfo[Constants.ChatRoom.PC].ToString();
                                    long start_time = groupInfo[Constants.ChatRoom.START_TIME] == null ? 0 : (long)groupInfo[Constants.ChatRoom.START_TIME];
                                    int g = groupInfo[Constants.ChatRoom.COUNT] == null ? 0 : (int)groupInfo[Constants.ChatRoom.COUNT];
                                    int type = groupInfo[Constants.ChatRoom.ACCOUNT] == null ? 0 : (int)groupInfo[Constants.ChatRoom.ACCOUNT];
                                    string accountList = groupInfo[Constants.ChatRoom.MEMBER_LIST] == null ? "" : CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.MEMBER_LIST, "");
                                    int decline_invite = CommonUtil.GetIntFromJson(groupInfo, Constants.Request.ID, 0);
                                    bool encrypted_key = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.ACCOUNT, false);
                                    long encrypted_key_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.ENCRYPTED_KEY_TIME, 0);
                                    long client_modify_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.CLIENT_MODIFY_TIME, 0);
                                    bool chat_history = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.ID, true);
                                    long sub_guest_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.SUB_GUEST_TIME, 0);
                                    long expired_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.EXPIRED_TIME, -1);
                                    bool last_verified = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.PC, false);
                                    string mem_token = CommonUtil.GetStringFromJson(groupInfo, Constants.Request.ID, "");
                                    string mem_token_time = CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.ACCOUNT, "");
                                    long locked_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.STATUS, 0);
                                    int adminCount = CommonUtil.GetIntFromJson(groupInfo, Constants.ChatRoom.ADMIN_COUNT, 0);
                                    long mem_update_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.ID, 0);
                                    bool isAgreeGuestJoinLink = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.TYPE, false);
                                    long sub_topic_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.SUB_TOPIC_TIME, -1);
                                    // The cache is checked first. CheckCreateGroup runs only for a
                                    // group this client does not know yet.
                                    GroupInfo gi = DataManager.GetInstance().GetGroupInfo(id);
                                    bool isNew = false;
                                    if (gi == null)
                                    {
                                        // The boolean returned by CheckCreateGroup becomes isNew.
                                        // It is passed twice to HandleChatroomData below, so both
                                        // of those arguments depend on whether the group was just
                                        // created.
                                        isNew = GetMessageManager.GetInstance().CheckCreateGroup(id, type, accountList, expired_time, true, 0, decline_invite, encrypted_key);
                                        gi = DataManager.GetInstance().GetGroupInfo(id);
                                    }
                                    // If the group is still missing from the cache after the
                                    // creation attempt, the entry is dropped without touching
                                    // invite times or subscriptions.
                                    if (gi == null)
                                    {
                                        return;
                                    }
                                    GetMessageManager.GetInstance().HandleChatroomData(gi, bio, bmp, bmt, muctime, pc, start_time, isNew, g, type, encrypted_key, isNew, "", "",
                                        0, encrypted_key_time, client_modify_time, chat_history, decline_invite, sub_guest_time, expired_time, last_verified, mem_token, mem_token_time, locked_time, adminCount, mem_update_time, isAgreeGuestJoinLink, sub_topic_time);

                                    // The invite time is recorded as the entry's start_date, while
                                    // the subscription time is the local clock at this point.
                                    DBManager.GetInstance().UpdateGroupReceiveInviteTime(remoteControl.chatroom_id, remoteControl.start_date);
                                    long nowTime = TimeUtil.GetCurrentMilliseconds();
                                    DBManager.GetInstance().UpdateGroupSubTopicTime(remoteControl.chatroom_id, nowTime);
                                    // Subscribing to the group's topic after the data is stored
                                    // means messages that arrive for it find the group already
                                    // cached.
                                    MqttManager.GetInstance().SubscribeGroup(remoteControl.chatroom_id);
                                    // Only rooms of the Normal type cause a contact refresh. The
                                    // chatroom-change event is raised for every type.
                                    if (type == (int)MqttMessage.RoomType.Normal)
                                    {
                                        MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.None, MqttEvent.MqttContactChangeType.Refresh, null, null);
                                    }
                                    MqttEvent.GetInstance().DispatchChatroomChange();
                                }
                            });
                        } else if (status == (int)MqttMessage.MqttMessageStatus.STATUS_CHATROOM_GETCHATROOM_ERR || status == (int)MqttMessage.MqttMessageStatus.STATUS_CHATROOM_JOINCHATROOM_ERR)
                        {
                            // The two chatroom error statuses are logged with the full response.
                            // Any other status, like the request error callback, is ignored.
                            LogUtil.GetInstance().Debug(typeof(AnnounceHandler), "CHATROOM_CREATE " + response.ToRelaxedJson());
                        }
                    }, error => {
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), remoteControl.chatroom_id + "");
                    break;

                case MqttMessage.RemoteControlType.CHATROOM_INVITE:
                    // Without content there is no inviter or room id to read, so the entry is
                    // skipped.
                    if (remoteControl.content == null)
                    {
                        break;
                    }

                    PersonalAnnounceContent inviteAnncounceContent = JsonSerializer.Deserialize<PersonalAnnounceContent>(remoteControl.content);
                    // An invite with no inviter is skipped before any request is made.
                    if (inviteAnncounceContent.inviter == null)
                    {
                        break;
                    }
                    Contact inviterContact = DataManager.GetInstance().GetContact(inviteAnncounceContent.inviter, false);
                    // If the inviter is a known, blocked contact, the client leaves the room at
                    // once instead of joining it. An unknown inviter is treated as not blocked.
                    if (inviterContact != null && inviterContact.Block)
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), "intend to leave, chatroom: " + inviteAnncounceContent.id);
                        leaveGroup(inviteAnncounceContent.id);
                        break;
                    }

                    // The room id comes from the deserialized content rather than
                    // remoteControl.chatroom_id, and that same id is used below for invite time,
                    // subscription time and subscription.
                    AccountManager.GetInstance().GetChatrooms(data => {
                        JsonObject response = data as JsonObject;
                        int status = int.Parse(response[Constants.Request.STATUS].ToString());
                        if (status == (int)MqttMessage.MqttMessageStatus.STATUS_SUCCESS)
                        {
                            ThreadPool.QueueUserWorkItem(o => {
                                List<long> needContacts = new List<long>();
                                JsonArray groupInfos = CommonUtil.GetJArrayFromJson(response, Constants.ChatRoom.USERS);
                                if (groupInfos.Count > 0)
                                {
                                    JsonObject groupInfo = groupInfos[0] as JsonObject;
                                    long id = long.Parse(groupInfo[Constants.Request.ID].ToString());
                                    string bio = CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.BIO, "");
                                    string bmp = groupInfo[Constants.ChatRoom.BMP].ToString();
                                    long bmt = long.Parse(groupInfo[Constants.ChatRoom.BMT].ToString());
                                    long muctime = (long)groupInfo[Constants.Request.ID];
                                    string pc = groupInfo[Constants.ChatRoom.PC] == null ? "" : groupInfo[Constants.ChatRoom.PC].ToString();
                                    long start_time = groupInfo[Constants.ChatRoom.START_TIME] == null ? 0 : (long)groupInfo[Constants.ChatRoom.START_TIME];
                                    // groupMuctime falls back to -1 when the field is missing, and
                                    // it is the value sent to UpdateLocalGroupMemberData.
                                    long groupMuctime = groupInfo[Constants.ChatRoom.COUNT] == null ? -1 : (long)groupInfo[Constants.ChatRoom.COUNT];

                                    int g = groupInfo[Constants.ChatRoom.COUNT] == null ? 0 : (int)groupInfo[Constants.ChatRoom.COUNT];
                                    int type = groupInfo[Constants.ChatRoom.ACCOUNT] == null ? 0 : (int)groupInfo[Constants.ChatRoom.ACCOUNT];
                                    string accountList = groupInfo[Constants.ChatRoom.MEMBER_LIST] == null ? "" : CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.MEMBER_LIST, "");
                                    int decline_invite = CommonUtil.GetIntFromJson(groupInfo, Constants.Request.ID, 0);

                                    bool encrypted_key = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.ACCOUNT, false);
                                    long encrypted_key_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.ENCRYPTED_KEY_TIME, 0);
                                    long client_modify_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.CLIENT_MODIFY_TIME, 0);
                                    bool chat_history = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.ID, true);
                                    long sub_guest_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.SUB_GUEST_TIME, 0);
                                    long expired_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.EXPIRED_TIME, -1);
                                    bool last_verified = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.PC, false);
                                    string mem_token = CommonUtil.GetStringFromJson(groupInfo, Constants.Request.ID, "");
                                    string mem_token_time = CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.ACCOUNT, "");
                                    long locked_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.STATUS, 0);
                                    int adminCount = CommonUtil.GetIntFromJson(groupInfo, Constants.ChatRoom.ADMIN_COUNT, 0);
                                    long mem_update_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.ID, 0);

                                    bool isAgreeGuestJoinLink = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.TYPE, false);
                                    long sub_topic_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.SUB_TOPIC_TIME, -1);

                                    GroupInfo gi = DataManager.GetInstance().GetGroupInfo(id);
                                    bool showNotifyForGroup = false;
                                    if (gi == null)
                                    {
                                        // The same creation check as CHATROOM_CREATE, but with
                                        // false in the fifth argument. The returned flag is called
                                        // showNotifyForGroup here.
                                        showNotifyForGroup = GetMessageManager.GetInstance().CheckCreateGroup(id, type, accountList, expired_time, false, 0, decline_invite, encrypted_key);
                                        gi = DataManager.GetInstance().GetGroupInfo(id);
                                    }
                                    if (gi == null)
                                    {
                                        return;
                                    }
                                    GetMessageManager.GetInstance().HandleChatroomData(gi, bio, bmp, bmt, muctime, pc, start_time, showNotifyForGroup, g, type, encrypted_key, showNotifyForGroup, "", "",
                                        0, encrypted_key_time, client_modify_time, chat_history, decline_invite, sub_guest_time, expired_time, last_verified, mem_token, mem_token_time, locked_time, adminCount, mem_update_time, isAgreeGuestJoinLink, sub_topic_time);

                                    // A single-entry map from room id to groupMuctime, with 0 as
                                    // the second argument; the anonymous-room branch passes 1.
                                    Dictionary<long, long> groupIdMuctimeMap = new Dictionary<long, long>();
                                    groupIdMuctimeMap.Add(id, groupMuctime);
                                    GetMessageManager.GetInstance().UpdateLocalGroupMemberData(groupIdMuctimeMap, 0);

                                    DBManager.GetInstance().UpdateGroupReceiveInviteTime(inviteAnncounceContent.id, remoteControl.start_date);
                                    long nowTime = TimeUtil.GetCurrentMilliseconds();
                                    DBManager.GetInstance().UpdateGroupSubTopicTime(inviteAnncounceContent.id, nowTime);
                                    MqttManager.GetInstance().SubscribeGroup(inviteAnncounceContent.id);
                                    if (type == (int)MqttMessage.RoomType.Normal)
                                    {
                                        MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.None, MqttEvent.MqttContactChangeType.Refresh, null, null);
                                    }
                                    MqttEvent.GetInstance().DispatchChatroomChange();

                                    // After the group is stored and subscribed, a tray balloon
                                    // titled with bio shows the g_start_chatting resource
                                    // formatted with accountList. Its first argument is 500, and
                                    // this case is the only one of the three chatroom-fetch paths
                                    // to raise a balloon.
                                    SystemTrayUtil.ShowBolloon(500, bio,
                                        string.Format((string)Application.Current.Resources["g_start_chatting"], accountList), gi, -1, false);
                                }
                            });
                        } else if (status == (int)MqttMessage.MqttMessageStatus.STATUS_CHATROOM_GETCHATROOM_ERR || status == (int)MqttMessage.MqttMessageStatus.STATUS_CHATROOM_JOINCHATROOM_ERR)
                        {
                            LogUtil.GetInstance().Debug(typeof(AnnounceHandler), "CHATROOM_THISEND " + response.ToRelaxedJson());
                        }
                    }, error => {
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), inviteAnncounceContent.id + "");
                    break;

                case MqttMessage.RemoteControlType.CHATROOM_KICK:
                case MqttMessage.RemoteControlType.CHATROOM_DECLINE:
                    // KICK and DECLINE share one path, which reads the room id from the content.
                    PersonalAnnounceContent kickAnncounceContent = JsonSerializer.Deserialize<PersonalAnnounceContent>(remoteControl.content);
                    GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(kickAnncounceContent.id);
                    // Local removal is not done here. CheckLeaveGroup first asks the server, and
                    // only its callback dispatches the leave.
                    if (groupInfo != null) {
                        CheckLeaveGroup(groupInfo);
                    } else {
                        LogUtil.GetInstance().Debug(typeof(AnnounceHandler), "Debug | chatroom is not there: " + kickAnncounceContent.id + " no need to test");
                    }
                    break;

                case MqttMessage.RemoteControlType.CONTACT_INVITE:
                case MqttMessage.RemoteControlType.CONTACT_SUBMIT:
                    // These two types are recognised but cause no action.
                    break;

                case MqttMessage.RemoteControlType.READED_CHANGE:
                    // Fetches the server's list of unread chats and reconciles local state with
                    // it. The request passes null as its error callback.
                    AccountManager.GetInstance().GetRededStatus(readed_data => {
                        try {
                            ReadedData data = readed_data as ReadedData;
                            // Any status other than 1 leaves every local unread flag as it is.
                            if (data.status == 1) {
                                // cache chatStringlist & groupidlist + cache nolist and set read
                                List<string> noReadStringList = DBManager.GetInstance().GetNoReadList();
                                List<long> noReadGroupList = DBManager.GetInstance().GetNoReadGroupList();

                                // Every listed member is marked unread and removed from the local
                                // working lists, so whatever remains afterwards is unread locally
                                // but not on the server. Example: local unread {a, b}, server list
                                // {b, c}: b and c are set unread, a is set read.
                                foreach (Api.Account.Data.Member member in data.member_list) {
                                    if (member.member.StartsWith(Constants.MqttMessage.FROM_GROUP)) {
                                        // A member that starts with the FROM_GROUP prefix is a
                                        // group; the text after the prefix is parsed as its
                                        // chatroom id.
                                        long chatroomId = long.Parse(member.member.Replace(Constants.MqttMessage.FROM_GROUP, ""));
                                        try
                                        {
                                            // List.Remove returns false rather than throwing when
                                            // the id is absent, so ids not present locally are
                                            // still marked unread below.
                                            noReadGroupList.Remove(chatroomId);
                                        } catch (Exception e) {
                                            LogUtil.GetInstance().Debug(this.GetType(), e.StackTrace);
                                        }
                                        // The database is written first, and the cached GroupInfo
                                        // is updated only when the group is cached.
                                        DBManager.GetInstance().UpdateGroupNoRead(chatroomId, 1);
                                        GroupInfo gi = DataManager.GetInstance().GetGroupInfo(chatroomId);
                                        if (gi != null) {
                                            gi.NoRead = true;
                                            DataManager.GetInstance().SetGroupInfo(chatroomId, gi);
                                        }
                                    } else {   //chat
                                        try
                                        {
                                            noReadStringList.Remove(member.member);
                                        }
                                        catch (Exception e)
                                        {
                                            LogUtil.GetInstance().Debug(this.GetType(), e.StackTrace);
                                        }
                                        // For one-to-one chats the member string itself is the
                                        // account name, used both for the database row and the
                                        // cache key.
                                        DBManager.GetInstance().UpdateNoRead(member.member, 1);
                                        Contact c = DataManager.GetInstance().GetContact(member.member, false);
                                        if (c != null) {
                                            c.NoRead = true;
                                            DataManager.GetInstance().SetContact(member.member, c);
                                        }
                                    }
                                }

                                // set chats not in list to be read: noReadStringList
                                foreach (string account in noReadStringList) {
                                    // Accounts left in noReadStringList were unread locally but
                                    // are missing from the server list, so they are cleared in
                                    // both the database and the cache.
                                    DBManager.GetInstance().UpdateNoRead(account, 0);
                                    Contact c = DataManager.GetInstance().GetContact(account, false);
                                    if (c != null) {
                                        c.NoRead = false;
                                        DataManager.GetInstance().SetContact(account, c);
                                    }
                                }

                                // set groups not in list to be read
                                foreach (long chatroomId in noReadGroupList) {
                                    // The same clearing for groups left in noReadGroupList.
                                    DBManager.GetInstance().UpdateGroupNoRead(chatroomId, 0);
                                    GroupInfo gi = DataManager.GetInstance().GetGroupInfo(chatroomId);
                                    if (gi != null) {
                                        gi.NoRead = false;
                                        DataManager.GetInstance().SetGroupInfo(chatroomId, gi);
                                    }
                                }
                            }
                        } catch (Exception e)  {
                            // Any failure here, such as a non-ReadedData result or an unparsable
                            // group id, stops the reconciliation partway through, and the stack
                            // trace is logged.
                            LogUtil.GetInstance().Debug(this.GetType(), e.StackTrace);
                        }
                    }, null, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
                    break;

                case MqttMessage.RemoteControlType.NON_FRIEND_MISS_CALL:
                    // The content string is handed over unparsed. HandleNonFriendMissCall does its
                    // own parsing and swallows its own errors.
                    HandleNonFriendMissCall(remoteControl.content);
                    break;

                case MqttMessage.RemoteControlType.NEW_FRIEND:
                    try
                    {
                        // A missing field makes its ToString call throw, and that exception, like
                        // any parse error, ends the case silently in the catch below.
                        JsonObject jobject = JsonNode.Parse(remoteControl.content) as JsonObject;
                        string displayName = CommonUtil.GetStringFromJson(jobject, Constants.Request.NICKNAME, "");
                        string photoKey = jobject[Constants.MqttMessage.PHOTO].ToString();
                        string account = jobject[Constants.Request.NICKNAME].ToString();
                        long userId = (long)jobject[Constants.Request.EMAIL];

                        Contact contact = DataManager.GetInstance().GetContact(account, false);
                        // An unknown account is added to the database, gets its photo key in
                        // storage and in memory, and always receives a greeting message.
                        if (contact == null)
                        {
                            contact = DBManager.GetInstance().AddContact(account, displayName, userId, "");
                            DBManager.GetInstance().UpdatePhotoKey(contact, photoKey);
                            contact.PhotoKey = photoKey;
                            AddHelloMsg(contact, remoteControl.start_date);
                        }
                        else
                        {
                            // For a known contact, only the fields that differ are written. An
                            // empty display name never overwrites the existing one.
                            if (displayName.Length > 0 && contact.DisplayName != displayName)
                            {
                                DBManager.GetInstance().UpdateDisplayName(contact, displayName);
                                contact.DisplayName = displayName;
                            }
                            if (contact.PhotoKey != photoKey)
                            {
                                DBManager.GetInstance().UpdatePhotoKey(contact, photoKey);
                                contact.PhotoKey = photoKey;
                            }
                            if (contact.UserId != userId)
                            {
                                DBManager.GetInstance().UpdateUserId(contact.AccountName, userId);
                                contact.UserId = userId;
                            }

                            // The greeting is added only for a contact that is neither a friend
                            // nor blocked, so an existing friend gets updated fields without a new
                            // message.
                            if (!contact.Friend && !contact.Block)
                            {
                                AddHelloMsg(contact, remoteControl.start_date);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;

                case MqttMessage.RemoteControlType.ANONYMOUS_ROOM_CREATE:
                case MqttMessage.RemoteControlType.ANONYMOUS_ROOM_JOIN:
                    // Both anonymous types fetch by remoteControl.chatroom_id and then search the
                    // CHATROOMS array, not USERS, for that id.
                    AccountManager.GetInstance().GetChatrooms(data => {
                        JsonObject response = data as JsonObject;
                        int status = int.Parse(response[Constants.Request.STATUS].ToString());
                        if (status == (int)MqttMessage.MqttMessageStatus.STATUS_SUCCESS)
                        {
                            ThreadPool.QueueUserWorkItem(o => {
                                List<long> needContacts = new List<long>();
                                JsonArray chatRooms = CommonUtil.GetJArrayFromJson(response, Constants.ChatRoom.CHATROOMS);
                                // Every element is scanned, and only one whose id equals
                                // chatroom_id is applied.
                                for (int i = 0; i < chatRooms.Count; i++)
                                {
                                    JsonObject groupInfo = (chatRooms[i] as JsonObject);
                                    long id = long.Parse(groupInfo[Constants.Request.ID].ToString());
                                    if (id == remoteControl.chatroom_id)
                                    {
                                        string bio = CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.BIO, "");
                                        string bmp = groupInfo[Constants.ChatRoom.BMP].ToString();
                                        long bmt = long.Parse(groupInfo[Constants.ChatRoom.BMT].ToString());
                                        long muctime = (long)groupInfo[Constants.Request.ID];
                                        string pc = groupInfo[Constants.ChatRoom.PC] == null ? "" : groupInfo[Constants.ChatRoom.PC].ToString();
                                        long start_time = groupInfo[Constants.ChatRoom.START_TIME] == null ? 0 : (long)groupInfo[Constants.ChatRoom.START_TIME];

                                        // last_time falls back to -1 when its field is missing,
                                        // and it becomes the value in the member-data map below.
                                        long last_time = groupInfo[Constants.ChatRoom.LOCKED_TIME] == null ? -1 : (long)groupInfo[Constants.ChatRoom.LOCKED_TIME];
                                        int g = groupInfo[Constants.ChatRoom.COUNT] == null ? 0 : (int)groupInfo[Constants.ChatRoom.COUNT];
                                        int type = groupInfo[Constants.ChatRoom.MEMBER_COUNT] == null ? 0 : (int)groupInfo[Constants.ChatRoom.MEMBER_COUNT];
                                        string accountList = groupInfo[Constants.ChatRoom.SUB_GUEST_TIME] == null ? "" : CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.SUB_GUEST_TIME, "");
                                        int credential = groupInfo[Constants.ChatRoom.MEM_UPDATE_TIME] == null ? 0 : (int)groupInfo[Constants.ChatRoom.MEM_UPDATE_TIME];
                                        string extraInfo = groupInfo[Constants.Request.NICKNAME] == null ? "" : CommonUtil.GetStringFromJson(groupInfo, Constants.Request.NICKNAME, "");
                                        bool last_verified = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.EXPIRED_TIME, false);

                                        long remote_control_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.REMOTE_CONTROL_TIME, 0);
                                        long msg_retention = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.MEM_TOKEN, 0);
                                        bool last_lock_status = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.PC, true);
                                        bool encrypted_key = CommonUtil.GetBoolFromJson(groupInfo, Constants.ChatRoom.ACCOUNT, false);
                                        string mem_token = CommonUtil.GetStringFromJson(groupInfo, Constants.Request.ID, "");
                                        string mem_token_time = CommonUtil.GetStringFromJson(groupInfo, Constants.ChatRoom.ACCOUNT, "");
                                        long guest_join_expired_time = CommonUtil.GetLongFromJson(groupInfo, Constants.ChatRoom.START_TIME, 0);
                                        int adminCount = CommonUtil.GetIntFromJson(groupInfo, Constants.ChatRoom.ADMIN_COUNT, 0);
                                        GroupInfo gi = DataManager.GetInstance().GetGroupInfo(id);
                                        bool isNew = false;
                                        // Unlike the other two chatroom paths, a missing group is
                                        // created directly through CreateNewGroup, and isNew stays
                                        // false in every case.
                                        if (gi == null)
                                        {
                                            DBManager.GetInstance().CreateNewGroup(id, type, "", -1, "", bio, 1, true, 1, extraInfo, 0, last_verified, 0, 0, "", "", 0, true, 0, 0, false, false);
                                            gi = DataManager.GetInstance().GetGroupInfo(id);
                                        }
                                        if (gi == null)
                                        {
                                            return;
                                        }
                                        // Both isNew arguments are false here, so
                                        // HandleChatroomData never sees this as a new group on
                                        // this path.
                                        GetMessageManager.GetInstance().HandleChatroomData(gi, bio, bmp, bmt, muctime, pc, start_time, isNew, g, type, last_verified, isNew, extraInfo, accountList,
                                            credential, remote_control_time, msg_retention, last_lock_status, 0, 0L, -1L, encrypted_key,
                                            mem_token, mem_token_time, guest_join_expired_time, adminCount, 0L, false, -1L);

                                        // Member data is refreshed with the map of room id to
                                        // last_time, with 1 as the second argument.
                                        Dictionary<long, long> groupIdMuctimeMap = new Dictionary<long, long>();
                                        groupIdMuctimeMap.Add(id, last_time);
                                        GetMessageManager.GetInstance().UpdateLocalGroupMemberData(groupIdMuctimeMap, 1);

                                        DBManager.GetInstance().UpdateGroupReceiveInviteTime(remoteControl.chatroom_id, remoteControl.start_date);
                                        long nowTime = TimeUtil.GetCurrentMilliseconds();
                                        DBManager.GetInstance().UpdateGroupSubTopicTime(remoteControl.chatroom_id, nowTime);
                                        MqttManager.GetInstance().SubscribeGroup(remoteControl.chatroom_id);
                                        if (type == (int)MqttMessage.RoomType.Normal)
                                        {
                                            MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.None, MqttEvent.MqttContactChangeType.Refresh, null, null);
                                        }
                                        MqttEvent.GetInstance().DispatchChatroomChange();
                                    }
                                }
                            });
                        } else if (status == (int)MqttMessage.MqttMessageStatus.STATUS_CHATROOM_GETCHATROOM_ERR || status == (int)MqttMessage.MqttMessageStatus.STATUS_CHATROOM_JOINCHATROOM_ERR)
                        {
                            LogUtil.GetInstance().Debug(typeof(AnnounceHandler), "ANONYMOUS_ROOM " + response.ToRelaxedJson());
                        }
                    }, error => {
                        LogUtil.GetInstance().Debug(typeof(AnnounceHandler), "GetChatrooms Error:" + error.ToString());
                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), remoteControl.chatroom_id + "");
                    // This log runs right after the request call returns, before or independently
                    // of the response.
                    LogUtil.GetInstance().Debug(this.GetType(), "CHATROOM_CREATE or CHATROOM_INVITE: " + remoteControl.ToString());
                    break;

                case MqttMessage.RemoteControlType.ANONYMOUS_ROOM_KICK:
                case MqttMessage.RemoteControlType.ANONYMOUS_ROOM_LEAVE:
                    // Kick and leave resolve the room id differently, so GetAnonymousId picks the
                    // source.
                    long groupId = GetAnonymousId(remoteControl, type);
                    // Nothing happens unless the id is positive and the group is cached. A -1 from
                    // a failed parse therefore ends the case.
                    if (groupId > 0 && DataManager.GetInstance().GetGroupInfo(groupId) != null) {
                        MqttEvent.GetInstance().DispatchLeaveGroup(DataManager.GetInstance().GetGroupInfo(groupId), true);
                        LogUtil.GetInstance().Debug(this.GetType(), "HandleRemoteControl kicked or leaved event: " + remoteControl.ToString());
                    }
                    break;


                case MqttMessage.RemoteControlType.MESSAGE_PARSE_ERROR:
                    HandleMsgParseError(remoteControl.content);
                    break;

                case MqttMessage.RemoteControlType.GROUP_INVITE_ACCEPT:
                    // Ids of 0 or below are ignored. A positive id is refetched as a string
                    // through GetChatroomData.
                    if (remoteControl.chatroom_id > 0L) {
                        GetMessageManager.GetInstance().GetChatroomData(remoteControl.chatroom_id.ToString());
                    }
                    break;

                case MqttMessage.RemoteControlType.REMOVE_MESSAGE:
                    // No message id from the entry is used. Deletions are pulled by a full sync.
                    SyncManager.GetInstance().SyncDeleteMessage();
                    break;

                case MqttMessage.RemoteControlType.REMOVE_CHATROOM:
                    SyncManager.GetInstance().SyncDeleteChatroom();
                    break;

                case MqttMessage.RemoteControlType.CUSTOM_STICKER_FAVORITE:
                    // Any exception from refreshing custom stickers is discarded, so a failed
                    // refresh does not stop the batch.
                    try
                    {
                        StickerManager.GetInstance().GetStickerCustom();
                    }
                    catch (Exception)
                    {
                    }
                    break;

                case MqttMessage.RemoteControlType.TYPE_PERSONAL_STICKER:
                    StickerManager.GetInstance().GetPersonalSticker();
                    break;

                default:
                    // a board change (TYPE_CARD_ARCHIVE..TYPE_MULTI_CARDS_UNARCHIVE): the open board, card and archive windows refresh
                    if (type >= MqttMessage.RemoteControlType.TYPE_CARD_ARCHIVE && type <= MqttMessage.RemoteControlType.TYPE_MULTI_CARDS_UNARCHIVE)
                    {
                        // The ids are read from the parsed content with defaults of -1 for the
                        // kanban id and 0 for board and card. The raw int type and start_date go
                        // along with the full payload.
                        JsonObject payload = CommonUtil.GetJsonObjectFromString(remoteControl.content);
                        MqttEvent.GetInstance().DispatchKanbanChanged(CommonUtil.GetLongFromJson(payload, KanbanKeys.KANBAN_ID, -1), CommonUtil.GetLongFromJson(payload, KanbanKeys.BOARD_ID, 0),
                            CommonUtil.GetLongFromJson(payload, KanbanKeys.CARD_ID, 0), remoteControl.start_date, remoteControl.type, payload);
                    }
                    break;
            }
        }

        /// <summary>
        /// Confirms with the server before removing a group locally. The leave is dispatched with
        /// false only when the fetch succeeds and both the USERS and CHATROOMS arrays are empty.
        /// Any other status or request error only logs, so the group stays.
        /// </summary>
        private void CheckLeaveGroup(GroupInfo group)
        {
            AccountManager.GetInstance().GetChatrooms(data => {
                JsonObject response = data as JsonObject;
                int status = int.Parse(response[Constants.Request.STATUS].ToString());
                if (status == (int)MqttMessage.MqttMessageStatus.STATUS_SUCCESS) {
                    JsonArray users = CommonUtil.GetJArrayFromJson(response, Constants.ChatRoom.USERS);
                    JsonArray anonymousUsers = CommonUtil.GetJArrayFromJson(response, Constants.ChatRoom.CHATROOMS);
                    // An empty result for both arrays is the signal used here. A room that comes
                    // back in either array is kept.
                    if (users.Count == 0 && anonymousUsers.Count == 0)
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), "CheckLeaveGroup, chatroom " + group.ID + " is still there do not need to leaveGroup");
                        MqttEvent.GetInstance().DispatchLeaveGroup(group, false);
                    }
                } else {
                    // A non-success status is logged along with its value, and the group is left
                    // untouched.
                    LogUtil.GetInstance().Debug(this.GetType(), "CheckLeaveGroup, chatroom " + group.ID + " is still there get error: " + status);
                }
            }, (Exception error) => {
                LogUtil.GetInstance().Debug(this.GetType(), "CheckLeaveGroup, chatroom " + group.ID + " is still there get error: " + error.Message + " ignore this.");
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), group.ID + "");

            return;
        }

        /// <summary>
        /// Handles a server report that one of this client's messages failed to parse. The message
        /// is found by global id, first among one-to-one and then among group messages. Its status
        /// is then rewritten, and listeners are notified.
        /// </summary>
        private void HandleMsgParseError(string content)
        {
            try
            {
                JsonObject jRemoteControl = JsonNode.Parse(content) as JsonObject;
                // The global id defaults to 0 when the field is absent, and the check below then
                // treats it as missing.
                long globalMsgId = CommonUtil.GetLongFromJson(jRemoteControl, Constants.Request.NICKNAME, 0);
                // Ids of 1 or below are ignored. For example, 0 from a missing field returns at
                // once.
                if (globalMsgId <= 1L) return;

                // One-to-one messages are searched first, and the group table is consulted only
                // when no one-to-one match exists.
                Message localMsg = DBManager.GetInstance().GetMessageByGlobalID(globalMsgId);
                if (localMsg != null)
                {
                    // The message is changed only when it belongs to the signed-in account and was
                    // sent from this device's UUID. A message from another device is left for that
                    // device.
                    if (!localMsg.Owner.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        return;
                    }
                    if (!localMsg.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)))
                    {
                        return;
                    }
                    // Text messages get status 1 and every other type gets 0. The new status is
                    // written by local row ID.
                    int status = localMsg.MsgType == (int)MqttMessage.MsgType.Text ? 1 : 0;
                    DBManager.GetInstance().UpdateMessageStatusById(localMsg.ID, status);
                    MqttEvent.GetInstance().DispatchMessageChange(localMsg.Owner, localMsg);
                }
                else
                {
                    // A missing group message and one owned by another account both end the
                    // method.
                    GroupMessage localGroupMessage = DBManager.GetInstance().GetGroupMessageByGlobalID(globalMsgId);
                    if (localGroupMessage == null || !localGroupMessage.Owner.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        return;
                    }
                    if (!localGroupMessage.FromUUID.Equals(DataManager.GetInstance().GetSetting(SettingKeys.UUID)))
                    {
                        return;
                    }
                    int status = localGroupMessage.MsgType == (int)MqttMessage.MsgType.Text ? 1 : 0;
                    // The in-memory object is updated too, so the dispatched GroupMessage carries
                    // the new status.
                    localGroupMessage.Status = status;
                    DBManager.GetInstance().UpdateGroupMessageStatusById(localGroupMessage.ID, status);
                    MqttEvent.GetInstance().DispatchGroupMessageChange(localGroupMessage.GroupID, localGroupMessage, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the room id for a kick or leave entry, or -1 when the id cannot be read. The
        /// caller treats any value of 0 or below as nothing to do.
        /// </summary>
        private long GetAnonymousId(RemoteControl remoteControl, MqttMessage.RemoteControlType type)
        {
            long groupId = -1;

            // come from kick event
            if (remoteControl.type == 92) {
                // When the raw type is 92, the id comes from the content JSON. A parse failure or
                // missing field leaves groupId at -1.
                try {
                    JsonObject jRemoteControl = JsonNode.Parse(remoteControl.content) as JsonObject;
                    groupId = (long)jRemoteControl[Constants.MqttMessage.CHATROOM_ID];
                } catch (Exception) {
                } 
             } else { 
                 // come from leave event
                groupId = remoteControl.chatroom_id;
            }

            return groupId;
        }

        /// <summary>
        /// Turns a missed-call entry from a non-friend into a one-to-one system message. Missing
        /// fields, the signed-in account itself, a blocked contact or an entry already stored each
        /// end the method early. Any exception is swallowed.
        /// </summary>
        private void HandleNonFriendMissCall(string content)
        {
            try
            {
                JsonObject jRemoteControl = JsonNode.Parse(content) as JsonObject;
                string remoteControlID = "";
                string account = "";
                string displayName = "";

                // Both the ID field and the NICKNAME field are required, and the method returns as
                // soon as one is missing.
                if (jRemoteControl[Constants.MqttMessage.ID] != null)
                {
                    remoteControlID = jRemoteControl[Constants.MqttMessage.ID].ToString();
                }
                else
                {
                    return;
                }

                if (jRemoteControl[Constants.Request.NICKNAME] != null)
                {
                    account = CommonUtil.GetStringFromJson(jRemoteControl, Constants.Request.NICKNAME, "");
                }
                else
                {
                    return;
                }

                if (jRemoteControl[Constants.Request.NICKNAME] != null)
                {
                    displayName = CommonUtil.GetStringFromJson(jRemoteControl, Constants.Request.NICKNAME, "");
                }
                else
                {
                    return;
                }

                // An entry naming the signed-in account is only logged with the raw JSON.
                if (account.Equals(DataManager.GetInstance().GetAccount()))
                {
                    LogUtil.GetInstance().Debug(this.GetType(), "HandleNonFriendMissCall include self remotecontrl" + JsonNodeExtensions.ToRelaxedJson(jRemoteControl));
                    return;
                }

                string email = CommonUtil.GetStringFromJson(jRemoteControl, Constants.Request.EMAIL, "");
                long userId = CommonUtil.GetLongFromJson(jRemoteControl, Constants.Request.ID, 0);
                // A non-numeric id throws here, and the outer catch then drops the whole entry.
                long control_id = long.Parse(remoteControlID);
                // Example: account "u1", display name "U" and id 42 give the key "u1_U_42". The
                // key is stored with the message and checked below.
                string cache_key = account + "_" + displayName + "_" + control_id.ToString();
                // An existing call message with the same key means this entry was already applied,
                // so a repeated delivery adds no second notice.
                if (DBManager.GetInstance().GetCallMessage(cache_key) != null)
                {
                    LogUtil.GetInstance().Debug(this.GetType(), "HandleNonFriendMissCall something is wrong: " + cache_key);
                    return;
                }
                LogUtil.GetInstance().Debug(this.GetType(), "HandleNonFriendMissCall" + cache_key);

                Contact contact = DataManager.GetInstance().GetContact(account, false);
                // An unknown caller is added and its profile fetched, but no message is created
                // this time.
                if (contact == null)
                {
                    contact = DBManager.GetInstance().AddContact(account, email, userId, "");
                    GetMessageManager.GetInstance().GetUserProfile(account);
                    return;
                }
                else
                {
                    // Blocked contacts get no notice.
                    if (contact.Block)
                    {
                        return;
                    }
                    // A non-empty email value replaces DisplayName when it differs, in both the
                    // cache object and the database. A differing userId is updated the same way.
                    if (email.Length > 0 && !contact.DisplayName.Equals(email))
                    {
                        contact.DisplayName = email;
                        DBManager.GetInstance().UpdateDisplayName(contact, email);
                    }
                    if (contact.UserId != userId)
                    {
                        contact.UserId = userId;
                        DBManager.GetInstance().UpdateUserId(contact.AccountName, userId);
                    }
                }

                // The notice text is the g_messager_new_friend resource formatted with the
                // contact's display name, wrapped by CreateJsonMessage before saving.
                ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(account);
                string noticeText = string.Format((string)Application.Current.Resources["g_messager_new_friend"], contact.GetDisplayName());
                string msg = MqttMessage.CreateJsonMessage(noticeText, "", "", -1, true, 0, false);
                // control_id fills the time arguments and cache_key is stored with the row, which
                // is what lets the duplicate check above find it later.
                long messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, (int)MqttMessage.MsgType.SystemText, 1, -1, account, msg,
                    control_id, 0, cache_key, 1, true, control_id, 0, control_id, DataManager.GetInstance().GetSetting(SettingKeys.UUID), 0, -1, 11, "", 0, -1);
                Message message = DBManager.GetInstance().GetMessageByID(messageId);
                MqttEvent.GetInstance().DispatchNewMessage(contact.AccountName, message);
                // Unlike AddHelloMsg, the arrival event always asks for notification, whatever the
                // contact's Mute setting.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), true);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Runs one round against the service, starting from the stored RemoteControlID. A stored
        /// value that is empty or not a number becomes -1. With -1 the server's current id is
        /// stored as a baseline and no entries are applied. Otherwise the entries are applied and
        /// the stored id is advanced.
        /// </summary>
        private void GetRemoteControl()
        {
            string id = DataManager.GetInstance().GetSetting(SettingKeys.RemoteControlID);
            // An empty setting is turned into "-1" so that GetId yields the baseline-only path.
            if (id == string.Empty)
            {
                id = "-1";
            }
            // GetId also maps any unparsable text to -1, so a bad setting behaves like a first
            // run.
            long currentId = GetId(id);
            AccountManager.GetInstance().GetRemoteControl(data =>
            {
                JsonObject jsonObject = data as JsonObject;
                // The status is read by a direct cast. Only the success status reaches the entry
                // handling, and any other status requests another fetch.
                int status = (int)jsonObject[Constants.MqttMessage.STATUS];
                if (status == (int)MqttMessage.MqttMessageStatus.STATUS_SUCCESS)
                {
                    long socketId = (long)jsonObject[Constants.MqttMessage.ID];
                    // On a first run the pending entries are not applied. Only the server's id is
                    // saved, so the next round starts after it.
                    if (currentId == -1)
                    {
                        DataManager.GetInstance().SetSetting(SettingKeys.RemoteControlID, socketId.ToString());
                    }
                    else
                    {
                        JsonArray remoteControlList = CommonUtil.GetJArrayFromJson(jsonObject, Constants.MqttMessage.REMOTE_CONTROL_LIST);
                        // An empty list leaves the stored id unchanged and requests no further
                        // fetch.
                        if (remoteControlList.Count == 0)
                        {
                            return;
                        }
                        // Filtering happens before handling, so entries dropped as repeats are
                        // never applied, while the stored id still moves past them below.
                        List<RemoteControl> remoteControls = PreHandleRemoteControl(remoteControlList);
                        for (int i = 0; i < remoteControls.Count; i++)
                        {
                            HandleRemoteControl(remoteControls[i]);
                        }
                        // The stored id is taken from the last raw entry, not the last handled
                        // one, and only moves forward. For example, with a stored 100 and a last
                        // id of 140 it becomes 140, but a last id of 90 leaves it at 100.
                        RemoteControl lastRemoteControl = new RemoteControl(remoteControlList[remoteControlList.Count - 1] as JsonObject);
                        if (lastRemoteControl.id > currentId)
                        {
                            DataManager.GetInstance().SetSetting(SettingKeys.RemoteControlID, lastRemoteControl.id.ToString());
                        }

                        // A batch of 50 or more entries requests another round, which resumes from
                        // the id just stored.
                        if (remoteControlList.Count >= 50)
                        {
                            GetMessageManager.GetInstance().SetNeedRemoteControl();
                        }
                    }
                }
                else
                {
                    GetMessageManager.GetInstance().SetNeedRemoteControl();
                }
            }, err => {
                // A request error also requests another round, and the stored id is not touched.
                GetMessageManager.GetInstance().SetNeedRemoteControl();
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), currentId);
        }

        /// <summary>
        /// Parses the setting text. Any failure, such as "abc", returns -1.
        /// </summary>
        private long GetId(string idStr)
        {
            long id = -1;
            try
            {
                id = long.Parse(idStr);
            }
            catch (Exception)
            {
            }
            return id;
        }

        /// <summary>
        /// Performs the same fetch, apply and id-advance cycle as the parameterless overload,
        /// starting from the same stored RemoteControlID.
        /// </summary>
        private void GetRemoteControl(int count)
        {
            string id = DataManager.GetInstance().GetSetting(SettingKeys.RemoteControlID);
            if (id == string.Empty)
            {
                id = "-1";
            }
            long currentId = GetId(id);
            AccountManager.GetInstance().GetRemoteControl(data =>
            {
                JsonObject jsonObject = data as JsonObject;
                int status = (int)jsonObject[Constants.MqttMessage.STATUS];
                if (status == (int)MqttMessage.MqttMessageStatus.STATUS_SUCCESS)
                {
                    long socketId = (long)jsonObject[Constants.MqttMessage.ID];
                    if (currentId == -1)
                    {
                        DataManager.GetInstance().SetSetting(SettingKeys.RemoteControlID, socketId.ToString());
                    }
                    else
                    {
                        JsonArray remoteControlList = CommonUtil.GetJArrayFromJson(jsonObject, Constants.MqttMessage.REMOTE_CONTROL_LIST);
                        if (remoteControlList.Count == 0)
                        {
                            return;
                        }
                        List<RemoteControl> remoteControls = PreHandleRemoteControl(remoteControlList);
                        for (int i = 0; i < remoteControls.Count; i++)
                        {
                            HandleRemoteControl(remoteControls[i]);
                        }
                        RemoteControl lastRemoteControl = new RemoteControl(remoteControlList[remoteControlList.Count - 1] as JsonObject);
                        if (lastRemoteControl.id > currentId)
                        {
                            DataManager.GetInstance().SetSetting(SettingKeys.RemoteControlID, lastRemoteControl.id.ToString());
                        }

                        if (remoteControlList.Count >= 50)
                        {
                            GetMessageManager.GetInstance().SetNeedRemoteControl();
                        }
                    }
                }
                else
                {
                    GetMessageManager.GetInstance().SetNeedRemoteControl();
                }
            }, err => {
                GetMessageManager.GetInstance().SetNeedRemoteControl();
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), currentId);
        }
    }
}
