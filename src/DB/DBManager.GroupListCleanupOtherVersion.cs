 /*
  * Reads and cleans the local group and contact tables. Each public method picks between two
  * storage paths based on ConstantUtil.USE_LETSTALK_STORE: a SQLite connection from
  * CreateConnection, or the store from GetDBInstance, which takes ? placeholders with a
  * WelsaLin.Value array. Group listing runs one query that joins each group to its latest message
  * of a supported type, and returns GroupInfo objects taken from or added to the DataManager
  * cache. The delete and update methods act on rows whose IDs are not in a given keep list; they
  * set the shared isBusy flag while running and log failures instead of rethrowing them.
  */
 using LorraRex.DB.Data;
 using LorraRex.Net.Data;
 using LorraRex.Net.Data.Api;
 using LorraRex.Net.Data.Api.Users;
 using LorraRex.Util;
 using System;
 using System.Collections.Generic;
 using System.Collections.ObjectModel;
 using System.Data;
 using System.Data.SQLite;
 using System.Linq;
 using System.Text;

 namespace LorraRex.DB;

 internal partial class DBManager
 {
     /// <summary>
     /// Returns groups paired with their newest supported message. When relation is true, groups
     /// whose newest such message is missing or filtered out are dropped; when false, they are kept
     /// with null message columns.
     /// </summary>
     public ObservableCollection<GroupInfo> GetHaveMessageGroupList(bool relation = true)
     {
         // When the store flag is set, the whole call goes to the V2 path and no SQLite connection
         // is opened.
         if (ConstantUtil.USE_LETSTALK_STORE)
         {
             return GetHaveMessageGroupListV2(relation);
         }
         SQLiteConnection _dbConnection = CreateConnection(true);

         String query = "select g.ID, g.DEVICE_ID, g.REG_DATE, g.REG_ID,";
         query += " g.NAME, g.ICON, g.STATUS, g.IS_BLOCK, g.IS_VOIP,";
         query += " g.IS_GROUP, g.IS_READONLY, g.IS_LOCK, g.ENCRYPT_SECRET, g.ENCRYPT_STATUS, m.MSG_TEXT,";
         query += " m.SPREAD_TYPE, m.MESSAGE_TYPE, m.STATUS AS M_STATUS,";
         query += " m.IS_MY_MESSAGE, m.IS_READ, m.REG_DATE AS M_REG_DATE, m.REG_USER_ID, m.ENCRYPT_STATUS AS MSG_ENCRYPT_STATUS, u.multiple_logon from GROUPS g";
         // The only difference between the branches is the outer join kind. The t2 subquery picks
         // MAX(ID) per GROUP_ID among the types listed by DBSchema.GetSupportMessageTypes, so m
         // holds at most one message per group.
         if (relation)
         {
             query += " INNER JOIN (select t1.* from MESSAGES t1";
             query += " INNER JOIN (SELECT MAX(ID) AS ID FROM MESSAGES WHERE MESSAGE_TYPE IN ";
             query += DBSchema.GetSupportMessageTypes();
             query += " group by GROUP_ID) t2";
         }
         else
         {
             query += " LEFT JOIN (select t1.* from MESSAGES t1";
             query += " INNER JOIN (SELECT MAX(ID) AS ID FROM MESSAGES WHERE MESSAGE_TYPE IN ";
             query += DBSchema.GetSupportMessageTypes();
             query += " group by GROUP_ID) t2";
         }
         // The IS_HIDE test applies only to that newest message; older messages are never
         // considered. Example: group 5's newest supported message is 42 with IS_HIDE=1 and drafts
         // are shown, so the test needs 0. Group 5 then gets no m row and the inner join drops it.
         query += " ON t1.ID = t2.ID and t1.IS_HIDE=" + (ConstantUtil.GetShowDraft() ? 0 : 1) + ") m";
         // The USERS join is an outer join, so a message whose REG_USER_ID matches no user still
         // yields a row, with multiple_logon null.
         query += " ON g.ID = m.GROUP_ID LEFT OUTER JOIN USERS u	ON m.REG_USER_ID = u.ID";
         ObservableCollection<GroupInfo> groupList = new ObservableCollection<GroupInfo>();
         var com = new SQLiteCommand(_dbConnection);
         com.CommandText = query;
         //execute
         var r = com.ExecuteReader();

         while (r.Read())
         {
             // Each row is handled on its own; any exception is swallowed, so a bad row skips only
             // that group and the loop continues.
             try
             {
                 GroupInfo? groupOne = null;

                 long id = 0;
                 if (long.TryParse(r["ID"].ToString(), out id))
                 {
                     // A cached GroupInfo is returned as it is, and this row's columns are not
                     // applied to it; only cache misses are built from the reader and then stored.
                     groupOne = LorraRex.Data.DataManager.GetInstance().GetGroupInfoFromCache(id);
                     if (groupOne == null)
                     {
                         groupOne = GetGroupInfoFromReader(r);
                         LorraRex.Data.DataManager.GetInstance().SetGroupInfo(groupOne.ID, groupOne);
                     }
                 }
                 else
                 {
                     //group with blank id
                     groupOne = GetGroupInfoFromReader(r);
                     // When ID does not parse as a long, the object is built anyway and cached
                     // under whatever ID GetGroupInfoFromReader assigned.
                     LorraRex.Data.DataManager.GetInstance().SetGroupInfo(groupOne.ID, groupOne);
                 }

                 if (groupOne != null)
                 {
                     groupList.Add(groupOne);
                 }
             }
             catch
             {

             }
         }

         // The reader is closed before returning; the query result is fully read by this point.
         r.Close();

         return groupList;

     }
     public ObservableCollection<GroupInfo> GetHaveMessageGroupListV2(bool relation = true)
     {
         var groupList = new ObservableCollection<GroupInfo>();
         String query = "select g.ID, g.DEVICE_ID, g.REG_DATE, g.REG_ID,";
         query += " g.NAME, g.ICON, g.STATUS, g.IS_BLOCK, g.IS_VOIP,";
         query += " g.IS_GROUP, g.IS_READONLY, g.IS_LOCK, g.ENCRYPT_SECRET, g.ENCRYPT_STATUS, m.MSG_TEXT,";
         query += " m.SPREAD_TYPE, m.MESSAGE_TYPE, m.STATUS AS M_STATUS,";
         query += " m.IS_MY_MESSAGE, m.IS_READ, m.REG_DATE AS M_REG_DATE, m.REG_USER_ID, m.ENCRYPT_STATUS AS MSG_ENCRYPT_STATUS, u.multiple_logon from GROUPS g";
         if (relation)
         {
             query += " INNER JOIN (select t1.* from MESSAGES t1";
             query += " INNER JOIN (SELECT MAX(ID) AS ID FROM MESSAGES WHERE MESSAGE_TYPE IN ";
             query += DBSchema.GetSupportMessageTypes();
             query += " group by GROUP_ID) t2";
         }
         else
         {
             query += " LEFT JOIN (select t1.* from MESSAGES t1";
             query += " INNER JOIN (SELECT MAX(ID) AS ID FROM MESSAGES WHERE MESSAGE_TYPE IN ";
             query += DBSchema.GetSupportMessageTypes();
             query += " group by GROUP_ID) t2";
         }
         query += " ON t1.ID = t2.ID and t1.IS_HIDE=" + (ConstantUtil.GetShowDraft() ? 0 : 1) + ") m";
         query += " ON g.ID = m.GROUP_ID LEFT OUTER JOIN USERS u	ON m.REG_USER_ID = u.ID";

         // The query has no placeholders, so an empty value array is passed.
         var values = new WelsaLin.Value[0];
         var welsaLin = GetDBInstance();
         var queryResult = welsaLin.Query(query, values);

         for (var i = 0; i < queryResult.rows.Length; i++)
         {
             var row = queryResult.rows[i];
             GroupInfo? groupOne = null;
             try
             {
                 // Columns are looked up by name through the dictionary built from the result's
                 // column list.
                 var columns = RowToDictionary(queryResult.columns, row);
                 // This is an unboxing cast, so an ID value that is not a boxed long throws, and
                 // the catch below skips that row.
                 long id = (long)GetValueData(columns["ID"]);
                 groupOne = LorraRex.Data.DataManager.GetInstance().GetGroupInfoFromCache(id);
                 if (groupOne == null)
                 {
                     groupOne = GetGroupInfoFromDictionary(columns);
                     // Cache misses are built from the column dictionary and stored under the ID
                     // read from the row.
                     LorraRex.Data.DataManager.GetInstance().SetGroupInfo(id, groupOne);
                 }

                 if (groupOne != null)
                 {
                     groupList.Add(groupOne);
                 }
             }
             catch (Exception ex)
             {
             }

         }

         return groupList;
     }
     //delete not joined groups
     public void DeleteGroupsWithExceptList(List<long> exceptList)
     {
         if (ConstantUtil.USE_LETSTALK_STORE)
         {
             DeleteGroupsWithExceptLisV2(exceptList);
             return;
         }

         try
         {
             // isBusy stays true until the finally block, whether or not the delete succeeds.
             isBusy = true;


             SQLiteConnection _dbConnection = CreateConnection(true);

             using (var com = new SQLiteCommand(_dbConnection))
             {
                 string query = "DELETE FROM GROUPS ";
                 // With a null or empty list no WHERE clause is added, so every group is deleted.
                 // Example: [7, 9] gives "DELETE FROM GROUPS WHERE <ID field> NOT IN (@0,@1)".
                 if (exceptList != null && exceptList.Count > 0)
                 {
                     string[] tmpArray = exceptList.Select((id, idx) => $"@{idx}").ToArray();
                     query += $"WHERE {DBField.ID} NOT IN ({string.Join(",", tmpArray)})";
                 }
                 com.CommandText = query;
                 if (exceptList != null && exceptList.Count > 0)
                 {
                     for (int i = 0; i < exceptList.Count; i++)
                     {
                         // Parameter names follow list positions, matching the @idx names built
                         // into the query text.
                         com.Parameters.AddWithValue($"@{i}", exceptList[i]);
                     }
                 }
                 // The count of deleted rows is not returned or used.
                 int numberOfDeleted = com.ExecuteNonQuery();
             }
         }
         catch (Exception ex)
         {
             LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
         }
         finally
         {
             isBusy = false;
         }

     }
     //delete not joined groups
     public void DeleteGroupsWithExceptLisV2(List<long> exceptList)
     {
         try
         {
             isBusy = true;
             string query = "DELETE FROM GROUPS ";
             // exceptList is read without a null check, so a null list throws inside the try, is
             // logged, and deletes nothing.
             var values = new WelsaLin.Value[exceptList.Count];
             // An empty list leaves values empty and adds no WHERE clause, so every group is
             // deleted.
             if (exceptList.Count > 0)
             {
                 string parameter = "";
                for (int i = 0; i < exceptList.Count; i++)
                 {
                     values[i] = new WelsaLin.Value.Integer(exceptList[i]);
                     // Builds one ? per ID in order, so [7, 9] gives "NOT IN (?,?)" bound to
                     // Integer 7 and Integer 9.
                     parameter += i == 0 ? "?" : ",?";
                 }
                 query += $"WHERE {DBField.ID} NOT IN ({parameter})";
             }

             var welsaLin = GetDBInstance();
             // Execute runs the statement with the positional values; there is no result to read.
             welsaLin.Execute(query, values);

         }
         catch (Exception ex)
         {
             LogUtil.GetInstance().Debug(typeof(DBManager), "" + ex.Message);
         }
         finally
         {
             isBusy = false;
         }

     }
     //update not joined contact status and not blocked
     public void InitContactStatusAndBlock(List<string> exceptList)
     {
         if (ConstantUtil.USE_LETSTALK_STORE)
         {
             InitContactStatusAndBlockV2(exceptList);
             return;
         }

         try
         {
             isBusy = true;

             SQLiteConnection _dbConnection = CreateConnection(true);

             using (var com = new SQLiteCommand(_dbConnection))
             {
                 var query = new StringBuilder();
                 // Marks users as not joined (STATUS '-2') and clears any block. A null or empty
                 // keep list leaves no WHERE clause, so all users are updated.
                 query.Append("UPDATE USERS SET STATUS='-2', IS_BLOCK=0");
                 if (exceptList != null && exceptList.Count > 0)
                 {
                     query.Append(" WHERE ID NOT IN (");
                     for (int i = 0; i < exceptList.Count; i++)
                     {
                         // Each ID gets the name @i, which is appended to the IN list and bound as
                         // a parameter in the same step, keeping the text and parameters aligned.
                         string parameterName = "@" + i;
                         if (i > 0) query.Append(",");
                         query.Append(parameterName);
                         com.Parameters.AddWithValue(parameterName, exceptList[i]);
                     }
                     query.Append(")");
                 }

                 com.CommandText = query.ToString();

                 int numberOfUpdated = com.ExecuteNonQuery(); //execute non query in all query
             }
         }
         catch (Exception ex)
         {
             LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
         }
         finally
         {
             isBusy = false;
         }

     }
     //update not joined contact status and not blocked
     public void InitContactStatusAndBlockV2(List<string> exceptList)
     {

         // Unlike the SQLite path, a null or empty list returns here without updating any user.
         if (exceptList == null || exceptList.Count == 0)
         {
             return;
         }

         try
         {
             isBusy = true;
             string query = "UPDATE USERS SET STATUS='-2', IS_BLOCK=0";
             var values = new WelsaLin.Value[exceptList.Count];
             string parameter = "";
             for (int i = 0; i < exceptList.Count; i++)
             {
                 values[i] = new WelsaLin.Value.Text(exceptList[i]);
                 // IDs are bound as Text values, one ? per entry, so ["a", "b"] gives "WHERE ID
                 // NOT IN (?,?)".
                 parameter += i == 0 ? "?" : ",?";
             }
             query += $" WHERE ID NOT IN ({parameter})";

             var welsaLin = GetDBInstance();
             welsaLin.Execute(query, values); //execute non query in all query
         }
         catch (Exception ex)
         {
             // Only the exception message is logged, not the stack trace.
             LogUtil.GetInstance().Debug(typeof(DBManager), "" + ex.Message);
         }
         finally
         {
             isBusy = false;
         }

     }
 }
