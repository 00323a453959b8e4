using LorraRex.Data;
using LorraRex.DB.Data;
using System;
using System.Data.SQLite;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        private const string CHATROOM_SELECT_SQL = "SELECT * FROM " + DBSchema.CHATROOM_TABLE_NAME + " WHERE ";

        private ChatRoom GetChatRoomFromReader(SQLiteDataReader dataReader)
        {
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
            return InsertSql("INSERT INTO " + DBSchema.CHATROOM_TABLE_NAME + " (" + DBSchema.CHATROOM_CONTACT_ID + ", " + DBSchema.CHATROOM_TYPE + ", "
                + DBSchema.CHATROOM_LAST_UPDATE_TIME + ", " + DBSchema.CHATROOM_LAST_MESSAGE_ID + ", " + DBSchema.CHATROOM_SHOW + ") VALUES (@contact_id, @type, @time, -1, 1);",
                "@contact_id", contactId, "@type", type, "@time", Util.TimeUtil.GetCurrentMilliseconds());
        }

        public ChatRoom GetChatRoomByID(long id)
        {
            var rooms = QuerySql(CHATROOM_SELECT_SQL + DBSchema.COMMON_ID + " = @id;", GetChatRoomFromReader, "@id", id);
            return rooms.Count > 0 ? rooms[0] : null;
        }

        // the rooms the chat list is made from (GetCompoundChatRoom keeps those with a message, a draft or a favorite contact)
        public System.Collections.Generic.List<ChatRoom> GetHaveMessageChatRoomList()
        {
            return QuerySql("SELECT * FROM " + DBSchema.CHATROOM_TABLE_NAME + " ORDER BY " + DBSchema.CHATROOM_LAST_UPDATE_TIME + " DESC;", GetChatRoomFromReader)
                .FindAll(room => room != null);
        }

        public ChatRoom GetChatRoomByAccountName(string accountName, int type = 0)
        {
            long id = GetChatRoomIdByAccountName(accountName, type);
            return id < 0 ? null : GetChatRoomByID(id);
        }

        public long GetChatRoomIdByAccountName(string accountName, int type = 0)
        {
            object id = ScalarSql("SELECT R." + DBSchema.COMMON_ID + " FROM " + DBSchema.CHATROOM_TABLE_NAME + " R JOIN " + DBSchema.CONTACT_TABLE_NAME
                + " C ON R." + DBSchema.CHATROOM_CONTACT_ID + " = C." + DBSchema.COMMON_ID + " WHERE C." + DBSchema.CONTACT_ACCOUNT_NAME
                + " = @account_name AND R." + DBSchema.CHATROOM_TYPE + " = @type;",
                "@account_name", accountName, "@type", type);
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
            object count = ScalarSql("SELECT COUNT(*) FROM " + DBSchema.GROUP_MESSAGE_TABLE_NAME + " WHERE " + DBSchema.GROUP_MESSAGE_GROUP_ID + " = @group_id AND "
                + DBSchema.GROUP_MESSAGE_OWNER + " != @account AND " + DBSchema.GROUP_MESSAGE_READ_COUNT + " = 0;",
                "@group_id", groupId, "@account", myUserName);
            return count == null ? 0 : Convert.ToInt32(count);
        }
    }
}
