/*
 * Handles tag maintenance for DBManager: renaming a tag, purging tag and tag-contact rows whose
 * status is 0, and creating a tag together with its member rows. When USE_LETSTALK_STORE is set,
 * the public entry points hand off to V2 methods, which use the LetstalkDb instance with
 * positional ? parameters. Otherwise they work on a SQLite connection directly. CreateTagMember
 * builds one multi-statement SQL text with index-suffixed named parameters and runs it inside a
 * transaction while holding dbLock.
 */
using LorraRex.DB.Data;
using log4net.Repository.Hierarchy;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Reflection.Metadata;
using static LorraRex.Util.ConstantUtil;
using WelsaLin;
using static WelsaLin.Value;
using static LorraRex.DB.Data.TagContactData;

namespace LorraRex.DB;

internal partial class DBManager
{
    public void UpdateTagNameV2(long tagId, string newTagName) {
        // If no row has the given tag id, the UPDATE matches nothing and no row changes.
        var sql = $"UPDATE {DBSchema.TAG_TABLE_NAME} SET {DBSchema.TAG_NAME} = ? WHERE {DBSchema.TAG_ID} = ? ";
        // Values bind positionally in the order of the ? marks, so the new name must come before
        // the tag id.
        var values = new Value[] { new Text(newTagName), new Integer(tagId) };
        LetstalkDb db = GetDBInstance();
        db.Execute(sql, values);
    }

    // TAG該当アドレスをTAG情報から削除
    public void DeleteTagMemberByStatus()
    {
        // The early return keeps the SQLite path from running as well when the store flag routes
        // work to the V2 method.
        if(USE_LETSTALK_STORE) {
            DeleteTagMemberByStatusV2();
            return;
        }
        System.Data.SQLite.SQLiteConnection dbConn = CreateConnection(true);
        SQLiteCommand apCmd = new SQLiteCommand(dbConn);
        // Tag rows are purged first, then tag-contact rows on a fresh command over the same
        // connection.
        apCmd.CommandText = "DELETE FROM " + DBSchema.TAG_TABLE_NAME + " WHERE " + DBSchema.TAG_STATUS + "=" + 0.ToString();
        apCmd.ExecuteNonQuery();
        apCmd.Cancel();

        apCmd = new SQLiteCommand(dbConn);
        apCmd.CommandText = "DELETE FROM " + DBSchema.TAG_CONTACT_TABLE_NAME + " WHERE " + DBSchema.TAG_CONTACT_STATUS + "=" + 0.ToString();
        apCmd.ExecuteNonQuery();
    }


    /// <summary>
    /// ローカルとサーバにdelete失敗した情報を削除する。
    /// </summary>
    public void DeleteTagMemberByStatusV2() {
        try {
            var db = GetDBInstance();
            var sql = $"DELETE FROM {DBSchema.TAG_TABLE_NAME} WHERE {DBSchema.TAG_STATUS} = ?";
            // The same one-element array holding 0 is reused for both DELETE statements, since
            // each binds only the status value.
            var values = new Value[] { new Integer(0) };
            db.Execute(sql, values);
            sql = $"DELETE FROM {DBSchema.TAG_CONTACT_TABLE_NAME} WHERE {DBSchema.TAG_CONTACT_STATUS} = ?";
            db.Execute(sql, values);
        } catch (Exception e) {
            // Errors are logged at debug level and swallowed, so the caller sees no failure. If
            // the first DELETE throws, the tag-contact DELETE is skipped.
            LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteTagMemberByStatus=" + e.Message);
        }
        finally {
            // isBusy is cleared whether or not the deletes succeeded.
            isBusy = false;
        }
    }

