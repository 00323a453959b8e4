/*
 * Reads and writes the chat-room table and builds the chat list out of rooms and groups.
 * GetChatRoomFromReader turns a row into a ChatRoom only when the room's contact still exists and
 * returns null otherwise, so the list queries drop null entries. Each piece of room state has its
 * own parameterised update: last message, show flag, background, draft and draft time.
 * GetCompoundChatRoom filters the visible rooms and groups into CompoundChatRoom entries.
 * ResetLastMessage looks up a room's newest remaining message and writes it both to the table and
 * to DataManager.
 */
using LorraRex.Data;
using LorraRex.DB.Data;
using System;
using System.Data.SQLite;
using LorraRex.Util;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// A shared prefix: callers append the condition and pass the parameters it names.
        /// </summary>
        private const string CHATROOM_SELECT_SQL = "SELECT * FROM " + DBSchema.CHATROOM_TABLE_NAME + " WHERE ";

        /// <summary>
        /// The numeric columns are read as text and parsed, so a NULL or non-numeric value in any
        /// of them throws. The show flag counts as true only when it is exactly 1.
        /// </summary>
        private ChatRoom GetChatRoomFromReader(SQLiteDataReader dataReader)
        {
            // The contact is looked up first, so no room is built for a contact that no longer
            // exists.
            Contact contact = GetContactByID(long.Parse(dataReader[DBSchema.CHATROOM_CONTACT_ID].ToString()));
            if (contact == null)
            {
                return null;
            }
            return new ChatRoom(
                long.Parse(dataReader[DBSchema.COMMON_ID].ToString()),
                long.Parse(dataReader[DBSchema.CHATROOM_LAST_UPDATE_TIME].ToString()),
                dataReader[DBSchema.CHATROOM_INPUT_TEXT].ToString(),
                long.Parse(dataReader[DBSchema.CHATROOM_LAST_MESSAGE_ID].ToString()),
                contact,
                int.Parse(dataReader[DBSchema.CHATROOM_TYPE].ToString()),
                dataReader[DBSchema.CHATROOM_BACKGROUND_FILE_NAME].ToString(),
                long.Parse(dataReader[DBSchema.CHATROOM_DRAFT_TIME].ToString()),
                int.Parse(dataReader[DBSchema.CHATROOM_SHOW].ToString()) == 1);
        }

        /// <summary>
        /// Makes the chat room of a contact (type 0: chat, 1: announce box, 2: team announce box) and returns its id, -1 when it fails.
        /// </summary>
        public long CreateNewChatRoom(long contactId, int type)
        {
            // A new room starts with no last message (-1), is shown in the list (1), and has the
            // current time in milliseconds as its update time, which places it at the top of the
            // list's order.
            return InsertSql("INSERT INTO " + DBSchema.CHATROOM_TABLE_NAME + " (" + DBSchema.CHATROOM_CONTACT_ID + ", " + DBSchema.CHATROOM_TYPE + ", "
                + DBSchema.CHATROOM_LAST_UPDATE_TIME + ", " + DBSchema.CHATROOM_LAST_MESSAGE_ID + ", " + DBSchema.CHATROOM_SHOW + ") VALUES (@contact_id, @type, @time, -1, 1);",
                "@contact_id", contactId, "@type", type, "@time", Util.TimeUtil.GetCurrentMilliseconds());
        }

        public ChatRoom GetChatRoomByID(long id)
        {
            // Only the first matching row is used. No row, or a row whose contact is gone, gives
            // null.
            var rooms = QuerySql(CHATROOM_SELECT_SQL + DBSchema.COMMON_ID + " = @id;", GetChatRoomFromReader, "@id", id);
            return rooms.Count > 0 ? rooms[0] : null;
        }

        // the rooms the chat list is made from (GetCompoundChatRoom keeps those with a message, a draft or a favorite contact):
        // not those deleted from the list (UpdateChatroomShow), unless a message came after
        public System.Collections.Generic.List<ChatRoom> GetHaveMessageChatRoomList()
        {
            // Example: a room hidden at time 1000 (show 0, last_show_time 1000) appears again once
            // a message sets last_update_time to 1500. The newest activity comes first, and
            // FindAll drops rows whose contact no longer exists.
            return QuerySql("SELECT * FROM " + DBSchema.CHATROOM_TABLE_NAME + " WHERE " + DBSchema.CHATROOM_SHOW + " = 1 OR " + DBSchema.CHATROOM_LAST_UPDATE_TIME
                + " > " + DBSchema.CHATROOM_LAST_SHOW_TIME + " ORDER BY " + DBSchema.CHATROOM_LAST_UPDATE_TIME + " DESC;", GetChatRoomFromReader)
                .FindAll(room => room != null);
        }

        public ChatRoom GetChatRoomByAccountName(string accountName, int type = 0)
        {
            // This is two queries: the id through a join, then the full row. An id of -1 means the
            // account has no room of that type, and gives null.
            long id = GetChatRoomIdByAccountName(accountName, type);
            return id < 0 ? null : GetChatRoomByID(id);
        }

        public long GetChatRoomIdByAccountName(string accountName, int type = 0)
        {
            // The room is matched through its contact's account name. When there is more than one
            // match, ScalarSql supplies a single id.
            object id = ScalarSql("SELECT R." + DBSchema.COMMON_ID + " FROM " + DBSchema.CHATROOM_TABLE_NAME + " R JOIN " + DBSchema.CONTACT_TABLE_NAME
                + " C ON R." + DBSchema.CHATROOM_CONTACT_ID + " = C." + DBSchema.COMMON_ID + " WHERE C." + DBSchema.CONTACT_ACCOUNT_NAME
                + " = @account_name AND R." + DBSchema.CHATROOM_TYPE + " = @type;",
                "@account_name", accountName, "@type", type);
            // A null result maps to -1, the no-room value that GetChatRoomByAccountName checks
            // for.
            return id == null ? -1 : Convert.ToInt64(id);
        }

        /// <summary>
        /// How many messages of the room this user has not read yet.
        /// </summary>
        public int GetUnreadMessageCount(ChatRoom chatRoom)
        {
            if (chatRoom == null)
            {
                return 0;
            }
            // The owner test leaves out the messages this user sent, so only received messages
            // with a read count of 0 are counted.
            object count = ScalarSql("SELECT COUNT(*) FROM " + DBSchema.MESSAGE_TABLE_NAME + " WHERE " + DBSchema.MESSAGE_CHAT_ROOM_ID + " = @chat_room_id AND "
                + DBSchema.MESSAGE_OWNER + " != @account AND " + DBSchema.MESSAGE_READ_COUNT + " = 0;",
                "@chat_room_id", chatRoom.ID, "@account", DataManager.GetInstance().GetAccount());
            return count == null ? 0 : Convert.ToInt32(count);
        }

        /// <summary>
        /// How many messages of the group this user (under myUserName) has not read yet.
        /// </summary>
        public int GetUnreadMessageCount(long groupId, string myUserName)
        {
            // This is the same count over the group message table, but the owner is compared with
            // myUserName instead of the logged-in account.
            object count = ScalarSql("SELECT COUNT(*) FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_MESSAGE_OWNER + " != @account AND " + DBSchema.GROUP_MESSAGE_READ_COUNT + " = 0;",
                "@group_id", groupId, "@account", myUserName);
            return count == null ? 0 : Convert.ToInt32(count);
        }

        /// <summary>
        /// The room's last message (-1: none) and, with a time, the time the chat list sorts it by.
        /// </summary>
        public void UpdateChatRoomLastMessage(long chat_room_id, long message_id, long messageTime)
        {
            // A time of 0 or less leaves the update time as it is, so the room keeps its place in
            // the list. Example: ResetLastMessage passes -1 and -1, which only sets the last
            // message id to -1.
            ExecuteSql("UPDATE " + DBSchema.CHATROOM_TABLE_NAME + " SET " + DBSchema.CHATROOM_LAST_MESSAGE_ID + " = @message_id"
                + (messageTime > 0 ? ", " + DBSchema.CHATROOM_LAST_UPDATE_TIME + " = @time" : "") + " WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@message_id", message_id, "@time", messageTime, "@id", chat_room_id);
        }

        /// <summary>
        /// Shows the contact's rooms in the chat list again or takes them out of it ("delete chat"); returns the time it was done.
        /// </summary>
        public long UpdateChatroomShow(long contactId, bool show)
        {
            // The same time is stored as last_show_time and returned. GetHaveMessageChatRoomList
            // lets a hidden room back in only once its update time passes this value.
            long time = Util.TimeUtil.GetCurrentMilliseconds();
            // This touches every room of the contact, whatever the room's type.
            ExecuteSql("UPDATE " + DBSchema.CHATROOM_TABLE_NAME + " SET " + DBSchema.CHATROOM_SHOW + " = @show, " + DBSchema.CHATROOM_LAST_SHOW_TIME + " = @time WHERE "
                + DBSchema.CHATROOM_CONTACT_ID + " = @contact_id;", "@show", show ? 1 : 0, "@time", time, "@contact_id", contactId);
            return time;
        }

        /// <summary>
        /// The wallpaper of a contact's room (roomType 0, id its account name) or of a group (id the group's id).
        /// </summary>
        public void UpdateChatRoomBackground(int roomType, string id, string path)
        {
            if (roomType == 0)
            {
                // The subquery selects the contacts with that account name, so every room of
                // theirs gets the wallpaper. A null path is stored as an empty string.
                ExecuteSql("UPDATE " + DBSchema.CHATROOM_TABLE_NAME + " SET " + DBSchema.CHATROOM_BACKGROUND_FILE_NAME + " = @background WHERE " + DBSchema.CHATROOM_CONTACT_ID
                    + " IN (SELECT " + DBSchema.COMMON_ID + " FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = @account_name);",
                    "@background", path ?? "", "@account_name", id);
            }
            else
            {
                // The group id arrives as text and is turned into a number by
                // CommonUtil.ParseToLong before it is matched.
                ExecuteSql("UPDATE " + DBSchema.GROUP_INFO_TABLE_NAME + " SET " + DBSchema.GROUP_INFO_BACKGROUND_FILE_NAME + " = @background WHERE " + DBSchema.COMMON_ID
                    + " = @id;", "@background", path ?? "", "@id", Util.CommonUtil.ParseToLong(id));
            }
        }

        /// <summary>
        /// The draft typed in a room (isGroup 0) or a group, and when it was typed (0: no draft).
        /// </summary>
        public void UpdateChatRoomInputText(int isGroup, long id, string inputText, long draftTime)
        {
            // Any nonzero isGroup writes to the group table. A null text is stored as an empty
            // string.
            string sql = isGroup == 0
                ? "UPDATE " + DBSchema.CHATROOM_TABLE_NAME + " SET " + DBSchema.CHATROOM_INPUT_TEXT + " = @input_text, " + DBSchema.CHATROOM_DRAFT_TIME + " = @draft_time"
                : "UPDATE " + DBSchema.GROUP_INFO_TABLE_NAME + " SET " + DBSchema.GROUP_INFO_INPUT_TEXT + " = @input_text, " + DBSchema.GROUP_INFO_DRAFT_TIME + " = @draft_time";
            ExecuteSql(sql + " WHERE " + DBSchema.COMMON_ID + " = @id;", "@input_text", inputText ?? "", "@draft_time", draftTime, "@id", id);
        }

        public void UpdateChatRoomDraftTime(int isGroup, long id, long draftTime)
        {
            // Uses the same table choice as UpdateChatRoomInputText but sets only the draft time
            // and leaves the text as it is.
            string sql = isGroup == 0
                ? "UPDATE " + DBSchema.CHATROOM_TABLE_NAME + " SET " + DBSchema.CHATROOM_DRAFT_TIME
                : "UPDATE " + DBSchema.GROUP_INFO_TABLE_NAME + " SET " + DBSchema.GROUP_INFO_DRAFT_TIME;
            ExecuteSql(sql + " = @draft_time WHERE " + DBSchema.COMMON_ID + " = @id;", "@draft_time", draftTime, "@id", id);
        }

        // from DBManager.DecodeFailByHashOtherVersion, as it stood
        public ObservableCollection<CompoundChatRoom> GetCompoundChatRoom(long highlightid)
        {
            // Entries are collected in a List and wrapped in an ObservableCollection only at the
            // end.
            var ret = new List<CompoundChatRoom>();
            List<ChatRoom> chatrooms = GetHaveMessageChatRoomList();
            foreach (var chatroom in chatrooms)
            {
                // SetLastMessage runs on every fetched room, including the ones the filters below
                // leave out.
                chatroom.SetLastMessage();
            }
            var groups = GetHaveMessageGroupList(showAll: false);
            for (int i = 0; i < chatrooms.Count; i++)
            {
                if (chatrooms[i].Contact != null)
                {
                    var last_message = DataManager.GetInstance().GetLastMessage(chatrooms[i]);
                    // A chat room (type 0) is kept when it is a favorite, has a draft, or has a
                    // last message with status 0 or above or status -2 with an original type other
                    // than 400. Example: a room with no message, no draft and no favorite skips
                    // this branch and is kept only by the last branch, when it is shown and has an
                    // update time.
                    if (chatrooms[i].Type == 0 && (chatrooms[i].Contact.Favorite || 
                        chatrooms[i].DraftTime > 0 || (last_message != null && 
                        (last_message.Status >= 0 || (last_message.Status == -2 &&
                        last_message.OriMsgType != 400)))))
                    {
                        // A room whose entry cannot be built is logged and skipped, and the loop
                        // goes on with the next room.
                        try
                        {
                            CompoundChatRoom c = new CompoundChatRoom(Data.Types.ChatRoomType.CONTACT, chatrooms[i], null, highlightid);
                            ret.Add(c);
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Chatroom!!! : " + chatrooms[i].ToString());
                            if (chatrooms[i].Contact != null) LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Chatroom!!! : " + chatrooms[i].Contact.ToString());
                        }
                    }
                    else if (chatrooms[i].Type == 2
                        && (chatrooms[i].Contact.Favorite || GetAnnounceByID(chatrooms[i].LastMsgID) != null))
                    {
                        try
                        {
                            CompoundChatRoom c = new CompoundChatRoom(Data.Types.ChatRoomType.OFFICIAL, chatrooms[i], null, highlightid);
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
                            CompoundChatRoom c = new CompoundChatRoom(chatrooms[i].Type == 0 ? Data.Types.ChatRoomType.CONTACT : Data.Types.ChatRoomType.OFFICIAL, chatrooms[i], null, highlightid);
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
                // Groups with Relation 0 are added without any of the message, draft or favorite
                // checks.
                if (groups[i].Relation == 0)
                {
                    try
                    {
                        CompoundChatRoom c = new CompoundChatRoom(Data.Types.ChatRoomType.GROUP, null, groups[i], highlightid);
                        ret.Add(c);
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), "Failed to add Group!!! : " + groups[i].ToString());
                    }
                }
                else
                {
                    var last_message = DataManager.GetInstance().GetGroupLastMessage(groups[i]);
                    // Uses the same test as for chat rooms: favorite, a draft, or a last message
                    // with status 0 or above, or status -2 whose original type is not 400.
                    if (groups[i].Favorite || groups[i].DraftTime > 0 || (last_message != null &&
                        (last_message.Status >= 0 || (last_message.Status == -2 &&
                        last_message.OriMsgType != 400))))
                    {
                        try
                        {
                            CompoundChatRoom c = new CompoundChatRoom(Data.Types.ChatRoomType.GROUP, null, groups[i], highlightid);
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
                            CompoundChatRoom c = new CompoundChatRoom(Data.Types.ChatRoomType.GROUP, null, groups[i], highlightid);
                            // Only this branch drops an entry whose GroupInfo came out null.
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
            // Rooms come first, in their query order (newest update first), followed by groups in
            // their own order. Nothing here sorts the two together.
            return new ObservableCollection<CompoundChatRoom>(ret);
        }

        // from DBManager.GroupFieldUpdatesOtherVersion, as it stood
        public ChatRoom GetChatRoomByAccountName(string account_name)
        {
            // Returns the chat room (type 0) with its last message loaded, or null when the
            // account has no such room.
            ChatRoom room = GetChatRoomByAccountName(account_name, 0);
            if (room != null)
            {
                room.SetLastMessage();
                return room;
            }
            return null;
        }

        // from DBManager.EnterpriseMembersOtherVersion, as it stood
        /// <summary>
        /// 마지막 메시지 정보 갱신<br />
        /// 챗팅 메세지 삭제시 호출
        /// </summary>
        /// <param name="account"></param>
        public void ResetLastMessage(String account)
        {
            // The room comes from DataManager rather than from this table. Its ID is what both the
            // query and the updates below use.
            ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(account);

            Message last_message = GetLastMessage(chatRoom.ID);
            if (last_message == null)
            {
                // A time of -1 leaves the update time as it is, so an emptied room keeps its place
                // in the list.
                UpdateChatRoomLastMessage(chatRoom.ID, -1, -1);
                DataManager.GetInstance().SetLastMessage(chatRoom.ID, null);

                // The in-memory room gets the same last message id that the row now holds.
                chatRoom.LastMsgID = -1;
            }
            else
            {
                // The message's server time becomes the room's update time whenever it is above 0.
                UpdateChatRoomLastMessage(chatRoom.ID, last_message.ID, last_message.ServerTime);
                DataManager.GetInstance().SetLastMessage(chatRoom.ID, last_message);

                chatRoom.LastMsgID = last_message.ID;
            }
        }
    }
}
