/*
 * Part of DBManager that saves album media rows, updates album image rows by global id, and reads
 * post rows either with a nonzero status or for a given room id. Each public method checks
 * ConstantUtil.USE_TALLERA_STORE and either passes its arguments unchanged to its V2 counterpart
 * or runs the statement itself through a System.Data.SQLite connection from
 * CreateConnection(true). The V2 methods use GetDBInstance with positional "?" placeholders bound
 * from a Value array in order. The write methods set the shared isBusy field while they run, clear
 * it in finally, and log exceptions from inside their try blocks instead of rethrowing. The read
 * methods do not catch exceptions; they build one PostData per row and then pass the whole list to
 * SetPostFiles.
 */
using System;
using LorraRex.DB.Data;
using LorraRex.Util;
using System.Data.SQLite;
using LorraRex.Data;
using WelsaLin;
using System.Collections.Generic;

namespace LorraRex.DB;

partial class DBManager
{
    /// <summary>
    /// Inserts one album media row unless a row with the same global id already exists. A duplicate
    /// global id is skipped without updating or reporting, so the first save of an id wins.
    /// </summary>
    public void SaveAlbumMedia(string albumId, int index, string msg, long trTime, long serverTime,
        int status, long globalId, int msgType, string owner, long chatroomId, Boolean isGroup, string uniqueId,
        string feedbackRecord, long topicSequenceId)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            SaveAlbumMediaV2(albumId, index, msg, trTime, serverTime, status, globalId, msgType, owner, chatroomId, isGroup, uniqueId, feedbackRecord, topicSequenceId);
        }
        else
        {
            // Only this path holds dbLock, so the existence check and the insert run as one step
            // for other code that also locks dbLock; the V2 path takes no lock.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    SQLiteConnection conn = CreateConnection(true);
                    SQLiteCommand cmd = new SQLiteCommand(conn);
                    // globalId is a long and is concatenated as its digits, so 42 produces a WHERE
                    // clause ending in "= 42;".
                    cmd.CommandText = "SELECT * FROM " + DBConstant.ALBUM_MEDIA_TABLE + " WHERE " +
                                      DBConstant.ALBUM_MEDIA_COLUMN_GLOBAL_ID + " = " + globalId + ";";

                    SQLiteDataReader reader = cmd.ExecuteReader();
                    // Only the presence of a match matters. The reader is closed before the same
                    // command object is reused for the INSERT.
                    Boolean rowExists = reader.HasRows;
                    reader.Close();

                    if (!rowExists)
                    {
                        String sql = "INSERT INTO " + DBConstant.ALBUM_MEDIA_TABLE;
                        sql += "(" + DBConstant.ALBUM_MEDIA_COLUMN_ALBUM_ID +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_INDEX +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_MSG +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_TR_TIME +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_SERVER_TIME +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_STATUS +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_GLOBAL_ID +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_FEEDBACK_RECORD +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_TYPE +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_FUNCTION_TYPE +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_OWNER +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_IS_READ +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_CHATROOM_ID +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_IS_GROUP +
                               ", " + DBConstant.ALBUM_MEDIA_COLUMN_UNIQUE_ID +
                               ") VALUES (@albumId, @index, @msg, @trTime, @serverTime, @status, @globalId, @feedbackRecord, @type, @functionType, @owner, @isRead, @chatroomId, @isGroup, @uniqueId);";
                        // The SELECT bound no parameters, so the collection holds only the fifteen
                        // added below, one per named placeholder.
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("@albumId", albumId);
                        cmd.Parameters.AddWithValue("@index", index);
                        cmd.Parameters.AddWithValue("@msg", msg);
                        cmd.Parameters.AddWithValue("@trTime", trTime);
                        cmd.Parameters.AddWithValue("@serverTime", serverTime);
                        cmd.Parameters.AddWithValue("@status", status);
                        cmd.Parameters.AddWithValue("@globalId", globalId);
                        cmd.Parameters.AddWithValue("@feedbackRecord", feedbackRecord);
                        cmd.Parameters.AddWithValue("@type", msgType);
                        // New rows always get function type 1 and is-read 0, so every saved item
                        // starts unread; isGroup is stored as 1 or 0.
                        cmd.Parameters.AddWithValue("@functionType", 1);
                        cmd.Parameters.AddWithValue("@owner", owner);
                        cmd.Parameters.AddWithValue("@isRead", 0);
                        cmd.Parameters.AddWithValue("@chatroomId", chatroomId);
                        cmd.Parameters.AddWithValue("@isGroup", isGroup ? 1 : 0);
                        cmd.Parameters.AddWithValue("@uniqueId", uniqueId);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // Only the stack trace is logged, not the message, and the exception goes no
                    // further, so the caller cannot tell a failed insert from a skipped duplicate.
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                finally
                {
                    // Runs on success, failure and the duplicate skip, so isBusy never stays set
                    // after this call.
                    isBusy = false;
                }
            }
        }
    }

    public void SaveAlbumMediaV2(string albumId, int index, string msg, long trTime, long serverTime,
        int status, long globalId, int msgType, string owner, long chatroomId, Boolean isGroup, string uniqueId,
        string feedbackRecord, long topicSequenceId)
    {
        try
        {
            isBusy = true;
            // The single "?" is bound from paramsSelect, so globalId is passed as an integer value
            // rather than spliced into the text.
            var sqlSelect = $"SELECT * FROM {DBConstant.ALBUM_MEDIA_TABLE} WHERE {DBConstant.ALBUM_MEDIA_COLUMN_GLOBAL_ID} = ?;";
            Value[] paramsSelect = [new Value.Integer(globalId)];

            var db = GetDBInstance();
            var reader = db.Query(sqlSelect, paramsSelect);
            // An empty rows array means no row has this global id, which is the only case that
            // inserts.
            var rowExists = reader.rows.Length != 0;

            if (!rowExists)
            {
                var sql = $@"INSERT INTO {DBConstant.ALBUM_MEDIA_TABLE}
                                ({DBConstant.ALBUM_MEDIA_COLUMN_ALBUM_ID},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_INDEX},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_MSG},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_TR_TIME},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_SERVER_TIME},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_STATUS},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_GLOBAL_ID},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_FEEDBACK_RECORD},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_TYPE},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_FUNCTION_TYPE},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_OWNER},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_IS_READ},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_CHATROOM_ID},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_IS_GROUP},
                                 {DBConstant.ALBUM_MEDIA_COLUMN_UNIQUE_ID}
                                )
                                VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?);";

                // Values are matched to the column list purely by position. The eighth is
                // feedbackRecord, the ninth (msgType) fills the type column and the tenth (1) the
                // function type column, so reordering either list shifts data into the wrong
                // columns.
                Value[] paramsList = [
                    new Value.Text(albumId),
                    new Value.Integer(index),
                    new Value.Text(msg),
                    new Value.Integer(trTime),
                    new Value.Integer(serverTime),
                    new Value.Integer(status),
                    new Value.Integer(globalId),
                    new Value.Text(feedbackRecord),
                    new Value.Integer(msgType),
                    new Value.Integer(1),
                    new Value.Text(owner),
                    new Value.Integer(0),
                    new Value.Integer(chatroomId),
                    new Value.Integer(isGroup ? 1 : 0),
                    new Value.Text(uniqueId),];

                db.Execute(sql, paramsList);
            }
        }
        catch (Exception e)
        {
            // Unlike the legacy path, this logs the exception message rather than the stack trace.
            LogUtil.GetInstance().Debug(typeof(DBManager), $"Error in SaveAlbumMediaV2: {e.Message}");
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Updates rows whose global id equals id: sets the is-delete column to 1, stores msg in the
    /// album temp column and overwrites the type with msgType. Both branches of the isGroup choice
    /// name ALBUMIMG_TABLE, so the same table is updated either way.
    /// </summary>
    public void UndeleteMessage(long id, int msgType, string msg, Boolean isGroup)
       {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            UndeleteMessageV2(id, msgType, msg, isGroup);
        }
        else
        {
            // The connection is created before the try block, so an exception from
            // CreateConnection reaches the caller instead of being logged, and isBusy is not
            // touched in that case.
            SQLiteConnection conn = CreateConnection(true);
            try
            {

                isBusy = true;
                // Only msg is bound as a parameter; the numbers are concatenated. For id 7 and
                // msgType 3, the statement sets the type column to 3 and matches global id 7.
                String sql = "UPDATE " + (isGroup ? DBConstant.ALBUMIMG_TABLE : DBConstant.ALBUMIMG_TABLE) + " SET " + DBConstant.ALBUM_MEDIA_COLUMN_IS_DELETE + " = " + 1.ToString() + ", " + DBConstant.ALBUM_MEDIA_COLUMN_ALBUM_TEMP + " = @albumTemp, " + DBConstant.ALBUM_MEDIA_COLUMN_TYPE + " = " + msgType.ToString() + " WHERE " + DBConstant.ALBUM_MEDIA_COLUMN_GLOBAL_ID + " = " + id.ToString() + ";";

                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.Parameters.AddWithValue("@albumTemp", msg);

                cmd.CommandText = sql;

                // The affected row count is not checked; an id with no matching row changes
                // nothing and raises no error.
                int row = cmd.ExecuteNonQuery();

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
    /// Runs the same update as the legacy path with all four values bound by position: the
    /// is-delete flag 1, msg, msgType, then id for the WHERE clause.
    /// </summary>
    public void UndeleteMessageV2(long id, int msgType, string msg, Boolean isGroup)
    {
        try
        {
            isBusy = true;
            var sql = $"UPDATE {(isGroup ? DBConstant.ALBUMIMG_TABLE : DBConstant.ALBUMIMG_TABLE)} SET {DBConstant.ALBUM_MEDIA_COLUMN_IS_DELETE} = ?, {DBConstant.ALBUM_MEDIA_COLUMN_ALBUM_TEMP} = ?, {DBConstant.ALBUM_MEDIA_COLUMN_TYPE} = ? WHERE {DBConstant.ALBUM_MEDIA_COLUMN_GLOBAL_ID} = ?;";

            Value[] paramsList = [
                new Value.Integer(1),
                new Value.Text(msg),
                new Value.Integer(msgType),
                new Value.Integer(id)
            ];

            var db = GetDBInstance();
            db.Execute(sql, paramsList);
        }
        catch (Exception e)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), $"Error in UndeleteMessageV2: {e.Message}");
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Treats every post whose status column is not 0 as unfinished. There is no try/catch and no
    /// isBusy handling, so query or mapping errors propagate to the caller.
    /// </summary>
    public List<PostData> GetUnfinishedPostList()
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetUnfinishedPostListV2();
        }
        else
        {
            List<PostData> list = new List<PostData>();

            SQLiteConnection conn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = "SELECT * FROM " + DBConstant.POST_TABLE + " WHERE " + DBConstant.POST_COLUMN_STATUS + " != 0;";

            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                PostData p = GetPostDataFromReader(reader);
                list.Add(p);
            }

            reader.Close();
            // Runs after the reader is closed, once for the whole list; with no matching rows, it
            // receives an empty list.
            SetPostFiles(list);

            return list;
        }
    }

    /// <summary>
    /// Each result row is paired with the column names by RowToDictionary and turned into a
    /// PostData by GetPostDataFromDictionary, keeping the row order returned by the query.
    /// </summary>
    public List<PostData> GetUnfinishedPostListV2()
    {
        List<PostData> list = new List<PostData>();
        var sql = $"SELECT * FROM {DBConstant.POST_TABLE} WHERE {DBConstant.POST_COLUMN_STATUS} != 0;";
        // The query has no placeholders, so an empty Value array is passed.
        Value[] paramsList = [];
        
        var db = GetDBInstance();
        var reader = db.Query(sql, paramsList);

        // No rows leaves the list empty; SetPostFiles is still called and an empty list is
        // returned.
        for (int i = 0; i < reader.rows.Length; i++)
        {
            var rowDict = RowToDictionary(reader.columns, reader.rows[i]);
            PostData p = GetPostDataFromDictionary(rowDict);
            list.Add(p);
        }

        SetPostFiles(list);

        return list;
    }

    /// <summary>
    /// Returns every post in the room whose room id equals roomId, with no status filter, unlike
    /// GetUnfinishedPostList. This path also has no exception handling.
    /// </summary>
    public List<PostData> GetUnfinishedPostListByRoomId(string roomId)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetUnfinishedPostListByRoomIdV2(roomId);
        }
        else
        {
            List<PostData> list = new List<PostData>();

            SQLiteConnection conn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = "SELECT * FROM " + DBConstant.POST_TABLE +
                              " WHERE " + DBConstant.POST_COLUMN_ROOM_ID + " = @roomId;";
            // roomId is bound as a parameter, so any text, quotes included, is compared literally.
            cmd.Parameters.AddWithValue("@roomId", roomId);

            SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                PostData p = GetPostDataFromReader(reader);
                list.Add(p);
            }

            reader.Close();
            SetPostFiles(list);
            return list;
        }
    }
    /// <summary>
    /// Same room filter as the legacy path, with roomId bound as text to the single placeholder and
    /// each row mapped through a dictionary as in GetUnfinishedPostListV2.
    /// </summary>
    public List<PostData> GetUnfinishedPostListByRoomIdV2(string roomId)
    {
        List<PostData> list = new List<PostData>();
        var sql = $"SELECT * FROM {DBConstant.POST_TABLE} WHERE {DBConstant.POST_COLUMN_ROOM_ID} = ?;";
        Value[] paramsList = [
            new Value.Text(roomId)
        ];

        var db = GetDBInstance();
        var reader = db.Query(sql, paramsList);

        for (int i = 0; i < reader.rows.Length; i++)
        {
            var rowDict = RowToDictionary(reader.columns, reader.rows[i]);
            PostData p = GetPostDataFromDictionary(rowDict);
            list.Add(p);
        }
        // Attaches files to the collected posts before the list is returned, matching the legacy
        // path.
        SetPostFiles(list);
        return list;
    }
} 
