/*
 * Handles two kinds of incoming group payloads: ordinary group note messages and special typed
 * messages such as reminders and group announcements. A note is decoded in place and saved to the
 * local database. Its read state is then matched against a synced read time, and listeners are
 * notified through MqttEvent along with a post cache reset. An announcement is checked for
 * membership, sync deletion and a duplicate global id, then stored as a group message whose status
 * is the announce type. It may also trigger follow-up work such as leaving groups, refreshing the
 * group photo, raising the relation, or requesting chatroom data or a group key.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Properties;
using LorraRex.Util;
using System;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;

using CommunityToolkit.Mvvm.Messaging;

using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Util.NewMvvmAction;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        /// <summary>
        /// Saves one decoded group note and notifies listeners. After decoding, messageJObject must
        /// hold a "key" entry, since its ToString is taken without a null check.
        /// </summary>
        private void handleGroupNoteMsg(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, MqttMessage.MessageType msgType, string myUserName)
        {
            // DecodeNoteMsg works on the object in place. A false result means the note could not
            // be decoded, so it is only logged and nothing is stored or dispatched.
            if (!DecodeNoteMsg(messageJObject))
            {
                LogUtil.GetInstance().Debug(typeof (MessageHandler), ("[GROUP] message not found: " + messageJObject.ToRelaxedJson()));
            }
            else
            {
                string note = CommonUtil.GetStringFromJson(messageJObject, "note", "");
                long messageId = -1L;
                long timestamp = CommonUtil.GetLongFromJson(messageJObject, "timestamp", 0L);
                // realTimestamp falls back to timestamp when absent. For a payload with timestamp
                // 1000 and no realTimestamp, both are 1000, and the read check below compares the
                // synced read time against 1000.
                long realTimestamp = CommonUtil.GetLongFromJson(messageJObject, "realTimestamp", timestamp);
                // The type column comes from GetDbMessageType mapping the MQTT type. The returned
                // row id is used to read the stored message back below.
                messageId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, (int)GetDbMessageType(msgType), CommonUtil.GetLongFromJson(messageJObject, "id", 0L), messageFrom, "", note, CommonUtil.GetIntFromJson(messageJObject, "originType", 1), CommonUtil.GetLongFromJson(messageJObject, "hashId", 0L), messageJObject["key"].ToString(), timestamp, true, CommonUtil.GetIntFromJson(messageJObject, "quoteType", 0), CommonUtil.GetLongFromJson(messageJObject, "quoteId", -1L), CommonUtil.GetLongFromJson(messageJObject, "quoteId", 0L), realTimestamp, uuid, CommonUtil.GetLongFromJson(messageJObject, "hashId", -1L), CommonUtil.GetLongFromJson(messageJObject, "groupId", 0L), 11, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY), CommonUtil.GetLongFromJson(messageJObject, "quoteSender"), -1);
                // A -1 id ends processing here, so no events, read updates or cache resets happen
                // for a message that was not stored.
                if (messageId == -1)
                {
                    return;
                }
                // Only messages from other senders are matched against the synced read time.
                if (messageFrom != myUserName)
                {
                    // Synced read times are keyed per group as "group:{id}". The group id 42 gives
                    // "group:42".
                    string syncReadKey = string.Format("group:{0}", groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                    {
                        long syncReadTime = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                        // If the synced read point is later than this message, it is reapplied so
                        // the new message counts as read. A sync time of 5000 with realTimestamp
                        // 4000 calls UpdateSelfGroupMessageRead(id, 5000, me), while a
                        // realTimestamp of 6000 leaves the message unread.
                        if (syncReadTime > realTimestamp)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, syncReadTime, myUserName);
                        }
                    }
                }

                // The stored row is re-read so listeners receive the database form of the message
                // rather than the raw JSON.
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(messageId);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                // The second argument is true only when the group is not muted and the sender is
                // someone else. Own messages and messages in muted groups arrive without that
                // flag.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);
                string groupIdText = groupInfo.ID.ToString();
                // The post cache for this group is cleared before the refresh event, so a listener
                // that reloads posts on that event does not read stale cached data.
                DataManager.GetInstance().ResetPostCache(groupIdText);
                MqttEvent.GetInstance().DispatchPostRefresh(groupIdText);
            }

            
        }

        /// <summary>
        /// Routes reminder and group announce payloads; any other type passes through the switch
        /// with nothing done. The whole body sits in a try, so a parse or lookup failure anywhere
        /// below is logged with the type and payload, and the method returns normally.
        /// </summary>
        private void HandleSpecialType(MqttMessage.MessageType type, string messageFrom, JsonObject messageBoxTemp, long groupId, string accountName)
        {
            try
            {
                switch (type)
                {
                    case MqttMessage.MessageType.REMINDER_MSG:
                    case MqttMessage.MessageType.REMINDER_ME_MSG:

                        // Reminders from other accounts are handled unless marked deleted.
                        // Reminders from the own account are handled only when marked deleted,
                        // with the third argument false. Own reminders that are not deleted are
                        // ignored.
                        if (messageFrom != accountName)
                        {
                            if (CommonUtil.GetBoolFromJson(messageBoxTemp, "deleted", false))//被删除
                            {
                                return;
                            }

                            HandleReminderMsg(messageBoxTemp, true, true);
                        }
                        else if (CommonUtil.GetBoolFromJson(messageBoxTemp, "deleted", false))
                        {
                            HandleReminderMsg(messageBoxTemp, true, false);
                        }
                        break;
                    case MqttMessage.MessageType.GROUP_ANNOUNCE:
                        {
                            // The group is looked up by the groupId parameter, not by the payload.
                            // Everything below depends on this local info.
                            GroupInfo groupInfo = (DataManager.GetInstance().GetGroupInfo(groupId));
                            // A status of 1 is the only state treated as joined. A missing group
                            // or any other status drops the announcement before any side effect.
                            if (groupInfo == null || groupInfo.Status != 1)
                            {
                                LogUtil.GetInstance().Debug(typeof(MessageHandler), "receive announce msg, but this use not join this group");
                                break;
                            }

                            // Announcements already deleted through sync are dropped before
                            // anything is stored or dispatched.
                            if (IsSyncDeletedGroupMessage(groupId, messageBoxTemp, true))
                            {
                                LogUtil.GetInstance().Debug(typeof(MessageHandler), "receive announce msg, but but this message deleted");
                                break;
                            }

                            // The announce details are read from the "note" object of the payload.
                            // contentTemp is used for every type-specific field below.
                            var contentTemp = CommonUtil.GetJsonObjectFromJson(messageBoxTemp, "note");
                            // The announce type arrives as a string inside the note. A missing or
                            // non-numeric value makes int.Parse throw, which is caught by the
                            // outer handler.
                            int announceType = int.Parse(CommonUtil.GetStringFromJson(contentTemp, "type"));
                            // Types in the long case list are stored and dispatched. Types 90, 95
                            // and 97 only refresh chatroom data, and 59 only checks the group key.
                            // Any other value is ignored.
                            switch (announceType)
                            {

                                case 11:
                                case 12:
                                case 13:
                                case 17:
                                case 18:
                                case 23:
                                case 26:
                                case 27:
                                case 28:
                                case 29:
                                case 37:
                                case 57:
                                case 58:
                                case 70:
                                case 91:
                                case 92:
                                case 93:
                                case 94:
                                case 96:
                                case 401:
                                case 423:
                                case 600:
                                    {
                                        // For 92 and 93, the nickname (93) or actor (92) is
                                        // compared with the group's anonymous name. On a match, a
                                        // leave is dispatched and the break exits the announce
                                        // switch, so the message is neither duplicate-checked nor
                                        // stored.
                                        if (announceType == 92 || announceType == 93)
                                        {
                                            if ((announceType == 93 && (CommonUtil.GetStringFromJson(contentTemp, "nickname").Equals(groupInfo.AnonymousName))) ||
                                                (announceType == 92 && (CommonUtil.GetStringFromJson(contentTemp, "actor").Equals(groupInfo.AnonymousName))))
                                            {
                                                MqttEvent.GetInstance().DispatchLeaveGroup(groupInfo, true);
                                                break;
                                            }
                                        }

                                        // The duplicate check uses the payload's global "id". Any
                                        // result other than -1 means the message is already
                                        // stored, and the whole method returns.
                                        long duplicate = DBManager.GetInstance().CheckMessageDuplicateByGlobalId(CommonUtil.GetLongFromJson(messageBoxTemp, "id", 0L));
                                        if (duplicate != -1)
                                        {
                                            return;
                                        }

                                        // Type 600 carries group ids under content.kickGidArray.
                                        // Each id with known local info gets a leave dispatch with
                                        // false, and unknown ids are skipped. A non-numeric entry
                                        // throws in long.Parse and ends handling in the outer
                                        // catch.
                                        if (announceType == 600)
                                        {
                                            var data = CommonUtil.GetJsonObjectFromJson(contentTemp, "content");
                                            var kickGidArray = CommonUtil.GetJArrayFromJson(data, "kickGidArray");
                                            foreach (var gidNode in kickGidArray)
                                            {
                                                long gid = long.Parse(gidNode.ToString());
                                                var kickedGroup = DataManager.GetInstance().GetGroupInfo(gid);
                                                if (kickedGroup != null)
                                                {
                                                    MqttEvent.GetInstance().DispatchLeaveGroup(kickedGroup, false);
                                                }
                                            }
                                        }
                                        // For types 11, 37, 70 and 91, a user-joined event for the
                                        // group fires before the message is stored.
                                        if (IsNeedUpdateChatroomType(announceType))
                                        {
                                            MqttEvent.GetInstance().DispatchUserJoined(groupId);
                                        }

                                        // The message is stored with type 100, no sender, the note
                                        // object re-serialized as content, and the UUID from
                                        // settings. The payload timestamp fills three of the time
                                        // arguments, and the payload id is passed alongside them.
                                        long newId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 100, -1L, "", "", CommonUtil.GetJsonObjectFromJson(messageBoxTemp, "note").ToRelaxedJson(), 0, 0L, "", CommonUtil.GetLongFromJson(messageBoxTemp, "timestamp", 0L), true, 0, CommonUtil.GetLongFromJson(messageBoxTemp, "timestamp", 0L), CommonUtil.GetLongFromJson(messageBoxTemp, "id", 0L), CommonUtil.GetLongFromJson(messageBoxTemp, "timestamp", 0L), DataManager.GetInstance().GetSetting(SettingKeys.UUID), -1L, 0L, 11, "", CommonUtil.GetLongFromJson(messageBoxTemp, "groupId", 0L), -1);
                                        if (newId != -1)
                                        {
                                            // The announce type is written to the row's status
                                            // before the row is read back, so the dispatched
                                            // GroupMessage already carries it.
                                            DBManager.GetInstance().UpdateGroupMessageStatusById(newId, announceType);
                                            GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(newId);
                                            // Types 18 and 96 carry photoKey_groupPhoto in the
                                            // note. When it differs from the stored key, the
                                            // in-memory info, the database, the cached thumbnail
                                            // and a new download are updated in that order. This
                                            // removes the old thumbnail before the new photo is
                                            // requested.
                                            if (announceType == 18 || announceType == 96)
                                            {
                                                string photoKey = contentTemp["photoKey_groupPhoto"].ToString();
                                                if (!ProfileHandler.IsSamePhotoKey(photoKey, groupInfo.PhotoKey))
                                                {
                                                    groupInfo.PhotoKey = photoKey;
                                                    DBManager.GetInstance().UpdateGroupPhotoKey(groupInfo.ID, photoKey);
                                                    HeadPortraitUtil.GetInstance().DeleteThumb(groupInfo.ID.ToString());
                                                    HeadPortraitUtil.GetInstance().AddDownloadTask(groupInfo.ID.ToString(), photoKey, true, false);
                                                }

                                                // This is the same read matching as for notes, but
                                                // it compares against the payload timestamp and uses
                                                // accountName.
                                                if (groupMessage != null)
                                                {
                                                    string syncReadKey = string.Format("group:{0}", groupInfo.ID);
                                                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                                                    {
                                                        long syncReadTime = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                                                        if (syncReadTime > CommonUtil.GetLongFromJson(messageBoxTemp, "timestamp", 0L))
                                                        {
                                                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, syncReadTime, accountName);
                                                        }
                                                    }
                                                    MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                                                    MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != accountName);
                                                }
                                                // Groups of type 1 additionally request fresh
                                                // chatroom data after a photo announcement.
                                                if (groupInfo.GroupType == 1)
                                                {
                                                    GetMessageManager.GetInstance().GetChatroomData(groupInfo.ID.ToString());
                                                }
                                            }
                                            else
                                            {
                                                if (groupMessage != null)
                                                {
                                                    string syncReadKey = string.Format("group:{0}", groupInfo.ID);
                                                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                                                    {
                                                        long syncReadTime = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                                                        if (syncReadTime > CommonUtil.GetLongFromJson(messageBoxTemp, "timestamp", 0L))
                                                        {
                                                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, syncReadTime, accountName);
                                                        }
                                                    }
                                                    MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                                                    MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != accountName);
                                                }
                                                // Type-specific follow-ups run in their own try. A
                                                // failure here is logged with the announce type,
                                                // while the message stays stored and already
                                                // dispatched.
                                                try
                                                {
                                                    switch (announceType)
                                                    {
                                                        case 37:
                                                            {
                                                                string actor = contentTemp["actor"].ToString();
                                                                // For 37, the relation is raised only when the actor
                                                                // is this account and the relation is still 0. It
                                                                // becomes 1, is flagged as a new invite with the
                                                                // confirm time set to now, is persisted, and a menu
                                                                // reload is requested. A second 37 for the same
                                                                // group finds relation 1 and does nothing.
                                                                if (actor == accountName && groupInfo.Relation == 0)
                                                                {
                                                                    groupInfo.Relation = 1;
                                                                    groupInfo.NewInvite = true;
                                                                    groupInfo.ConfirmDate = TimeUtil.GetCurrentMilliseconds();
                                                                    // UpdateGroupRelation returns a string that
                                                                    // UpdateGroupData then applies. Both calls are
                                                                    // needed to persist the relation change.
                                                                    string argSql = DBManager.GetInstance().UpdateGroupRelation(groupInfo.ID, 1);
                                                                    DBManager.GetInstance().UpdateGroupData(argSql);
                                                                    MqttEvent.GetInstance().DispatchGroupRelationChange(groupInfo.ID);
                                                                    // Sent through WeakReferenceMessenger.Default, so
                                                                    // any recipient registered for MainMenuAction gets
                                                                    // the ReloadMenu request without this handler
                                                                    // holding a reference to it.
                                                                    CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Send<MainMenuAction>(WeakReferenceMessenger.Default, new MainMenuAction
                                                                    {
                                                                        Type = MainMenuActionType.ReloadMenu
                                                                    });
                                                                }
                                                                break;
                                                            }
                                                        case 26:
                                                            {
                                                                string actor = contentTemp["actor"].ToString();
                                                                string targetAccount = CommonUtil.GetStringFromJson(contentTemp["content"][0] as JsonObject, "account");
                                                                DispatcherUtil.BeginInvoke(delegate
                                                                {
                                                                }, 0);
                                                                break;
                                                            }
                                                        case 27:
                                                            {
                                                                string actor = contentTemp["actor"].ToString();
                                                                string targetAccount = CommonUtil.GetStringFromJson(contentTemp["content"][0] as JsonObject, "account");
                                                                DispatcherUtil.BeginInvoke(delegate
                                                                {
                                                                }, 0);
                                                                break;
                                                            }
                                                        case 13:
                                                        case 94:
                                                            {
                                                                string actor = contentTemp["actor"].ToString();
                                                                DispatcherUtil.BeginInvoke(delegate
                                                                {
                                                                }, 0);
                                                                break;
                                                            }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogUtil.GetInstance().Debug(typeof(MessageHandler), "message process error: " + ex.Message + "|" + announceType);
                                                }
                                            }
                                        }
                                    }
                                    break;

                                case 90:
                                case 95:
                                case 97:
                                    // These types store nothing. They only trigger a chatroom data
                                    // fetch for the group.
                                    GetMessageManager.GetInstance().GetChatroomData(groupInfo.ID.ToString());
                                    break;

                                case 59:
                                    // The group key is requested only when the group has no hash
                                    // id, or no key is cached for its current hash id.
                                    if (groupInfo.HashID == 0L || DataManager.GetInstance().GetGroupKey(groupInfo.ID, groupInfo.HashID) == null)
                                    {
                                        CheckGetGroupKey(groupInfo.ID);
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MessageHandler), "message process error: " + ex.Message + "|" + type + "|" + messageBoxTemp.ToRelaxedJson());
            }
        }
        /// <summary>
        /// Returns true only for 11, 37, 70 and 91. Every other value returns false, including the
        /// other stored announce types.
        /// </summary>
        private bool IsNeedUpdateChatroomType(int announceType)
        {
            bool need = false;
            switch (announceType)
            {
                case 11:
                case 37:
                case 70:
                case 91:
                    need = true;
                    break;
                default:
                    break;
            }
            return need;
        }
    }
}
