    /*
     * Reads and writes group contacts and group keys in the local database along two storage
     * paths. When ConstantUtil.USE_TALLERA_STORE is set, each legacy method forwards to its V2
     * counterpart, which runs placeholder-bound statements on the TalleraDb returned by
     * GetDBInstance; otherwise it builds an SQLiteCommand on a connection from
     * CreateConnection(true). Write methods set the shared isBusy flag while they run and clear it
     * in finally, and the legacy writes also hold dbLock. Write failures are caught and logged at
     * debug level rather than thrown, and rows become Contact or GroupKey objects through the
     * reader and dictionary helpers of this class.
     */
    using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using LorraRex.Windows;
using LorraRex.Communication.Response;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Data;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        #region 创建组

        /// <summary>
        /// Inserts one contact row for a group, filling all 38 columns. Columns not covered by a
        /// parameter get fixed starting values: -1 for several ids and counters, 0 for others, and
        /// empty text for the description, admin members and transfer parameter. Each bool argument
        /// is stored as 1 or 0.
        /// </summary>
        public long CreateNewGroupV2(long groupId, int relation, string inviter, long joinTime,
            string memeberList, string groupName, int status, bool selfCreate,
            int groupType = 0, string me = "", int isOfficial = 0, bool favorite = false,
            long adminLevel = 0L, long speakingFrequency = 0L, string photoKey = "", string backgroundImg = "",
            long senDueDate = 0L, bool switchChat = true, long disbandTime = 0L, long mainChatroomId = 0L,
            bool isPrivate = false, bool isMentioned = false)
        {
            long result = -1;

            try
            {
                // This path takes no dbLock; only isBusy marks the write in progress, and the
                // finally block clears it even when the insert throws.
                isBusy = true;

                String sql = "INSERT INTO contact(id, member_list, group_name, announcementList, description, inviter, create_time, update_time, status, favorite, "
                     + "last_msg_id, apply_model, group_apply_avatar_urls, unreadMentionCount, group_at_all_unread_count, join_time, is_admin_key, self_created, "
                     + "unreadMessageCount, last_read_message_time, sent_due_date, sent_due_contact_time, group_admin_members, admin_level, background_img, "
                     + "hashId, encrypt_mode, relation, groupType, me, groupTransferParam, isOfficial, speaking_frequency, switch_chat, "
                     + "disband_time, main_chatroom_id, isPrivate, isMentioned) " +
                "VALUES(@id, @member_list, @group_name, @announcementList, @description, @inviter, @create_time, @update_time, @status, @favorite, "
                     + "@last_msg_id, @apply_model, @group_apply_avatar_urls, @unreadMentionCount, @group_at_all_unread_count, @join_time, @is_admin_key, @self_created, "
                     + "@unreadMessageCount, @last_read_message_time, @sent_due_date, @sent_due_contact_time, @group_admin_members, @admin_level, @background_img, "
                     + "@hashId, @encrypt_mode, @relation, @groupType, @me, @groupTransferParam, @isOfficial, @speaking_frequency, @switch_chat, "
                     + "@disband_time, @main_chatroom_id, @isPrivate, @isMentioned)";

                // The entries follow the column list one for one, in the same order as the
                // placeholders, so adding or removing a column means changing both lists at the
                // same position.
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(groupId),
                    new WelsaLin.Value.Text(memeberList),
                    new WelsaLin.Value.Text(groupName),
                    new WelsaLin.Value.Integer(-1),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Text(inviter),
                    new WelsaLin.Value.Integer(LorraRex.Util.TimeUtil.GetCurrentMilliseconds()),
                    new WelsaLin.Value.Integer(LorraRex.Util.TimeUtil.GetCurrentMilliseconds()),
                    new WelsaLin.Value.Integer(status),
                    new WelsaLin.Value.Integer(favorite ? 1 : 0),
                    new WelsaLin.Value.Integer(-1),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Text(photoKey),
                    new WelsaLin.Value.Integer(-1),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(joinTime),
                    new WelsaLin.Value.Integer(-1),
                    new WelsaLin.Value.Integer(selfCreate ? 1 : 0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(selfCreate ? LorraRex.Util.TimeUtil.GetCurrentMilliseconds() : 0),
                    new WelsaLin.Value.Integer(senDueDate),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Integer(adminLevel),
                    new WelsaLin.Value.Text(backgroundImg),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(-1),
                    new WelsaLin.Value.Integer(relation),
                    new WelsaLin.Value.Integer(groupType),
                    new WelsaLin.Value.Text(me),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Integer(isOfficial),
                    new WelsaLin.Value.Integer(speakingFrequency),
                    new WelsaLin.Value.Integer(switchChat ? 1 : 0),
                    new WelsaLin.Value.Integer(disbandTime),
                    new WelsaLin.Value.Integer(mainChatroomId),
                    new WelsaLin.Value.Integer(isPrivate ? 1 : 0),
                    new WelsaLin.Value.Integer(isMentioned ? 1 : 0)
                };

                // The follow-up statements below reuse this same db instance.
                TalleraDb db = GetDBInstance();
                db.Execute(sql, parameters);

                // Only a status of 1 runs the follow-up. It holds taskDbLock rather than dbLock
                // and replaces parameters with a single text value built from groupId, which both
                // statements share.
                if (status == 1)
                {
                    lock (taskDbLock)
                    {
                        string taskKey = string.Format("", groupId);
                        parameters = new WelsaLin.Value[] { new WelsaLin.Value.Text(taskKey) };
                        sql = "";
                        db.Execute(sql, parameters);
                        sql = "";
                        db.Execute(sql, parameters);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged. If the insert succeeded but a follow-up
                // statement failed, the new contact row stays in place.
                LorraRex.Util.LogUtil.GetInstance().Debug(typeof(DBManager), "createNewGroup: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }

            return result;
        }

        #endregion

        /// <summary>
        /// Returns the contact whose id matches, or null when none does. The legacy branch puts id
        /// straight into the SQL text, which is possible because a long renders only as digits and
        /// an optional minus sign.
        /// </summary>
        public LorraRex.DB.Data.Contact? GetContactByID(long id)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetContactByIDV2(id);
            }

            SQLiteConnection conn = CreateConnection(true);
            String sql = "SELECT * FROM contact WHERE id=" + id.ToString() + ";";

            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = sql;

            SQLiteDataReader reader = cmd.ExecuteReader();

            LorraRex.DB.Data.Contact? result = null;

            // Each row read overwrites result, so if several rows matched, the last one would be
            // returned. With one row per id, the loop runs at most once.
            while (reader.Read())
            {
                result = GetContactFromReader(reader);
            }

            reader.Close();

            return result;
        }

        /// <summary>
        /// Returns the first matching row, turned into a Contact through RowToDictionary and
        /// GetContactFromDictionary. Zero rows leave the loop body unrun, and the method returns
        /// null.
        /// </summary>
        public LorraRex.DB.Data.Contact? GetContactByIDV2(long id)
        {

            LorraRex.DB.Data.Contact? result = null;
            string sql = "SELECT * FROM contact WHERE id = ?";
            WelsaLin.Value[] parameters = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };

            WelsaLin.TalleraDb db = GetDBInstance();
            WelsaLin.QueryResult r = db.Query(sql, parameters);

            for (int i = 0; i < r.rows.Length; ++i)
            {
                Dictionary<String, WelsaLin.Value> parameterDict = RowToDictionary(r.columns, r.rows[i]);
                result = GetContactFromDictionary(parameterDict);
                break;
            }

            return result;
        }
        
        /// <summary>
        /// Sets hashId on the contact row of the given group, through whichever store the flag
        /// selects.
        /// </summary>
        public void UpdateGroupHashId(long group_id, long hash_id)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateGroupHashIdV2(group_id, hash_id);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);

            // dbLock serializes this write with the other legacy writes that lock it. isBusy is
            // set and cleared inside the lock.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;

                    SQLiteCommand cmd = new SQLiteCommand(conn);
                    // The group id is concatenated into the text, and the hash value is bound as a
                    // named parameter.
                    cmd.CommandText = "UPDATE contact SET hashId = @hashId WHERE id=" + group_id.ToString() + ";";
                    cmd.Parameters.AddWithValue("@hashId", hash_id);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // Only the stack trace is logged. The ExecuteNonQuery result is not checked,
                    // so the caller cannot tell whether a row was updated, none matched, or the
                    // command failed.
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public void UpdateGroupHashIdV2(long groupId, long hashId)
        {
            try
            {
                isBusy = true;

                // The values bind to the ? marks in order. For hashId 7 and groupId 42, the
                // statement sets hashId to 7 where id is 42.
                string sql = "UPDATE contact SET hashId = ? WHERE id = ?;";
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(hashId),
                    new WelsaLin.Value.Integer(groupId)
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(sql, parameters);

            } catch(Exception e)
            {
                LorraRex.Util.LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupHashIdV2: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Same shape as UpdateGroupHashId, but writes the given text into encrypt_mode.
        /// </summary>
        public void UpdateGroupEncryptMode(long group_id, string encryptMode)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateGroupEncryptModeV2(group_id, encryptMode);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);

            lock (dbLock)
            {
                try
                {
                    isBusy = true;

                    SQLiteCommand cmd = new SQLiteCommand(conn);
                    // The group id is concatenated, and encryptMode is bound as a parameter, so
                    // its text never becomes part of the SQL.
                    cmd.CommandText = "UPDATE contact SET encrypt_mode = @encryptMode WHERE id=" + group_id.ToString() + ";";
                    cmd.Parameters.AddWithValue("@encryptMode", encryptMode);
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

        public void UpdateGroupEncryptModeV2(long groupId, string encryptMode)
        {
            try
            {
                isBusy = true;

                // The text value comes first and the group id second, matching the order of the ?
                // marks.
                string sql = "UPDATE contact SET encrypt_mode = ? WHERE id = ?;";
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(encryptMode),
                    new WelsaLin.Value.Integer(groupId)
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                LorraRex.Util.LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupEncryptModeV2: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Looks up the key for the exact triple of group, type and hash id, returning null when no
        /// row matches.
        /// </summary>
        public LorraRex.DB.Data.GroupKey? GetGroupKey(long group_id, int hash_type, long hash_id)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetGroupKeyV2(group_id, hash_type, hash_id);
            }

            SQLiteConnection conn = CreateConnection(true);
            String sql = "SELECT * FROM groupKey WHERE groupId=" + group_id.ToString() 
                + " AND type=" + hash_type.ToString() 
                + " AND hashId=" + hash_id.ToString() + ";";

            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = sql;

            SQLiteDataReader reader = cmd.ExecuteReader();

            LorraRex.DB.Data.GroupKey? result = null;

            // If duplicate rows share the triple, the loop keeps the last one read.
            while (reader.Read())
            {
                result = GetGroupKeyFromReader(reader);
            }

            reader.Close();

            return result;
        }

        /// <summary>
        /// All three values are bound in WHERE-clause order, and the break keeps only the first
        /// matching row.
        /// </summary>
        public LorraRex.DB.Data.GroupKey? GetGroupKeyV2(long groupId, int hashType, long hashId)
        {
            LorraRex.DB.Data.GroupKey? result = null;

            string sql = "SELECT * FROM groupKey WHERE groupId = ? AND type = ? AND hashId = ?;";
            WelsaLin.Value[] parameters = new WelsaLin.Value[] 
            { 
                new WelsaLin.Value.Integer(groupId), 
                new WelsaLin.Value.Integer(hashType), 
                new WelsaLin.Value.Integer(hashId) 
            };

            WelsaLin.TalleraDb db = GetDBInstance();
            WelsaLin.QueryResult r = db.Query(sql, parameters);

            for (int i = 0; i < r.rows.Length; ++i)
            {
                Dictionary<String, WelsaLin.Value> parameterDict = RowToDictionary(r.columns, r.rows[i]);
                result = GetGroupKeyFromDictionary(parameterDict);
                break;
            }

            return result;
        }

        /// <summary>
        /// Inserts a key row for the triple, then reads it back and returns that lookup's result
        /// rather than an object built from the arguments.
        /// </summary>
        public LorraRex.DB.Data.GroupKey? SaveGroupKey(long group_id, int hash_type, long hash_id, string key)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return SaveGroupKeyV2(group_id, hash_type, hash_id, key);
            }

            SQLiteConnection conn = CreateConnection(true);

            lock (dbLock)
            {
                try
                {
                    isBusy = true;

                    // No uniqueness check happens before the insert, so calling this twice with
                    // the same triple stores two rows.
                    String sql = "INSERT INTO groupKey(type, key, hashId, groupId, versionId, updateTime) " +
                        "VALUES(@type, @key, @hashId, @groupId, @versionId, @updateTime);";

                    SQLiteCommand cmd = new SQLiteCommand(conn);
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@type", hash_type);
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@hashId", hash_id);
                    cmd.Parameters.AddWithValue("@groupId", group_id);
                    // New rows always start with versionId 0, and updateTime is stamped with the
                    // current milliseconds.
                    cmd.Parameters.AddWithValue("@versionId", 0);
                    cmd.Parameters.AddWithValue("@updateTime", LorraRex.Util.TimeUtil.GetCurrentMilliseconds());

                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    // An insert failure is logged and swallowed, and the read-back below still
                    // runs.
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }

            // The read-back happens after dbLock is released and goes through GetGroupKey, which
            // checks the store flag again. It returns the new row, a matching row stored earlier,
            // or null when the insert failed and no match existed.
            return GetGroupKey(group_id, hash_type, hash_id);
        }

    }
}
