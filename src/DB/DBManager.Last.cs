/*
 * Looks up the caller's own most recent message for a one-to-one chat room or for a group,
 * restricted to non-system, non-deleted rows with status 1 from the last 24 hours. The group
 * lookup picks between a direct SQLite query and the GetDBInstance store based on
 * ConstantUtil.USE_LETSTALK_STORE, while the room lookup uses only the store. Every path looks
 * only at the newest matching row. It returns null when that row's metadata marks it hidden, when
 * nothing matches, or when an exception is caught and logged.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using System.Data.Common;
using System.Data.SQLite;
using System.Text.Json;
using System.Text.Json.Nodes;



namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Returns null rather than throwing: metadata that fails to parse as JSON, a missing
        /// metadata column and query errors all end in the catch block.
        /// </summary>
        public Message? GetMineLastMessageV2(long chatRoomId)
        {
            Message? res = null;
            try
            {
                // GROUP BY content with MAX(logical_receive_ts) collapses identical texts to one
                // row each, and SQLite fills the bare columns from the row holding the maximum.
                // The DESC order then puts the newest of these rows first.
                String sql = @"SELECT *, MAX(logical_receive_ts) FROM message 
                              WHERE chat_room_id = ? AND account = ? 
                              AND status = ? AND deleted = ? AND system_message = ? 
                              AND logical_receive_ts > ? GROUP BY content ORDER BY logical_receive_ts DESC";
                // The values must follow the question marks in order: room, account, status,
                // deleted, system_message, cutoff. The cutoff is now minus 86,400,000 ms, so a
                // message received 25 hours ago is excluded and one received 23 hours ago is kept.
                Value[] param = [
                    new Value.Integer(chatRoomId),
                    new Value.Text(LorraRex.Data.DataManager.GetInstance().GetAccount()),
                    new Value.Integer(1),
                    new Value.Integer(0),
                    new Value.Integer(0),
                    new Value.Integer(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (1000 * 60 * 60 * 24)),
                ];
                LetstalkDb db = GetDBInstance();
                QueryResult result = db.Query(sql, param);
                // The break means only the first row is ever examined: if it is hidden, the result
                // stays null even when older visible rows exist.
                for (int i = 0; i < result.rows.Length; i++)
                {
                    Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[i]);
                    var metadata = GetStringValue(row["metadata"]);
                    // The message is suppressed only when the "hidden" entry reads as the text
                    // "true"; an empty default or any other value lets it through.
                    if (CommonUtil.GetStringFromJson(JsonNode.Parse(metadata) as JsonObject, "hidden", "") != "true")
                    {
                        res = GetMessageFromDictionary(row);
                    }
                    break;
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Error: " + e.Message);
            }
            return res;
        } 
        /// <summary>
        /// An empty user means the signed-in account from DataManager; passing another account
        /// looks up that member's last message in the group instead.
        /// </summary>
        public GroupMessage? GetMineLastGroupMessage(long groupId, string user = "")
        {
            // When the store flag is set, none of the SQLite code below runs.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMineLastGroupMessageV2(groupId, user);
            }
            try
            {
                var conn = CreateConnection(true);
                // Same filter as the room query, but keyed on group_id and create_time and using
                // the named parameters bound below.
                string sqlText
                    = """
                    SELECT *, MAX(create_time) FROM group_message 
                    WHERE group_id = @group_id 
                    AND status = @status AND deleted = @deleted 
                    AND system_message = @system_message
                    AND account = @account
                    AND create_time > @create_time
                    GROUP BY content ORDER BY create_time DESC
                    """;
                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandText = sqlText;

                cmd.Parameters.AddWithValue("@group_id", groupId);
                cmd.Parameters.AddWithValue("@status", 1);
                cmd.Parameters.AddWithValue("@deleted", 0);
                cmd.Parameters.AddWithValue("@system_message", 0);
                cmd.Parameters.AddWithValue("@account", user == "" ? LorraRex.Data.DataManager.GetInstance().GetAccount() : user);
                // Same 24-hour cutoff in milliseconds as the store queries.
                cmd.Parameters.AddWithValue("@create_time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (1000 * 60 * 60 * 24));

                using SQLiteDataReader reader = cmd.ExecuteReader();
                GroupMessage? msg = null;
                // Only the first row is read; a hidden row returns null at once instead of moving
                // on to the next one.
                if (reader.HasRows && reader.Read())
                {
                    var metadata = reader["metadata"].ToString();
                    if (CommonUtil.GetStringFromJson(JsonNode.Parse(metadata) as JsonObject, "hidden", "") == "true")
                    {
                        return null;
                    }

                    // Mapping happens while the reader is still open and positioned on this row,
                    // inside the reader's using scope.
                    msg = GetGroupMessageFromReader(new SQLiteCommand(conn), reader);
                }
                return msg;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "getMineLastGroupMessage exception : " + e.Message);
                return null;
            }
        }

        public GroupMessage? GetMineLastGroupMessageV2(long groupId, string user = "")
        {
            GroupMessage? groupMessage = null;
            try
            {
                // The parameter array below must list values in placeholder order: group, account,
                // status, deleted, system_message, cutoff.
                string sql = ""
                + "SELECT *, MAX(create_time) "
                + "FROM group_message "
                + "WHERE group_id = ? "
                + "AND account = ? "
                + "AND status = ? "
                + "AND deleted = ? "
                + "AND system_message = ? "
                + "AND create_time > ? "
                + "GROUP BY content "
                + "ORDER BY create_time DESC";
                Value[] parameters = [
                    new Value.Integer(groupId),
                    new Value.Text(user == "" ? LorraRex.Data.DataManager.GetInstance().GetAccount() : user),
                    new Value.Integer(1), // status
                    new Value.Integer(0), // deleted
                    new Value.Integer(0), // system_message
                    new Value.Integer(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (1000 * 60 * 60 * 24)) // create_time 
                ];
                var client = GetDBInstance();
                var res = client.Query(sql, parameters);
                // As in the room lookup, the break stops after the first row whether or not it was
                // hidden, so a hidden newest message yields null.
                for (int i = 0; i < res.rows.Length; i++)
                {
                    var row = RowToDictionary(res.columns, res.rows[i]);
                    var metadata = GetStringValue(row["metadata"]);
                    if (CommonUtil.GetStringFromJson(JsonNode.Parse(metadata) as JsonObject, "hidden", "") != "true")
                    {
                        groupMessage = GetGroupMessageFromDictionary(row);
                    }
                    break;
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "getMineLastGroupMessage exception : " + e.Message);
            }
            return groupMessage;
        }

    }
}
