/*
 * Looks up quote messages, messages, announcements and group info by id, sets the secret-delete
 * time on one message, and deletes a message by owner, tr_id and tr_time. Each public method
 * checks ConstantUtil.USE_LETSTALK_STORE. When the flag is set, it hands off to its V2 twin, which
 * runs a query with ? placeholders through the WelsaLin store from GetDBInstance and maps rows
 * with RowToDictionary and a FromDictionary mapper. Otherwise it builds SQL text on a connection
 * from CreateConnection(true) and maps rows with a FromReader mapper. Lookups return null when no
 * row matches, and the delete path holds the shared isBusy flag while it runs.
 */
using System;
using System.Data.SQLite;
using System.Text;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// if QuoteMessage submitted, get last submitted older message or, deleted message holder
        /// </summary>
        /// <returns>QuoteMessage</returns>
        public QuoteMessage GetQuoteMessageByGlobalID(Int64 globalId, bool isGroup)
        {
            // The flag picks the backend for the whole call, so when it is set none of the SQLite
            // code in the else branch runs.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetQuoteMessageByGlobalIDV2(globalId, isGroup);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                string query = "SELECT * FROM " + TABLE_QUOTE;
                // Group quotes match on QUOTE_QUOTE_ID and one-to-one quotes on QUOTE_USER_ID;
                // globalId is joined into the SQL text as a number.
                if (isGroup)
                {
                    query += " WHERE " + QUOTE_QUOTE_ID + " = " + globalId + ";";
                }
                else
                {
                    query += " WHERE " + QUOTE_USER_ID + " = " + globalId + ";";
                }

                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                QuoteMessage quoteMessage = null;
                // Each matching row is mapped and overwrites the previous result, so the last row
                // the reader returns wins; with no rows quoteMessage stays null.
                while (reader.Read())
                {
                    quoteMessage = this.GetQuoteMessageFromReader(reader, false);
                }
                // The reader is closed here because the same cmd object is reused for the
                // deleted-table query below.
                reader.Close();

                // 没找到的时候，需要去delated的去找

                if (quoteMessage == null)
                {
                    // The fallback always matches QUOTE_DELETED_QUOTE_ID, whether isGroup asked
                    // for a quote id or a user id, and passes true instead of false to the mapper.
                    cmd.CommandText = "SELECT * FROM " + TABLE_QUOTE_DEELTED + " WHERE " + QUOTE_DELETED_QUOTE_ID + " = " + globalId + ";";
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        quoteMessage = this.GetQuoteMessageFromReader(reader, true);
                    }
                    reader.Close();
                }

                return quoteMessage;
            }
        }

        /// <summary>
        /// Same two-step lookup as the SQLite branch, except that globalId is bound as a WelsaLin
        /// integer and each loop breaks after mapping one row, so the first row wins rather than
        /// the last.
        /// </summary>
        public QuoteMessage GetQuoteMessageByGlobalIDV2(Int64 globalId, bool isGroup)
        {
            QuoteMessage quoteMessage = null;
            string query = $@"SELECT * FROM {TABLE_QUOTE} WHERE {(isGroup ? QUOTE_QUOTE_ID : QUOTE_USER_ID)} = ?;";
            // The same args array serves the deleted-table query too, which also has exactly one ?
            // placeholder.
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(globalId) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                quoteMessage = this.GetQuoteMessageFromDictionary(row, false);
                break;
            }

            // 没找到的时候，需要去delated的去找
            if (quoteMessage == null)
            {
                // Reached only when the main table gave no row; like the SQLite path it ignores
                // isGroup and matches on the deleted-quote id.
                query = $@"SELECT * FROM {TABLE_QUOTE_DEELTED} WHERE {QUOTE_DELETED_QUOTE_ID} = ?;";
                reader = letsDB.Query(query, args);
                foreach (var r in reader.rows)
                {
                    var row = RowToDictionary(reader.columns, r);
                    quoteMessage = this.GetQuoteMessageFromDictionary(row, true);
                    break;
                }
            }

            return quoteMessage;
        }


        /// <summary>
        /// USER_ID or GROUP_ID
        /// for message list display
        /// </summary>
        public Message GetMessageByGlobalID(Int64 globalId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMessageByGlobalIDV2(globalId);
            }
            else
            {
                // Matches MESSAGE_GLOBAL_ID and keeps the last matching row; with no match the
                // method returns null.
                SQLiteConnection connection = CreateConnection(true);
                string query =
                    "SELECT * FROM " + TABLE_MESSAGE + " WHERE " + MESSAGE_GLOBAL_ID + " = " + globalId + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                Message message = null;
                while (reader.Read())
                {
                    // The mapper gets a new command on the same connection rather than cmd,
                    // because cmd's reader is still open at this point.
                    message = this.GetMessageFromReader(new SQLiteCommand(connection), reader);
                }

                reader.Close();
                return message;
            }
        }

        /// <summary>
        /// Binds globalId as an integer argument and returns the first mapped row, or null when the
        /// query returns no rows.
        /// </summary>
        public Message GetMessageByGlobalIDV2(Int64 globalId)
        {
            Message message = null;
            string query = $@"SELECT * FROM {TABLE_MESSAGE} WHERE {MESSAGE_GLOBAL_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(globalId) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                message = this.GetMessageFromDictionary(row);
                break;
            }
            return message;
        }

        public Message GetMessageByID(Int64 id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMessageByIDV2(id);
            }
            else
            {
                // An id of zero or below returns null without a query; GetMessageByIDV2 has no
                // such check and queries anyway.
                if (id <= 0)
                    return null;
                SQLiteConnection connection = CreateConnection(true);
                string query = "SELECT * FROM " + TABLE_MESSAGE + " WHERE " + MESSAGE_ID + " = " + id + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                Message message = null;
                while (reader.Read())
                {
                    message = GetMessageFromReader(new SQLiteCommand(connection), reader);
                }

                reader.Close();
                return message;
            }
        }


        /// <summary>
        /// Looks up by MESSAGE_ID rather than the global id; the break means only the first row is
        /// mapped.
        /// </summary>
        public Message GetMessageByIDV2(Int64 id)
        {
            Message message = null;
            string query = $@"SELECT * FROM {TABLE_MESSAGE} WHERE {MESSAGE_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                message = this.GetMessageFromDictionary(row);
                break;
            }
            return message;
        }


        /// <summary>
        /// Writes sec into MESSAGE_SECRET_DELETE_TIME and sets MESSAGE_LAST_ISREAD to 1. This
        /// happens only for the row with this id that has MESSAGE_IS_SECRET = 1 and a
        /// file_mime_type of text or link in any letter case. Other rows, or a missing id, leave
        /// the table unchanged.
        /// </summary>
        public void SetMessageReadToDeleteMillisecond(Int64 id, Int64 sec)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SetMessageReadToDeleteMillisecondV2(id, sec);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                // sec is bound as a named parameter, while id is joined into the SQL text.
                string sql = "UPDATE " + TABLE_MESSAGE + " set " + MESSAGE_SECRET_DELETE_TIME + " = @" + MESSAGE_SECRET_DELETE_TIME + ", " + MESSAGE_LAST_ISREAD +
                             " = 1 where ((LOWER(file_mime_type) = 'text') or (LOWER(file_mime_type) = 'link')) and " +
                             MESSAGE_IS_SECRET + " = 1 and " + MESSAGE_ID + " = " + id + ";";
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue(MESSAGE_SECRET_DELETE_TIME, sec);
                    SQLiteDataReader reader = cmd.ExecuteReader();
                }
            }
        }

        public void SetMessageReadToDeleteMillisecondV2(Int64 id, Int64 sec)
        {
            string sql =
                $"UPDATE {TABLE_MESSAGE} set {MESSAGE_SECRET_DELETE_TIME} = ?, {MESSAGE_LAST_ISREAD} = 1 where ((LOWER(file_mime_type) = 'text') or (LOWER(file_mime_type) = 'link')) and {MESSAGE_IS_SECRET} = 1 and {MESSAGE_ID} = ?;";
            // Order matters: sec fills the first ?, the delete time, and id fills the second,
            // MESSAGE_ID.
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(sec), new WelsaLin.Value.Integer(id) };
            var letsDB = GetDBInstance();
            letsDB.Execute(sql, args);
        }

        /// <summary>
        /// Finds a secret message whose mime type equals ResourceUtil.FILE_TYPE_TEXT and whose
        /// MESSAGE_YIELD column equals hashContenKey.
        /// </summary>
        public Message GetCallMessage(string hashContenKey)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetCallMessageV2(hashContenKey);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                // Unlike the update above, this filter compares the mime type exactly, with no
                // LOWER.
                StringBuilder queryBuilder = new StringBuilder()
                    .Append("SELECT * FROM " + TABLE_MESSAGE)
                    .Append(" WHERE " + MESSAGE_FILE_MIMI_TYPE + " = '" + ResourceUtil.FILE_TYPE_TEXT + "'")
                    .Append(" AND " + MESSAGE_IS_SECRET + " = " + 1 + "")
                    .Append(" AND " + MESSAGE_YIELD + " = ?;");
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = queryBuilder.ToString();
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue(MESSAGE_YIELD, hashContenKey);
                SQLiteDataReader reader = cmd.ExecuteReader();
                Message message = null;
                // If several rows share the key, the last one read is returned.
                while (reader.Read())
                {
                    message = this.GetMessageFromReader(new SQLiteCommand(connection), reader);
                }

                reader.Close();
                return message;
            }
        }

        /// <summary>
        /// Same filter as the SQLite branch, with the key bound as text, and the first matching row
        /// is returned instead of the last.
        /// </summary>
        public Message GetCallMessageV2(string hashContenKey)
        {
            Message message = null;

            StringBuilder queryBuilder = new StringBuilder()
                .Append($"SELECT * FROM {TABLE_MESSAGE}")
                .Append($" WHERE {MESSAGE_FILE_MIMI_TYPE} = '{ResourceUtil.FILE_TYPE_TEXT}'")
                .Append($" AND {MESSAGE_IS_SECRET} = {1} ")
                .Append($" AND {MESSAGE_YIELD} = ?;");

            var args = new WelsaLin.Value[] { new WelsaLin.Value.Text(hashContenKey) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(queryBuilder.ToString(), args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                message = GetMessageFromDictionary(row);
                break;
            }
            return message;
        }

        /// <summary>
        /// Returns the last announcement row with this ANNOUNCE_ID, or null when there is none.
        /// </summary>
        public Announce GetAnnounceByID(Int64 id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetAnnounceByIDV2(id);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                string query = "SELECT * FROM " + TABLE_ANNOUNCE + " WHERE " + ANNOUNCE_ID + " = " + id + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                Announce announce = null;
                while (reader.Read())
                {
                    announce = GetAnnounceFromReader(reader);
                }

                reader.Close();
                return announce;
            }
        }


        /// <summary>
        /// Binds id as an integer and maps only the first row through GetAnnounceFromDictionary.
        /// </summary>
        public Announce GetAnnounceByIDV2(Int64 id)
        {
            Announce announce = null;
            string query = $"SELECT * FROM {TABLE_ANNOUNCE} WHERE {ANNOUNCE_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                announce = GetAnnounceFromDictionary(row);
                break;
            }
            return announce;
        }

        /// <summary>
        /// Same pattern for group info: it matches GROUP_INFO_ID and keeps the last row read.
        /// </summary>
        public GroupInfo GetGroupInfoByID(Int64 id)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetGroupInfoByIDV2(id);
            }
            else
            {
                SQLiteConnection connection = CreateConnection(true);
                string query = "SELECT * FROM " + TABLE_GROUP_INFO + " WHERE " + GROUP_INFO_ID + " = " + id + ";";
                SQLiteCommand cmd = new SQLiteCommand(connection);
                cmd.CommandText = query;
                SQLiteDataReader reader = cmd.ExecuteReader();
                GroupInfo groupInfo = null;
                while (reader.Read())
                {
                    groupInfo = this.GetGroupInfoFromReader(reader);
                }
                reader.Close();

                return groupInfo;
            }
        }


        /// <summary>
        /// Returns the first matching group row, or null when there is none.
        /// </summary>
        public GroupInfo GetGroupInfoByIDV2(Int64 id)
        {
            GroupInfo groupInfo = null;
            string query = $"SELECT * FROM {TABLE_GROUP_INFO} WHERE {GROUP_INFO_ID} = ?;";
            var args = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };
            var letsDB = GetDBInstance();
            WelsaLin.QueryResult reader = letsDB.Query(query, args);
            foreach (var r in reader.rows)
            {
                var row = RowToDictionary(reader.columns, r);
                groupInfo = this.GetGroupInfoFromDictionary(row);
                break;
            }
            return groupInfo;
        }

        /// <summary>
        /// Deletes every message row matching all three of owner, tr_id and tr_time. Exceptions are
        /// logged at debug level and not rethrown, so the caller gets no sign that the delete
        /// failed.
        /// </summary>
        public void DeleteMessageByOwnerAndTrIdTrTime(string owner, Int64 tr_id, Int64 tr_time)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteMessageByOwnerAndTrIdTrTimeV2(owner, tr_id, tr_time);
            }
            else
            {
                try
                {
                    // isBusy is raised before any database work and cleared in finally, so it
                    // returns to false after a failure as well.
                    isBusy = true;
                    SQLiteConnection connection = CreateConnection(true);
                    string query = "DELETE FROM " + TABLE_MESSAGE + " WHERE " + MESSAGE_USER_ID + " = ? AND " +
                                   MESSAGE_TR_ID + " = ? AND " + MESSAGE_TR_TIME + " = ?;";
                    SQLiteCommand cmd = new SQLiteCommand(connection);
                    cmd.CommandText = query;
                    // The three values are added in the same order as the three ? placeholders:
                    // owner, then tr_id, then tr_time.
                    cmd.Parameters.AddWithValue(MESSAGE_USER_ID, owner);
                    cmd.Parameters.AddWithValue(MESSAGE_TR_ID, tr_id);
                    cmd.Parameters.AddWithValue(MESSAGE_TR_TIME, tr_time);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Store version of the delete. Owner is bound as text and the two tr values as integers,
        /// in placeholder order, and it keeps the same isBusy handling and logging.
        /// </summary>
        public void DeleteMessageByOwnerAndTrIdTrTimeV2(string owner, Int64 tr_id, Int64 tr_time)
        {
            try
            {
                isBusy = true;
                string query = $@"DELETE FROM {TABLE_MESSAGE} WHERE {MESSAGE_USER_ID} = ? AND {MESSAGE_TR_ID} = ? AND {MESSAGE_TR_TIME} = ?;";
                var args = new WelsaLin.Value[] { new WelsaLin.Value.Text(owner), new WelsaLin.Value.Integer(tr_id), new WelsaLin.Value.Integer(tr_time) };
                var letsDB = GetDBInstance();
                letsDB.Execute(query, args);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "e = " + e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
