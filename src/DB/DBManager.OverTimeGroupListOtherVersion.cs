/*
 * Deletes chat data older than thirty days and builds the list of group chats. Each public
 * operation has two paths, chosen by ConstantUtil.USE_LETSTALK_STORE: one runs SQL on a
 * SQLiteConnection from CreateConnection, and the V2 path runs it through the LetstalkDb from
 * GetDBInstance. The purge methods set isBusy for the length of the run and log errors instead of
 * throwing them. The group-list methods read contact rows of type 400 or 401. They reuse GroupInfo
 * objects already cached in DataManager and add newly built ones to that cache.
 */
using CommunityToolkit.Mvvm.Collections;
using LorraRex.Chat;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Define;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.Runtime;
using static LorraRex.DB.DBSchema;
using static LorraRex.Util.ConstantUtil;
using static LorraRex.Util.NetworkUtil;
using static log4net.Appender.ConsoleAppender;
using LorraRex.Chat.Messages.Models;
using LorraRex.Chat.Messages.Enum;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using static LetsCalendar.S.Un;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        #region Delete DB

        /// <summary>
        /// When the store flag is set, the work goes to DeleteOverTimeMessageV2. Otherwise six
        /// DELETE statements run in a fixed order, all on one reused SQLiteCommand.
        /// </summary>
        public void DeleteOverTimeMessage()
        {
            if(ConstantUtil.USE_LETSTALK_STORE == true)
            {
                DeleteOverTimeMessageV2(); return;
            }
            SQLiteConnection db = CreateConnection(true);
            try
            {
                isBusy = true;
                // There is no for SQLite substract or plus value in field. 
                long milliseconds = TimeUtil.GetCurrentMilliseconds();
                // The cutoff is 30*24*60*60*1000 = 2,592,000,000 ms, which is above int.MaxValue
                // (2,147,483,647), so the (long) cast must come before the multiplication or it
                // would overflow. Example: a row whose ts is 31 days old gives now - ts =
                // 2,678,400,000, which is above the cutoff, so the row is deleted.
                string sql = "DELETE FROM `msg` WHERE " + milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //message limit time
                SQLiteCommand command = new SQLiteCommand(db);
                command.CommandText = sql;
                command.ExecuteNonQuery();

                // Conversations with a pinUpTime are kept at any age, because only rows where
                // pinUpTime IS NULL qualify.
                sql = "DELETE FROM `conversation` WHERE pinUpTime IS NULL AND " + milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //conversation limit time
                command.CommandText = sql;
                command.ExecuteNonQuery();

                // Old contact rows are removed before the two group deletes below. Their
                // subqueries therefore only see contacts that survived this step.
                sql = "DELETE FROM `contact` WHERE " + milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //contact limit time
                command.CommandText = sql;
                command.ExecuteNonQuery();

                // Members are removed only when their own ts is past the cutoff and their groupSeq
                // matches a remaining group contact (type 400 or 401) whose inviteItemReceiveType
                // is 0.
                sql = "DELETE FROM `chatGroupMembers` WHERE `groupSeq` IN (SELECT `chatGroupId` FROM `contact` WHERE (`type`=400 OR `type`=401) AND `inviteItemReceiveType`= 0) AND " + (long)milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //message limit time
                command.CommandText = sql;
                command.ExecuteNonQuery();

                sql = "DELETE FROM `gr` WHERE `chatGroupId` IN (SELECT `chatGroupId` FROM `contact` WHERE (`type`=400 OR `type`=401) AND `inviteItemReceiveType`= 0) AND " + (long)milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //message limit time
                command.CommandText = sql;
                command.ExecuteNonQuery();

                // The call table is aged by its RTC_CALL_SAVE_TIME column rather than by ts.
                sql = "DELETE FROM `" + RTC_CALL_TABLE_NAME + "` WHERE " + milliseconds + " - `" + RTC_CALL_SAVE_TIME + "` > " + (long)30 * 24 * 60 * 60 * 1000;
                command.CommandText = sql;
                command.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                // Any failure stops the remaining statements. Statements that already ran are not
                // undone here. The stack trace and the message are logged at debug level.
                LogUtil.GetInstance().Debug(typeof(LorraRex.DB.DBManager), ex.StackTrace);
                LogUtil.GetInstance().Debug(typeof(LorraRex.DB.DBManager), "DB ERROR. Message:" + ex.Message);
            }
            finally
            {
                // isBusy is cleared in finally, so it is reset even when a statement throws.
                isBusy = false;
            }
        }

        /// <summary>
        /// Runs the same six deletes in the same order through LetstalkDb.Execute. The group
        /// contact types and the receive type are bound as parameters here instead of written into
        /// the SQL.
        /// </summary>
        public void DeleteOverTimeMessageV2()
        {
            try
            {
                isBusy = true;
                // There is no for SQLite substract or plus value in field. 
                long milliseconds = TimeUtil.GetCurrentMilliseconds();
                string sql = "DELETE FROM `msg` WHERE " + milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //message limit time
                // The first three statements have no placeholders, so they share an empty
                // parameter array.
                Value[] parameters = new Value[0];

                LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);

                 sql = "DELETE FROM `conversation` WHERE pinUpTime IS NULL AND " + milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //conversation limit time
                 db.Execute(sql, parameters);

                 sql = "DELETE FROM `contact` WHERE " + milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //contact limit time
                 db.Execute(sql, parameters);

                sql = "DELETE FROM `chatGroupMembers` WHERE `groupSeq` IN (SELECT `chatGroupId` FROM `contact` WHERE (`type`=? OR `type`=?) AND `inviteItemReceiveType`= ?) AND " + (long)milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //message limit time
                // The three values bind in order to the three ? placeholders: the normal group
                // type, the open group type, and 0 for inviteItemReceiveType.
                parameters = new Value[] { new Value.Integer(ContactType.TYPE_CONTACT_GROUP_NORMAL),
                            new Value.Integer( ContactType.TYPE_CONTACT_GROUP_OPEN),
                            new Value.Integer(0),//(ChatReceiveType.UNSELECTED)
                        };
                db.Execute(sql, parameters);

                sql = "DELETE FROM `gr` WHERE `chatGroupId` IN (SELECT `chatGroupId` FROM `contact` WHERE (`type`=? OR `type`=?) AND `inviteItemReceiveType`= ?) AND " + (long)milliseconds + " - ts > " + (long)30 * 24 * 60 * 60 * 1000; //message limit time
                parameters = new Value[] { new Value.Integer(ContactType.TYPE_CONTACT_GROUP_NORMAL),
                            new Value.Integer( ContactType.TYPE_CONTACT_GROUP_OPEN),
                            new Value.Integer(0),//(ChatReceiveType.UNSELECTED)
                        };
                db.Execute(sql, parameters);

                sql = "DELETE FROM `" + RTC_CALL_TABLE_NAME + "` WHERE " + milliseconds + " - `" + RTC_CALL_SAVE_TIME + "` > " + (long)30 * 24 * 60 * 60 * 1000;
                // The array is reset to empty because the call-table statement has no
                // placeholders.
                parameters = new Value[0];
                db.Execute(sql, parameters);

            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LorraRex.DB.DBManager), ex.StackTrace);
                LogUtil.GetInstance().Debug(typeof(LorraRex.DB.DBManager), "DB ERROR. Message:" + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        #endregion

        #region Contacts (History) List
        /// <summary>
        /// Clears encodeHashId to an empty string on every contact row, since the UPDATE has no
        /// WHERE clause.
        /// </summary>
        public void InitContactEncodeHashId()
        {
            if(ConstantUtil.USE_LETSTALK_STORE == true)
            {
                InitContactEncodeHashIdV2(); return;
            }
            SQLiteConnection db = CreateConnection(true);
            string sql = "UPDATE " + TABLE_NAMES.contact + " SET " + CONTACT_VALUE.encodeHashId + "=''";
            SQLiteCommand command = new SQLiteCommand(db);
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        public void InitContactEncodeHashIdV2()
        {
            SQLiteConnection db = CreateConnection(true);
            string sql = "UPDATE " + TABLE_NAMES.contact + " SET " + CONTACT_VALUE.encodeHashId + "=''";
            Value[] parameters = new Value[]
                        {
                            new Value.Integer(0),//(ChatReceiveType.UNSELECTED)
                        };
            LetstalkDb db2 = GetDBInstance();
            db2.Execute(sql, parameters);
        }

        /// <summary>
        /// Returns the group contacts as GroupInfo objects. When hasName is true, groups without a
        /// resolved name are left out.
        /// </summary>
        public ObservableCollection<GroupInfo> GetGroupList(bool hasName = false)
        {
            if(ConstantUtil.USE_LETSTALK_STORE == true)
            {
               return GetGroupListV2(hasName);
            }
            SQLiteConnection db = CreateConnection(true);
            // The correlated subquery takes the gr name from the row with the highest typeMessage
            // for that group. The name is null when the group has no gr row.
            string sql = "SELECT C." + CONTACT_VALUE.chatGroupId + ", (SELECT " + GR_VALUE.name + " FROM " + TABLE_NAMES.gr + " WHERE " + GR_VALUE.chatGroupId + "= C." + CONTACT_VALUE.chatGroupId + " ORDER BY " + GR_VALUE.typeMessage + " DESC LIMIT 1) AS " + CHAT_QUERY_ALIAS.name
                + ", C." + CONTACT_VALUE.type + " "
                + "FROM " + TABLE_NAMES.contact + " C "
                + "WHERE (C." + CONTACT_VALUE.type + " = 400 OR C." + CONTACT_VALUE.type + " = 401) ";

            if(hasName)
            {
                // NOTNULL is SQLite's postfix form of IS NOT NULL, applied to the aliased name
                // column.
                sql += "AND " + CHAT_QUERY_ALIAS.name + " NOTNULL ";
            }

            ObservableCollection<GroupInfo> groupList = new ObservableCollection<GroupInfo>();
            SQLiteCommand command = new SQLiteCommand(db);
            command.CommandText = sql;
            SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each row has its own try, so a row that throws is skipped and the loop moves on
                // to the next row.
                try
                {
                    GroupInfo info = null;

                    long groupSeq = 0;
                    // When chatGroupId parses as a long, the cached GroupInfo is used and the
                    // reader is consulted only on a cache miss. An unparsable id always builds a
                    // new object and caches it under info.ID.
                    if (long.TryParse(reader[CONTACT_VALUE.chatGroupId].ToString(), out groupSeq))
                    {
                        info = DataManager.GetInstance().GetGroupInfoFromCache(groupSeq);
                        if (info == null)
                        {
                            info = GetGroupInfoFromReader(reader);
                            DataManager.GetInstance().SetGroupInfo(info.ID, info);
                        }
                    }
                    else
                    {
                        info = GetGroupInfoFromReader(reader);
                        DataManager.GetInstance().SetGroupInfo(info.ID, info);
                    }

                    if (info != null)
                    {
                        groupList.Add(info);
                    }
                }
                catch
                {

                }
            }
            // The reader is closed only after the loop. An exception from ExecuteReader itself is
            // not caught here and reaches the caller.
            reader.Close();
            return groupList;
        }

        /// <summary>
        /// Runs the same query through LetstalkDb.Query and walks the returned rows by index.
        /// </summary>
        public ObservableCollection<GroupInfo> GetGroupListV2( bool hasName = false)
        {
            string sql = "SELECT C." + CONTACT_VALUE.chatGroupId + ", (SELECT " + GR_VALUE.name + " FROM " + TABLE_NAMES.gr + " WHERE " + GR_VALUE.chatGroupId + "= C." + CONTACT_VALUE.chatGroupId + " ORDER BY " + GR_VALUE.typeMessage + " DESC LIMIT 1) AS " + CHAT_QUERY_ALIAS.name
                + ", C." + CONTACT_VALUE.type + " "
                + "FROM " + TABLE_NAMES.contact + " C "
                + "WHERE (C." + CONTACT_VALUE.type + " = 400 OR C." + CONTACT_VALUE.type + " = 401) ";

            if (hasName)
            {
                sql += "AND " + CHAT_QUERY_ALIAS.name + " NOTNULL ";
            }

            ObservableCollection<GroupInfo> groupList = new ObservableCollection<GroupInfo>();
            Value[] parameters = new Value[]{
                            new Value.Integer(1),//(ChatReceiveType.SELECTED)
                        };
            LetstalkDb db = GetDBInstance();

            QueryResult result = db.Query(sql, parameters);

            for (int i = 0; i < result.rows.Length; i++)
            {
                Row row = result.rows[i];

                GroupInfo info = null;
                try
                {
                    // Each row becomes a dictionary keyed by column name, so the values can be
                    // looked up with the CONTACT_VALUE names.
                    Dictionary<string, Value> colDic = RowToDictionary(result.columns, row);
                    // A missing column (KeyNotFoundException) or a failed cast to long lands in
                    // the catch below, and that row is left out of the list.
                    long groupSeq = (long)GetValueData(colDic[CONTACT_VALUE.chatGroupId]);
                    info = DataManager.GetInstance().GetGroupInfoFromCache(groupSeq);
                    if (info == null)
                    {
                        info = GetGroupInfoFromDictionary(colDic);

                        // Unlike GetGroupList, the new object is cached under the groupSeq read
                        // from the row rather than under info.ID.
                        DataManager.GetInstance().SetGroupInfo(groupSeq, info);
                    }

                    if (info != null)
                    {
                        groupList.Add(info);
                    }
                }
                catch (Exception)
                {

                }
            }
            // Returns an empty collection when no contact rows match or every row failed.
            return groupList;
        }
        #endregion Contacts List
    }
}