    //ADB移行の為、そのまま
    public void CreateTagMember(long tagId, string tagName, List<object> memberList, int status)
    {
        if(USE_LETSTALK_STORE) {
            CreateTagMemberV2(tagId, tagName, memberList, status);
            return;
        }
        // Holding dbLock serializes this insert with any other code that locks dbLock.
        lock(dbLock)
        {
            // A null tag name ends the call before anything is written.
            if(tagName == null) {
                return;
            }
            // A null member list is treated as empty, so only the tag row is inserted, with a
            // member count of 0.
            if(memberList == null) {
                memberList = new List<object>();
            }

            System.Data.SQLite.SQLiteConnection dbConn = CreateConnection(true);
            // The tag row and all member rows commit together. If ExecuteNonQuery throws, Commit
            // is never reached and disposing the transaction rolls it back.
            using (SQLiteTransaction transaction = dbConn.BeginTransaction())
            {
                SQLiteCommand apCmd = new SQLiteCommand(dbConn);
                string sql = "INSERT INTO " + DBSchema.TAG_TABLE_NAME
                            + "(" + DBSchema.TAG_ID + "," + DBSchema.TAG_NAME + "," + DBSchema.TAG_MEMBER_COUNT +"," + DBSchema.TAG_STATUS +") "
                            + "VALUES (@TAG_ID,@TAG_NAME,@TAG_MEMBER_COUNT,@STATUS); ";

                /**
                * SQLiteCommand#AddWithValue(string, object);
                *
                * バインド変数を設定する。
                *
                * @param paramName バインド変数名
                * @param value     バインド変数名で参照する値
                */
                apCmd.Parameters.AddWithValue("@TAG_ID", tagId);
                apCmd.Parameters.AddWithValue("@TAG_NAME", tagName);
                // The stored member count is the list length, taken before any member rows are
                // added.
                apCmd.Parameters.AddWithValue("@TAG_MEMBER_COUNT", memberList.Count);
                apCmd.Parameters.AddWithValue("@STATUS", (int)TagData.TagDataStatus.APPROVED);
                // Each member appends its own INSERT whose parameter names carry the index, for
                // example @TAG_ID2 and @TAG_USER_NAME2 for the third member. This keeps every name
                // unique within the single command.
                for(var i= 0; i<memberList.Count; i++)
                {
                    sql += "INSERT INTO " + DBSchema.TAG_CONTACT_TABLE_NAME + "("
                    + DBSchema.TAG_CONTACT_ID + "," + DBSchema.TAG_CONTACT_USER_NAME + "," + DBSchema.TAG_CONTACT_USER_ID + ","
                    + DBSchema.TAG_CONTACT_TYPE + "," + DBSchema.TAG_STATUS + ")"
                    + "VALUES (@TAG_ID" + i +  ",@TAG_USER_NAME" + i + ",@TAG_USER_ID" + i + ",@TAG_TAG_TYPE" + i + ",@STATUS" + i + "); ";
                    if(memberList[i] is Contact) {
                        Contact contact = (Contact)memberList[i];
                        apCmd.Parameters.AddWithValue("@TAG_ID" + i, tagId);
                        apCmd.Parameters.AddWithValue("@TAG_USER_NAME" + i, contact.AccountName);
                        apCmd.Parameters.AddWithValue("@TAG_USER_ID" + i, contact.UserId);
                        // A contact is typed as a bot when IsBotAccount returns true, and as a
                        // user otherwise.
                        apCmd.Parameters.AddWithValue("@TAG_TAG_TYPE" + i, contact.IsBotAccount() ? (int)TAG_TYPE.TAG_TYPE_BOT : (int)TAG_TYPE.TAG_TYPE_USER);
                        apCmd.Parameters.AddWithValue("@STATUS" + i, (int)TagData.TagDataStatus.APPROVED) ;
                    }
                    else if (memberList[i] is GroupInfo)
                    {
                        GroupInfo group = (GroupInfo)memberList[i];
                        apCmd.Parameters.AddWithValue("@TAG_ID" + i, tagId);
                        apCmd.Parameters.AddWithValue("@TAG_USER_NAME" + i, group.GroupName);
                        apCmd.Parameters.AddWithValue("@TAG_USER_ID" + i, group.ID);
                        // Groups store their group name and ID with the group type.
                        apCmd.Parameters.AddWithValue("@TAG_TAG_TYPE" + i, (int)TAG_TYPE.TAG_TYPE_GROUP);
                        apCmd.Parameters.AddWithValue("@STATUS" + i, (int)TagData.TagDataStatus.APPROVED);
                    }
                    else if (memberList[i] is TagContactData)
                    {
                        TagContactData oaAccountData = (TagContactData)memberList[i];
                        apCmd.Parameters.AddWithValue("@TAG_ID" + i, tagId);
                        apCmd.Parameters.AddWithValue("@TAG_USER_NAME" + i, oaAccountData.UserName);
                        apCmd.Parameters.AddWithValue("@TAG_USER_ID" + i, oaAccountData.UserId);
                        // TagContactData entries keep their own ContactType instead of a type
                        // derived here.
                        apCmd.Parameters.AddWithValue("@TAG_TAG_TYPE" + i, oaAccountData.ContactType);
                        apCmd.Parameters.AddWithValue("@STATUS" + i, (int)TagData.TagDataStatus.APPROVED);
                    }
                }
                // The whole concatenated text, with the tag INSERT followed by one INSERT per
                // member, runs in a single ExecuteNonQuery call.
                apCmd.CommandText = sql;
                apCmd.ExecuteNonQuery();
                transaction.Commit();
            }
        }
    }
}
