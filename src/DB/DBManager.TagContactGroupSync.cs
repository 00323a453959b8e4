/*
 * Updates a tag's name and member count, then adds, removes or re-marks one member row in the
 * tag-to-contact table, using one of two storage paths. SyncTagMember picks the path from
 * ConstantUtil.USE_LETSTALK_STORE. When it is set, the call goes to SyncTagMemberV2, which runs
 * parameterized queries on the LetstalkDb instance and holds isBusy while it works. Otherwise
 * SyncTagMember builds one multi-statement SQLiteCommand under dbLock. Both paths return false at
 * once for an unknown tag or a null member. Both catch exceptions: V2 logs the message, while the
 * SQLite path returns false without logging.
 */
using System;
using LorraRex.DB.Data;
using LorraRex.Util;

using System.Data.SQLite;
using System.Data.Common;

using Windows.Security.Authentication.Web;
using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Windows;
using System.Text.Json.Nodes;
using System.Net.Http;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using WelsaLin;


namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Sync tag member v2
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="tagName"></param>
        /// <param name="contact"></param>
        /// <param name="memberCount"></param>
        /// <param name="updateType"></param>
        /// <returns></returns>
        public bool SyncTagMemberV2(long tagId, string tagName, Contact contact, int memberCount, int updateType)
        {
            // Becomes true only when the tag UPDATE matches a row, and that value is what the
            // method returns.
            var result = false;

            try
            {
                // A missing tag or a null contact returns false before isBusy is set, so the flag
                // is never raised for rejected input.
                if (IsTagExist(tagId) == false || contact == null) return result;

                isBusy = true;

                LetstalkDb mLetstalkDb = GetDBInstance();

                // Update tag information
                string query;
                Value[] parameter;

                // RETURNING reports the tag id of each updated row, which lets the row count show
                // whether the tag row was actually found and changed.
                query = $"UPDATE {DBSchema.TAG_TABLE_NAME} SET {DBSchema.TAG_NAME} = ?, {DBSchema.TAG_MEMBER_COUNT} = ?, {DBSchema.TAG_STATUS} = ? WHERE {DBSchema.TAG_ID} = ? RETURNING {DBSchema.TAG_ID};";

                parameter = new Value[]
                {
                    // UPDATE
                    new Value.Text(tagName),
                    new Value.Integer(memberCount),
                    new Value.Integer(1),

                    // WHERE
                    new Value.Integer(tagId),
                };

                var res = mLetstalkDb.Query(query, parameter);
                // The result is fixed here, before the member write. If the member write then
                // throws, the exception is logged and true is still returned.
                result = res.rows.Length > 0;

                // With updateType 0, the row stores only tag id, user id and type. Here the type
                // is 0 for a bot account and 1 for any other contact.
                if (updateType == 0) // Add
                {
                    query = $"INSERT OR REPLACE INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}) VALUES (?, ?, ?);";
                    parameter = new Value[]
                    {
                        // INSERT
                        new Value.Integer(tagId),
                        new Value.Integer(contact.UserId),
                        new Value.Integer(contact.IsBotAccount() ? 0 : 1),
                    };

                    mLetstalkDb.Execute(query, parameter);
                }
                else // Remove
                {
                    // Any non-zero updateType rewrites the member row with the account name and a
                    // status of 1. INSERT OR REPLACE overwrites any row that conflicts on the
                    // table's keys.
                    query = $"INSERT OR REPLACE INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_NAME}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?, ?);";
                    parameter = new Value[]
                    {
                        // INSERT
                        new Value.Integer(tagId),
                        new Value.Text(contact.AccountName),
                        new Value.Integer(contact.UserId),
                        new Value.Integer(contact.IsBotAccount() ? 0 : 1),
                        new Value.Integer(1),
                    };

                    mLetstalkDb.Execute(query, parameter);
                }
            }
            catch (Exception ex)
            {
                // The message is logged and the exception goes no further. The caller sees only
                // the returned bool.
                LogUtil.GetInstance().Debug(typeof(DBManager), "DBManager.cs - SyncTagMemberV2() - " + ex.Message);
            }
            finally
            {
                // isBusy is cleared on both the success path and the exception path.
                isBusy = false;
            }

            return result;
        }

        /// <summary>
        /// Sync tag member
        /// </summary>
        /// <param name="tagId"></param>
        /// <param name="tagName"></param>
        /// <param name="groupInfo"></param>
        /// <param name="memberCount"></param>
        /// <param name="updateType"></param>
        /// <returns></returns>
        public bool SyncTagMember(long tagId, string tagName, GroupInfo groupInfo, int memberCount, int updateType)
        {
            // The flag is read on every call, so the storage path can differ from one call to the
            // next.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                // NEW TYPE
                return SyncTagMemberV2(tagId, tagName, groupInfo, memberCount, updateType);
            }
            else
            {
                // OLD TYPE
                var result = false;

                // dbLock serializes this path with other code that takes the same lock. The early
                // returns inside release it.
                lock (dbLock)
                {
                    try
                    {
                        if (IsTagExist(tagId) == false || groupInfo == null) return result;

                        var conn = CreateConnection(true);
                        using (var cmd = new SQLiteCommand(conn))
                        {
                            // Update tag information
                            cmd.CommandText = "UPDATE " + DBSchema.TAG_TABLE_NAME +
                                              " SET " + DBSchema.TAG_NAME + " = @value_01, " + DBSchema.TAG_MEMBER_COUNT + " = @value_02, " + DBSchema.TAG_STATUS + " = @value_03" +
                                              " WHERE " + DBSchema.TAG_ID + "=@value_id_01;";

                            cmd.Parameters.AddWithValue("@value_01", tagName);
                            // memberCount is bound as text here, while the V2 path binds it as an
                            // integer.
                            cmd.Parameters.AddWithValue("@value_02", memberCount.ToString());
                            cmd.Parameters.AddWithValue("@value_03", 1);
                            cmd.Parameters.AddWithValue("@value_id_01", tagId);

                            // In this path updateType 0 deletes the group's member row. Any other
                            // value inserts it, which is the reverse of the V2 mapping.
                            if (updateType == 0) // Remove Tag
                            {
                                cmd.CommandText += " DELETE FROM " + DBSchema.TAG_CONTACT_TABLE_NAME +
                                                   " WHERE " + DBSchema.TAG_CONTACT_ID + "=@value_20 AND " + DBSchema.TAG_CONTACT_USER_ID + "=@value_21 AND " + DBSchema.TAG_CONTACT_TYPE +
                                                   "=@value_22;";

                                cmd.Parameters.AddWithValue("@value_20", tagId);
                                cmd.Parameters.AddWithValue("@value_21", groupInfo.ID);
                                cmd.Parameters.AddWithValue("@value_22", (int)ContactType.GROUP);
                            }
                            else // Add Tag
                            {
                                // The member statement is appended to the UPDATE text, so both
                                // statements run in one ExecuteNonQuery call and share one
                                // parameter set.
                                cmd.CommandText += " INSERT OR REPLACE INTO " + DBSchema.TAG_CONTACT_TABLE_NAME +
                                                   " (" + DBSchema.TAG_CONTACT_ID + "," + DBSchema.TAG_CONTACT_USER_NAME + "," + DBSchema.TAG_CONTACT_USER_ID + "," + DBSchema.TAG_CONTACT_TYPE + "," + DBSchema.TAG_STATUS + " )" +
                                                   " VALUES (@value_20,@value_21,@value_22,@value_23,@value_24);";

                                cmd.Parameters.AddWithValue("@value_20", tagId);
                                cmd.Parameters.AddWithValue("@value_21", groupInfo.GroupName);
                                cmd.Parameters.AddWithValue("@value_22", groupInfo.ID);
                                cmd.Parameters.AddWithValue("@value_23", (int)ContactType.GROUP);
                                // Rows written by this path carry status 0, while the V2 remove
                                // branch writes status 1.
                                cmd.Parameters.AddWithValue("@value_24", 0);
                            }

                            cmd.CommandText = cmd.CommandText;
                            // The result is true when ExecuteNonQuery reports more than zero
                            // affected rows for the combined statements.
                            result = cmd.ExecuteNonQuery() > 0 ? true : false;
                            return result;
                        }
                    }
                    catch
                    {
                        // Any failure, including a failure to open the connection, returns false
                        // without logging.
                        return result;
                    }
                }
            }
        }
    }
}
