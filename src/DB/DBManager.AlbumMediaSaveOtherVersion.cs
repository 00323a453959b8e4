/*
 * Stores the media of one album as chat rows, one row per item, in a single transaction. Each
 * public overload first checks ConstantUtil.USE_LETSTALK_STORE. If the flag is off, it inserts
 * into belle.chat_tbl through an SQLiteCommand on a connection from CreateConnection. If it is on,
 * it hands off to its V2 twin, which runs the same insert into chat_tbl with positional parameters
 * through GetDBInstance. One pair builds each row's JSON from file-name tuples with
 * MqttMessage.CreateImageJson and stamps every row with one time, while the other takes ready JSON
 * strings with a send time per item. All four take dbLock, set isBusy for the duration and report
 * success as a bool instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LorraRex.Util;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <param name="albumFiles">Item1 : SmallName , Item2 : BigName, Item3 : Url</param>
        public bool SaveAlbumMedias(string albumId, string zipPassword, List<Tuple<string, string, string>> albumFiles, bool isGroup, long chatroomId, string myUserName)
        {
            // The flag is read before dbLock is taken; SaveAlbumMediasV2 takes the lock itself, so
            // the delegated call is serialized the same way.
            if (Util.ConstantUtil.USE_LETSTALK_STORE)
            {
                return SaveAlbumMediasV2(albumId, zipPassword, albumFiles, isGroup, chatroomId, myUserName);
            }
            // Stays false unless the commit completes, so callers get false for any failure during
            // the loop or the commit.
            bool result = false;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    // The SQL names belle.chat_tbl, so the connection returned here must be able
                    // to resolve a schema named belle.
                    var conn = CreateConnection(true);
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        // If any insert throws, control leaves this using block without Commit,
                        // and disposing an uncommitted SQLiteTransaction rolls it back, so no part
                        // of the album is kept.
                        using (var tran = conn.BeginTransaction())
                        {
                            // Read once before the loop, so every row of the album gets the same
                            // sendTime and created_time.
                            var currentTime = Util.TimeUtil.GetCurrentMilliseconds();
                            for (int i = 0; i < albumFiles.Count; i++)
                            {
                                var sql = "INSERT INTO belle.chat_tbl(room_id,idx,json,sendTime,created_time,state,direction,converted_file_name,MsgType,send_state,userName," +
                                    "is_favorite, room_type, is_group,converted_file_path) VALUES(@room_id,@idx,@json,@sendTime,@created_time,@state,@direction,@converted_file_name,@MsgType,@send_state,@userName,@is_favorite,@room_type,@is_group,@converted_file_path)";
                                cmd.CommandText = sql;
                                cmd.Parameters.AddWithValue("@room_id", albumId);
                                // idx is the item's zero-based position; for three files all rows
                                // share room_id = albumId and get idx 0, 1 and 2.
                                cmd.Parameters.AddWithValue("@idx", i);
                                // The tuple's SmallName, BigName and Url go into the third, fifth
                                // and seventh arguments, with empty strings in the other slots,
                                // and the result is turned into text for the json column.
                                cmd.Parameters.AddWithValue("@json", LorraRex.Mqtt.MqttMessage.CreateImageJson(zipPassword, "", albumFiles[i].Item1, "", albumFiles[i].Item2, "", albumFiles[i].Item3).ToString());
                                cmd.Parameters.AddWithValue("@sendTime", currentTime);
                                cmd.Parameters.AddWithValue("@created_time", currentTime);
                                // The status columns get the same fixed values for every row:
                                // state 0, direction 0, MsgType 2, send_state 1 and is_favorite 0,
                                // with an empty converted file name and path.
                                cmd.Parameters.AddWithValue("@state", 0);
                                cmd.Parameters.AddWithValue("@direction", 0);
                                cmd.Parameters.AddWithValue("@converted_file_name", "");
                                cmd.Parameters.AddWithValue("@MsgType", 2);
                                cmd.Parameters.AddWithValue("@send_state", 1);
                                cmd.Parameters.AddWithValue("@userName", myUserName);
                                cmd.Parameters.AddWithValue("@is_favorite", 0);
                                // room_type takes chatroomId, while room_id takes albumId.
                                cmd.Parameters.AddWithValue("@room_type", chatroomId);
                                // SQLite has no boolean type, so isGroup is stored as 1 or 0.
                                cmd.Parameters.AddWithValue("@is_group", isGroup ? 1 : 0);
                                cmd.Parameters.AddWithValue("@converted_file_path", "");
                                cmd.ExecuteNonQuery();
                            }
                            // With an empty albumFiles the loop does nothing and this commits an
                            // empty transaction, so the method returns true.
                            tran.Commit();
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    // Only the stack trace is logged, not the message, and the exception is not
                    // rethrown.
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    // Cleared on every exit path, including failures, while the lock is still
                    // held.
                    isBusy = false;
                }
            }
            return result;
        }

        /// <param name="albumFiles">Item1 : SmallName , Item2 : BigName, Item3 : Url</param>
        public bool SaveAlbumMediasV2(string albumId, string zipPassword, List<Tuple<string, string, string>> albumFiles, bool isGroup, long chatroomId, string myUserName)
        {
            bool result = false;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var currentTime = Util.TimeUtil.GetCurrentMilliseconds();
                    // Does the same inserts as SaveAlbumMedias, but through the object from
                    // GetDBInstance, with the transaction opened and committed by explicit calls
                    // instead of a using block.
                    var letstalk = GetDBInstance();
                    letstalk.BeginTransaction();
                    for (int i = 0; i < albumFiles.Count; i++)
                    {
                        // Question-mark parameters are bound by position, so the values array
                        // below must follow the column order of this list, fifteen entries for
                        // fifteen columns.
                        var sql = "INSERT INTO chat_tbl(room_id,idx,json,sendTime,created_time,state,direction,converted_file_name,MsgType,send_state,userName,is_favorite, room_type, is_group,converted_file_path) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                        // SQLite Type은 Int64, Double, String, [ Byte⃞ ], Null만 존재함.
                        var values = new WelsaLin.Value[]
                        {
                            new WelsaLin.Value.Text(albumId),
                            new WelsaLin.Value.Integer(i),
                            new WelsaLin.Value.Text(LorraRex.Mqtt.MqttMessage.CreateImageJson(zipPassword, "", albumFiles[i].Item1, "", albumFiles[i].Item2, "", albumFiles[i].Item3).ToString()),
                            new WelsaLin.Value.Integer(currentTime),
                            new WelsaLin.Value.Integer(currentTime),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Text(""),
                            new WelsaLin.Value.Integer(2),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Text(myUserName),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(chatroomId),
                            new WelsaLin.Value.Integer(isGroup ? 1 : 0),
                            new WelsaLin.Value.Text("")
                        };
                        // Runs once per item inside the open transaction; an exception here jumps
                        // to the catch and CommitTransaction is skipped.
                        letstalk.Execute(sql, values);
                    }
                    letstalk.CommitTransaction();
                    result = true;
                }
                catch (Exception ex)
                {
                    result = false;
                    // Logs the exception message with a prefix, not the stack trace.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "DB INSERT ERROR : " + ex.Message);
                }
                finally
                {
                    isBusy = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Overload for messages whose JSON is already built: msgList[i] is stored as it is, and
        /// sendTimeList[i] supplies both time columns for that row.
        /// </summary>
        public bool SaveAlbumMedias(string albumId, List<string> msgList, List<long> sendTimeList, bool isGroup, long chatroomId, string myUserName)
        {
            if (Util.ConstantUtil.USE_LETSTALK_STORE)
            {
                return SaveAlbumMediasV2(albumId, msgList, sendTimeList, isGroup, chatroomId, myUserName);
            }
            bool result = false;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var conn = CreateConnection(true);
                    using (var cmd = new SQLiteCommand(conn))
                    {
                        using (var tran = conn.BeginTransaction())
                        {
                            // The row count follows msgList; sendTimeList needs at least as many
                            // entries, or its indexer throws, the catch returns false and
                            // disposing the transaction rolls back the rows already inserted.
                            for (int i = 0; i < msgList.Count; i++)
                            {
                                var sql = "INSERT INTO belle.chat_tbl(room_id,idx,json,sendTime,created_time,state,direction,converted_file_name,MsgType,send_state,userName," +
                                    "is_favorite, room_type, is_group,converted_file_path) VALUES(@room_id,@idx,@json,@sendTime,@created_time,@state,@direction,@converted_file_name,@MsgType,@send_state,@userName," +
                                    "@is_favorite,@room_type,@is_group,@converted_file_path)";
                                cmd.CommandText = sql;
                                cmd.Parameters.AddWithValue("@room_id", albumId);
                                cmd.Parameters.AddWithValue("@idx", i);
                                cmd.Parameters.AddWithValue("@json", msgList[i]);
                                // Unlike the tuple overload, each row keeps its own time, so times
                                // 1000 and 2000 give rows with idx 0 and 1 carrying exactly those
                                // sendTime and created_time values.
                                cmd.Parameters.AddWithValue("@sendTime", sendTimeList[i]);
                                cmd.Parameters.AddWithValue("@created_time", sendTimeList[i]);
                                cmd.Parameters.AddWithValue("@state", 0);
                                cmd.Parameters.AddWithValue("@direction", 0);
                                cmd.Parameters.AddWithValue("@converted_file_name", "");
                                cmd.Parameters.AddWithValue("@MsgType", 2);
                                cmd.Parameters.AddWithValue("@send_state", 1);
                                cmd.Parameters.AddWithValue("@userName", myUserName);
                                cmd.Parameters.AddWithValue("@is_favorite", 0);
                                cmd.Parameters.AddWithValue("@room_type", chatroomId);
                                cmd.Parameters.AddWithValue("@is_group", isGroup ? 1 : 0);
                                cmd.Parameters.AddWithValue("@converted_file_path", "");
                                cmd.ExecuteNonQuery();
                            }
                            // Reached only after every row was inserted; an empty msgList commits
                            // nothing and still returns true.
                            tran.Commit();
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Positional-parameter counterpart of the JSON-string overload, called either directly or
        /// from it when USE_LETSTALK_STORE is set.
        /// </summary>
        public bool SaveAlbumMediasV2(string albumId, List<string> msgList, List<long> sendTimeList, bool isGroup, long chatroomId, string myUserName)
        {
            bool result = false;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var letstalk = GetDBInstance();
                    letstalk.BeginTransaction();
                    // The same length rule holds here: a shorter sendTimeList throws at the first
                    // missing index and the method returns false.
                    for (int i = 0; i < msgList.Count; i++)
                    {
                        var sql = "INSERT INTO chat_tbl(room_id,idx,json,sendTime,created_time,state,direction,converted_file_name,MsgType,send_state,userName,is_favorite, room_type, is_group,converted_file_path) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                        // SQLite Type은 Int64, Double, String, [ Byte⃞ ], Null만 존재함.
                        var values = new WelsaLin.Value[]
                        {
                            new WelsaLin.Value.Text(albumId),
                            new WelsaLin.Value.Integer(i),
                            new WelsaLin.Value.Text(msgList[i]),
                            new WelsaLin.Value.Integer(sendTimeList[i]),
                            new WelsaLin.Value.Integer(sendTimeList[i]),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Text(""),
                            new WelsaLin.Value.Integer(2),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Text(myUserName),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(chatroomId),
                            new WelsaLin.Value.Integer(isGroup ? 1 : 0),
                            new WelsaLin.Value.Text("")
                        };
                        letstalk.Execute(sql, values);
                    }
                    // Runs only after all items have been executed, so a true result means every
                    // row was sent to the database within this transaction.
                    letstalk.CommitTransaction();
                    result = true;
                }
                catch (Exception ex)
                {
                    result = false;
                    // As in the other V2 method, only the message is logged and the failure
                    // becomes a false result.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "DB INSERT ERROR : " + ex.Message);
                }
                finally
                {
                    isBusy = false;
                }
            }
            return result;
        }
    }
}
