/*
 * Loads and saves unfinished posts and the files attached to them. Each public method without a V2
 * suffix checks ConstantUtil.USE_LETSTALK_STORE and either goes to its V2 twin, which works
 * through the LetstalkDb store, or uses System.Data.SQLite directly. Reads find a post row by
 * local_note_id, map it to PostData and then call SetPostFiles, which loads the post_file rows
 * with the same local_note_id and attaches them as an ObservableCollection. Saves hold dbLock with
 * isBusy set, insert one post row and one post_file row per zipList entry, and then read the post
 * back so the caller gets it with its files.
 */
using CommunityToolkit.Mvvm.Messaging;
using LetsCalendar;
using LorraRex.DB.Data;
using LorraRex.Lay;
using LorraRex.Util;
using LorraRex.View.Dialog;
using WelsaLin;
using Microsoft.Toolkit.Uwp.Notifications;
using Org.BouncyCastle.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Windows.Graphics.Printing.PrintSupport;
using static LorraRex.Connect.ConnectionManager;
using static LorraRex.DB.DBManager;
using static LorraRex.DB.Data.PostData;
using static LorraRex.Lay.LayController;
using static LorraRex.Lay.LayManager;
using static LorraRex.Util.SystemUtil;
using static WelsaLin.LetstalkDb;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Returns the post with this local_note_id together with its files, or null when no row
        /// matches. The flag is checked first, so the SQLite code below runs only when the store
        /// flag is off.
        /// </summary>
        public PostData GetUnfinishedPostByLocalNoteId(long localNoteId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetUnfinishedPostByLocalNoteIdV2(localNoteId);
            }

            // Stays null when the reader returns no rows, and then the file lookup is skipped and
            // null is returned.
            PostData post = null;

            SQLiteConnection con = CreateConnection();
            SQLiteCommand comm = new SQLiteCommand(con);

            comm.CommandText = @"select * 
                                    from post a
                                    where a.local_note_id = @local_note_id";
            comm.Parameters.AddWithValue("@local_note_id", localNoteId);

            SQLiteDataReader rdr = comm.ExecuteReader();

            // The break means at most one row is mapped, so if several rows share the id only the
            // first one the reader returns is used.
            while (rdr.Read())
            {
                post = GetPostDataFromReader(rdr);
                break;
            }

            // The reader is closed before the file query is issued through SetPostFiles.
            rdr.Close();

            if (post != null)
            {
                SetPostFiles(post);
            }

            return post;
        }

        /// <summary>
        /// Does the same lookup through LetstalkDb, binding the id to the single positional ?
        /// placeholder.
        /// </summary>
        public PostData GetUnfinishedPostByLocalNoteIdV2(long localNoteId)
        {
            PostData post = null;

            // 쿼리문
            string sql = @"SELECT * FROM post a WHERE a.local_note_id = ?";
            Value[] values = [new Value.Integer(localNoteId)];
            WelsaLin.LetstalkDb db = GetDBInstance();

            // 조회 후 결과 받기
            QueryResult result = db.Query(sql, values);
            // The break makes this loop run at most once, and an empty rows array leaves post
            // null. Files are attached inside the loop, so they are loaded only when a row exists.
            for (int i = 0; i < result.rows.Length; i++)
            {
                // 결과셋의 컬럼명과 rows의 row를 key value 매치하기.
                Dictionary<string, Value> rowDictionary = RowToDictionary(result.columns, result.rows[i]);

                // Maps by column name from the dictionary built from the result's column list and
                // the row's values.
                post = GetPostDataFromDictionary(rowDictionary);
                SetPostFiles(post);
                break;
            }
            return post;
        }

        /// <summary>
        /// Batch overload: runs one post_file query per post and gives each post its own new
        /// collection. An empty list runs no queries.
        /// </summary>
        public void SetPostFiles(List<PostData> postList)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SetPostFilesV2(postList);
                return;
            }

            SQLiteConnection con = CreateConnection();
            SQLiteCommand comm = new SQLiteCommand(con);

            // One command is reused for every post, and its text is set again on each pass.
            foreach (var post in postList)
            {
                comm.CommandText = @"select *
                                    from post_file a 
                                    where a.local_note_id = @local_note_id";
                comm.Parameters.AddWithValue("@local_note_id", post.LocalNoteId);
                SQLiteDataReader rdr = comm.ExecuteReader();

                ObservableCollection<PostFileData> postFileList = new ObservableCollection<PostFileData>();

                while (rdr.Read())
                {
                    // The owning post's ThumbPath is passed to the mapper for every file row.
                    PostFileData postFile = GetPostFileDataFromReader(rdr, post.ThumbPath);
                    postFileList.Add(postFile);
                }
                rdr.Close();

                // Attached even when the query returned no rows, so a post without files gets an
                // empty collection.
                post.SetPostFiles(postFileList);
            }
        }

        /// <summary>
        /// LetstalkDb version of the batch overload, with one query per post bound to that post's
        /// LocalNoteId.
        /// </summary>
        public void SetPostFilesV2(List<PostData> postList)
        {
            foreach (var post in postList)
            {
                string sql = @"SELECT * FROM post_file a WHERE a.local_note_id = ?";
                Value[] values = [new Value.Integer(post.LocalNoteId)];
                // Gets the store instance on each pass of the loop.
                WelsaLin.LetstalkDb db = GetDBInstance();

                // 조회 후 결과 받기
                QueryResult result = db.Query(sql, values);

                ObservableCollection<PostFileData> postFileList = new ObservableCollection<PostFileData>();
                // Builds a name-to-value dictionary for each result row and maps it to a file that
                // uses the post's ThumbPath.
                for (int i = 0; i < result.rows.Length; i++)
                {
                    // 결과셋의 컬럼명과 rows의 row를 key value 매치하기.
                    Dictionary<string, Value> rowDictionary = RowToDictionary(result.columns, result.rows[i]);
                    PostFileData postFile = GetPostFileDataFromDictionary(rowDictionary, post.ThumbPath);
                    postFileList.Add(postFile);
                }

                post.SetPostFiles(postFileList);
            }
        }

        /// <summary>
        /// Single-post overload, used by the lookups above to fill in the file list of one post.
        /// </summary>
        public void SetPostFiles(PostData postData)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SetPostFilesV2(postData);
                return;
            }

            SQLiteConnection con = CreateConnection();
            SQLiteCommand comm = new SQLiteCommand(con);

            comm.CommandText = @"select *
                                    from post_file a 
                                    where a.local_note_id = @local_note_id";
            comm.Parameters.AddWithValue("@local_note_id", postData.LocalNoteId);
            SQLiteDataReader rdr = comm.ExecuteReader();

            ObservableCollection<PostFileData> postFileList = new ObservableCollection<PostFileData>();

            while (rdr.Read())
            {
                PostFileData postFile = GetPostFileDataFromReader(rdr, postData.ThumbPath);
                postFileList.Add(postFile);
            }
            rdr.Close();

            postData.SetPostFiles(postFileList);
        }

        /// <summary>
        /// LetstalkDb version of the single-post overload. A post with no file rows gets an empty
        /// collection.
        /// </summary>
        public void SetPostFilesV2(PostData postData)
        {
            string sql = @"SELECT * FROM post_file a WHERE a.local_note_id = ?";
            Value[] values = [new Value.Integer(postData.LocalNoteId)];
            WelsaLin.LetstalkDb db = GetDBInstance();

            // 조회 후 결과 받기
            QueryResult result = db.Query(sql, values);

            ObservableCollection<PostFileData> postFileList = new ObservableCollection<PostFileData>();
            for (int i = 0; i < result.rows.Length; i++)
            {
                // 결과셋의 컬럼명과 rows의 row를 key value 매치하기.
                Dictionary<string, Value> rowDictionary = RowToDictionary(result.columns, result.rows[i]);
                PostFileData postFile = GetPostFileDataFromDictionary(rowDictionary, postData.ThumbPath);
                postFileList.Add(postFile);
            }

            postData.SetPostFiles(postFileList);
        }

        /// <summary>
        /// Saves a post and its files and returns the stored post re-read from the database, or
        /// null. zipList sets how many files are written, and entry i of nameList, thumbList,
        /// sizeList and fileSizeList describes the same file as zipList[i].
        /// </summary>
        public PostData SaveUnfinishedPost(string type, string action, string roomId, long serverNoteId, string payload, List<string> zipList, List<string> thumbList, List<string> nameList, List<System.Drawing.Size> sizeList, List<long> fileSizeList, string receivers, long expireTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return SaveUnfinishedPostV2(type, action, roomId, serverNoteId, payload, zipList, thumbList, nameList, sizeList, fileSizeList, receivers, expireTime);
            }

            // -1 marks that no post id was obtained, and the final return turns that into null.
            long localNoteId = -1;

            // Saves that share dbLock run one at a time, and isBusy stays true while this one
            // works.
            lock (dbLock)
            {
                try
                {
                    // Set inside the try so that the finally block resets it on every path.
                    isBusy = true;

                    SQLiteConnection con = CreateConnection();

                    using (SQLiteCommand comm = new SQLiteCommand(con))
                    {
                        // transaction
                        using (SQLiteTransaction transaction = con.BeginTransaction())
                        {
                            // * post
                            string sql = @"
                                insert into post (
                                    server_note_id
                                    , [type]
                                    , action
                                    , room_id
                                    , message
                                    , receivers
                                    , expire_time
                                    , printed_count) values (
                                    @server_note_id
                                    , @type
                                    , @action
                                    , @room_id
                                    , @message
                                    , @receivers
                                    , @expire_time
                                    , @printed_count)";

                            comm.CommandText = sql;
                            comm.Parameters.AddWithValue("@server_note_id", serverNoteId);
                            comm.Parameters.AddWithValue("@type", type);
                            comm.Parameters.AddWithValue("@action", action);
                            comm.Parameters.AddWithValue("@room_id", roomId);
                            comm.Parameters.AddWithValue("@message", payload);
                            comm.Parameters.AddWithValue("@receivers", receivers);
                            comm.Parameters.AddWithValue("@expire_time", expireTime);
                            // Every new post starts with a printed count of 0.
                            comm.Parameters.AddWithValue("@printed_count", 0);

                            comm.ExecuteNonQuery();

                            // last_insert_rowid gives the rowid of the post just inserted on this
                            // connection, and that value is used as the local_note_id of the file
                            // rows.
                            comm.CommandText = @"SELECT last_insert_rowid()";
                            // SQLite hands back integer scalars as Int64, so the cast to long
                            // matches.
                            localNoteId = (long)comm.ExecuteScalar();

                            // One post_file row is written per zipList entry, with the same index
                            // i used in all the parallel lists. A shorter list throws an index
                            // exception before Commit, so the transaction is disposed without
                            // being committed.
                            for (int i = 0; i < zipList.Count; i++)
                            {
                                // * post_file
                                sql = @"
                                    insert into post_file (
                                        local_note_id, 
                                        name, 
                                        file_name,
                                        thumb_name,
                                        [size],
                                        width,
                                        height,
                                        extension,
                                        mime_type) values (
                                        @local_note_id, 
                                          @name, 
                                          @file_name, 
                                          @thumb_name,
                                          @size,
                                          @width,
                                          @height,
                                          @extension,
                                          @mime_type
                                        )";

                                comm.CommandText = sql;
                                comm.Parameters.AddWithValue("@local_note_id", localNoteId);
                                comm.Parameters.AddWithValue("@name", nameList[i]);
                                comm.Parameters.AddWithValue("@file_name", zipList[i]);
                                comm.Parameters.AddWithValue("@thumb_name", thumbList[i]);
                                comm.Parameters.AddWithValue("@size", fileSizeList[i]);
                                comm.Parameters.AddWithValue("@width", sizeList[i].Width);
                                comm.Parameters.AddWithValue("@height", sizeList[i].Height);
                                // extension and mime_type are stored as empty strings, not derived
                                // from the file.
                                comm.Parameters.AddWithValue("@extension", "");
                                comm.Parameters.AddWithValue("@mime_type", "");

                                comm.ExecuteNonQuery();
                            }
                            // The commit makes the post row and all of its file rows visible
                            // together.
                            transaction.Commit();
                        }
                    }
                }
                catch (Exception)
                {

                }
                finally
                {
                    isBusy = false;
                }
            }

            // Re-reads through the dispatching lookup so the result includes its file collection.
            // The flag was off to reach this code, so the re-read also uses SQLite.
            return localNoteId == -1 ? null : GetUnfinishedPostByLocalNoteId(localNoteId);
        }

        /// <summary>
        /// LetstalkDb version of the save, which takes the same parameters with the same meaning as
        /// the SQLite version.
        /// </summary>
        public PostData SaveUnfinishedPostV2(string type, string action, string roomId, long serverNoteId, string payload, List<string> zipList, List<string> thumbList, List<string> nameList, List<System.Drawing.Size> sizeList, List<long> fileSizeList, string receivers, long expireTime)
        {
            long localNoteId = -1;

            lock (dbLock)
            {
                try
                {
                    // Like the SQLite path, this stays true until the finally block resets it.
                    isBusy = true;

                    {
                        // * post
                        string sql = @"
                            INSERT INTO post (
                                server_note_id,
                                type,
                                action,
                                room_id,
                                message,
                                receivers,
                                expire_time,
                                printed_count
                            ) VALUES (
                                ?,?,?,?,?,?,?,?
                            ) RETURNING local_note_id;";

                        // 바인딩할 실제 매개변수 값만 배열에 추가
                        Value[] values = [
                                new Value.Integer(serverNoteId),
                                new Value.Text(type),
                                new Value.Text(action),
                                new Value.Text(roomId),
                                new Value.Text(payload),
                                new Value.Text(receivers),
                                new Value.Integer(expireTime),
                                new Value.Integer(0),
                            ];

                        // The post insert uses the positional values in the order of the column
                        // list above.
                        WelsaLin.LetstalkDb db = GetDBInstance();

                        // returning이므로 Execute 아닌 Query
                        QueryResult result = db.Query(sql, values);

                        // Returning here still runs the finally block, so isBusy is reset and the
                        // lock is released.
                        if (result.rows.Length == 0)
                        {
                            return null;
                        }

                        // RETURNING yields one row with only local_note_id, so the first value of
                        // the first row is the new id.
                        localNoteId = GetLongValue(result.rows[0].values[0]);
                        // The transaction starts after the post insert, so it covers only the
                        // post_file rows.
                        db.BeginTransaction();

                        // For each zipList index the same parallel-list rule holds, and each
                        // insert binds localNoteId as the first value.
                        for (int i = 0; i < zipList.Count; i++)
                        {
                            // * post_file
                            sql = @"
                            INSERT INTO post_file (
                                local_note_id, 
                                name, 
                                file_name,
                                thumb_name,
                                size,
                                width,
                                height,
                                extension,
                                mime_type) values (
                                ?
                                , ?
                                , ?
                                , ?
                                , ?
                                , ?
                                , ?
                                , ?
                                , ?
                                )";

                            // 바인딩할 실제 매개변수 값만 배열에 추가
                            values = [
                                new Value.Integer(localNoteId),
                                new Value.Text(nameList[i]),
                                new Value.Text(zipList[i]),
                                new Value.Text(thumbList[i]),
                                new Value.Integer(fileSizeList[i]),
                                new Value.Integer(sizeList[i].Width),
                                new Value.Integer(sizeList[i].Height),
                                new Value.Text(string.Empty),
                                new Value.Text(string.Empty)
                                ];

                            // Execute is used because this insert returns no rows.
                            db.Execute(
                                sql,
                                values
                            );
                        }
                        // Commits all the file rows written in the loop at once.
                        db.CommitTransaction();
                    }
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, and execution goes on to the re-read
                    // after the lock.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "saveUnfinishedPostV2 Result Error : " + e.Message);
                }
                finally
                {
                    // Cleared on success, on failure and on the early null return.
                    isBusy = false;
                }
            }
            // Goes back through the dispatching lookup, which with the flag on takes the V2 path.
            // It returns the post with its files, or null when no post row has this id.
            return GetUnfinishedPostByLocalNoteId(localNoteId);
        }
    }
}
