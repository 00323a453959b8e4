/*
 * Inserts a broadcast message row and reads one back by its id. SaveBroadcastMessage and
 * GetBroadcastMessageByID check ConstantUtil.USE_TALLERA_STORE. They either hand off to the V2
 * store method or do the same work over a System.Data.SQLite connection. Both save paths build the
 * same INSERT column list from MainDBManager names and derive the same unread flag and channel
 * type. They also set the shared isBusy flag while working. Each returns the new row id, or -1
 * when the insert fails and the exception is logged.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns the rowid of the new row, taken from last_insert_rowid(). updateLast and duedate
        /// are accepted but not read here. tr_id is stored twice, as tr_id and as the broadcast id.
        /// tr_time fills time, save_time and the original time.
        /// </summary>
        public long SaveBroadcastMessage(long tagId, int msg_type, long tr_id, string owner, string receiver, string msg, int hash_type, long hash_id, string hash_content_key, long tr_time, bool updateLast, int fromDevice, long sendTime, long global_id, long server_time, string uuid, long duedate, long read_to_delete_millisecond, int status = 0)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return SaveBroadcastMessageV2(tagId, msg_type, tr_id, owner, receiver, msg, hash_type, hash_id, hash_content_key, tr_time, updateLast, fromDevice, sendTime, global_id, server_time, uuid, duedate, read_to_delete_millisecond, status);
            }
            else
            {
                // message_unread starts at 1 and is cleared for type 400 or for a deleted (status
                // -1) row, so those rows are stored as read.
                int read_to_delete = 1;
                if ((msg_type == 400 || status == -1))
                {
                    read_to_delete = 0;
                }
                // The channel type is stored as -1 for every row this method writes.
                long channel_type = -1;
                SQLiteConnection db = CreateConnection(true);

                long chat_id = -1;
                // The insert runs under dbLock, so it is serialized with other code that takes the
                // same lock. isBusy is set inside the lock and cleared in finally, even when the
                // insert fails.
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        string queryString = "INSERT INTO " + MainDBManager.TABLE_MESSAGE;
                        queryString += " (time,tr_id,chat_id,status,message_unread,owner,receiver,hash_content,message,tag_id,save_time,"
                            + "hash_type,hash_tag," + MainDBManager.SERVER_TIME + "," + MainDBManager.GLOBAL_ID + "," + MainDBManager.UUID + "," + MainDBManager.READ_TO_DELETE + "," + MainDBManager.ORIGINAL_TIME + "," + MainDBManager.CONSONANTS_MSG + "," + MainDBManager.CHANNEL_TYPE + "," + MainDBManager.VOUCHER + "," + MainDBManager.BROADCAST_ID + "," + MainDBManager.SEND_MODE + "," + MainDBManager.HASH_CONTENT_KEY + "," + MainDBManager.FROM_DEVICE + "," + MainDBManager.SEND_TIME + "," + MainDBManager.GLOBAL_ID + "," + MainDBManager.SERVER_TIME + "," + MainDBManager.UUID + "," + MainDBManager.READ_TO_DELETE_TIME
                            + ") ";

                        // The trailing select last_insert_rowid() runs in the same command, so
                        // ExecuteScalar returns the id of this insert.
                        queryString += " VALUES(@time,@tr_id,@chat_id,@status,@messunr,@owner,@receiver,@hashcon,@message,@tagid,@savetime,"
                            + "@hashtype,@hashtag,@server_time,@global_id,@uuid,@read_to_delete,@original_time,@consonants_msg,@channel_type,@voucher,@broadcastid,@sendMode,@hash_content_key,@from_device,@send_time,@global_id,@server_time,@uuid,@read_to_delete_time); select last_insert_rowid();";
                        using (SQLiteCommand command = new SQLiteCommand(queryString))
                        {
                            command.Connection = db;
                            // Parameters are bound by name, so their order here need not match the
                            // VALUES list. chat_id is stored as NULL, and hash_content and voucher
                            // as empty text.
                            command.Parameters.AddWithValue("status", status);
                            command.Parameters.AddWithValue(MainDBManager.CONSONANTS_MSG, 0);
                            command.Parameters.AddWithValue("owner", owner);
                            command.Parameters.AddWithValue("receiver", receiver);
                            command.Parameters.AddWithValue("hashcon", "");
                            command.Parameters.AddWithValue("message", msg);
                            command.Parameters.AddWithValue("tagid", tagId);
                            command.Parameters.AddWithValue("savetime", tr_time);
                            command.Parameters.AddWithValue("time", tr_time);
                            command.Parameters.AddWithValue("sendMode", msg_type);
                            command.Parameters.AddWithValue(MainDBManager.CHANNEL_TYPE, channel_type);
                            command.Parameters.AddWithValue("messunr", read_to_delete);
                            command.Parameters.AddWithValue("broadcastid", tr_id);
                            command.Parameters.AddWithValue("hashtype", hash_type);
                            command.Parameters.AddWithValue("hashtag", hash_id);
                            command.Parameters.AddWithValue("voucher", "");
                            command.Parameters.AddWithValue("hash_content_key", hash_content_key);
                            command.Parameters.AddWithValue("from_device", fromDevice);
                            command.Parameters.AddWithValue("send_time", sendTime);
                            command.Parameters.AddWithValue("global_id", global_id);
                            command.Parameters.AddWithValue("server_time", server_time);
                            command.Parameters.AddWithValue("uuid", uuid);
                            command.Parameters.AddWithValue("read_to_delete", read_to_delete_millisecond);
                            command.Parameters.AddWithValue("tr_id", tr_id);
                            command.Parameters.AddWithValue("chat_id", DBNull.Value);
                            command.Parameters.AddWithValue("original_time", tr_time);
                            command.Parameters.AddWithValue("read_to_delete_time", read_to_delete_millisecond);
                            // If the insert throws, the cast is skipped and chat_id stays -1.
                            chat_id = (long)command.ExecuteScalar();
                        }

                    }
                    catch (Exception e)
                    {
                        // Only the stack trace is logged; the caller just sees -1.
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
                return chat_id;
            }
        }

        /// <summary>
        /// Performs the same insert through the TalleraDb store without taking dbLock. It returns
        /// the rowid from RETURNING, or -1 when no row comes back or the call throws.
        /// </summary>
        public long SaveBroadcastMessageV2(long tagId, int msg_type, long tr_id, string owner, string receiver, string msg, int hash_type, long hash_id, string hash_content_key, long tr_time, bool updateLast, int fromDevice, long sendTime, long global_id, long server_time, string uuid, long duedate, long read_to_delete_millisecond, int status = 0)
        {
            int read_to_delete = 1;
            if ((msg_type == 400 || status == -1))
            {
                read_to_delete = 0;
            }

            long channel_type = -1;

            SQLiteConnection db = CreateConnection(true);
            long chat_id = -1;
            try
            {
                isBusy = true;

                string queryString = "INSERT INTO " + MainDBManager.TABLE_MESSAGE;
                queryString += " (time,tr_id,chat_id,status,message_unread,owner,receiver,hash_content,message,tag_id,save_time," +
                    "hash_type,hash_tag," + MainDBManager.SERVER_TIME + "," + MainDBManager.GLOBAL_ID + "," + MainDBManager.UUID + "," + MainDBManager.READ_TO_DELETE + "," + MainDBManager.ORIGINAL_TIME + "," + MainDBManager.CONSONANTS_MSG + "," + MainDBManager.CHANNEL_TYPE + "," + MainDBManager.VOUCHER + "," + MainDBManager.BROADCAST_ID + "," + MainDBManager.SEND_MODE + "," + MainDBManager.HASH_CONTENT_KEY + "," + MainDBManager.FROM_DEVICE + "," + MainDBManager.SEND_TIME + "," + MainDBManager.GLOBAL_ID + "," + MainDBManager.SERVER_TIME + "," + MainDBManager.UUID + "," + MainDBManager.READ_TO_DELETE_TIME +
                    ") ";

                // RETURNING rowid makes the insert itself yield the new id as a one-row result.
                queryString += " VALUES(@time,@tr_id,@chat_id,@status,@messunr,@owner,@receiver,@hashcon,@message,@tagid,@savetime," +
                    "@hashtype,@hashtag,@server_time,@global_id,@uuid,@read_to_delete,@original_time,@consonants_msg,@channel_type,@voucher,@broadcastid,@sendMode,@hash_content_key,@from_device,@send_time,@global_id,@server_time,@uuid,@read_to_delete_time) RETURNING rowid;";
                // Values are positional and follow the order in which each placeholder name first
                // appears in VALUES. That gives 27 values for 27 distinct names, because
                // @global_id, @server_time and @uuid repeat and a repeated name shares one slot in
                // SQLite. Adding a column means inserting its value at the matching position.
                List<WelsaLin.Value> args = new List<WelsaLin.Value>()
                {
                    new WelsaLin.Value.Integer(tr_time),
                    new WelsaLin.Value.Integer(tr_id),
                    new WelsaLin.Value.Null(),
                    new WelsaLin.Value.Integer(status),
                    new WelsaLin.Value.Integer(read_to_delete),
                    new WelsaLin.Value.Text(owner),
                    new WelsaLin.Value.Text(receiver),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Text(msg),
                    new WelsaLin.Value.Integer(tagId),
                    new WelsaLin.Value.Integer(tr_time),
                    new WelsaLin.Value.Integer(hash_type),
                    new WelsaLin.Value.Integer(hash_id),
                    new WelsaLin.Value.Integer(server_time),
                    new WelsaLin.Value.Integer(global_id),
                    new WelsaLin.Value.Text(uuid),
                    new WelsaLin.Value.Integer(read_to_delete_millisecond),
                    new WelsaLin.Value.Integer(tr_time),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(channel_type),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Integer(tr_id),
                    new WelsaLin.Value.Integer(msg_type),
                    new WelsaLin.Value.Text(hash_content_key),
                    new WelsaLin.Value.Integer(fromDevice),
                    new WelsaLin.Value.Integer(sendTime),
                    new WelsaLin.Value.Integer(read_to_delete_millisecond),
                };
                WelsaLin.TalleraDb talleraDb = GetDBInstance();
                WelsaLin.QueryResult queryResult = talleraDb.Query(queryString, args.ToArray());
                // An empty result leaves chat_id at -1.
                if (queryResult.rows.Length != 0)
                {
                    chat_id = this.GetLongValue(queryResult.rows[0].values[0]);
                }
            }
            catch (Exception e2)
            {
                // Only the exception message is logged here, prefixed with the method name.
                LogUtil.GetInstance().Debug(typeof(DBManager), "SaveBroadcastMessageV2" + e2.Message);
            }
            finally
            {
                isBusy = false;
            }
            return chat_id;
        }

        /// <summary>
        /// Returns the tallera_message row whose chat_id equals id, or null when none matches.
        /// </summary>
        public BroadcastMessage GetBroadcastMessageByID(long id)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return this.GetBroadcastMessageByIDV2(id);
            }
            else
            {
                SQLiteConnection db = CreateConnection(true);
                // id is a long, so appending its text yields a plain number. LIMIT 1 caps the
                // result at one row, and the loop keeps the last row read.
                string queryString = "SELECT * FROM tallera_message WHERE chat_id=" + id.ToString() + " LIMIT 1";
                SQLiteCommand command = new SQLiteCommand(db);
                command.CommandText = queryString;
                SQLiteDataReader reader = command.ExecuteReader();
                BroadcastMessage message = null;
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        message = GetBroadcastMessageFromReader(reader);
                    }
                }
                // Closing the reader frees the connection for later commands.
                reader.Close();
                return message;
            }
        }
    }
}
