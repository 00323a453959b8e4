/*
 * Marks messages as deleted and reads the newest group message. SetGroupMessageDelete and
 * GetLastGroupMessage check ConstantUtil.USE_LETSTALK_STORE. When it is set they call their V2
 * method, which works on the instance from GetDBInstance. Otherwise they use a SQLite connection.
 * A deletion is stored as a type 400 message with empty text. SaveDeleteMessage and
 * SaveGroupDeleteMessage insert such a record through SaveMessage and SaveGroupMessage, while
 * SetGroupMessageDelete rewrites an existing row. Writers set the shared isBusy flag and clear it
 * in a finally block.
 */
using System;
using System.Data.SQLite;
using System.Text.Json.Nodes;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Util;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        #region "V1 function"

        /// <summary>
        /// Updates one group_message row selected by rowid. When hash_id is anything but -1, it is
        /// written and hash_open becomes 2. Otherwise hash_id keeps its value and hash_open becomes
        /// 3. Failures are logged, not thrown.
        /// </summary>
        public void EditGroupMessageV2(long id, int hash_type, int status, string msg, long serverTime, string hash_content_key = "", long hash_id = -1)
        {
            try
            {
                isBusy = true;
                string qry = "UPDATE group_message SET " +
                             "hash_type = ?, " +
                             "status = ?, " +
                             "msg = ?, " +
                             "tr_time = ?, " +
                             "hash_content_key = ?";
                if (hash_id != -1)
                {
                    qry += $", hash_id = {hash_id}, hash_open = 2 WHERE rowid = ?";
                }
                else
                {
                    qry += $", hash_open = 3 WHERE rowid = ?";
                }

                qry += $"{Environment.NewLine};";


                // Values bind in placeholder order, so id must stay last to match the trailing
                // WHERE rowid = ?.
                Value[] args =
                {
                    new Value.Integer(hash_type),
                    new Value.Integer(status),
                    new Value.Text(msg),
                    new Value.Integer(serverTime),
                    new Value.Text(hash_content_key),
                    new Value.Integer(id)
                };

                var imdb = GetDBInstance();
                imdb.Execute(qry, args);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DBManager.EditGroupMessageV2() e : " + e.Message);
            }
            finally
            {
                // isBusy is cleared even when Execute throws.
                isBusy = false;
            }
        }

        /// <summary>
        /// Records a deletion as a type 400 message in the chat room. tr_time fills three of the
        /// argument slots, and the text arguments are empty strings.
        /// </summary>
        public void SaveDeleteMessage(string owner,
            long id,
            long tr_time,
            int fromDevice,
            long chatRoomId,
            long globalId,
            string uuid,
            int msg_show)
        {
            SaveMessage(
                chatRoomId,
                400,
                1,
                id,
                owner,
                "",
                tr_time,
                0,
                "",
                fromDevice,
                false,
                tr_time,
                globalId,
                tr_time,
                uuid,
                0,
                -1,
                11,
                "",
                0,
                msg_show
            );
        }

        /// <summary>
        /// Finds the row with this id and tr_time where owner is the sender (fromMe) or the
        /// receiver, then rewrites it as deleted. Returns that rowid, or -1 when no row matches.
        /// </summary>
        public long SetGroupMessageDelete(string owner,
            long id,
            long tr_time,
            bool fromMe,
            int msg_show)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return SetGroupMessageDeleteV2(owner, id, tr_time, fromMe, msg_show);
            }
            else
            {
                var cn = CreateConnection(true);
                string query;
                if (fromMe)
                {
                    query = "SELECT rowid AS _id, ngs_seqno FROM group_message WHERE sender = @owner AND _id = @id AND tr_time = @tr_time;";
                }
                else
                {
                    query = "SELECT rowid AS _id, ngs_seqno FROM group_message WHERE receiver = @owner AND _id = @id AND tr_time = @tr_time;";
                }

                var cmd = new SQLiteCommand(cn) { CommandText = query };
                cmd.Parameters.AddWithValue("@owner", owner);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@tr_time", tr_time);

                var reader = cmd.ExecuteReader();
                long rowid = -1;
                long ngs_seqno = -1;
                // Only the first matching row is used, because the loop breaks after one read.
                while (reader.Read())
                {
                    rowid = long.Parse(reader["_id"].ToString());
                    ngs_seqno = long.Parse(reader["ngs_seqno"].ToString());
                    break;
                }

                reader.Close();

                if (rowid == -1)
                {
                    return -1;
                }

                // The writes run under dbLock with isBusy set; the lookup above runs outside the
                // lock.
                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;
                        // Clears the text, sets type 400 and applies the given msg_show on the
                        // found row.
                        query = $"UPDATE group_message SET msg_show = {msg_show}, msg = '', type = {400} WHERE rowid = {rowid};";
                        cmd = new SQLiteCommand(cn) { CommandText = query };
                        cmd.ExecuteNonQuery();

                        // When ngs_seqno is above 1, every row with that sequence number is also
                        // cleared and set to type 400, and msg_show is left unchanged on those
                        // rows.
                        if (ngs_seqno > 1)
                        {
                            query = "UPDATE group_message SET msg = '', type = 400 WHERE ngs_seqno = @ngs_seqno;";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@ngs_seqno", ngs_seqno);
                            cmd.CommandText = query;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are logged by stack trace, and the found rowid is still returned.
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }

                return rowid;
            }
        }

        /// <summary>
        /// Does the match and the update in one statement, using RETURNING to get back the changed
        /// row's rowid and ngs_seqno. Returns -1 when nothing matched.
        /// </summary>
        public long SetGroupMessageDeleteV2(string owner,
            long id,
            long tr_time,
            bool fromMe,
            int msg_show)
        {
            var whereSql = fromMe ? "sender=?" : "receiver=?";
            string query = $"""
                             UPDATE group_message
                             SET msg_show = ?, msg = ?, type = ?
                             WHERE {whereSql} AND _id = ? AND tr_time = ?
                             RETURNING rowid AS _id, ngs_seqno;
                             """;

            // Bound in placeholder order: msg_show, empty text and 400 for SET, then owner, id and
            // tr_time for WHERE.
            Value[] args =
            {
                new Value.Integer(msg_show),
                new Value.Text(string.Empty),
                new Value.Integer(400),
                new Value.Text(owner),
                new Value.Integer(id),
                new Value.Integer(tr_time)
            };

            var imdb = GetDBInstance();
            var result = imdb.Query(query, args);

            if (result.rows.Length == 0)
            {
                return -1;
            }

            // Column 0 is the rowid and column 1 is ngs_seqno, matching the RETURNING list. Only
            // the first returned row is read.
            long rowid = GetLongValue(result.rows[0].values[0]);
            long ngs_seqno = GetLongValue(result.rows[0].values[1]);

            try
            {
                isBusy = true;

                if (ngs_seqno > 1)
                {
                    query = $"UPDATE group_message SET msg = '', type = 400 WHERE rowid = {ngs_seqno};";
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "DBManager.SetGroupMessageDeleteV2() exception : " + e.Message);
            }
            finally
            {
                isBusy = false;
            }

            return rowid;
        }

        /// <summary>
        /// Stores a deletion record in the group as a type 400 message. When isAdminDelete is true,
        /// its content is the JSON text of an object with is_admin_delete set to 1. Otherwise the
        /// content is an empty string.
        /// </summary>
        public void SaveGroupDeleteMessage(string owner,
            string receiver,
            long id,
            long tr_time,
            int fromDevice,
            long groupId,
            long globalId,
            string uuid,
            int msg_show,
            bool isAdminDelete = false)
        {
            var isAdminDeleteVal = "";
            if (isAdminDelete)
            {
                var jObj = new JsonObject { { "is_admin_delete", 1 } };
                isAdminDeleteVal = jObj.ToString();
            }

            SaveGroupMessage(
                groupId,
                400,
                id,
                owner,
                receiver,
                isAdminDeleteVal,
                1,
                0,
                "",
                tr_time,
                false,
                fromDevice,
                tr_time,
                globalId,
                tr_time,
                uuid,
                -1,
                0,
                11,
                "",
                0,
                msg_show);
        }

        /// <summary>
        /// Returns the newest qualifying message of the group, or null when none qualifies.
        /// </summary>
        public GroupMessage GetLastGroupMessage(long groupId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetLastGroupMessageV2(groupId);
            }
            else
            {
                var cn = CreateConnection(true);
                // The interpolations insert literal numbers. The inner query keeps rows with
                // unread at least 0 and not -2, type from 400 to 500, hidden 0, and whatever
                // clause DBSchema.GetSupportMessageTypes adds. It takes the row with the highest
                // ngs_seqno. The outer query returns that row only if its gid is groupId.
                string query = $@"
                    SELECT gm.rowid AS _id
                    FROM group_message gm
                    WHERE gm.rowid = (
                        SELECT rowid
                        FROM group_message gms
                        WHERE {1} = 1
                        AND gms.unread >= {0} AND gms.unread != {-2} AND gms.gid = gm.gid AND gms.type >= {400} AND gms.type <= {500}  
                        AND gms.hidden = 0 {DBSchema.GetSupportMessageTypes()} ORDER BY gms.ngs_seqno DESC LIMIT 1
                    )
                    AND gm.gid = @groupId LIMIT 1
                ";

                var txtSel = new SQLiteCommand(cn) { CommandText = query };
                txtSel.Parameters.AddWithValue("@groupId", groupId);

                var reader = txtSel.ExecuteReader();
                GroupMessage message = null;

                if (reader.HasRows)
                {
                    // If several rows were read, the last one would win; LIMIT 1 keeps the result
                    // to a single row.
                    while (reader.Read())
                    {
                        message = GetGroupMessageFromReader(new SQLiteCommand(cn), reader);
                    }
                }

                reader.Close();

                return message;
            }
        }

        #endregion
    }
}
