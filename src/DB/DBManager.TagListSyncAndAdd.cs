/*
 * Writes tag membership to the local store. SyncTagMemberV2 rewrites a tag row and inserts one
 * tag-contact row per member. AddTagMember adds contacts and groups either through the TalleraDb
 * path (AddTagMemberV2) or through one SQLite command, chosen by ConstantUtil.USE_TALLERA_STORE.
 * Every method here takes the shared dbLock, and both TalleraDb methods set isBusy while they work
 * and clear it in finally. Each write path shown here updates the tag row first, then inserts
 * member rows with contact type 0 for bot accounts, 1 for other contacts and 2 for groups.
 */
using CefSharp;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using static LorraRex.Util.ConstantUtil;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Updates an existing tag's name, member count and status and inserts a row for each
        /// member, or hands the whole job to CreateTagMember when the tag is not yet stored.
        /// memberList may mix Contact, GroupInfo and TagContactData objects.
        /// </summary>
        public void SyncTagMemberV2(long tagId, string tagName, List<object> memberList, int status)
        {
            lock (dbLock)
            {
                try
                {
                    // The create path returns before isBusy is set or a transaction begins, though
                    // finally still clears isBusy.
                    if(IsTagExist(tagId) == false)
                    {
                        CreateTagMember(tagId, tagName, memberList, status);
                        return;
                    }

                    // A null list is treated as empty, so the tag row is updated with a count of 0
                    // and no member rows are inserted.
                    if (memberList == null)
                    {
                        memberList = new List<object>();
                    }
                    isBusy = true;


                    TalleraDb db = GetDBInstance();
                    db.BeginTransaction();

                    string sql = $"UPDATE {DBSchema.TAG_TABLE_NAME} SET {DBSchema.TAG_NAME} = ?, {DBSchema.TAG_MEMBER_COUNT} = ?, {DBSchema.TAG_STATUS} = ? WHERE {DBSchema.TAG_ID} = ?";

                    // The count is memberList.Count, so it also counts elements of unmatched
                    // types, which get no row below. The status column is written as the literal
                    // 1.
                    WelsaLin.Value[] tagValues =
                    {
                           new WelsaLin.Value.Text(tagName),
                           new WelsaLin.Value.Integer(memberList.Count),
                           new WelsaLin.Value.Integer(1),
                           new WelsaLin.Value.Integer(tagId)
                    };

                    db.Execute(sql, tagValues);

                    for (int i = 0; i < memberList.Count; i++)
                    {
                        sql = $"INSERT INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_NAME}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?, ?)";
                       


                        // Each element is matched by runtime type. Example: [bot Contact, ordinary
                        // Contact, GroupInfo] gives a count of 3 and rows with types 0, 1 and 2.
                        if (memberList[i] is Contact)
                        {
                            Contact temp = memberList[i] as Contact;

                            WelsaLin.Value[] contactValues =
                            {
                               new WelsaLin.Value.Integer(tagId),
                               new WelsaLin.Value.Text(temp.AccountName),
                               new WelsaLin.Value.Integer(temp.UserId),
                               new WelsaLin.Value.Integer(temp.IsBotAccount() ? 0 : 1),
                               new WelsaLin.Value.Integer(1)
                            };

                            db.Execute(sql, contactValues);
                        }
                        else if (memberList[i] is GroupInfo)
                        {
                            GroupInfo temp = memberList[i] as GroupInfo;

                            WelsaLin.Value[] contactValues =
                            {
                               new WelsaLin.Value.Integer(tagId),
                               new WelsaLin.Value.Text(temp.GroupName),
                               new WelsaLin.Value.Integer(temp.ID),
                               new WelsaLin.Value.Integer(2),
                               new WelsaLin.Value.Integer(1)
                            };

                            db.Execute(sql, contactValues);
                        }
                        else if (memberList[i] is TagContactData)
                        {
                            // TagContactData already carries its own type, so it is stored as
                            // given rather than derived.
                            TagContactData temp = memberList[i] as TagContactData;

                            WelsaLin.Value[] contactValues =
                            {
                               new WelsaLin.Value.Integer(tagId),
                               new WelsaLin.Value.Text(temp.UserName),
                               new WelsaLin.Value.Integer(temp.UserId),
                               new WelsaLin.Value.Integer(temp.ContactType),
                               new WelsaLin.Value.Integer(1)
                            };

                            db.Execute(sql, contactValues);
                        }
                    }

                    // Commit happens only after every insert succeeds. An exception jumps to the
                    // catch before this line runs.
                    db.CommitTransaction();
                }
                catch (Exception ex) 
                {
                    // Failures are only logged at debug level and not rethrown, so the caller
                    // cannot tell a failed sync from a successful one.
                    LogUtil.GetInstance().Debug(GetType(), "SyncTagMemberV2 쿼리 실행 실패 => "+ex.Message);
                }
                finally
                {
                    // Runs on every exit, including the early return after CreateTagMember.
                    isBusy = false;
                }
            }
        }        
        /// <summary>
        /// Adds contacts and groups to a tag and sets the tag's member count to the caller-supplied
        /// memberCount, not to the list sizes. status is not used on either branch.
        /// </summary>
        public void AddTagMember(long tagId, List<Contact> memberList, List<GroupInfo> groupList, int status, int memberCount)
        {

            if(ConstantUtil.USE_TALLERA_STORE == true) // letsdb
            {
                AddTagMemberV2(tagId, memberList, groupList, status, memberCount);
            }
            else // SQLite
            {
                // The SQLite branch locks here, while AddTagMemberV2 takes the same lock itself.
                lock (dbLock)
                {
                    if (memberList == null)
                    {
                        memberList = new List<Contact>();
                    }

                    if (groupList == null)
                    {
                        groupList = new List<GroupInfo>();
                    }

                    SQLiteConnection conn = CreateConnection(true);
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        SQLiteCommand cmd = new SQLiteCommand(conn);

                        // memberCount and tagId are concatenated into the text as numbers. Only
                        // the member values below go in as parameters.
                        string sql = "UPDATE " + DBSchema.TAG_TABLE_NAME +
                            " SET " + DBSchema.TAG_MEMBER_COUNT + "=" + memberCount +
                            " WHERE " + DBSchema.TAG_ID + "=" + tagId;

                        // Each contact appends another INSERT to the same command text and adds
                        // five parameters in column order. The placeholders are positional '?', so
                        // the order of the AddWithValue calls must match the column list.
                        for (int i = 0; i < memberList.Count; i++)
                        {
                            sql = sql + " INSERT INTO " + DBSchema.TAG_CONTACT_TABLE_NAME +
                                " (" + DBSchema.TAG_CONTACT_ID + "," +
                                DBSchema.TAG_CONTACT_USER_NAME + "," +
                                DBSchema.TAG_CONTACT_USER_ID + "," +
                                DBSchema.TAG_CONTACT_TYPE + "," +
                                DBSchema.TAG_STATUS + ")" +
                                " values(?, ?, ?, ?, ?)";

                            cmd.Parameters.AddWithValue("id", tagId);
                            cmd.Parameters.AddWithValue("name", memberList[i].AccountName);
                            cmd.Parameters.AddWithValue("destUID", memberList[i].UserId);
                            cmd.Parameters.AddWithValue("type", (memberList[i].IsBotAccount() ? 0 : 1));
                            // Rows inserted on this branch are stored with status 0.
                            cmd.Parameters.AddWithValue("status", 0);
                        }

                        for (int i = 0; i < groupList.Count; i++)
                        {
                            sql = sql + " INSERT INTO " + DBSchema.TAG_CONTACT_TABLE_NAME +
                                " (" + DBSchema.TAG_CONTACT_ID + "," +
                                DBSchema.TAG_CONTACT_USER_NAME + "," +
                                DBSchema.TAG_CONTACT_USER_ID + "," +
                                DBSchema.TAG_CONTACT_TYPE + "," +
                                DBSchema.TAG_STATUS + ")" +
                                " values(?, ?, ?, ?, ?)";

                            cmd.Parameters.AddWithValue("id", tagId);
                            cmd.Parameters.AddWithValue("name", groupList[i].GroupName);
                            cmd.Parameters.AddWithValue("destUID", groupList[i].ID);
                            cmd.Parameters.AddWithValue("type", 2); // 2 = group
                            cmd.Parameters.AddWithValue("status", 0);
                        }

                        // The whole batch of statements runs as one command inside the
                        // transaction.
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                        // This branch has no catch, so errors propagate to the caller. Leaving the
                        // using block without reaching Commit disposes the transaction
                        // uncommitted.
                        trans.Commit();
                    }
                }
            }
        }
        /// <summary>
        /// Performs AddTagMember on the TalleraDb store: it updates the tag's count to memberCount,
        /// then inserts contact rows followed by group rows in one transaction.
        /// </summary>
        public void AddTagMemberV2(long tagId, List<Contact> memberList, List<GroupInfo> groupList, int status, int memberCount)
        {
            lock (dbLock)
            {
                try
                {
                    // Null lists become empty, so a call with both lists null only updates the
                    // count.
                    if (memberList == null)
                    {
                        memberList = new List<Contact>();
                    }

                    if (groupList == null)
                    {
                        groupList = new List<GroupInfo>();
                    }

                    isBusy = true;


                    TalleraDb db = GetDBInstance();
                    db.BeginTransaction();

                    // Unlike SyncTagMemberV2, this does not check that the tag exists and leaves
                    // its name and status untouched.
                    string sql = $"UPDATE {DBSchema.TAG_TABLE_NAME} SET {DBSchema.TAG_MEMBER_COUNT} = ? WHERE {DBSchema.TAG_ID} = ?";

                    WelsaLin.Value[] tagValues =
                    {
                           new WelsaLin.Value.Integer(memberCount),
                           new WelsaLin.Value.Integer(tagId)
                    };

                    db.Execute(sql, tagValues);

                    for (int i = 0; i < memberList.Count; i++)
                    {
                        sql = $"INSERT INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_NAME}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?, ?)";

                        // Contact rows get type 0 for bots or 1 otherwise, with status 1.
                        WelsaLin.Value[] contactValues =
                        {
                           new WelsaLin.Value.Integer(tagId),
                           new WelsaLin.Value.Text(memberList[i].AccountName),
                           new WelsaLin.Value.Integer(memberList[i].UserId),
                           new WelsaLin.Value.Integer(memberList[i].IsBotAccount() ? 0 : 1),
                           new WelsaLin.Value.Integer(1)
                        };

                        db.Execute(sql, contactValues);
                    }

                    for (int i = 0; i < groupList.Count; i++)
                    {
                        sql = $"INSERT INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_NAME}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?, ?)";

                        // Group rows get type 2 and are stored with status 0, unlike the contact
                        // rows above.
                        WelsaLin.Value[] groupValues =
                        {
                           new WelsaLin.Value.Integer(tagId),
                           new WelsaLin.Value.Text(groupList[i].GroupName),
                           new WelsaLin.Value.Integer(groupList[i].ID),
                           new WelsaLin.Value.Integer(2),
                           new WelsaLin.Value.Integer(0)
                        };

                        db.Execute(sql, groupValues);
                    }

                    db.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // As in SyncTagMemberV2, the exception is logged and swallowed, and the commit
                    // is skipped.
                    LogUtil.GetInstance().Debug(GetType(), "AddTagMemberV2 쿼리 실행 실패 => " + ex.Message);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }
    }
}
