/*
 * Reads and writes group chat messages in the group_message table through GetGroupMessagesWhere,
 * ExecuteSql and ScalarSql, building each SQL text from DBSchema column names and binding values
 * as @ parameters. Messages are ordered by server time, with tr_time breaking ties.
 * GetGroupMessages and GetGroupMessagesByTargetMsg join an older page, an anchor message and a
 * newer page into one oldest-first list. They append messages whose sending failed only when the
 * newer page comes up short. The update methods change the columns that decide which page and
 * position a message lands in. Messages that could not be decoded are read again, decoded with a
 * group key and written back as shown.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;

namespace LorraRex.DB
{
    /// <summary>
    /// The pages of a group's messages the chat shows (table group_message), on the SQLite database.
    /// </summary>
    internal partial class DBManager
    {
        // the group's pinned messages, newest first
        public ObservableCollection<BaseMessage> GetGroupPinMessages(GroupInfo groupInfo)
        {
            // There is no show filter here, so hidden pins are returned too; ties on server time
            // fall back to tr_time, newest first.
            return new ObservableCollection<BaseMessage>(GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_TYPE
                + " = @type ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " DESC, " + DBSchema.GROUP_MESSAGE_TR_TIME + " DESC;",
                "@group_id", groupInfo.ID, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN));
        }

        // removes the group's pins older than the one at serverTime/trTime
        public void DeleteOlderGroupPinMessages(GroupInfo groupInfo, long serverTime, long trTime)
        {
            // Keeps the pin at exactly serverTime/trTime and everything newer. Example: pins
            // (100,5), (100,7) and (90,9) with the call (100,7) delete (100,5) and (90,9).
            ExecuteSql("DELETE FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_MESSAGE_TYPE + " = @type AND (" + DBSchema.GROUP_MESSAGE_SERVER_TIME + " < @server_time OR ("
                + DBSchema.GROUP_MESSAGE_SERVER_TIME + " = @server_time AND " + DBSchema.GROUP_MESSAGE_TR_TIME + " < @tr_time));",
                "@group_id", groupInfo.ID, "@type", (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN, "@server_time", serverTime, "@tr_time", trTime);
        }

        /// <summary>
        /// Up to limits shown messages of the group older (newer) than target, oldest first; the newest ones when target is null.
        /// Messages whose sending failed are left to GetSendFailGroupMessages.
        /// </summary>
        public List<BaseMessage> GetGroupMessagesByTarget(long groupId, BaseMessage target, int limits, bool newer)
        {
            // Hidden rows (show other than 1) and failed sends are both left out, so the page and
            // the failed-send tail never hold the same row.
            string condition = DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_SHOW + " = 1 AND "
                + DBSchema.GROUP_MESSAGE_STATUS + " != @fail";
            // Newest first by default, so LIMIT keeps the messages nearest to the target (or the
            // newest ones when there is no target).
            string order = " ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " DESC, " + DBSchema.GROUP_MESSAGE_TR_TIME + " DESC";
            if (target != null)
            {
                if (newer)
                {
                    condition += " AND (" + DBSchema.GROUP_MESSAGE_SERVER_TIME + " > @server_time OR (" + DBSchema.GROUP_MESSAGE_SERVER_TIME + " = @server_time AND "
                        + DBSchema.GROUP_MESSAGE_TR_TIME + " > @tr_time))";
                    // Going newer, the order flips to ascending so LIMIT keeps the messages just
                    // after the target instead of the newest ones.
                    order = " ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " ASC, " + DBSchema.GROUP_MESSAGE_TR_TIME + " ASC";
                }
                else
                {
                    condition += " AND (" + DBSchema.GROUP_MESSAGE_SERVER_TIME + " < @server_time OR (" + DBSchema.GROUP_MESSAGE_SERVER_TIME + " = @server_time AND "
                        + DBSchema.GROUP_MESSAGE_TR_TIME + " < @tr_time))";
                }
            }
            // With no target, the time parameters are bound as 0 but the condition does not use
            // them.
            List<GroupMessage> messages = GetGroupMessagesWhere(condition + order + " LIMIT @limits;", "@group_id", groupId,
                "@fail", NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL, "@server_time", target?.ServerTime ?? 0, "@tr_time", target?.TrTime ?? 0, "@limits", limits);
            List<BaseMessage> list = new List<BaseMessage>();
            foreach (GroupMessage item in messages)
            {
                // Descending results are reversed by inserting each one at the front, so every
                // result comes back oldest first. Example: server times 10, 20, 30, 40 with target
                // 30 and limits 2 going older; the query gives 20, 10 and the list becomes 10, 20.
                if (target != null && newer)
                {
                    list.Add(item);
                }
                else
                {
                    list.Insert(0, item);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds a page centred on target. It holds up to limits older messages, then target, then
        /// up to limits newer ones. target must not be null, because its IsPinSelected flag is set.
        /// </summary>
        public ObservableCollection<BaseMessage> GetGroupMessagesByTargetMsg(long groupId, BaseMessage target, int limits, out int index)
        {
            List<BaseMessage> list = GetGroupMessagesByTarget(groupId, target, limits, false);
            // The count of older messages is target's position in the returned list, which the
            // caller gets back through index.
            index = list.Count;
            target.IsPinSelected = true;
            list.Add(target);
            List<BaseMessage> newerMessages = GetGroupMessagesByTarget(groupId, target, limits, true);
            list.AddRange(newerMessages);
            // A short newer page means the list already reaches the newest message, so failed
            // sends can go at its end.
            if (newerMessages.Count < limits)
            {
                List<BaseMessage> sendFailMessages = GetSendFailGroupMessages(groupId);
                list.AddRange(sendFailMessages);
            }

            return new ObservableCollection<BaseMessage>(list);
        }

        /// <summary>
        /// Starts the page at the first unread message when there is one, otherwise at the newest
        /// messages. fUnreadEmpty is true when the returned list reaches the newest message.
        /// </summary>
        public ObservableCollection<BaseMessage> GetGroupMessages(GroupInfo groupInfo, int limits, out bool fUnreadEmpty)
        {
            ObservableCollection<BaseMessage> observableCollection = new ObservableCollection<BaseMessage>();
            GroupMessage firstUnreadGroupMessage = GetFirstUnreadGroupMessage(groupInfo);
            if (firstUnreadGroupMessage == null)
            {
                // No unread message, so the page is simply the newest limits shown messages
                // followed by the failed sends.
                List<BaseMessage> list = GetGroupMessagesByTarget(groupInfo.ID, null, limits, false);
                List<BaseMessage> sendFailMessages = GetSendFailGroupMessages(groupInfo.ID);
                list.AddRange(sendFailMessages);
                observableCollection = new ObservableCollection<BaseMessage>(list);
                fUnreadEmpty = true;
            }
            else
            {
                // Marks the anchor as unread in memory only; nothing is written back to the table.
                firstUnreadGroupMessage.Unread = true;
                List<BaseMessage> messages = GetGroupMessagesByTarget(groupInfo.ID, firstUnreadGroupMessage, limits, false);
                messages.Add(firstUnreadGroupMessage);
                List<BaseMessage> newerMessages = GetGroupMessagesByTarget(groupInfo.ID, firstUnreadGroupMessage, limits, true);
                messages.AddRange(newerMessages);
                // Exactly limits newer messages leave fUnreadEmpty false, and the failed sends are
                // not added to this page.
                if (newerMessages.Count < limits)
                {
                    List<BaseMessage> sendFailMessages = GetSendFailGroupMessages(groupInfo.ID);
                    messages.AddRange(sendFailMessages);
                    fUnreadEmpty = true;
                }
                else
                {
                    fUnreadEmpty = false;
                }

                observableCollection = new ObservableCollection<BaseMessage>(messages);
            }

            return observableCollection;
        }

        // the group of the message account sent at messageTime with messageId as its global id, -1 when there is none
        public long CheckGroupMessageDuplicate(string messageFrom, long messageTime, long messageId)
        {
            // A message counts as already stored when send time, global id and owner all match.
            // The group id of the first match is returned.
            object id = ScalarSql("SELECT " + DBSchema.GROUP_MESSAGE_GROUP_ID + " FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_SEND_TIME
                + " = @send_time AND " + DBSchema.GROUP_MESSAGE_GLOBAL_ID + " = @global_id AND " + DBSchema.GROUP_MESSAGE_OWNER + " = @owner LIMIT 1;",
                "@send_time", messageTime, "@global_id", messageId, "@owner", messageFrom);
            // A missing row gives null from ScalarSql, which becomes -1. Convert.ToInt64 accepts
            // the integer types SQLite hands back.
            return id == null ? -1 : System.Convert.ToInt64(id);
        }

        public void UpdateGroupMessageServerTime(long id, long serverTime)
        {
            // Server time is the main sort key of every page query, so this moves the message
            // within and across pages.
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_SERVER_TIME + " = @server_time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@server_time", serverTime, "@id", id);
        }

        public void UpdateGroupMessageShowById(long id, int show)
        {
            // Only rows with show = 1 appear in GetGroupMessagesByTarget and GetLastGroupMessage.
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_SHOW + " = @show WHERE " + DBSchema.COMMON_ID + " = @id;", "@show", show, "@id", id);
        }

        // the time a group message was sent again
        public void UpdateGroupMessageTrTimeById(long id, long trTime)
        {
            // tr_time orders messages that share a server time.
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_TR_TIME + " = @tr_time WHERE " + DBSchema.COMMON_ID + " = @id;", "@tr_time", trTime, "@id", id);
        }

        // an edited group message: its text, how it is encoded, its state and the time of the edit
        public void EditGroupMessage(long id, int hash_type, int status, string msg, long serverTime, string hash_content_key = "", long hash_id = -1)
        {
            // A null msg is stored as an empty string. Setting server time to the edit time moves
            // the message to its new position in the ordering. hash_content_key and hash_id are
            // not written.
            ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_HASH_TYPE + " = @hash_type, " + DBSchema.GROUP_MESSAGE_STATUS + " = @status, "
                + DBSchema.GROUP_MESSAGE_MSG + " = @msg, " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " = @server_time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@hash_type", hash_type, "@status", status, "@msg", msg ?? "", "@server_time", serverTime, "@id", id);
        }

        // the group's newest shown message
        public GroupMessage GetLastGroupMessage(long groupId)
        {
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_SHOW + " = 1 ORDER BY "
                + DBSchema.GROUP_MESSAGE_SERVER_TIME + " DESC, " + DBSchema.GROUP_MESSAGE_TR_TIME + " DESC LIMIT 1;", "@group_id", groupId).FirstOrDefault();
        }

        // the last message user (this user when none is named) sent in the group within a day (the one an edit changes)
        public GroupMessage GetMineLastGroupMessage(long groupId, string user = "")
        {
            // The cutoff is now minus 86,400,000 ms, which is 24 hours. Rows are not filtered by
            // show. An empty user means the account DataManager returns.
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND " + DBSchema.GROUP_MESSAGE_OWNER + " = @account AND "
                + DBSchema.GROUP_MESSAGE_SERVER_TIME + " > @since ORDER BY " + DBSchema.GROUP_MESSAGE_SERVER_TIME + " DESC LIMIT 1;",
                "@group_id", groupId, "@account", user == "" ? LorraRex.Data.DataManager.GetInstance().GetAccount() : user,
                "@since", TimeUtil.GetCurrentMilliseconds() - 1000L * 60 * 60 * 24).FirstOrDefault();
        }

        // from DBManager.DeleteMessageSavesOtherVersion, as it stood
        public void SaveGroupDeleteMessage(string owner,
            string receiver,
            long id,
            long tr_time,
            int fromDevice,
            long groupId,
            long globalId,
            string uuid,
            int msg_show,
            bool isAdminDelete = false)
        {
            // The extra content stays empty unless the delete came from an admin. In that case it
            // holds the JSON {"is_admin_delete":1}.
            var isAdminDeleteVal = "";
            if (isAdminDelete)
            {
                var jObj = new JsonObject { { "is_admin_delete", 1 } };
                isAdminDeleteVal = jObj.ToString();
            }

            // tr_time is passed in three argument positions. msg_show decides whether the delete
            // record is shown.
            SaveGroupMessage(
                groupId,
                400,
                id,
                owner,
                receiver,
                isAdminDeleteVal,
                1,
                0,
                "",
                tr_time,
                false,
                fromDevice,
                tr_time,
                globalId,
                tr_time,
                uuid,
                -1,
                0,
                11,
                "",
                0,
                msg_show);
        }

        // the group's messages with the key hashId that could not be decoded (status -2)
        public List<GroupMessage> GetDecodeFailGroupMessagesByHashID(long hashId, long groupId)
        {
            // Both the key id and the group must match, so a key only unlocks its own group's
            // messages.
            return GetGroupMessagesWhere(DBSchema.GROUP_MESSAGE_HASH_ID + " = @hash_id AND " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_MESSAGE_STATUS + " = -2;", "@hash_id", hashId, "@group_id", groupId);
        }

        /// <summary>
        /// Decodes the group's messages that could not be decoded before the group key keyId came, and keeps the decoded ones as verified and shown; returns them.
        /// </summary>
        public List<GroupMessage> DecodeDecodeFailGroupMessage(long keyId, string aesKey, long groupId)
        {
            // The returned list holds every fetched message, including ones that stayed undecoded
            // or hit an exception.
            List<GroupMessage> decodeFailMessageList = GetDecodeFailGroupMessagesByHashID(keyId, groupId);
            LogUtil.GetInstance().Debug(typeof(DBManager), "DecodeDecodeFailGroupMessage : size = " + decodeFailMessageList.Count);
            foreach (GroupMessage decodeFailMessage in decodeFailMessageList)
            {
                try
                {
                    string resMsg = DecodeFailedText(aesKey, decodeFailMessage);
                    // A null result leaves the row untouched and also skips SetMsgTypeTemplate for
                    // this message.
                    if (resMsg == null)
                    {
                        continue;
                    }
                    // The in-memory object is updated before the write, so if ExecuteSql throws,
                    // the object and the row differ.
                    decodeFailMessage.Show = 1;
                    decodeFailMessage.Status = ConstantUtil.VERIFY;
                    // The object's HashType is written back together with the decoded text, show =
                    // 1 and the verified status.
                    ExecuteSql(GROUP_MESSAGE_UPDATE_SQL + DBSchema.GROUP_MESSAGE_MSG + " = @msg, " + DBSchema.GROUP_MESSAGE_SHOW + " = 1, " + DBSchema.GROUP_MESSAGE_HASH_TYPE
                        + " = @hash_type, " + DBSchema.GROUP_MESSAGE_STATUS + " = @status WHERE " + DBSchema.COMMON_ID + " = @id;",
                        "@msg", resMsg, "@hash_type", decodeFailMessage.HashType, "@status", decodeFailMessage.Status, "@id", decodeFailMessage.ID);
                }
                catch (System.Exception e)
                {
                    // A failure is only logged. The loop goes on to the next message, and
                    // SetMsgTypeTemplate still runs for this one.
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                decodeFailMessage.SetMsgTypeTemplate();
            }
            return decodeFailMessageList;
        }
    }
}
