/*
 * Reads group messages and chat messages and writes a group message's del_sec. Most public methods
 * check ConstantUtil.USE_LETSTALK_STORE: when it is set they call their V2 counterpart, and when
 * it is not they query SQLite directly through CreateConnection(true) with named @ parameters. The
 * V2 methods bind positional ? placeholders with WelsaLin.Value.Integer on the LetstalkDb from
 * GetDBInstance. Each result row is turned into an object through RowToDictionary and then
 * GetGroupMessageFromDictionary or GetMessageFromDictionary. The SQLite paths pass the open reader
 * and a new SQLiteCommand on the same connection to GetGroupMessageFromReader or
 * GetMessageFromReader. GetLastGroupMessageV2 is called directly with no flag check, and every
 * lookup returns null when no row matches.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using log4net;
using System.Data.SQLite;
using System.Text.Json;
using System.Linq;
using LorraRex.Application.PostForm;
using System.Net.Sockets;
using System.Windows.Controls;
using ChaosLib;
using LorraRex.Util.Data.Config;
using static LorraRex.DB.Data.Message;
using WelsaLin;
using SystemSpecifications.Hardware;
using System.Windows.Media.Animation;

namespace LorraRex.DB
{
    partial class DBManager

    {

        /// <summary>
        /// Returns the newest group message of groupId whose text is not empty, not the literal
        /// string 'null' and not SQL NULL, whose del_sec is 0 and whose type is in
        /// DBSchema.GetSupportMessageTypes(). It returns null when no row qualifies.
        /// </summary>
        public GroupMessage GetLastGroupMessageV2(long groupId)
        {
            GroupMessage message = null;
            // The subquery reads User.DELETED from User.TABLE_NAME for the row whose id equals the
            // GroupMessage.USER_ID column. It returns that value as a column named deleted, so the
            // dictionary built from each row carries it with the message fields.
            string sql = $"select {GroupMessage.ID},{GroupMessage.TYPE},{GroupMessage.MESSAGE}," +
                $"{GroupMessage.READ},{GroupMessage.SEND_TIME},{GroupMessage.USER_ID},{GroupMessage.GROUP_ID}," +
                $"{GroupMessage.GLOBAL_ID},{GroupMessage.DEL_SEC}," +
                $"(select {User.DELETED} from {User.TABLE_NAME} where id = {GroupMessage.USER_ID}) as deleted" +
                $" from {GroupMessage.TABLE_NAME} where  {GroupMessage.MESSAGE} != '' and {GroupMessage.MESSAGE} != 'null' and {GroupMessage.MESSAGE} is not null and {GroupMessage.DEL_SEC} = 0  and {GroupMessage.GROUP_ID} = ? " +
                $"and {GroupMessage.TYPE} in ({DBSchema.GetSupportMessageTypes()}) ORDER BY {GroupMessage.SEND_TIME} desc";
            // groupId fills the group_id placeholder.
            WelsaLin.Value[] args = new WelsaLin.Value[]{new Value.Integer(groupId), new Value.Integer(1)};
            LetstalkDb db = this.GetDBInstance();
            QueryResult result = db.Query(sql, args);
            // Rows come back sorted by send time descending, so taking row 0 and breaking yields
            // the newest message. An empty result leaves message null.
            for (int i = 0; i < result.rows.Length; i++)
            {
                var dict = this.RowToDictionary(result.columns, result.rows[i]);
                message = this.GetGroupMessageFromDictionary(dict);
                break;
            }
            return message;
        }

        /// <summary>
        /// Looks up a group message by global_id, going to the V2 store when
        /// ConstantUtil.USE_LETSTALK_STORE is set and to group_message through SQLite otherwise.
        /// </summary>
        public GroupMessage GetGroupMessageByGlobalID(long globalId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetGroupMessageByGlobalIDV2(globalId);
            }
            SQLiteConnection connection = CreateConnection(true);

            // Only global_id and deleted are selected here. GetGroupMessageFromReader builds the
            // message from the reader and is handed a separate command on the same connection, not
            // the one the reader belongs to.
            string sql = "select global_id,deleted from group_message where global_id = @global_id;";
#pragma warning disable CA1416 // このプラットフォームでは検証されていません

            SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = sql;
            command.Parameters.AddWithValue("@global_id", globalId);
            SQLiteDataReader reader = command.ExecuteReader();

            GroupMessage message = null;
            // Every row overwrites message, so if several rows share a global_id, the last row
            // read is the one returned.
            while (reader.Read())
            {
                message = GetGroupMessageFromReader(new SQLiteCommand(connection), reader);
            }
            reader.Close();
#pragma warning restore CA1416 // プラットフォームの互換性を検証

            return message;
        }

        /// <summary>
        /// Fetches a group message by global ID from LetstalkDb and converts the first matching
        /// row, or returns null when there is none.
        /// </summary>
        public GroupMessage GetGroupMessageByGlobalIDV2(long globalId)
        {
            GroupMessage message = null;
            string sql = $"select {GroupMessage.ID},{GroupMessage.TYPE},{GroupMessage.MESSAGE}," +
                $"{GroupMessage.READ},{GroupMessage.SEND_TIME},{GroupMessage.USER_ID}," +
                $"{GroupMessage.GROUP_ID},{GroupMessage.GLOBAL_ID} from {GroupMessage.TABLE_NAME} where {GroupMessage.GLOBAL_ID}=?";

            WelsaLin.Value[] args = new WelsaLin.Value[]{new Value.Integer(globalId)};
            LetstalkDb db = this.GetDBInstance();
            QueryResult result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var dict = this.RowToDictionary(result.columns, result.rows[i]);
                message = this.GetGroupMessageFromDictionary(dict);
                break;
            }
            return message;
        }

        /// <summary>
        /// Same routing as GetGroupMessageByGlobalID, but it matches on the local id column.
        /// </summary>
        public GroupMessage GetGroupMessageByID(long id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetGroupMessageByIDV2(id);
            }
            SQLiteConnection connection = CreateConnection(true);

            string sql = "select id,deleted from group_message where id = @id;";
#pragma warning disable CA1416 // このプラットフォームでは検証されていません

            SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = sql;
            command.Parameters.AddWithValue("@id", id);
            SQLiteDataReader reader = command.ExecuteReader();

            GroupMessage message = null;
            if (reader.HasRows == true)
            {
                while (reader.Read())
                {
                    // As with the global ID lookup, the helper gets its own command on this
                    // connection while the reader stays open.
                    message = GetGroupMessageFromReader(new SQLiteCommand(connection), reader);
                }
            }
            reader.Close();

            return message;
#pragma warning restore CA1416 // プラットフォームの互換性を検証
        }

        /// <summary>
        /// Fetches a group message by local id from LetstalkDb and returns the first matching row
        /// converted through the dictionary path, or null.
        /// </summary>
        public GroupMessage GetGroupMessageByIDV2(long id)
        {
            GroupMessage message = null;
            string sql = $"select {GroupMessage.ID},{GroupMessage.TYPE},{GroupMessage.MESSAGE}," +
                $"{GroupMessage.READ},{GroupMessage.SEND_TIME},{GroupMessage.USER_ID}," +
                $"{GroupMessage.GROUP_ID},{GroupMessage.GLOBAL_ID} from {GroupMessage.TABLE_NAME} where {GroupMessage.ID}=?";

            WelsaLin.Value[] args = new WelsaLin.Value[]{new Value.Integer(id)};
            LetstalkDb db = this.GetDBInstance();
            QueryResult result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; i++)
            {
                var dict = this.RowToDictionary(result.columns, result.rows[i]);
                message = this.GetGroupMessageFromDictionary(dict);
                break;
            }
            return message;
        }
        /// <summary>
        /// Writes sec into del_sec for group message id. A nonzero value hides the message from
        /// GetLastGroupMessageV2, which only accepts del_sec = 0.
        /// </summary>
        public void SetGroupMessageReadToDeleteMillisecond(long id,long sec)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SetGroupMessageReadToDeleteMillisecondV2(id,sec);
                return;
            }
            SQLiteConnection connection = CreateConnection(true);

            string sql = "update  group_message  set del_sec= @del_sec where id = @id;";
#pragma warning disable CA1416 // このプラットフォームでは検証されていません
            // The command is disposed by the using block once the update has run.
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = sql;
                command.Parameters.AddWithValue("@del_sec", sec);
                command.Parameters.AddWithValue("@id", id);
                SQLiteDataReader result = command.ExecuteReader();

            }
#pragma warning restore CA1416 // プラットフォームの互換性を検証
        }
        public void SetGroupMessageReadToDeleteMillisecondV2(long id,long sec)
        {
            // An id that matches no row changes nothing and is not reported to the caller.
            string sql = $"update  {GroupMessage.TABLE_NAME}  set {GroupMessage.DEL_SEC}=? where {GroupMessage.ID} = ?";
            // The arguments follow placeholder order: sec for DEL_SEC first, then id for the WHERE
            // clause. Swapping them would write the id into del_sec.
            WelsaLin.Value[] args = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(sec),
                new WelsaLin.Value.Integer(id)
            };
            LetstalkDb db = GetDBInstance();
            db.Execute(sql, args: args);
return;
        }
        /// <summary>
        /// Returns a message of chatroomId with del_sec 0 and a supported type, or null when none
        /// qualifies. It uses GetLastMessageV2 when the store flag is set.
        /// </summary>
        public Message GetLastMessage(long chatroomId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetLastMessageV2(chatroomId);
            }
            SQLiteConnection connection = CreateConnection(true);

            // IFNULL gives defaults so the reader helper never meets NULL in these columns: -1 for
            // file name, size, is_first and is_last, 100 for height and width, and 0 for del_sec.
            string sql = "select " +
                "message.id as message_id, " +
                "message.global_id as global_id, " +
                "message.type as message_type, " +
                "message.chatroom_id as chatroom_id, " +
                "message.message as message, " +
                "message.read as read, " +
                "message.send_time as send_time, " +
                "message.user_id as user_id, " +
                "IFNULL(message.file_name,-1) as message_file_name," +
                "IFNULL(message.file_size,-1) as message_file_size," +
                "IFNULL(message.file_height,100) as message_file_height," +
                "IFNULL(message.file_width,100) as message_file_width," +
                "IFNULL(message.is_first,-1) as message_is_first," +
                "IFNULL(message.is_last,-1) as message_is_last," +
                "IFNULL(message.del_sec,0) as message_del_sec " +
                "from message where del_sec = 0 and message.chatroom_id = @chatroom_id ";
            // The closing parenthesis ends this fragment, so the ORDER BY appended next parses
            // without a leading space.
            sql += "and message.type in (" + DBSchema.GetSupportMessageTypes() + ")";
            sql += "ORDER BY message.send_time DESC";

            SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = sql;
            command.Parameters.AddWithValue("@chatroom_id", chatroomId);
            SQLiteDataReader reader = command.ExecuteReader();

            Message message = null;
            // Each row read replaces message, so the result comes from the final row the reader
            // yields.
            while (reader.Read())
            {
                message = GetMessageFromReader(new SQLiteCommand(connection), reader);
            }
            reader.Close();
            return message;
        }

        /// <summary>
        /// Joins chats, message and chatmembers. The chat must match message.chatroom_id, and its
        /// user must have a chatmembers row, so a chat with no member row yields null.
        /// </summary>
        public Message GetLastMessageV2(long chatroomId)
        {
            Message message = null;
            string sql = "select " + DBSchema.MessagesColumnsWithAlias +
                " from " + Chats.TABLE_NAME + "," + Message.TABLE_NAME + "," + ChatMembers.TABLE_NAME + " where chats.chat_id = message.chatroom_id and chats.user_id = chatmembers.user_id " +
                "and message.del_sec = 0 and message.chatroom_id = ? ";
            sql += "and message.type in (" + DBSchema.GetSupportMessageTypes() + ")";
            sql += "ORDER BY message.send_time DESC";
            
            // chatroomId fills the message.chatroom_id placeholder.
            WelsaLin.Value[] args = new WelsaLin.Value[]{new Value.Integer(chatroomId), new Value.Integer(1)};
            LetstalkDb db = GetDBInstance();
            QueryResult result = db.Query(sql, args);
            // Row 0 is the newest because of the descending order. The join can repeat a message
            // once per matching member row, but only the first row is converted.
            for (int i = 0; i < result.rows.Length; i++)
            {
                var dict = this.RowToDictionary(result.columns, result.rows[i]);
                message = GetMessageFromDictionary(dict);
                break;

            }
            return message;
        }

    }
}
