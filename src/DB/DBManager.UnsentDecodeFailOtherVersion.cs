/*
 * Collects message rows that still need work and groups them into one list per conversation, so a
 * caller can retry them. GetUnsentGroupMessage, GetDecodeFailMessages and
 * GetDecodeFailGroupMessages check ConstantUtil.USE_TALLERA_STORE. When it is set they hand off to
 * their V2 twins, which run the SQL through TalleraDb with positional WelsaLin values and turn
 * each row into a column-name dictionary. Otherwise the same SQL runs over a SQLiteConnection with
 * named parameters and a data reader. Unsent readers run two queries and merge both results into
 * one map, while decode-fail readers run one capped query; no state is kept between calls.
 */
using System.Data.SQLite;
using System.Windows.Media.Media3D;
using LorraRex.DB.Data;
using System.Windows.Controls;
using System.Net.NetworkInformation;
using LorraRex.Data;
using LorraRex.Util;
using System.Windows;
using System.Text.Json.Nodes;
using LorraRex.UI.Components;
using LorraRex.TalleraNetwork.SendUtil;
using Message = LorraRex.DB.Data.Message;
using ReplyCache = LorraRex.Data.ReplyCache;
using CefSharp;
using LetsCalendar.Vo;
using LorraRex.TalleraNetwork.Connection;
using CefSharp.DevTools.Runtime;
using CefSharp.DevTools.IndexedDB;
using GiphyDotNet.Model.Common;
using LorraRex.Manager;
using static LorraRex.DB.Data.ChatRoomQueue;
using System.Data.SqlTypes;
using LorraRex.TalleraNetwork.ServerFile;
using System.IO.Packaging;
using LorraRex.Util.DownloadUtil;
using LorraRex.DB.Dao;
using System.IO.Compression;
using WelsaLin;

