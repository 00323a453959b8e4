/*
 * Stores tags and their members in the database, routing each call either to a WelsaLin.TalleraDb
 * instance or to a direct SQLite connection, chosen by ConstantUtil.USE_TALLERA_STORE. The write
 * methods run under a lock on dbLock. CreateTagMemberV2 inserts a tag and all its member rows in
 * one transaction. SyncTagMember first confirms the tag exists through IsTagExist, then updates
 * the tag row and adds or removes one contact in a single command. The existence checks only read
 * and take no lock.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Inserts one tag row and one tag-contact row per member. The stored member count is
        /// memberList.Count, so passing three members records a count of 3.
        /// </summary>
        public void CreateTagMemberV2(long tagId, String tagName, List<object> memberList, int status) {
            if (tagName == null) return;
            // A null member list is treated as empty, which still writes the tag row with a count
            // of 0.
            if (memberList == null) memberList = new List<object>();

            lock (dbLock) {
                try {
                    // isBusy stays true only while the writes run and is reset in the finally
                    // block, even when an insert throws.
                    isBusy = true;
                    WelsaLin.TalleraDb db = GetDBInstance();
                    // The transaction makes the tag row and its member rows commit together.
                    db.BeginTransaction();
                    {
                        String sql = $"INSERT INTO {DBSchema.TAG_TABLE_NAME} ({DBSchema.TAG_ID}, {DBSchema.TAG_NAME}, {DBSchema.TAG_MEMBER_COUNT}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?)";
                        WelsaLin.Value[] param = { new WelsaLin.Value.Integer(tagId), new WelsaLin.Value.Text(tagName), new WelsaLin.Value.Integer(memberList.Count), new WelsaLin.Value.Integer(1) };
                        db.Execute(sql, param);

                        // Each element is matched by its runtime type. Elements that are not a
                        // Contact, GroupInfo or TagContactData are skipped without a row.
                        for (int i = 0; i < memberList.Count; i++) {
                            sql = $"INSERT INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_NAME}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?, ?)";
                            if (memberList[i] is Contact) {
                                Contact member = memberList[i] as Contact;
                                // For a Contact, the type column is 0 for a bot account and 1
                                // otherwise.
                                param = new WelsaLin.Value[] { new WelsaLin.Value.Integer(tagId), new WelsaLin.Value.Text(member.AccountName), new WelsaLin.Value.Integer(member.UserId), new WelsaLin.Value.Integer(member.IsBotAccount() ? 0 : 1), new WelsaLin.Value.Integer(1) };
                                db.Execute(sql, param);
                            } else if (memberList[i] is GroupInfo) {
                                GroupInfo member = memberList[i] as GroupInfo;
                                // Groups are stored with type 2, their GroupName as the user name
                                // and their ID as the user id.
                                param = new WelsaLin.Value[] { new WelsaLin.Value.Integer(tagId), new WelsaLin.Value.Text(member.GroupName), new WelsaLin.Value.Integer(member.ID), new WelsaLin.Value.Integer(2), new WelsaLin.Value.Integer(1) };
                                db.Execute(sql, param);
                            } else if (memberList[i] is TagContactData) {
                                TagContactData member = memberList[i] as TagContactData;
                                // A TagContactData keeps its own ContactType value, so rows read
                                // back from the table can be passed in again unchanged.
                                param = new WelsaLin.Value[] { new WelsaLin.Value.Integer(tagId), new WelsaLin.Value.Text(member.UserName), new WelsaLin.Value.Integer(member.UserId), new WelsaLin.Value.Integer(member.ContactType), new WelsaLin.Value.Integer(1) };
                                db.Execute(sql, param);
                            }
                        }
                    }
                    db.CommitTransaction();
                } catch (Exception ex) {
                    // Failures are only logged, so the caller gets no signal that the insert did
                    // not happen.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "CreateTagMember::::: " + ex.Message);
                } finally {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Returns true when at least one tag row has this id, either through IsTagExistV2 or
        /// through a direct SQLite query.
        /// </summary>
        public bool IsTagExist(long tagId) {
            if (ConstantUtil.USE_TALLERA_STORE) return IsTagExistV2(tagId);

            bool result = false;
            SQLiteConnection conn = CreateConnection(true);
            SQLiteCommand command = new SQLiteCommand(conn);
            command.CommandText = $"SELECT {DBSchema.TAG_ID} FROM {DBSchema.TAG_TABLE_NAME} WHERE {DBSchema.TAG_ID} = " + tagId;

            SQLiteDataReader reader = command.ExecuteReader();
            // The first row read is enough to prove existence, so the loop stops there.
            while (reader.Read()) {
                result = true;
                break;
            }
            reader.Close();

            return result;
        }

        public bool IsTagExistV2(long tagId) {
            bool result = false;
            string sql = $"SELECT {DBSchema.TAG_ID} FROM {DBSchema.TAG_TABLE_NAME} WHERE {DBSchema.TAG_ID} = ?";
            WelsaLin.Value[] param = { new WelsaLin.Value.Integer(tagId) };
            WelsaLin.TalleraDb db = GetDBInstance();
            WelsaLin.QueryResult queryResult = db.Query(sql, param);
            // Any returned row counts as existing, and duplicates make no difference.
            result = (queryResult.rows.Length > 0);
            return result;
        }

        /// <summary>
        /// Updates a tag's name and member count, then removes the contact when updateType is 0 or
        /// adds it for any other value. Returns false when the tag is missing, the contact is null
        /// or an error occurs.
        /// </summary>
        public bool SyncTagMember(long tagId, String tagName, Contact contact, int memberCount, int updateType) {
            if (ConstantUtil.USE_TALLERA_STORE) return SyncTagMemberV2(tagId, tagName, contact, memberCount, updateType);

            lock (dbLock) {
                bool result = false;
                try {
                    if (!IsTagExist(tagId) || contact == null) return result;
                    SQLiteConnection conn = CreateConnection(true);
                    using (SQLiteCommand command = new SQLiteCommand(conn)) {
                        // The parameters are added in the same order as the ? placeholders appear
                        // across the combined statements.
                        command.CommandText = $"UPDATE {DBSchema.TAG_TABLE_NAME} SET {DBSchema.TAG_NAME} = ?, {DBSchema.TAG_MEMBER_COUNT} = ?, {DBSchema.TAG_STATUS} = ? WHERE {DBSchema.TAG_ID} = ?";
                        command.Parameters.AddWithValue("@Name", tagName);
                        command.Parameters.AddWithValue("@MemberCount", memberCount.ToString());
                        command.Parameters.AddWithValue("@Status", 1);
                        command.Parameters.AddWithValue("@TagId", tagId);

                        if (updateType == 0) {
                            command.CommandText += $"; DELETE FROM {DBSchema.TAG_CONTACT_TABLE_NAME} WHERE {DBSchema.TAG_CONTACT_TABLE_NAME}.{DBSchema.TAG_CONTACT_ID} = ? AND {DBSchema.TAG_CONTACT_TABLE_NAME}.{DBSchema.TAG_CONTACT_USER_ID} = ? AND {DBSchema.TAG_CONTACT_TABLE_NAME}.{DBSchema.TAG_CONTACT_TYPE} = ?";
                            command.Parameters.AddWithValue("@ContactId", tagId);
                            command.Parameters.AddWithValue("@UserId", contact.UserId);
                            // This type value must match the one written at insert time (bot 0,
                            // other 1), or the delete finds no row.
                            command.Parameters.AddWithValue("@ContactType", contact.IsBotAccount() ? 0 : 1);
                        } else {
                            command.CommandText += $"; INSERT INTO {DBSchema.TAG_CONTACT_TABLE_NAME} ({DBSchema.TAG_CONTACT_ID}, {DBSchema.TAG_CONTACT_USER_NAME}, {DBSchema.TAG_CONTACT_USER_ID}, {DBSchema.TAG_CONTACT_TYPE}, {DBSchema.TAG_STATUS}) VALUES (?, ?, ?, ?, ?)";
                            command.Parameters.AddWithValue("@ContactId", tagId);
                            command.Parameters.AddWithValue("@UserName", contact.AccountName);
                            command.Parameters.AddWithValue("@UserId", contact.UserId);
                            command.Parameters.AddWithValue("@ContactType", contact.IsBotAccount() ? 0 : 1);
                            command.Parameters.AddWithValue("@Status2", 1);
                        }

                        // The result is true when the command reports a positive number of
                        // affected rows.
                        result = (command.ExecuteNonQuery() > 0);
                        return result;
                    }
                } catch {
                    return result;
                }
            }
        }
    }
}
