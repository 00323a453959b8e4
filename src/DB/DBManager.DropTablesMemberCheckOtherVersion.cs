/*
 * Maintenance helpers for the local SQLite store on the shared DBManager. DeleteAllTableV2 runs a
 * fixed sequence of DROP TABLE IF EXISTS statements, plus one CREATE, through the LetstalkDb
 * instance while holding dbLock and raising isBusy. The screenshot pair stores a bool setting as
 * the strings "1" and "0". CheckGroupMemberUpdate either hands off to CheckGroupMemberUpdateV2
 * when ConstantUtil.USE_LETSTALK_STORE is set, or queries GroupMember over a direct
 * SQLiteConnection. Both versions return the subset of group and client pairs that have a matching
 * row.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using LorraRex.Util;
using LorraRex.Data;
using WelsaLin;

namespace LorraRex.DB
{
    partial class DBManager
    {
        public void DeleteAllTableV2()
        {
            // Holding dbLock keeps this sequence from interleaving with other code that locks the
            // same object, so no other locked caller sees a half-dropped schema.
            lock (dbLock)
            {
                try
                {
                    // isBusy is raised before the first statement and cleared in the finally
                    // block, so it drops back to false even when a statement or the version parse
                    // throws.
                    isBusy = true;
                    // With IF EXISTS, repeating a drop for a table that is already gone does
                    // nothing, so the repeated names below do not throw; only the first drop of
                    // each table has any effect.
                    string sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    LetstalkDb letstalkDb = GetDBInstance();
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    // The stored version is parsed as an int. A missing or non-numeric setting
                    // makes int.Parse throw, the catch logs it, and every statement after this
                    // point is skipped.
                    int dbVersion = int.Parse(DataManager.GetInstance().GetSetting(SettingKeys.LocalDBVersion));
                    // Worked case: a stored version of 40 takes the first branch and drops the
                    // post table, while 41 takes the else branch and drops the new notification
                    // table. Both tables are also dropped later in the sequence.
                    if (dbVersion <= 40)
                    {
                        sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                        letstalkDb.Execute(sql);
                    }
                    else
                    {
                        sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                        letstalkDb.Execute(sql);
                    }

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    // The group schedule table is created here but dropped again further down, so
                    // when the method finishes without an exception that table does not exist.
                    sql = "CREATE TABLE IF NOT EXISTS " + DBSchema.GROUP_SCHEDULE_TABLE_NAME + DBSchema.GROUP_SCHEDULE_TABLE_SCHEME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_PET_EVENT_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.RTC_CALL_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.RTC_CALL_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_READ_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.TAG_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.TAG_CONTACT_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_NOTIFICATION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.GROUP_SCHEDULE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_REVISION_TABLE_NEW;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_PET_EVENT_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.SCHEDULE_GROUP_MESSAGE_TABLE_NAME;
                    letstalkDb.Execute(sql);

                    sql = "DROP TABLE IF EXISTS " + DBSchema.POST_TABLE_NAME;
                    letstalkDb.Execute(sql);
                }
                catch (Exception ex)
                {
                    // Only the stack trace is logged, not the exception message. The exception is
                    // swallowed, so callers get no signal that the sequence stopped partway.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "DeleteAllTableV2() " + ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        public bool GetScreenShotSetting()
        {
            // Only the exact string "1" yields true; "0", any other text or a missing value all
            // yield false.
            return GetSetting(SettingKeys.ScreenShotWithoutLTWindow) == "1" ? true : false;
        }

        public void SetScreenShotSetting(bool check)
        {
            // Writes the same "1"/"0" encoding that GetScreenShotSetting reads back.
            SetSetting(SettingKeys.ScreenShotWithoutLTWindow, check ? "1" : "0");
        }

        /* 그룹의 창조자가 자신의 리스트를 그룹 컨텍스트가 갱신을 요청할때 재조회하거나, 다른 멤버가 갱신을 요청할때 업데이트 했는지 확인 */
        public Dictionary<long, long> CheckGroupMemberUpdate(Dictionary<long, long> groupInfo)
        {
            // When the store flag is on, this method does no SQLite work of its own and returns
            // the V2 result unchanged.
            if (ConstantUtil.USE_LETSTALK_STORE)
                return CheckGroupMemberUpdateV2(groupInfo);

            // The result keeps the key-to-value pairing of the input. Because the input keys are
            // already unique, the Add below cannot hit a duplicate key.
            Dictionary<long, long> groups = new Dictionary<long, long>();
            SQLiteDataReader reader = null;
            foreach (var info in groupInfo)
            {
                try
                {
                    // A connection and command are created for each dictionary entry, so the
                    // number of queries grows with the size of groupInfo.
                    SQLiteConnection scon = CreateConnection(true);
                    SQLiteCommand cmd = new SQLiteCommand(scon);
                    cmd.CommandText = "SELECT * FROM GroupMember WHERE GCN=@groupId AND CLIENTNUMBER=@cid";
                    // The dictionary key is bound as the group id (GCN) and the value as the
                    // client number, so each entry tests one member of one group.
                    cmd.Parameters.AddWithValue("@groupId", info.Key);
                    cmd.Parameters.AddWithValue("@cid", info.Value);
                    reader = cmd.ExecuteReader();
                    // Any returned row counts as a match; the row's columns are never read.
                    if (reader.Read())
                    {
                        groups.Add(info.Key, info.Value);
                    }
                    reader.Close();
                }
                catch (Exception ex)
                {
                    // If an entry's query throws, it is logged and left out of the result, so a
                    // failure looks the same as "no matching member" and the loop moves on to the
                    // next entry.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "CheckGroupMemberUpdate() " + ex.Message);
                }
            }

            return groups;
        }

        /* 그룹의 창조자가 자신의 리스트를 그룹 컨텍스트가 갱신을 요청할때 재조회하거나, 다른 멤버가 갱신을 요청할때 업데이트 했는지 확인 */
        public Dictionary<long, long> CheckGroupMemberUpdateV2(Dictionary<long, long> groupInfo)
        {
            Dictionary<long, long> groups = new Dictionary<long, long>();

            // One LetstalkDb instance is fetched once and reused for every entry in the loop.
            LetstalkDb letstalkDb = GetDBInstance();
            foreach (var info in groupInfo)
            {
                try
                {
                    // The positional placeholders are bound in array order: the key fills GCN and
                    // the value fills CLIENTNUMBER.
                    string sql = "SELECT * FROM GroupMember WHERE GCN=? AND CLIENTNUMBER=?";
                    Value[] args = {
                        new Value.Integer(info.Key),
                        new Value.Integer(info.Value)
                    };

                    QueryResult rs = letstalkDb.Query(sql, args);
                    // Worked case: for input {5: 100}, a GroupMember row with GCN 5 and
                    // CLIENTNUMBER 100 gives one row, so the result is {5: 100}. With no such row,
                    // Length is 0 and the result is empty.
                    if (rs.rows.Length != 0)
                    {
                        groups.Add(info.Key, info.Value);
                    }
                }
                catch (Exception ex)
                {
                    // The log tag names the non-V2 method, so a failure logged here cannot be told
                    // apart from one in CheckGroupMemberUpdate.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "CheckGroupMemberUpdate() " + ex.Message);
                }
            }

            return groups;
        }
    }
}