namespace LorraRex.DB
{
    partial class DBManager
    {
#pragma warning disable CS8632
        /// <summary>
        /// Builds a map from contact account name to that contact's unsent items: ordinary messages
        /// from the first query, then album media rows from the second, appended to the same lists.
        /// Each group's list keeps message rows ahead of album rows. Within each part, rows keep
        /// the query's order. Returns an empty map, never null, when nothing matches.
        /// </summary>
        public Dictionary<string, List<BaseMessage>> GetUnsentMessageV2()
        {
            // A new map on every call, so callers own the result and nothing carries over from
            // earlier calls.
            Dictionary<string, List<BaseMessage>> map = new();

            // Get Unsend Messages
            string sql = DBQuery.SELECT___FROM____WHERE + DBSchema.GetSupportMessageTypes() + DBQuery.______AND__DateInMilli_ + 11.ToString() + DBQuery.__UserName + DBQuery.Space + DBQuery.GT + DBQuery.Space + TimeUtil.GetCurrentMilliseconds().ToString() + DBQuery.Space + DBQuery.MINUS + DBQuery.Space + 300000.ToString() + DBQuery.____ORDER_BY__DateInMilli___;

            // Positional values, bound in the order the placeholders appear in the SQL: the
            // account first, then the UUID setting.
            WelsaLin.Value[] message_params =
            [
                new WelsaLin.Value.Text(DataManager.GetInstance().GetAccount()),
                new WelsaLin.Value.Text(DataManager.GetInstance().GetSetting(SettingKeys.UUID)),
            ];

            // The same TalleraDb instance serves both queries below.
            TalleraDb talleraDb = GetDBInstance();
            QueryResult queryResult = talleraDb.Query(sql, message_params);
            // Each row index pairs with the shared column list, so rows[i] is read against
            // queryResult.columns.
            for (int i = 0; i < queryResult.rows.Length; ++i)
            {
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                // Takes the key for each row from the message's chat room, not from the row
                // itself. This costs one GetChatRoomByID lookup per row.
                Message message = GetMessageFromDictionary(row);
                ChatRoom room = GetChatRoomByID(message.ChatRoomID);
                // Rows whose room is missing, or whose room has no contact, are dropped silently
                // and never reach the map.
                if (room != null && room.Contact != null)
                {
                    List<BaseMessage> messages;
                    // Look up the list or start a new one. For example, two rows for the same
                    // account produce one list with two entries, not two keys.
                    if (map.ContainsKey(room.Contact.AccountName!))
                    {
                        messages = map[room.Contact.AccountName!];
                    }
                    else
                    {
                        messages = new List<BaseMessage>();
                    }
                    messages.Add(message);
                    // Needed when the list was just created. When the key already existed, this
                    // writes back the same list reference.
                    map[room.Contact.AccountName!] = messages;
                }
            }

            // The cutoff is the current time in milliseconds minus 300000, computed in C# and
            // inlined as text. If now is 1,000,000, the bound is 1,000,000 - 300000, so each call
            // uses a fresh moment.
            sql = DBQuery.SELECT___FROM____WHERE
                + DBQuery.msg_type + DBQuery.Space + DBQuery.EQ + 11.ToString()
                + DBQuery.____AND + DBQuery.Space + DBQuery.LB + DBQuery.Status + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBSchema.GetSupportMessageTypes() + DBQuery._OR__Status + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBQuery.RB
                + DBQuery.____AND + DBQuery.Space + DBQuery.LB + DBQuery.SentTime + DBQuery.Space + DBQuery.LT + DBQuery.Space + TimeUtil.GetCurrentMilliseconds().ToString() + DBQuery.Space + DBQuery.MINUS + DBQuery.Space + 300000.ToString()
                + DBQuery._OR__SentTime + DBQuery.Space + DBQuery.EQ + DBQuery.Space
                + DBQuery.RB + DBQuery.____AND + DBQuery.UserName + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBQuery.QUESTION + DBQuery.____ORDER_BY__SentTime___;

            // This query has one placeholder, so only the account is bound here; the UUID used
            // above is not passed.
            message_params =
            [
                new WelsaLin.Value.Text(DataManager.GetInstance().GetAccount()),
            ];

            // Reusing the variable replaces the first result; its rows are already copied into the
            // map.
            queryResult = talleraDb.Query(sql, message_params);
            for (int i = 0; i < queryResult.rows.Length; ++i)
            {
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                // The second argument, 1, is passed unchanged to the album parser.
                AlbumMediaData albumMediaData = GetAlbumMediaFromDictionary(row, 1);
                // Album rows are keyed by contact account name through their chat room, just like
                // messages, so both kinds for one contact end up in one list.
                ChatRoom room = GetChatRoomByID(albumMediaData.ChatRoomID);
                if (room != null && room.Contact != null)
                {
                    List<BaseMessage> messages;
                    if (map.ContainsKey(room.Contact.AccountName!))
                    {
                        messages = map[room.Contact.AccountName!];
                    }
                    else
                    {
                        messages = new List<BaseMessage>();
                    }
                    messages.Add(albumMediaData);
                    map[room.Contact.AccountName!] = messages;
                }
            }

            // Keys appear only for contacts that had at least one qualifying row.
            return map;
        }

        /// <summary>
        /// Same as GetUnsentMessageV2, but keyed by group ID, and it falls back to the SQLite path
        /// when the Tallera store is off.
        /// </summary>
        public Dictionary<long, List<BaseMessage>> GetUnsentGroupMessage()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetUnsentGroupMessageV2();
            }

            // The connection comes from CreateConnection(true) and serves both queries and every
            // nested helper command.
            SQLiteConnection conn = CreateConnection(true);
            Dictionary<long, List<BaseMessage>> map = new();

