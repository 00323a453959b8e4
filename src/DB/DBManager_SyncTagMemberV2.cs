/*
 * Keeps a tag's row and its membership rows in step, through one of two storage paths.
 * SyncTagMember checks ConstantUtil.USE_LETSTALK_STORE: when it is set, the call is handed to
 * SyncTagMemberV2. Otherwise the method works on SQLite under dbLock, creating the tag if it is
 * missing, or else updating it and inserting one row per member in a single transaction.
 * SyncTagMemberV2 with a GroupInfo uses the WelsaLin store: it updates the tag row, then removes
 * or adds the group's membership row, and it flags isBusy while it runs.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns true only when the UPDATE's RETURNING clause yields a row, meaning a tag row
        /// matched tagId; the later delete or insert does not change the result. An updateType of 0
        /// removes the group's membership row, and any other value adds one. Exceptions are logged
        /// and swallowed, so a failure in the delete or insert after a successful update still
        /// returns true.
        /// </summary>
        public bool SyncTagMemberV2(long tagId, string tagName, GroupInfo groupInfo, int memberCount, int updateType)
        {
            bool result = false;

            try
            {
                // A missing tag or a null group returns false before any query runs; the finally
                // block still runs and clears isBusy.
                if (!IsTagExist(tagId) || groupInfo == null)
                {
                    return result;
                }

                // Stays set while the queries run and is reset in finally on every exit path,
                // including after an exception.
                isBusy = true;

                string query;
                WelsaLin.Value[] values;
                WelsaLin.LetstalkDb db;
                WelsaLin.QueryResult qr;

                query = $"UPDATE {DBSchema.TAG_TABLE_NAME} SET {DBSchema.TAG_NAME} = ?, {DBSchema.TAG_MEMBER_COUNT} = ?, {DBSchema.TAG_STATUS} = ? WHERE {DBSchema.TAG_ID} = ? RETURNING {DBSchema.TAG_ID};";
                // Parameter order matches the placeholders: the name, the member count, a status
                // fixed at 1, then the id used by the WHERE clause.
                values = new WelsaLin.Value[] { new WelsaLin.Value.Text(tagName), new WelsaLin.Value.Integer(memberCount), new WelsaLin.Value.Integer(1), new WelsaLin.Value.Integer(tagId) };
                db = GetDBInstance();
                qr = db.Query(query, values);
                result = qr.rows.Length != 0;

                if (updateType == 0)
                {
                    query = $"DELETE FROM {DBSchema.TAG_CONTACT_TABLE_NAME} WHERE {DBSchema.TAG_CONTACT_ID} = ? AND {DBSchema.TAG_CONTACT_USER_ID} = ? AND {DBSchema.TAG_CONTACT_TYPE} = ?;";
                    // Type 2 marks a group entry, so only this group's row for this tag is
                    // removed, and rows of other types with the same user id are left alone.
                    values = new WelsaLin.Value[] { new WelsaLin.Value.Integer(tagId), new WelsaLin.Value.Integer(groupInfo.ID), new WelsaLin.Value.Integer(2) };
                    db.Execute(query, values);
                }
                else
                {
                    query = $"INSERT INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_NAME}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?, ?);";
                    // The group is inserted with type 2 and a row status of 0, while the SQLite
                    // path writes status 1 for its member rows.
                    values = new WelsaLin.Value[] { new WelsaLin.Value.Integer(tagId), new WelsaLin.Value.Text(groupInfo.GroupName), new WelsaLin.Value.Integer(groupInfo.ID), new WelsaLin.Value.Integer(2), new WelsaLin.Value.Integer(0) };
                    db.Execute(query, values);
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SyncTagMemberV2 : " + e.Message);
            }
            finally
            {
                isBusy = false;
            }

            return result;
        }

        public void SyncTagMember(long tagId, string tagName, List<object> memberList, int status)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SyncTagMemberV2(tagId, tagName, memberList, status);
            }
            else
            {
                // The whole SQLite sync runs inside lock(dbLock), so it cannot interleave with
                // other code that takes the same lock.
                lock (dbLock)
                {
                    // A tag that does not exist yet is created through CreateTagMember with the
                    // same arguments instead of being updated.
                    if (!IsTagExist(tagId))
                    {
                        CreateTagMember(tagId, tagName, memberList, status);
                        return;
                    }

                    // A null list is treated as empty, so the tag is updated with a member count
                    // of 0 and no rows are inserted.
                    if (memberList == null)
                    {
                        memberList = new List<object>();
                    }

                    SQLiteConnection connection = CreateConnection(true);

                    // If ExecuteNonQuery throws, Commit is never reached and disposing the
                    // uncommitted transaction rolls it back, so the update and the inserts apply
                    // together or not at all; the exception then propagates to the caller.
                    using (SQLiteTransaction _transaction = connection.BeginTransaction())
                    {
                        SQLiteCommand command = new SQLiteCommand(connection);

                        string query = "UPDATE " + DBSchema.TAG_TABLE_NAME +
                                ' ' + "SET" +
                                ' ' + DBSchema.TAG_NAME + "=@tagName" +
                                ',' + DBSchema.TAG_MEMBER_COUNT + "=@memberCount" +
                                ',' + DBSchema.TAG_STATUS + "=@status" +
                                ' ' + "WHERE" +
                                ' ' + DBSchema.TAG_ID + "=@tagId;";

                        command.Parameters.AddWithValue("@tagName", tagName);
                        // The stored count comes from the list length, not from a separate
                        // argument.
                        command.Parameters.AddWithValue("@memberCount", memberList.Count);
                        command.Parameters.AddWithValue("@status", 1);
                        command.Parameters.AddWithValue("@tagId", tagId);

                        // Each member appends its own INSERT to the same command text, with
                        // parameter names suffixed by the index so they stay unique. With two
                        // members the text ends in VALUES(@tagId0,...); and VALUES(@tagId1,...);,
                        // and all of it runs in one ExecuteNonQuery.
                        for (int i = 0; i < memberList.Count; i++)
                        {
                            query += ' ' + "INSERT INTO" +
                                     ' ' + DBSchema.TAG_CONTACT_TABLE_NAME + '(' + DBSchema.TAG_CONTACT_ID +
                                     ',' + DBSchema.TAG_CONTACT_USER_NAME +
                                     ',' + DBSchema.TAG_CONTACT_USER_ID +
                                     ',' + DBSchema.TAG_CONTACT_TYPE +
                                     ',' + DBSchema.TAG_STATUS + ')' +
                                     ' ' + "VALUES(" + "@tagId" + i.ToString() +
                                     ',' + "@tagName" + i.ToString() +
                                     ',' + "@userId" + i.ToString() +
                                     ',' + "@type" + i.ToString() +
                                     ',' + "@status" + i.ToString() + ");";

                            if (memberList[i] is Contact)
                            {
                                Contact data = memberList[i] as Contact;
                                command.Parameters.AddWithValue("@tagId" + i.ToString(), tagId);
                                command.Parameters.AddWithValue("@tagName" + i.ToString(), data.AccountName);
                                command.Parameters.AddWithValue("@userId" + i.ToString(), data.UserId);
                                // Bot accounts get type 0 and other contacts type 1, matching the
                                // type 2 used for groups below, while TagContactData keeps its own
                                // ContactType.
                                command.Parameters.AddWithValue("@type" + i.ToString(), data.IsBotAccount() ? 0 : 1);
                                command.Parameters.AddWithValue("@status" + i.ToString(), 1);
                            }
                            else if (memberList[i] is GroupInfo)
                            {
                                GroupInfo data = memberList[i] as GroupInfo;
                                command.Parameters.AddWithValue("@tagId" + i.ToString(), tagId);
                                command.Parameters.AddWithValue("@tagName" + i.ToString(), data.GroupName);
                                command.Parameters.AddWithValue("@userId" + i.ToString(), data.ID);
                                command.Parameters.AddWithValue("@type" + i.ToString(), 2);
                                command.Parameters.AddWithValue("@status" + i.ToString(), 1);
                            }
                            else if (memberList[i] is TagContactData)
                            {
                                TagContactData data = memberList[i] as TagContactData;
                                command.Parameters.AddWithValue("@tagId" + i.ToString(), tagId);
                                command.Parameters.AddWithValue("@tagName" + i.ToString(), data.UserName);
                                command.Parameters.AddWithValue("@userId" + i.ToString(), data.UserId);
                                command.Parameters.AddWithValue("@type" + i.ToString(), data.ContactType);
                                command.Parameters.AddWithValue("@status" + i.ToString(), 1);
                            }
                        }

                        command.CommandText = query;
                        command.ExecuteNonQuery();
                        _transaction.Commit();
                    }
                }
            }
        }
    }
}
