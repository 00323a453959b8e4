/*
 * Reads and writes enterprise members and chat metadata, and searches group messages by text.
 * Member reads, adds and deletes check ConstantUtil.USE_LETSTALK_STORE. When it is set they use
 * the LetstalkDb from GetDBInstance with positional @paramN bindings and read rows through
 * RowToDictionary; otherwise they use SQLiteCommand and SQLiteDataReader on
 * CreateConnection(true). The enterprise_member table is mapped into either full Contact objects
 * or lighter CompoundContact entries, whose photo key is expanded into a thumbnail file path. The
 * two reset methods recompute a chat's or group's last message after deletions, and they keep the
 * database row, the DataManager cache and the in-memory object in step.
 */
using System.Text.Json;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.IO;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Util;
using System.Net.WebSockets;
using LorraRex.Handler;
using LorraRex.Http.Response;
using System.Windows.Controls;
using LorraRex.Logic;
using WelsaLin;
#pragma warning disable CA1416

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Group Message Text 검색
        /// </summary>
        /// <param name="searchText"></param>
        public List<GroupMessage> SearchTextGroupMessageV2(String searchText)
        {
            // The search returns an empty list when no group message matches.
            List<GroupMessage> retGroupMessageList = new List<GroupMessage>();

            // Construct the SQL query with pagination    
            string query = $@"
                SELECT 
                    gm.{DB_Constants.COL_id},
                    gm.{DB_Constants.COL_group_member_db_id},
                    gm.{DB_Constants.COL_type},
                    gm.{DB_Constants.COL_keyword},
                    gm.{DB_Constants.COL_content},
                    gm.{DB_Constants.COL_response_content},
                    gm.{DB_Constants.COL_file_key},
                    gm.{DB_Constants.COL_file_name},
                    gm.{DB_Constants.COL_unread_count},
                    gm.{DB_Constants.COL_status},
                    gm.{DB_Constants.COL_error_code},
                    gm.{DB_Constants.COL_notif_id},
                    gm.{DB_Constants.COL_created_time},
                    gm.{DB_Constants.COL_obsolete_server_time}
                FROM {DB_Constants.TABLE_group_message} gm
                WHERE gm.{DB_Constants.COL_content} LIKE '%' || @param3 || '%' 
                    OR gm.{DB_Constants.COL_file_name} LIKE '%' || @param3 || '%'
                ORDER BY gm.{DB_Constants.COL_obsolete_server_time} DESC
                LIMIT @param0
                OFFSET @param1
            ";
            // Values bind by position to @param0..@param3. LIMIT -1 means no row limit in SQLite,
            // OFFSET 0 starts at the first row, index 2 is not referenced by the query, and index
            // 3 carries the search text used in both LIKE tests. The '%' on each side turns each
            // test into a substring match on content or file name, and results come newest server
            // time first.
            Value[] parameters = new Value[]
            {
                new Value.Integer(-1),
                new Value.Integer(0),
                new Value.Integer(0),
                new Value.Text(searchText)
            };

            
            // Here GetDBInstance is used as the LetstalkDb that runs the query.
            LetstalkDb letstalkDb = GetDBInstance();
            QueryResult queryResult = letstalkDb.Query(query, parameters);
            
            for (int row_i = 0; row_i < queryResult.rows.Length; row_i++)
            {
                // Each row is keyed by column name so that GetGroupMessageFromDictionary can read
                // fields by name rather than by position.
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[row_i]);
                GroupMessage groupMessage = GetGroupMessageFromDictionary(row);
                retGroupMessageList.Add(groupMessage);
            }

            return retGroupMessageList;
        }

        /// <summary>
        /// Replaces the contents of fList with one Contact per enterprise_member row.
        /// </summary>
        public void GetEnterpriseMemberList(ref List<Contact> fList)
        {
            if (ConstantUtil.USE_LETSTALK_STORE) {
                GetEnterpriseMemberListV2(ref fList);
            } else {
                // Clearing first means the list ends up holding only table rows. An empty table
                // leaves it empty.
                fList.Clear();
                SQLiteConnection dbConn = CreateConnection(true);
                string query_string = $"SELECT user_name, display_name, photo_key, have_key FROM enterprise_member";
                SQLiteCommand query = new SQLiteCommand(dbConn);
                query.CommandText = query_string;

                SQLiteDataReader ret_val = query.ExecuteReader();
                while (ret_val.Read())
                {
                    string account = ret_val["user_name"].ToString();
                    string memo = ret_val["display_name"].ToString();
                    string photo_path = ret_val["photo_key"].ToString();
                    bool is_emp = int.Parse(ret_val["have_key"].ToString()) == 1;

                    // display_name fills both the memo and the real-name slots, and photo_key is
                    // passed as it is stored. The remaining fields take fixed defaults, with the
                    // bubble color taken from DataManager.
                    fList.Add(new Contact(
                        0,// int id,
                        account,
                        "",// string email,
                        memo,
                        "",// string phone,
                        false,// bool is_favorite,
                        false,// bool is_hide,
                        "",// string note,
                        "",// string homepage,
                        false,// bool is_deleted,
                        "",// string group_name,
                        memo,// string real_name,
                        photo_path,// string photo_name,
                        0,// int unread_count,
                        false,// bool is_want_noti,
                        false,// bool is_want_unread_count,
                        false,// bool is_want_message_preview,
                        0,// long noti_preview_time,
                        0,// int noti_preview_time_minute,
                        false,// bool IsTyping,
                        "",// string SearchText,
                        0,// long last_access_time,
                        0,// long recent_time
                        DataManager.GetInstance().GetTextBubbleColor(),
                        false,// bool is_out
                        "", //string out_list
                        0,  // int out_list_index
                        -1, //   default value for unknown
                        0,
                        0,
                        0,
                        0
                        ));
                }
            }
        }

        /// <summary>
        /// 엔터프라이즈 멤버 리스트 조회(V2)
        /// </summary>
        /// <param name="fList"></param>
        public void GetEnterpriseMemberListV2(ref List<Contact> fList)
        {
            // V2 read of the same four columns, this time through LetstalkDb. The parameter array
            // is empty because the query has no placeholders.
            fList.Clear();
            
            string query_string = $"SELECT user_name, display_name, photo_key, have_key FROM enterprise_member";
            Value[] parameters = new Value[] { };

            LetstalkDb letstalkDb = GetDBInstance();
            QueryResult queryResult = letstalkDb.Query(query_string, parameters);

            for (int row_i = 0; row_i < queryResult.rows.Length; row_i++)
            {
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[row_i]);

                // The DB_Constants keys must name the columns selected above, because the
                // dictionary indexer throws when a key is missing.
                string account = GetStringValue(row[DB_Constants.COL_user_name]);
                string memo = GetStringValue(row[DB_Constants.COL_display_name]);
                string photo_path = GetStringValue(row[DB_Constants.COL_photo_key]);
                bool is_emp = GetIntValue(row[DB_Constants.COL_have_key]) == 1;

                fList.Add(new Contact(
                    0,// int id,
                    account,
                    "",// string email,
                    memo,
                    "",// string phone,
                    false,// bool is_favorite,
                    false,// bool is_hide,
                    "",// string note,
                    "",// string homepage,
                    false,// bool is_deleted,
                    "",// string group_name,
                    memo,// string real_name,
                    photo_path,// string photo_name,
                    0,// int unread_count,
                    false,// bool is_want_noti,
                    false,// bool is_want_unread_count,
                    false,// bool is_want_message_preview,
                    0,// long noti_preview_time,
                    0,// int noti_preview_time_minute,
                    false,// bool IsTyping,
                    "",// string SearchText,
                    0,// long last_access_time,
                    0,// long recent_time
                    DataManager.GetInstance().GetTextBubbleColor(),
                    false,// bool is_out
                    "", //string out_list
                    0,  // int out_list_index
                    -1, //   default value for unknown
                    0,
                    0,
                    0,
                    0));
            }
        }

        /// <summary>
        /// Fills fList with one CompoundContact per member row, typed as EMP. Unlike the Contact
        /// version, it turns a non-empty photo key into a full thumbnail path.
        /// </summary>
        public void GetEnterpriseMemberList(ref List<CompoundContact> fList)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                GetEnterpriseMemberListV2(ref fList);
            }
            else
            {
                fList.Clear();
                SQLiteConnection dbConn = CreateConnection(true);
                string query_string = $"SELECT user_name, display_name, photo_key, have_key FROM enterprise_member";
                SQLiteCommand query = new SQLiteCommand(dbConn);
                query.CommandText = query_string;

                SQLiteDataReader ret_val = query.ExecuteReader();
                while (ret_val.Read())
                {
                    string account = ret_val["user_name"].ToString();
                    string memo = ret_val["display_name"].ToString();
                    string photo_name = ret_val["photo_key"].ToString();
                    bool is_emp = int.Parse(ret_val["have_key"].ToString()) == 1;
                    // An empty photo key stays an empty string, which keeps "no photo" separate
                    // from a path.
                    if (photo_name != "")
                    {
                        // The path is the data folder, then FOLDER_EMP_PHOTO, then the account.
                        // For account "kim" and key "abc", the result is that folder joined with
                        // "abc" followed by THUMBNAIL_EXT.
                        string emp_photo_path = DataManager.GetInstance().GetFolder() + DB_Constants.FOLDER_EMP_PHOTO + account;
                        photo_name = Path.Combine(emp_photo_path, photo_name + DB_Constants.THUMBNAIL_EXT);
                    }

                    // The constructor receives an empty fourth argument, 0 as the fifth, and the
                    // EMP contact type as an int.
                    fList.Add(new CompoundContact(
                        account,
                        memo,
                        photo_name,
                        "",
                        0,
                        (int)Constants.CONTACT_TYPE.EMP));
                }
            }
        }

        /// <summary>
        /// Enterprise Member 조회(V2)
        /// </summary>
        /// <param name="fList"></param>
        public void GetEnterpriseMemberListV2(ref List<CompoundContact> fList)
        {
            // V2 counterpart of the CompoundContact list. It applies the same photo expansion to
            // rows read through LetstalkDb.
            fList.Clear();

            string query_string = $"SELECT user_name, display_name, photo_key, have_key FROM enterprise_member";
            Value[] parameters = new Value[] { };

            LetstalkDb letstalkDb = GetDBInstance();
            QueryResult queryResult = letstalkDb.Query(query_string, parameters);

            for (int row_i = 0; row_i < queryResult.rows.Length; row_i++)
            {
                Dictionary<string, Value> row = RowToDictionary(queryResult.columns, queryResult.rows[row_i]);

                string account = GetStringValue(row[DB_Constants.COL_user_name]);
                string memo = GetStringValue(row[DB_Constants.COL_display_name]);
                string photo_name = GetStringValue(row[DB_Constants.COL_photo_key]);
                bool is_emp = GetIntValue(row[DB_Constants.COL_have_key]) == 1;

                // As in the SQLite branch, only a non-empty photo key is expanded into a thumbnail
                // path.
                if (photo_name != "")
                {
                    string emp_photo_path = DataManager.GetInstance().GetFolder() + DB_Constants.FOLDER_EMP_PHOTO + account;
                    photo_name = Path.Combine(emp_photo_path, photo_name + DB_Constants.THUMBNAIL_EXT);
                }

                fList.Add(new CompoundContact(
                    account,
                    memo,
                    photo_name,
                    "",
                    0,
                    (int)Constants.CONTACT_TYPE.EMP));
            }
        }

        /// <summary>
        /// 엔터프라이즈 멤버 등록
        /// </summary>
        /// <param name="user_name"></param>
        /// <param name="display_name"></param>
        /// <param name="photo_key"></param>
        /// <param name="have_key"></param>
        public void AddEnterpriseMember(string user_name, string display_name, string photo_key, bool have_key)
        {
            // Inserts one enterprise member, routing to AddEnterpriseMemberV2 when the store flag
            // is set.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                AddEnterpriseMemberV2(user_name, display_name, photo_key, have_key);
            }
            else
            {
                try
                {
                    // isBusy stays true for the duration of the insert and is cleared in finally
                    // whatever the outcome.
                    isBusy = true;

                    SQLiteConnection dbConn = CreateConnection(true);
                    SQLiteCommand cmd = new SQLiteCommand(dbConn);
                    string query_string = $"INSERT INTO enterprise_member(user_name, display_name, photo_key, have_key) VALUES(@user_name, @display_name, @photo_key, @have_key)";
                    SQLiteCommand query = new SQLiteCommand(dbConn);
                    query.CommandText = query_string;
                    query.Parameters.AddWithValue("user_name", user_name);
                    query.Parameters.AddWithValue("display_name", display_name);
                    query.Parameters.AddWithValue("photo_key", photo_key);
                    // have_key is stored as 1 or 0. The list readers treat only the value 1 as
                    // true.
                    query.Parameters.AddWithValue("have_key", have_key ? 1 : 0);
                    query.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // A failed insert is logged with its stack trace and not rethrown, so the
                    // caller sees no error.
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }

        }

        /// <summary>
        /// 엔터프라이즈 멤버 등록(V2)
        /// </summary>
        /// <param name="user_name"></param>
        /// <param name="display_name"></param>
        /// <param name="photo_key"></param>
        /// <param name="have_key"></param>
        public void AddEnterpriseMemberV2(string user_name, string display_name, string photo_key, bool have_key)
        {
            try
            {
                isBusy = true;

                string query_string = $"INSERT INTO enterprise_member(user_name, display_name, photo_key, have_key) VALUES(@param0, @param1, @param2, @param3)";
                // The array order follows @param0..@param3: user name, display name, photo key,
                // then have_key as 1 or 0.
                Value[] parameters = new Value[] { 
                    new Value.Text(user_name),
                    new Value.Text(display_name),
                    new Value.Text(photo_key),
                    new Value.Integer(have_key ? 1 : 0)
                };

                LetstalkDb letstalkDb = GetDBInstance();
                letstalkDb.Execute(query_string, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), $"Add Enterprise Member Error: {ex.Message}");
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Removes every enterprise_member row with this user_name. No match removes nothing.
        /// </summary>
        public void DeleteEnterpriseMember(string user_name)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                DeleteEnterpriseMemberV2(user_name);
            }
            else
            {
                SQLiteConnection dbConn = CreateConnection(true);
                try
                {
                    isBusy = true;
                    SQLiteCommand cmd = new SQLiteCommand(dbConn);
                    cmd.CommandText = $"DELETE FROM enterprise_member WHERE user_name=@user_name";
                    cmd.Parameters.AddWithValue("user_name", user_name);
                    cmd.ExecuteNonQuery();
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
        }

        /// <summary>
        /// V2 delete. An error is logged with its message only and then swallowed.
        /// </summary>
        public void DeleteEnterpriseMemberV2(string user_name)
        {
            try
            {
                isBusy = true;

                string query_string = $"DELETE FROM enterprise_member WHERE user_name = @param0";
                Value[] parameters = new Value[] {
                   new Value.Text(user_name),
                };

                LetstalkDb letstalkDb = GetDBInstance();
                letstalkDb.Execute(query_string, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), $"Delete Enterprise Member Error: {ex.Message}");
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// 마지막 메시지 정보 갱신<br />
        /// 챗팅 메세지 삭제시 호출
        /// </summary>
        /// <param name="account"></param>
        public void ResetLastMessage(String account)
        {
            // The chat room for the account supplies the ID that is used both to look up the
            // newest remaining message and to update the room.
            ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(account);

            Message last_message = GetLastMessage(chatRoom.ID);
            // A null result means the room has no messages left. The stored last-message id and
            // time become -1, the cache entry is cleared, and LastMsgID matches.
            if (last_message == null)
            {
                UpdateChatRoomLastMessage(chatRoom.ID, -1, -1);
                DataManager.GetInstance().SetLastMessage(chatRoom.ID, null);

                chatRoom.LastMsgID = -1;
            }
            else
            {
                // The database row is written first, then the DataManager cache, then the room
                // object, so all three point at the same message id.
                UpdateChatRoomLastMessage(chatRoom.ID, last_message.ID, last_message.ServerTime);
                DataManager.GetInstance().SetLastMessage(chatRoom.ID, last_message);

                chatRoom.LastMsgID = last_message.ID;
            }
        }

        /// <summary>
        /// 마지막 메시지 정보 갱신<br />
        /// 챗팅 메세지 삭제시 호출
        /// </summary>
        /// <param name="groupID"></param>
        public void ResetGroupLastMessage(long groupID)
        {
            // Same recomputation for a group: the newest remaining group message becomes the
            // group's last message, or -1 is stored when none remains.
            GroupMessage last_message = GetLastGroupMessage(groupID);

            if (last_message == null)
            {
                UpdateGroupLastMessageID(groupID, -1, -1);
                DataManager.GetInstance().SetGroupLastMessage(groupID, null);
                // This expects DataManager to hold info for groupID, because the returned object
                // is dereferenced directly.
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupID);
                groupInfo.LastMsgID = -1;
            }
            else
            {
                UpdateGroupLastMessageID(groupID, last_message.ID, last_message.ServerTime);
                DataManager.GetInstance().SetGroupLastMessage(groupID, last_message);

                // The in-memory group info is updated last, after the database and cache hold the
                // new message id.
                GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupID);
                groupInfo.LastMsgID = last_message.ID;
            }
        }
    }
}
