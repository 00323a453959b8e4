/*
 * Turns an incoming group message JSON into stored group messages and UI events for three content
 * kinds: an album item, a voice clip and a video. Each handler reads the "cont" object, takes
 * "g_date" as the send date and "s_date" as the server time, and writes rows through DBManager
 * before dispatching through MqttEvent. Album items are first saved as album media, then folded
 * into one group message whose unique id is the album id, so later items in the same album update
 * that message instead of adding new ones. Voice and video each insert a new message and continue
 * only when the save returns an id other than -1. All three apply a stored read time from the
 * sync-read map when another user sent the message.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace LorraRex.Mqtt.Handler
{
    partial class MessageHandler
    {
        /// <summary>
        /// Saves one album item, then creates or reuses the single group message tied to albumId,
        /// passing albumId in the argument position where the voice and video handlers pass the
        /// message's unique id.
        /// </summary>
        private void handleGroupALBUM(string albumId, JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            JsonObject url = CommonUtil.GetJsonObjectFromJson(messageJObject, "cont");
            long date = CommonUtil.GetLongFromJson(messageJObject, "g_date", 0);
            // Server time falls back to the send date, so g_date 1000 with no s_date gives a
            // serverTime of 1000.
            long serverTime = CommonUtil.GetLongFromJson(messageJObject, "s_date", date);
            string cont = MqttMessage.CreateLocalImageMessage(url);
            // The second argument is an int read from the "s_date" inside cont, not the outer one,
            // and defaults to 0.
            DBManager.GetInstance().SaveAlbumMedia(albumId, CommonUtil.GetIntFromJson(url, "s_date", 0), cont, date, serverTime, 11, CommonUtil.GetLongFromJson(messageJObject, "to", 0), 2, messageFrom, groupInfo.ID, true, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""), "", CommonUtil.GetLongFromJson(messageJObject, "seq", 0));
            GroupMessage message = DBManager.GetInstance().GetGroupMessageByUniqueID(albumId);
            // Captured before any insert, so the first item of an album is dispatched as a new
            // message and later items as a change.
            bool isNewMessage = message == null;
            if (message == null)
            {
                // If the re-read after this save yields null, the whole block below is skipped and
                // no event fires.
                long msgId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID, 9, -1, messageFrom, CommonUtil.EmptyString, cont, CommonUtil.GetIntFromJson(messageJObject, "send_st", 1), 0, "", date, true, CommonUtil.GetIntFromJson(messageJObject, "chat_type", 0), CommonUtil.GetLongFromJson(messageJObject, "to", -1), 0, serverTime, uuid, -1, 0, 11, albumId, 0, -1);
                message = DBManager.GetInstance().GetGroupMessageByID(msgId);
            }
            if (message != null)
            {
                // A stored message whose MsgType is 400 is restored with type 9 and the current
                // content, re-read, and then dispatched as new so listeners see it again.
                if (message.MsgType == 400)
                {
                    DBManager.GetInstance().UndeleteMessage(message.ID, 9, cont, true);
                    message = DBManager.GetInstance().GetGroupMessageByID(message.ID);
                    isNewMessage = true;
                }

                // Server time only moves forward: stored 500 with incoming 300 stays 500, while
                // incoming 800 updates both the row and the in-memory copy so the dispatched
                // object matches the database.
                if (message.ServerTime < serverTime)
                {
                    DBManager.GetInstance().UpdateGroupMessageServerTime(message.ID, serverTime);
                    message.ServerTime = serverTime;
                }

                if (messageFrom != myUserName)
                {
                    // The key is the group id plus "_0", e.g. group 42 gives "42_0". With a stored
                    // read time of 900, a message at 800 triggers UpdateSelfGroupMessageRead with
                    // 900, while one at 950 does not.
                    String syncReadKey = String.Format("{0}_0", groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                    {
                        long readTime = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                        if (readTime > serverTime)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, readTime, myUserName);
                        }
                    }
                }
                // The path is built by plain string concatenation, so the separator must come from
                // GetFolder or the constant.
                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_NAME_VOICE))
                {
                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_NAME_VOICE);
                }
                // Newly created or restored messages go out as new; an existing album message goes
                // out as a change.
                if (isNewMessage)
                {
                    MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, message);
                }
                else
                {
                    MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, message, false);
                }
                // The arrival flag is true only when the group is not muted and the sender is not
                // the current user, so the user's own messages always pass false.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);
            }
        }

        /// <summary>
        /// Stores one voice message of type 3 and notifies listeners only when the insert succeeds.
        /// </summary>
        private void handleGroupVOICE(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            JsonObject url = CommonUtil.GetJsonObjectFromJson(messageJObject, "cont");
            long date = CommonUtil.GetLongFromJson(messageJObject, "g_date", 0);
            long serverTime = CommonUtil.GetLongFromJson(messageJObject, "s_date", date);
            long msgId = -1;
            string duration;
            // Duration is kept as the JSON text of "dur", or null when the key is absent.
            if (url["dur"] != null)
            {
                duration = url["dur"].ToString();
            }
            else
            {
                duration = null;
            }
            string statusJson = CommonUtil.GetStringFromJson(url, "lost", "");
            string placeJson = CommonUtil.GetStringFromJson(url, "locat", "");

            // A missing "url" key makes url["url"] null and the ToString call throws before
            // anything is saved. "to" is read three times with defaults 0, -1 and 0 for different
            // parameters.
            msgId = DBManager.GetInstance().SaveGroupMessage(
              groupInfo.ID,
              3,
              CommonUtil.GetLongFromJson(messageJObject, "to", 0),
              messageFrom,
              CommonUtil.EmptyString,
              MqttMessage.CreateLocalVoiceMessage(url["url"].ToString(), "", CommonUtil.GetLongFromJson(url, "size", 0), duration, 0, statusJson, placeJson),
              CommonUtil.GetIntFromJson(messageJObject, "send_st", 1),
              0,
              "",
              date,
              true,
              CommonUtil.GetIntFromJson(messageJObject, "chat_type", 0),
              CommonUtil.GetLongFromJson(messageJObject, "to", -1),
              CommonUtil.GetLongFromJson(messageJObject, "to", 0),
              serverTime,
              uuid,
              CommonUtil.GetLongFromJson(messageJObject, "uid", -1),
              CommonUtil.GetLongFromJson(messageJObject, "owner_id", 0),
              11,
              CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
              CommonUtil.GetLongFromJson(messageJObject, "seq", 0),
            -1);
            // An id of -1 means no row was produced, so neither the read update nor any event
            // happens.
            if (msgId != -1)
            {
                if (messageFrom != myUserName)
                {
                    String syncReadKey = String.Format("{0}_0", groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                    {
                        long readTime = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                        if (readTime > serverTime)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, readTime, myUserName);
                        }
                    }
                }
                // Re-read by id so the dispatched object reflects the stored row rather than the
                // raw JSON.
                GroupMessage message = DBManager.GetInstance().GetGroupMessageByID(msgId);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, message);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);
            }
        }

        /// <summary>
        /// Stores one video message of type 6, following the voice flow but also ensuring the video
        /// folder exists after a successful save.
        /// </summary>
        private void handleGroupVIDEO(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid, string myUserName)
        {
            JsonObject url = CommonUtil.GetJsonObjectFromJson(messageJObject, "cont");
            long date = CommonUtil.GetLongFromJson(messageJObject, "g_date", 0);
            long serverTime = CommonUtil.GetLongFromJson(messageJObject, "s_date", date);
            long msgId = -1;
            string locationJson = CommonUtil.GetStringFromJson(url, "locat", "");
            string captionJson = CommonUtil.GetStringFromJson(url, "caption", "");
            // Same duration rule as voice: JSON text of "dur", or null when absent.
            string duration = url["dur"] != null ? url["dur"].ToString() : null;

            // "u" and "t_u" must be present or ToString throws; "t_s" and "size" default to 0.
            msgId = DBManager.GetInstance().SaveGroupMessage(
                groupInfo.ID,
                6,
                CommonUtil.GetLongFromJson(messageJObject, "to", 0),
                messageFrom,
                CommonUtil.EmptyString,
                MqttMessage.CreateLocalVideoMessage(url["u"].ToString(), "", url["t_u"].ToString(), "", CommonUtil.GetLongFromJson(url, "t_s", 0), CommonUtil.GetLongFromJson(url, "size", 0), duration, 0, locationJson, captionJson),
                CommonUtil.GetIntFromJson(messageJObject, "send_st", 1),
                0,
                "",
                date,
                true,
                CommonUtil.GetIntFromJson(messageJObject, "chat_type", 0),
                CommonUtil.GetLongFromJson(messageJObject, "to", -1),
                CommonUtil.GetLongFromJson(messageJObject, "to", 0),
                serverTime,
                uuid,
                CommonUtil.GetLongFromJson(messageJObject, "uid", -1),
                CommonUtil.GetLongFromJson(messageJObject, "owner_id", 0),
                11,
                CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                CommonUtil.GetLongFromJson(messageJObject, "seq", 0),
                -1);

            // Skips the read update, folder creation and events when the insert returned -1.
            if (msgId != -1)
            {
                if (messageFrom != myUserName)
                {
                    String syncReadKey = String.Format("{0}_0", groupInfo.ID);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncReadKey))
                    {
                        long readTime = DataManager.GetInstance().SyncReadMap()[syncReadKey];
                        if (readTime > serverTime)
                        {
                            DBManager.GetInstance().UpdateSelfGroupMessageRead(groupInfo.ID, readTime, myUserName);
                        }
                    }
                }
                GroupMessage message = DBManager.GetInstance().GetGroupMessageByID(msgId);
                // The folder is created before the new-message event fires.
                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_NAME_VIDEO))
                {
                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + ConstantUtil.FILE_NAME_VIDEO);
                }
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, message);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != myUserName);
            }
        }

    }
}
