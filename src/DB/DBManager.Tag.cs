/*
 * Resets tag and tag-contact status columns to the default status, lists the tags linked to a
 * contact or group, and checks sync records of unlinked chatrooms and deleted messages. Each
 * public method checks ConstantUtil.USE_LETSTALK_STORE and, when it is set, returns the result of
 * its V2 twin. The V2 twin sends SQL with bound Value arrays to the LetstalkDb from GetDBInstance
 * and reads QueryResult rows. Otherwise the method runs SQL on the SQLite connection from
 * CreateConnection(true) and reads rows through an SQLiteDataReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using WelsaLin;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.DB
{
    partial class DBManager
    {

        /// <summary>
        /// Sets the status column of every row in the tag table to the DEFAULT status, because the
        /// update has no where clause.
        /// </summary>
        public void InitTagStatus()
        {
            // This flag decides which store every method in this class touches, so both paths must
            // stay in step with each other.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                InitTagStatusV2();
                return;
            }

            // The enum is cast to int, so the status is stored as its number and not as its name.
            string queryString = "update " + DBSchema.TAG_TABLE_NAME + " set " + DBSchema.TAG_STATUS + "=" + (int)TagData.TAG_STATUS.DEFAULT;
            SQLiteConnection sqLiteConnection = CreateConnection(true);
            SQLiteCommand command = new SQLiteCommand(sqLiteConnection);
            command.CommandText = queryString;
            command.ExecuteNonQuery();
        }
        /// <summary>
        /// V2 form of InitTagStatus, which updates every row; the only bound value is the number of
        /// the DEFAULT status.
        /// </summary>
        public void InitTagStatusV2()
        {
            string query = $"update {DBSchema.TAG_TABLE_NAME} set {DBSchema.TAG_STATUS}=~0";
            Value[] values = new Value[] { new Value.Integer((int)TagData.TAG_STATUS.DEFAULT) };

            WelsaLin.LetstalkDb db = GetDBInstance();
            db.Execute(query, values);
        }

        /// <summary>
        /// Same as InitTagStatus, but for every row of the tag-contact table.
        /// </summary>
        public void InitTagContactStatus()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                InitTagContactStatusV2();
                return;
            }

            string queryString = "update " + DBSchema.TAG_CONTACT_TABLE_NAME + " set " + DBSchema.TAG_CONTACT_STATUS + "=" + (int)TagData.TAG_STATUS.DEFAULT;
            SQLiteConnection sqLiteConnection = CreateConnection(true);
            SQLiteCommand command = new SQLiteCommand(sqLiteConnection);
            command.CommandText = queryString;
            command.ExecuteNonQuery();
        }
        public void InitTagContactStatusV2()
        {
            string query = $"update {DBSchema.TAG_CONTACT_TABLE_NAME} set {DBSchema.TAG_CONTACT_STATUS}=~0";
            Value[] values = new Value[] { new Value.Integer((int)TagData.TAG_STATUS.DEFAULT) };

            WelsaLin.LetstalkDb db = GetDBInstance();
            db.Execute(query, values);
        }

        /// <summary>
        /// Resets the status only on tag-contact rows whose TAG_ID equals tagId. Any exception is
        /// swallowed and turned into false. It returns true even when no row matched, since the
        /// affected-row count is ignored.
        /// </summary>
        public bool InitTagContactStatusById(long tagId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return InitTagContactStatusByIdV2(tagId);
            }

            try
            {
                SQLiteConnection sqLiteConnection = CreateConnection(true);
                using SQLiteCommand command = new SQLiteCommand(sqLiteConnection);
                string queryString = "update " + DBSchema.TAG_CONTACT_TABLE_NAME + " set " + DBSchema.TAG_CONTACT_STATUS + "=@f where " + DBSchema.TAG_ID + "=@t;";
                command.CommandText = queryString;
                command.Parameters.AddWithValue("@f", (int)TagData.TAG_STATUS.DEFAULT);
                command.Parameters.AddWithValue("@t", tagId);
                command.ExecuteNonQuery();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// On failure the exception message is logged at debug level and false is returned. As in
        /// the SQLite path, a tagId that matches no rows still gives true.
        /// </summary>
        public bool InitTagContactStatusByIdV2(long tagId)
        {
            bool result = false;

            try
            {
                string query = $"update {DBSchema.TAG_CONTACT_TABLE_NAME} set {DBSchema.TAG_CONTACT_STATUS}=? where {DBSchema.TAG_ID}=?";
                Value[] values = new Value[] { new Value.Integer((int)TagData.TAG_STATUS.DEFAULT), new Value.Integer(tagId) };

                WelsaLin.LetstalkDb db = GetDBInstance();
                db.Execute(query, values);

                result = true;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "e : " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Maps the member to a user id and a type code: a bot Contact gives 0, any other Contact
        /// gives 1 and a GroupInfo gives 2. For example, a group with ID 42 matches tag-contact
        /// rows with user id 42 and type 2. Any other object, or null, queries id 0 with type 0.
        /// Rows come back ordered by TAG_CONTACT_ID.
        /// </summary>
        public List<TagData> GetTagList(object memberObject)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetTagListV2(memberObject);
            }

            List<TagData> resultList = new List<TagData>();
            int memberType = 0;
            long memberId = 0;

            if (memberObject is Contact)
            {
                Contact member = memberObject as Contact;
                memberId = member.UserId;
                if (member.IsBotAccount())
                {
                    memberType = 0;
                }
                else
                {
                    memberType = 1;
                }
            }
            else if (memberObject is GroupInfo)
            {
                GroupInfo group = memberObject as GroupInfo;
                memberId = group.ID;
                memberType = 2;
            }

            // The inner join keeps only tags that have a matching tag-contact row. Id and type are
            // written into the SQL text as numbers, not bound as parameters.
            string queryString =
                "select * from " + DBSchema.TAG_TABLE_NAME + " inner join " + DBSchema.TAG_CONTACT_TABLE_NAME +
                " on " + DBSchema.TAG_TABLE_NAME + "." + DBSchema.TAG_ID + "=" + DBSchema.TAG_CONTACT_TABLE_NAME + "." + DBSchema.TAG_ID +
                " where " + DBSchema.TAG_CONTACT_TABLE_NAME + "." + DBSchema.TAG_CONTACT_USER_ID + "=" + memberId + " and " + DBSchema.TAG_CONTACT_TABLE_NAME + "." + DBSchema.TAG_CONTACT_TYPE + "=" + memberType + " order by " + DBSchema.TAG_CONTACT_ID;

            SQLiteConnection sqLiteConnection = CreateConnection(true);
            SQLiteCommand getCommand = new SQLiteCommand(sqLiteConnection);
            getCommand.CommandText = queryString;
            SQLiteDataReader reader = getCommand.ExecuteReader();
            while (reader.Read())
            {
                // Each joined row carries columns from both tables, and GetTagDataFromReader
                // builds one TagData from it.
                resultList.Add(GetTagDataFromReader(reader));
            }
            reader.Close();

            return resultList;
        }

        /// <summary>
        /// Same member-to-type mapping as GetTagList. Each result row is first turned into a
        /// column-name dictionary by RowToDictionary, then into a TagData by
        /// GetTagDataFromDictionary.
        /// </summary>
        public List<TagData> GetTagListV2(object memberObject)
        {
            List<TagData> resultList = new List<TagData>();
            int memberType = 0;
            long memberId = 0;

            if (memberObject is Contact)
            {
                Contact member = memberObject as Contact;
                memberId = member.UserId;
                if (member.IsBotAccount())
                {
                    memberType = 0;
                }
                else
                {
                    memberType = 1;
                }
            }
            else if (memberObject is GroupInfo)
            {
                GroupInfo group = memberObject as GroupInfo;
                memberId = group.ID;
                memberType = 2;
            }

            string query =
                $"select * from {DBSchema.TAG_TABLE_NAME} inner join {DBSchema.TAG_CONTACT_TABLE_NAME} " +
                $"on {DBSchema.TAG_TABLE_NAME}.{DBSchema.TAG_ID}={DBSchema.TAG_CONTACT_TABLE_NAME}.{DBSchema.TAG_ID} " +
                $"where {DBSchema.TAG_CONTACT_TABLE_NAME}.{DBSchema.TAG_CONTACT_USER_ID}=? and {DBSchema.TAG_CONTACT_TABLE_NAME}.{DBSchema.TAG_CONTACT_TYPE}=? " +
                $"order by {DBSchema.TAG_CONTACT_ID}";
            // The order of the values must match the order of the placeholders: the user id first,
            // then the type code.
            Value[] values = new Value[] { new Value.Integer(memberId), new Value.Integer(memberType) };

            WelsaLin.LetstalkDb db = GetDBInstance();
            WelsaLin.QueryResult qr = db.Query(query, values);
            for (int i = 0; i < qr.rows.Length; i++)
            {
                Dictionary<string, Value> row = RowToDictionary(qr.columns, qr.rows[i]);
                resultList.Add(GetTagDataFromDictionary(row));
            }

            return resultList;
        }

        /// <summary>
        /// Returns true if at least one status row has this chatroom name and UnLinked status, a
        /// server time at or after serverTime, and a client time at or after the current
        /// milliseconds.
        /// </summary>
        public bool IsSyncDeletedChatroom(string chatroomName, long serverTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return IsSyncDeletedChatroomV2(chatroomName, serverTime);
            }

            bool result = false;
            string queryString =
                "select " + DBSchema.CHATROOM_STATUS + " from " + DBSchema.BAND_CHATROOM_STATUS_TABLE_NAME +
                " where " + DBSchema.CHATROOM_NAME + "=@c"
                + " and " + DBSchema.CHATROOM_STATUS + "=@s" +
                " and " + DBSchema.CHATROOM_SERVER_TIME + ">=" + serverTime +
                " and " + DBSchema.CHATROOM_CLIENT_TIME + ">=" + TimeUtil.GetCurrentMilliseconds() + ";";

            SQLiteConnection sqLiteConnection = CreateConnection(true);
            SQLiteCommand getCommand = new SQLiteCommand(sqLiteConnection);
            getCommand.CommandText = queryString;
            getCommand.Parameters.AddWithValue("@c", chatroomName);
            getCommand.Parameters.AddWithValue("@s", BandChatroomStatus.UnLinked);
            SQLiteDataReader reader = getCommand.ExecuteReader();
            // The loop breaks on the first row, so it only tests whether any row exists.
            while (reader.Read())
            {
                result = true;
                break;
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// Returns true when any row has this name and UnLinked status, a server time at or after
        /// serverTime, and a client time at or before the current milliseconds. It counts the rows
        /// returned by select * and does not read any column.
        /// </summary>
        public bool IsSyncDeletedChatroomV2(string chatroomName, long serverTime)
        {
            bool result = false;
            string query =
                $"select * from {DBSchema.BAND_CHATROOM_STATUS_TABLE_NAME} " +
                $"where {DBSchema.CHATROOM_NAME}=? and {DBSchema.CHATROOM_STATUS}=? " +
                $"and {DBSchema.CHATROOM_SERVER_TIME}>=? and {DBSchema.CHATROOM_CLIENT_TIME}<=?";
            // There are four values in placeholder order. The status is bound as Text, and the
            // current time is read once, when this array is built.
            Value[] values = new Value[] { new Value.Text(chatroomName), new Value.Text(BandChatroomStatus.UnLinked), new Value.Integer(serverTime), new Value.Integer(TimeUtil.GetCurrentMilliseconds()) };

            WelsaLin.LetstalkDb db = GetDBInstance();
            WelsaLin.QueryResult qr = db.Query(query, values);
            result = qr.rows.Length > 0;

            return result;
        }

        /// <summary>
        /// Returns true when globalId has a row in the band message delete table. The id is written
        /// into the SQL text as a number.
        /// </summary>
        public bool IsSyncDeletedMessage(long globalId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return IsSyncDeletedMessageV2(globalId);
            }

            bool result = false;
            string queryString =
                "select " + DBSchema.MESSAGE_GLOBAL_ID + " from " + DBSchema.BAND_MESSAGE_DELETE_TABLE_NAME +
                " where " + DBSchema.MESSAGE_GLOBAL_ID + "=" + globalId + ";";

            SQLiteConnection sqLiteConnection = CreateConnection(true);
            SQLiteCommand getCommand = new SQLiteCommand(sqLiteConnection);
            getCommand.CommandText = queryString;
            SQLiteDataReader reader = getCommand.ExecuteReader();
            while (reader.Read())
            {
                result = true;
                break;
            }
            reader.Close();

            return result;
        }

        /// <summary>
        /// Tests for existence by whether the query returns any row.
        /// </summary>
        public bool IsSyncDeletedMessageV2(long globalId)
        {
            bool result = false;
            string query =
                $"select {DBSchema.MESSAGE_GLOBAL_ID} from {DBSchema.BAND_MESSAGE_DELETE_TABLE_NAME} " +
                $"where {DBSchema.MESSAGE_GLOBAL_ID}=?";
            Value[] values = new Value[] { new Value.Integer(globalId) };

            WelsaLin.LetstalkDb db = GetDBInstance();
            WelsaLin.QueryResult qr = db.Query(query, values);
            result = qr.rows.Length > 0;

            return result;
        }

        /// <summary>
        /// Returns the largest server time among UnLinked rows for this chatroom whose client time
        /// is at or after now, or 0 when none match. For example, server times 100 and 250 give
        /// 250.
        /// </summary>
        public long GetSyncDeletedChatroomTime(string chatroomName)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetSyncDeletedChatroomTimeV2(chatroomName);
            }

            long syncTime = 0;
            string queryString =
                "select " + DBSchema.CHATROOM_SERVER_TIME + " from " + DBSchema.BAND_CHATROOM_STATUS_TABLE_NAME +
                " where " + DBSchema.CHATROOM_NAME + "=@c" +
                " and " + DBSchema.CHATROOM_STATUS + "=@s" +
                " and " + DBSchema.CHATROOM_CLIENT_TIME + ">=" + TimeUtil.GetCurrentMilliseconds() + ";";

            SQLiteConnection sqLiteConnection = CreateConnection(true);
            SQLiteCommand getCommand = new SQLiteCommand(sqLiteConnection);
            getCommand.CommandText = queryString;
            getCommand.Parameters.AddWithValue("@c", chatroomName);
            getCommand.Parameters.AddWithValue("@s", BandChatroomStatus.UnLinked);
            SQLiteDataReader reader = getCommand.ExecuteReader();
            while (reader.Read())
            {
                // The column is read as text and parsed into a long, and Math.Max keeps the
                // running maximum, which starts at 0.
                syncTime = Math.Max(syncTime, Int64.Parse(reader[DBSchema.CHATROOM_SERVER_TIME].ToString()));
            }
            reader.Close();

            return syncTime;
        }

        /// <summary>
        /// Uses the same filter and zero default as GetSyncDeletedChatroomTime, over the LetstalkDb
        /// store.
        /// </summary>
        public long GetSyncDeletedChatroomTimeV2(string chatroomName)
        {
            long syncTime = 0;
            string query =
                $"select {DBSchema.CHATROOM_SERVER_TIME} from {DBSchema.BAND_CHATROOM_STATUS_TABLE_NAME} " +
                $"where {DBSchema.CHATROOM_NAME}=? and {DBSchema.CHATROOM_STATUS}=? " +
                $"and {DBSchema.CHATROOM_CLIENT_TIME}>=?";
            Value[] values = new Value[] { new Value.Text(chatroomName), new Value.Text(BandChatroomStatus.UnLinked), new Value.Integer(TimeUtil.GetCurrentMilliseconds()) };

            WelsaLin.LetstalkDb db = GetDBInstance();
            WelsaLin.QueryResult qr = db.Query(query, values);
            for (int i = 0; i < qr.rows.Length; i++)
            {
                // values[0] is the only selected column, CHATROOM_SERVER_TIME, and GetLongValue
                // turns it into a long.
                syncTime = Math.Max(syncTime, GetLongValue(qr.rows[i].values[0]));
            }

            return syncTime;
        }
    }
}
