/*
 * Reads messages marked with original type -2, matched by hash id and chat room or group, and
 * builds the combined chat list. Each of the three lookups checks ConstantUtil.USE_TALLERA_STORE
 * first. When it is set, the lookup hands off to its V2 twin, which runs positional-parameter SQL
 * on the TalleraDb instance and maps each row through RowToDictionary. Otherwise it opens a SQLite
 * connection, binds named parameters and maps each reader row. GetCompoundChatRoom loads chat
 * rooms and groups that have messages, filters them by favorite, draft, last-message state and
 * visibility, and wraps the kept ones as CompoundChatRoom entries, with contact and official rooms
 * ahead of groups.
 */
using log4net;
using LorraRex.DB.Data;
using LorraRex.Net;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Timers;
using LorraRex.Data;
using Message = LorraRex.DB.Data.Message;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns every group message in the given group that has this hash id and ori_msg_type
        /// -2, or an empty list when none match.
        /// </summary>
        public List<GroupMessage> GetDecodeFailGroupMessagesByHashID(long hashId, long groupId)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetDecodeFailGroupMessagesByHashIDV2(hashId, groupId);
            List<GroupMessage> messages = new List<GroupMessage>();
            var connection = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(connection);
            cmd.CommandText = "SELECT * FROM groupmessage WHERE (hash_id=@hashId AND " +
                              "group_id=@groupId AND ori_msg_type=-2)";
            cmd.Parameters.AddWithValue("@hashId", hashId);
            cmd.Parameters.AddWithValue("@groupId", groupId);
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Each row is mapped with a fresh command on the same connection, passed to the
                // mapper together with the still-open reader.
                messages.Add(GetGroupMessageFromReader(new SQLiteCommand(connection), reader));
            }
            reader.Close();
            return messages;
        }

        /// <summary>
        /// Uses the same filter as the SQLite path, with hash id and group id bound in that order
        /// to the two placeholders. Each result row becomes a column-name dictionary before it is
        /// mapped.
        /// </summary>
        public List<GroupMessage> GetDecodeFailGroupMessagesByHashIDV2(long hashId, long groupId)
        {
            List<GroupMessage> messages = new();
            string sql = "SELECT * FROM groupmessage WHERE (hash_id = ? AND group_id = ? AND ori_msg_type = -2)";
            Value[] args = [new Value.Integer(hashId), new Value.Integer(groupId)];
            TalleraDb db = GetDBInstance();
            QueryResult result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; i++)
            {
                Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[i]);
                messages.Add(GetGroupMessageFromDictionary(row));
            }
            return messages;
        }

        /// <summary>
        /// hashType decides the extra filter. With 10 the query narrows by hash_type. Any other
        /// value narrows by the current account, as sender when fromSelf is true and as receiver
        /// otherwise.
        /// </summary>
        public List<Message> GetDecodeFailMessages(long hashId, int hashType, long chatroomId, bool fromSelf)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetDecodeFailMessagesV2(hashId, hashType, chatroomId, fromSelf);
            List<Message> messages = new List<Message>();
            var connection = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(connection);
            string sql = 
                "SELECT * FROM message WHERE (hash_id=@hashId AND " +
                "chatroom_id=@chatroomId AND ori_msg_type=-2";
            cmd.Parameters.AddWithValue("@hashId", hashId);
            cmd.Parameters.AddWithValue("@chatroomId", chatroomId);
            // For example, hashType 10 ends the query with AND hash_type=@hashType) and ignores
            // fromSelf. hashType 3 with fromSelf true ends it with ) AND from_account == @account.
            if (hashType == 10)
            {
                sql += " AND hash_type=@hashType)";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@hashType", hashType);
            }
            else
            {
                // Only the column name is inlined, chosen from two fixed names. The account value
                // stays a bound parameter. The group's closing parenthesis is written before the
                // account test.
                sql += $") AND {(fromSelf ? "from_account" : "to_account")} == @account";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@account", DataManager.GetInstance().GetAccount());
            }
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                messages.Add(GetMessageFromReader(new SQLiteCommand(connection), reader));
            }
            reader.Close();
            return messages;
        }

        /// <summary>
        /// Same filtering as GetDecodeFailMessages. The extra condition is appended after the
        /// closed parenthesis, and its value is the third bound argument.
        /// </summary>
        public List<Message> GetDecodeFailMessagesV2(long hashId, int hashType, long chatroomId, bool fromSelf)
        {
            List<Message> messages = new();
            Value[] args;
            string sql = $"SELECT * FROM message WHERE (hash_id = ? AND " +
                         "chatroom_id = ? AND ori_msg_type = -2)";
            if (hashType == 10)
            {
                sql += " AND hash_type = ?";
                // args must follow placeholder order: hash id, then chatroom id, then the hash
                // type or the account text.
                args = [new Value.Integer(hashId), new Value.Integer(chatroomId), new Value.Integer(hashType)];
            }
            else
            {
                sql +=  $" AND {(fromSelf ? "from_account" : "to_account")} == ?";
                args = [new Value.Integer(hashId), new Value.Integer(chatroomId), new Value.Text(DataManager.GetInstance().GetAccount())];
            }
            TalleraDb db = GetDBInstance();
            QueryResult result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; i++)
            {
                Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[i]);
                messages.Add(GetMessageFromDictionary(row));
            }
            return messages;
        }

        /// <summary>
        /// Unlike GetDecodeFailMessages, this filters only on hash id, chat room and ori_msg_type
        /// -2, with no hash type or account condition.
        /// </summary>
        public List<Message> GetDecodeFailBotMessages(long hash_id, long chatroomId)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetDecodeFailBotMessagesV2(hash_id, chatroomId);
            List<Message> messages = new List<Message>();
            var connection = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(connection);
            cmd.CommandText =
                "SELECT * FROM message WHERE (hash_id=@hashId AND" +
                " chatroom_id =@chatroomId AND ori_msg_type=-2)";
            cmd.Parameters.AddWithValue("@hashId", hash_id);
            cmd.Parameters.AddWithValue("@chatroomId", chatroomId);
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                messages.Add(GetMessageFromReader(new SQLiteCommand(connection), reader));
            }
            reader.Close();
            return messages;
        }

        /// <summary>
        /// Same three conditions as the SQLite branch, with hash_id and chatroomId bound in
        /// placeholder order.
        /// </summary>
        public List<Message> GetDecodeFailBotMessagesV2(long hash_id, long chatroomId)
        {
            List<Message> messages = new (); 
            string sql = $"SELECT * FROM message WHERE (hash_id = ? AND" +
                         " chatroom_id = ? AND ori_msg_type = -2)";
            Value[] args = [new Value.Integer(hash_id), new Value.Integer(chatroomId)];
            TalleraDb db = GetDBInstance();
            QueryResult result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; i++)
            {
                Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[i]);
                messages.Add(GetMessageFromDictionary(row));
            }
            return messages;
        }

        /// <summary>
        /// Builds the chat list as an observable collection. A chat room or group is added only if
        /// it passes one of the inclusion tests below. A constructor failure for one entry is
        /// logged and skipped, so the rest of the list is still built.
        /// </summary>
        public ObservableCollection<CompoundChatRoom> GetCompoundChatRoom(long highlightid)
        {
            var ret = new List<CompoundChatRoom>();
            List<ChatRoom> chatrooms = GetHaveMessageChatRoomList();
            foreach (var chatroom in chatrooms)
            {
                // Runs SetLastMessage on every room before any filtering happens.
                chatroom.SetLastMessage();
            }
            // Groups are fetched with showAll set to false.
            var groups = GetHaveMessageGroupList(showAll: false);
            for (int i = 0; i < chatrooms.Count; i++)
            {
                // Rooms with no Contact are skipped entirely, whatever their type.
                if (chatrooms[i].Contact != null)
                {
                    var last_message = DataManager.GetInstance().GetLastMessage(chatrooms[i]);
                    // A type 0 room is shown when it is a favorite, has a draft (DraftTime > 0),
                    // or has a last message with Status >= 0 or with Status -2 and an OriMsgType
                    // other than 400. A room whose last message is Status -2 with OriMsgType 400
                    // can still enter through the last branch.
                    if (chatrooms[i].Type == 0 && (chatrooms[i].Contact.Favorite || 
                        chatrooms[i].DraftTime > 0 || (last_message != null && 
                        (last_message.Status >= 0 || (last_message.Status == -2 &&
                        last_message.OriMsgType != 400)))))
                    {
                        try
                        {
                            CompoundChatRoom c = new CompoundChatRoom((int)(Data.Types.ChatRoomType.CONTACT), chatrooms[i], null, highlightid);
                            ret.Add(c);
                        }
                        catch (Exception e)
                        {
                            // Only this room is dropped. It is logged with the room and, when
                            // present, its contact, and the loop continues.
                            LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Chatroom!!! : " + chatrooms[i].ToString());
                            if (chatrooms[i].Contact != null) LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Chatroom!!! : " + chatrooms[i].Contact.ToString());
                        }
                    }
                    else if (chatrooms[i].Type == 2
                        && (chatrooms[i].Contact.Favorite || GetAnnounceByID(chatrooms[i].LastMsgID) != null))
                    {
                        // Type 2 rooms reach this branch when they are favorites or when
                        // GetAnnounceByID finds an announcement for LastMsgID. They are wrapped as
                        // OFFICIAL.
                        try
                        {
                            CompoundChatRoom c = new CompoundChatRoom((int)(Data.Types.ChatRoomType.OFFICIAL), chatrooms[i], null, highlightid);
                            ret.Add(c);
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Chatroom!!! : " + chatrooms[i].ToString());
                        }
                    }
                    else if (chatrooms[i].ShowInChatList && chatrooms[i].LastUpdateTime > 0)
                    {
                        try
                        {
                            // Fallback for rooms that failed the tests above but have
                            // ShowInChatList set and a positive LastUpdateTime. Type 0 maps to
                            // CONTACT and every other type maps to OFFICIAL.
                            CompoundChatRoom c = new CompoundChatRoom((int)(chatrooms[i].Type == 0 ? Data.Types.ChatRoomType.CONTACT : Data.Types.ChatRoomType.OFFICIAL), chatrooms[i], null, highlightid);
                            ret.Add(c);
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Chatroom!! : " + chatrooms[i].ToString());
                        }
                    }
                    
                }
            }
            for (int i = 0; i < groups.Count; i++)
            {
                // Groups with Relation 0 are always added, without any favorite, draft or message
                // test.
                if (groups[i].Relation == 0)
                {
                    try
                    {
                        CompoundChatRoom c = new CompoundChatRoom((int)(Data.Types.ChatRoomType.GROUP), null, groups[i], highlightid);
                        ret.Add(c);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Group!!! : " + groups[i].ToString());
                    }
                }
                else
                {
                    // Uses the same inclusion test as contact rooms, applied to the group's own
                    // Favorite, DraftTime and last group message.
                    var last_message = DataManager.GetInstance().GetGroupLastMessage(groups[i]);
                    if (groups[i].Favorite || groups[i].DraftTime > 0 || (last_message != null &&
                        (last_message.Status >= 0 || (last_message.Status == -2 &&
                        last_message.OriMsgType != 400))))
                    {
                        try
                        {
                            CompoundChatRoom c = new CompoundChatRoom((int)(Data.Types.ChatRoomType.GROUP), null, groups[i], highlightid);
                            ret.Add(c);
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Group!!! : " + groups[i].ToString());
                        }
                    }
                    else if (groups[i].ShowInChatList && groups[i].LastUpdateTime > 0)
                    {
                        try
                        {
                            CompoundChatRoom c = new CompoundChatRoom((int)(Data.Types.ChatRoomType.GROUP), null, groups[i], highlightid);
                            // Only this fallback branch requires a non-null GroupInfo after
                            // construction. The other group branches add the entry without that
                            // check.
                            if(c.GroupInfo != null)
                            {
                                ret.Add(c);
                            }
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Group!! : " + groups[i].ToString());
                        }
                    }
                }
                
            }
            // Order is contact and official rooms in the order the chat room list returned them,
            // followed by groups.
            ObservableCollection<CompoundChatRoom> result = new ObservableCollection<CompoundChatRoom>(ret);
            return result;
        }
    }
}