            // Get Unsend Messages
            string sql = DBQuery.SELECT___FROM____WHERE + DBSchema.GetSupportMessageTypes() + DBQuery.______AND__DateInMilli_ + 11.ToString() + DBQuery.__UserName + DBQuery.Space + DBQuery.GT + DBQuery.Space + TimeUtil.GetCurrentMilliseconds().ToString() + DBQuery.Space + DBQuery.MINUS + DBQuery.Space + 300000.ToString() + DBQuery.____ORDER_BY__DateInMilli___;
            // A single command object is reused for both queries; only its text and parameters
            // change between them.
            SQLiteCommand cmd = new(conn);
            cmd.CommandText = sql;
            // Named parameters, unlike the V2 path's positional array: userName gets the account
            // and uuid gets the UUID setting.
            cmd.Parameters.AddWithValue(DBQuery.userName, DataManager.GetInstance().GetAccount());
            cmd.Parameters.AddWithValue(DBQuery.uuid, DataManager.GetInstance().GetSetting(SettingKeys.UUID));
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A fresh command on the same connection is handed to the row parser, so cmd,
                // which owns the open reader, is left alone.
                GroupMessage message = GetGroupMessageFromReader(new SQLiteCommand(conn), reader);
                List<BaseMessage> messages;
                // Group messages are keyed by their own GroupID, with no chat room lookup, so no
                // row is skipped for a missing room.
                if (map.ContainsKey(message.GroupID))
                {
                    messages = map[message.GroupID];
                }
                else
                {
                    messages = new List<BaseMessage>();
                }
                messages.Add(message);
                map[message.GroupID] = messages;
            }
            // The reader is closed before cmd runs again, which frees the command for the second
            // ExecuteReader.
            reader.Close();

            // Same album-media SQL as the V2 path, with the cutoff recomputed from the clock at
            // this point.
            sql = DBQuery.SELECT___FROM____WHERE
                + DBQuery.msg_type + DBQuery.Space + DBQuery.EQ + 11.ToString()
                + DBQuery.____AND + DBQuery.Space + DBQuery.LB + DBQuery.Status + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBSchema.GetSupportMessageTypes() + DBQuery._OR__Status + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBQuery.RB
                + DBQuery.____AND + DBQuery.Space + DBQuery.LB + DBQuery.SentTime + DBQuery.Space + DBQuery.LT + DBQuery.Space + TimeUtil.GetCurrentMilliseconds().ToString() + DBQuery.Space + DBQuery.MINUS + DBQuery.Space + 300000.ToString()
                + DBQuery._OR__SentTime + DBQuery.Space + DBQuery.EQ + DBQuery.Space
                + DBQuery.RB + DBQuery.____AND + DBQuery.UserName + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBQuery.QUESTION + DBQuery.____ORDER_BY__SentTime___;
            // Only the command text is replaced; the parameters added above stay on cmd.
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue(DBQuery.userName, DataManager.GetInstance().GetAccount());
            reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Parsed straight from the reader; unlike the message parser, no helper command is
                // passed.
                AlbumMediaData albumMediaData = GetAlbumMediaFromReader(reader, 1);
                List<BaseMessage> messages;
                // Album rows use ChatRoomID as their key in this long-keyed map, next to the
                // GroupID keys from the first query.
                if (map.ContainsKey(albumMediaData.ChatRoomID))
                {
                    messages = map[albumMediaData.ChatRoomID];
                }
                else
                {
                    messages = new List<BaseMessage>();
                }
                messages.Add(albumMediaData);
                map[albumMediaData.ChatRoomID] = messages;
            }
            // Closed here because the method returns right after; the connection itself is left as
            // it is.
            reader.Close();
            return map;
        }

        /// <summary>
        /// TalleraDb version of GetUnsentGroupMessage, with the same two queries and the same keys.
        /// Rows come back as arrays, not from a reader.
        /// </summary>
        public Dictionary<long, List<BaseMessage>> GetUnsentGroupMessageV2()
        {
            Dictionary<long, List<BaseMessage>> map = new();

            // Get Unsend Messages
            string sql = DBQuery.SELECT___FROM____WHERE + DBSchema.GetSupportMessageTypes() + DBQuery.______AND__DateInMilli_ + 11.ToString() + DBQuery.__UserName + DBQuery.Space + DBQuery.GT + DBQuery.Space + TimeUtil.GetCurrentMilliseconds().ToString() + DBQuery.Space + DBQuery.MINUS + DBQuery.Space + 300000.ToString() + DBQuery.____ORDER_BY__DateInMilli___;

            // Two positional values for the first query, in placeholder order: the account, then
            // the UUID.
            WelsaLin.Value[] message_params =
            [
                new WelsaLin.Value.Text(DataManager.GetInstance().GetAccount()),
                new WelsaLin.Value.Text(DataManager.GetInstance().GetSetting(SettingKeys.UUID)),
            ];

            TalleraDb talleraDb = GetDBInstance();
            QueryResult queryResult = talleraDb.Query(sql, message_params);
            // Walks the result by index; an empty rows array leaves the map empty.
            for (int i = 0; i < queryResult.rows.Length; ++i)
            {
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                // Built from the column-name dictionary rather than a reader, then grouped by
                // GroupID as on the SQLite path.
                GroupMessage message = GetGroupMessageFromDictionary(row);
                List<BaseMessage> messages;
                if (map.ContainsKey(message.GroupID))
                {
                    messages = map[message.GroupID];
                }
                else
                {
                    messages = new List<BaseMessage>();
                }
                messages.Add(message);
                map[message.GroupID] = messages;
            }

            // The cutoff is rebuilt here from a fresh clock reading, so it can be slightly later
            // than the one used by the first query.
            sql = DBQuery.SELECT___FROM____WHERE
                + DBQuery.msg_type + DBQuery.Space + DBQuery.EQ + 11.ToString()
                + DBQuery.____AND + DBQuery.Space + DBQuery.LB + DBQuery.Status + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBSchema.GetSupportMessageTypes() + DBQuery._OR__Status + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBQuery.RB
                + DBQuery.____AND + DBQuery.Space + DBQuery.LB + DBQuery.SentTime + DBQuery.Space + DBQuery.LT + DBQuery.Space + TimeUtil.GetCurrentMilliseconds().ToString() + DBQuery.Space + DBQuery.MINUS + DBQuery.Space + 300000.ToString()
                + DBQuery._OR__SentTime + DBQuery.Space + DBQuery.EQ + DBQuery.Space
                + DBQuery.RB + DBQuery.____AND + DBQuery.UserName + DBQuery.Space + DBQuery.EQ + DBQuery.Space + DBQuery.QUESTION + DBQuery.____ORDER_BY__SentTime___;

            // Only the account is bound, matching the single placeholder in this query.
            message_params =
            [
                new WelsaLin.Value.Text(DataManager.GetInstance().GetAccount()),
            ];

            queryResult = talleraDb.Query (sql, message_params);
            for (int i = 0; i < queryResult.rows.Length; ++i)
            {
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                // Album rows go into the same map under their ChatRoomID.
                AlbumMediaData albumMediaData = GetAlbumMediaFromDictionary(row, 1);
                List<BaseMessage> messages;
                // Find the list for this ChatRoomID, or create a new one if it is not there yet.
                if (map.ContainsKey(albumMediaData.ChatRoomID))
                {
                    messages = map[albumMediaData.ChatRoomID];
                }
                else
                {
                    messages = new List<BaseMessage>();
                }
                messages.Add(albumMediaData);
                map[albumMediaData.ChatRoomID] = messages;
            }

            // Returns both kinds of row in one map; callers can't tell them apart by key.
            return map;
        }

        /// <summary>
        /// Gathers messages whose Code is -2 and keys them by Owner, through the SQLite path or
        /// through GetDecodeFailMessagesV2.
        /// </summary>
        public Dictionary<string, List<Message>> GetDecodeFailMessages()
        {
            // The V2 result comes back as is, with the same key and value types.
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetDecodeFailMessagesV2();
            }

            SQLiteConnection conn = CreateConnection(true);
            Dictionary<string, List<Message>> map = new();

            // No placeholders, so nothing is bound. 400 is appended after the limit fragment, so
            // one call returns at most that many rows across all owners.
            string sql = DBQuery.SELECT___FROM____WHERE + DBQuery.Code + DBQuery.Space + DBQuery.EQ + DBQuery.Space + (-2).ToString() + DBQuery.____LIMIT__ + 400.ToString() + DBQuery.___;
            SQLiteCommand cmd = new(conn);
            cmd.CommandText = sql;
            // Rows are grouped in the order the reader yields them.
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A separate command on the same connection goes to the message parser, so cmd and
                // its reader are left untouched.
                Message message = GetMessageFromReader(new SQLiteCommand(conn), reader);
                List<Message> messages;
                // Owner is treated as non-null. A null Owner would make the dictionary throw on
                // the key and abort the whole call.
                if (map.ContainsKey(message.Owner!))
                {
                    messages = map[message.Owner!];
                }
                else
                {
                    messages = new List<Message>();
                }
                messages.Add(message);
                map[message.Owner!] = messages;
            }

            // The reader is closed once all rows are consumed, before the map is returned.
            reader.Close();

            return map;
        }

        /// <summary>
        /// TalleraDb version of GetDecodeFailMessages, with the same filter, row cap and Owner key.
        /// </summary>
        public Dictionary<string, List<Message>> GetDecodeFailMessagesV2()
        {
            Dictionary<string, List<Message>> map = new();

            // Same text as the SQLite query; the values are inlined, so the parameter array stays
            // empty.
            string sql = DBQuery.SELECT___FROM____WHERE + DBQuery.Code + DBQuery.Space + DBQuery.EQ + DBQuery.Space + (-2).ToString() + DBQuery.____LIMIT__ + 400.ToString() + DBQuery.___;

            // An empty array is passed because the query has no placeholders.
            WelsaLin.Value[] message_params = [];

            TalleraDb talleraDb = GetDBInstance();
            QueryResult queryResult = talleraDb.Query(sql, message_params);
            for (int i = 0; i < queryResult.rows.Length; ++i)
            {
                // Each row is turned into a column-name dictionary before parsing, as in the
                // unsent readers.
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                Message message = GetMessageFromDictionary(row);
                List<Message> messages;
                // Relies on a non-null Owner, as on the SQLite path.
                if (map.ContainsKey(message.Owner!))
                {
                    messages = map[message.Owner!];
                }
                else
                {
                    messages = new List<Message>();
                }

                messages.Add(message);
                map[message.Owner!] = messages;
            }

            return map;
        }

        /// <summary>
        /// The group version of GetDecodeFailMessages: Code -2 rows, capped at 400, keyed by
        /// GroupID.
        /// </summary>
        public Dictionary<long, List<GroupMessage>> GetDecodeFailGroupMessages()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetDecodeFailGroupMessagesV2();
            }

            SQLiteConnection conn = CreateConnection(true);
            Dictionary<long, List<GroupMessage>> map = new();

            // The SQL is the same text as the one-to-one decode-fail query, but each row is parsed
            // as a group message.
            string sql = DBQuery.SELECT___FROM____WHERE + DBQuery.Code + DBQuery.Space + DBQuery.EQ + DBQuery.Space + (-2).ToString() + DBQuery.____LIMIT__ + 400.ToString() + DBQuery.___;
            SQLiteCommand cmd = new(conn);
            cmd.CommandText = sql;
            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // As in the one-to-one reader, a fresh command goes to the parser so the command
                // that owns the open reader is untouched.
                GroupMessage message = GetGroupMessageFromReader(new SQLiteCommand(conn), reader);
                List<GroupMessage> messages;
                // GroupID is a long, so no null key can come up here, unlike the Owner-keyed
                // readers.
                if (map.ContainsKey(message.GroupID))
                {
                    messages = map[message.GroupID];
                }
                else
                {
                    messages = new List<GroupMessage>();
                }
                messages.Add(message);
                map[message.GroupID] = messages;
            }

            // Closing the reader is the last step; the map holds everything that was read.
            reader.Close();

            return map;
        }

        /// <summary>
        /// TalleraDb version of GetDecodeFailGroupMessages, with no bound values and the same
        /// 400-row cap.
        /// </summary>
        public Dictionary<long, List<GroupMessage>> GetDecodeFailGroupMessagesV2()
        {
            Dictionary<long, List<GroupMessage>> map = new();

            string sql = DBQuery.SELECT___FROM____WHERE + DBQuery.Code + DBQuery.Space + DBQuery.EQ + DBQuery.Space + (-2).ToString() + DBQuery.____LIMIT__ + 400.ToString() + DBQuery.___;

            // Empty because the filter values are part of the SQL text.
            WelsaLin.Value[] message_params = [];

            TalleraDb talleraDb = GetDBInstance();
            QueryResult queryResult = talleraDb.Query(sql, message_params);
            for (int i = 0; i < queryResult.rows.Length; ++i)
            {
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                // Parsed from the column dictionary into a group message, then appended to the
                // list for its GroupID.
                GroupMessage message = GetGroupMessageFromDictionary(row);
                List<GroupMessage> messages;
                if (map.ContainsKey(message.GroupID))
                {
                    messages = map[message.GroupID];
                }
                else
                {
                    messages = new List<GroupMessage>();
                }
                messages.Add(message);
                map[message.GroupID] = messages;
            }

            // Returns an empty map when no row matches.
            return map;
        }
#pragma warning restore CS8632
    }
}
