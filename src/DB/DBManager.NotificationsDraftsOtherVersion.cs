/*
 * Reads and writes notification rows and the per-room wallpaper and draft columns of the chat room
 * tables. Each method without a V2 suffix first checks ConstantUtil.USE_TALLERA_STORE. When it is
 * set, the call goes to the matching V2 method, which binds positional WelsaLin.Value parameters
 * and runs the statement on the TalleraDb from GetDBInstance. Otherwise the method opens a
 * connection with CreateConnection(true) and runs a SQLiteCommand with named parameters. V2
 * methods set the shared isBusy flag for the length of the statement; the SQLiteCommand paths in
 * this file leave it alone. Every method catches its own exceptions: V2 methods log them, while
 * the SQLiteCommand paths drop them, so callers never learn that a write failed.
 */
using CefSharp;
using LorraRex.Model;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Data.SQLite;
using System.Linq;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Writes 0 into both is_read and status of the notification_room_msg row whose id matches.
        /// The three values are bound in placeholder order: the two zeros go to is_read and status,
        /// and id goes to the where clause. An id with no row changes nothing and raises no error.
        /// </summary>
        public void UpdateNotificationMsgReadV2(long id)
        {
            try
            {
                // The flag is set before the statement runs and reset in finally, so it is cleared
                // even when Execute throws.
                isBusy = true;
                string sql = "UPDATE notification_room_msg set is_read = ? , status =? where id = ?";
                {
                    WelsaLin.Value[] @params = new WelsaLin.Value[3] {
                       new WelsaLin.Value.Integer(0),
                       new WelsaLin.Value.Integer(0),
                       new WelsaLin.Value.Integer(id)
                    };

                    WelsaLin.TalleraDb db = GetDBInstance();
                    db.Execute(sql, @params);
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SQL失敗:" + e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Returns the is_read value of the first notification_room_msg row whose setting_key
        /// equals SettingKeys.NotificationReadTime. When no row matches, or on any exception such
        /// as a failed connection, it returns false, and on this path nothing is logged.
        /// Convert.ToBoolean treats any nonzero integer as true, so a stored 2 reads as true here,
        /// while the V2 path counts only exactly 1.
        /// </summary>
        public bool NotificationUnreadStatus()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return NotificationUnreadStatusV2();
            }
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand Cmd = new SQLiteCommand(conn))
                {
                    string sql = "SELECT is_read FROM notification_room_msg WHERE setting_key = @key;";

                    Cmd.CommandText = sql;
                    Cmd.Parameters.AddWithValue("@key", SettingKeys.NotificationReadTime);
                    using (SQLiteDataReader dr = Cmd.ExecuteReader())
                    {
                        // Only the first row is read; later rows with the same key are ignored.
                        if (dr.HasRows)
                        {
                            dr.Read();
                            return Convert.ToBoolean(dr["is_read"]);
                        }
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }
        }


        /// <summary>
        /// Starts from false and overwrites it only when the query returns a row, so an empty
        /// result and a logged exception both come back as false.
        /// </summary>
        public bool NotificationUnreadStatusV2()
        {
            bool isread = false;
            try
            {
                {
                    string query = "select is_read from notification_room_msg where setting_key = ?";
                    {
                        WelsaLin.Value[] @params = new WelsaLin.Value[1] {
                            new WelsaLin.Value.Text(SettingKeys.NotificationReadTime)
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        WelsaLin.QueryResult queryresult = db.Query(query, @params);

                        if (queryresult.rows.Length != 0)
                        {
                            // Only a value equal to 1 counts as read. A 0, a 2 or any other value
                            // GetIntValue returns maps to false.
                            isread = (GetIntValue(queryresult.rows[0].values[0]) == 1) ? true : false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SQL失敗:" + e.Message);
            }
            return isread;
        }

        /// <summary>
        /// notification 3週間前のものを自動ディリート
        /// </summary>
        public void DeleteOverdueNotification()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteOverdueNotificationV2();
                return;
            }
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand Cmd = new SQLiteCommand(conn))
                {
                    string sql = "DELETE FROM notification_room_msg WHERE noti_status = @noti_status;";
                    Cmd.CommandText = sql;
                    // The cutoff is local midnight 21 days back: a call at 15:30 local drops the
                    // time part and lands on 00:00 of the day three weeks earlier. That local
                    // instant is then converted to UTC and counted in milliseconds from the Unix
                    // epoch. In a UTC+9 zone, for example, local midnight is 15:00 UTC of the
                    // previous day.
                    DateTime dateTime = DateTime.Now.AddDays(-21);
                    DateTime time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, 0);
                    // The delete matches rows whose noti_status equals this millisecond count
                    // exactly. TotalMilliseconds is a double and is bound as one here.
                    Cmd.Parameters.AddWithValue("@noti_status", time.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
                    int rowAffected = Cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
            }
        }


        public void DeleteOverdueNotificationV2()
        {
            try
            {
                isBusy = true;
                string sql = "DELETE FROM notification_room_msg WHERE noti_status = ?";
                {
                    DateTime dateTime = DateTime.Now.AddDays(-21);
                    DateTime time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, 0);
                    // Same cutoff as the SQLite path. Convert.ToInt64 turns the double into a long
                    // so it can be bound as WelsaLin.Value.Integer, and because the value is
                    // aligned to a whole hour there is no fractional part to lose.
                    long value = Convert.ToInt64(time.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);

                    WelsaLin.Value[] @params = new WelsaLin.Value[1] {
                       new WelsaLin.Value.Integer(value)
                    };
                    WelsaLin.TalleraDb db = GetDBInstance();
                    db.Execute(sql, @params);
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SQL失敗:" + e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Removes every row of notification_room_msg with no filter. On the SQLite path the
        /// affected-row count is read and not used.
        /// </summary>
        public void DeleteAllNotificationMsg()
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteAllNotificationMsgV2();
                return;
            }
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand Cmd = new SQLiteCommand(conn))
                {
                    string sql = "DELETE FROM notification_room_msg";
                    Cmd.CommandText = sql;
                    int rowAffected = Cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
            }
        }

        public void DeleteAllNotificationMsgV2()
        {
            try
            {
                isBusy = true;
                string sql = "DELETE FROM notification_room_msg";
                {
                    // The statement has no placeholders, so Execute gets an empty parameter array.
                    WelsaLin.Value[] @params = { };
                    WelsaLin.TalleraDb db = GetDBInstance();
                    db.Execute(sql, @params);
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SQL失敗:" + e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }
    

        /// <summary>
        /// チャットルームの壁紙を更新する
        /// </summary>
        public void UpdateChatRoomBackground(int roomType, String id, String path)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateChatRoomBackgroundV2(roomType, id, path);
                return;
            }
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand Cmd = new SQLiteCommand(conn))
                {
                    // Both parameters are added before the branch because both statements use the
                    // same names; only CommandText depends on roomType.
                    Cmd.Parameters.AddWithValue("@background", path);
                    Cmd.Parameters.AddWithValue("@roomId", id);

                    // A roomType of 0 selects the one-to-one client_room table, and every other
                    // value, negative ones included, selects client_group_room.
                    if (roomType == 0)
                    {
                        Cmd.CommandText = "UPDATE client_room set background = @background where room_id = @roomId";
                    }
                    else
                    {
                        Cmd.CommandText = "UPDATE client_group_room set background = @background where room_id = @roomId";
                    }
                    Cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
            }
            finally
            {
            }
        }
        
        /// <summary>
        /// Binds path and then id to match the placeholder order: background first, then room_id. A
        /// room id with no row updates nothing.
        /// </summary>
        public void UpdateChatRoomBackgroundV2(int roomType, String id, String path)
        {
            try
            {
                isBusy = true;
                if (roomType == 0)
                {
                    string sql = "UPDATE client_room set background = ? where room_id = ?";
                    {
                        WelsaLin.Value[] @params =
                        {
                            new WelsaLin.Value.Text(path),
                            new WelsaLin.Value.Text(id)
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        db.Execute(sql, @params);
                    }
                }
                else
                {
                    string sql = "UPDATE client_group_room set background = ? where room_id = ?";
                    {
                        WelsaLin.Value[] @params =
                        {
                            new WelsaLin.Value.Text(path),
                            new WelsaLin.Value.Integer(CommonUtil.ParseToInt(id, 0))
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        db.Execute(sql, @params);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SQL失敗:" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// チャット入力バックアップ保存
        /// </summary>
        public void UpdateChatRoomInputText(int isGroup, long id, string inputText, long draftTime)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateChatRoomInputTextV2(isGroup, id, inputText, draftTime);
                return;
            }
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand Cmd = new SQLiteCommand(conn))
                {
                    // All three parameters serve both statements, so only the table name differs
                    // between branches. An isGroup of 0 means client_room, and any other value
                    // means client_group_room.
                    Cmd.Parameters.AddWithValue("@draft_text", inputText);
                    Cmd.Parameters.AddWithValue("@draft_time", draftTime);
                    Cmd.Parameters.AddWithValue("@room_id", id);
                    if (isGroup == 0)
                    {
                        Cmd.CommandText = "UPDATE client_room set draft_text = @draft_text , draft_time = @draft_time where room_id = @room_id;";
                    }
                    else
                    {
                        Cmd.CommandText = "UPDATE client_group_room set draft_text = @draft_text , draft_time = @draft_time where room_id = @room_id;";
                    }
                    Cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
            }
        }
        
        /// <summary>
        /// Values are bound as text, time and room id, matching draft_text, draft_time and the
        /// where clause. The two branches differ only in the table name.
        /// </summary>
        public void UpdateChatRoomInputTextV2(int isGroup, long id, string inputText, long draftTime)
        {
            try
            {
                isBusy = true;
                if (isGroup == 0)
                {
                    string sql = "UPDATE client_room set draft_text = ? , draft_time = ? where room_id = ?";
                    {
                        WelsaLin.Value[] @params =
                        {
                            new WelsaLin.Value.Text(inputText),
                            new WelsaLin.Value.Integer(draftTime),
                            new WelsaLin.Value.Integer(id)
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        db.Execute(sql, @params);
                    }
                }
                else
                {
                    string sql = "UPDATE client_group_room set draft_text = ? , draft_time = ? where room_id = ?";
                    {
                        WelsaLin.Value[] @params =
                        {
                            new WelsaLin.Value.Text(inputText),
                            new WelsaLin.Value.Integer(draftTime),
                            new WelsaLin.Value.Integer(id)
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        db.Execute(sql, @params);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SQL失敗:" + e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Sets only draft_time and leaves draft_text as it is, for the table chosen by isGroup in
        /// the same way as UpdateChatRoomInputText.
        /// </summary>
        public void UpdateChatRoomDraftTime(int isGroup, long id, long draftTime)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateChatRoomDraftTimeV2(isGroup, id, draftTime);
                return;
            }
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand Cmd = new SQLiteCommand(conn))
                {
                    // The placeholder is named @draft_text but carries draftTime, and both
                    // statements assign it to draft_time. Renaming it therefore means changing the
                    // parameter line and both command texts together.
                    Cmd.Parameters.AddWithValue("@draft_text", draftTime);
                    Cmd.Parameters.AddWithValue("@room_id", id);
                    if (isGroup == 0)
                    {
                        Cmd.CommandText = "UPDATE client_room set draft_time = @draft_text where room_id = @room_id;";
                    }
                    else
                    {
                        Cmd.CommandText = "UPDATE client_group_room set draft_time = @draft_text where room_id = @room_id;";
                    }
                    Cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
            }
        }
        
        /// <summary>
        /// Binds draftTime and then id. A room id with no matching row updates nothing and raises
        /// no error; failures log only the exception message.
        /// </summary>
        public void UpdateChatRoomDraftTimeV2(int isGroup, long id, long draftTime)
        {
            try
            {
                isBusy = true;
                if (isGroup == 0)
                {
                    string sql = "UPDATE client_room set draft_time = ? where room_id = ?";
                    {
                        WelsaLin.Value[] @params =
                        {
                            new WelsaLin.Value.Integer(draftTime),
                            new WelsaLin.Value.Integer(id)
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        db.Execute(sql, @params);
                    }
                }
                else
                {
                    string sql = "UPDATE client_group_room set draft_time = ? where room_id = ?";
                    {
                        WelsaLin.Value[] @params =
                        {
                            new WelsaLin.Value.Integer(draftTime),
                            new WelsaLin.Value.Integer(id)
                        };
                        WelsaLin.TalleraDb db = GetDBInstance();
                        db.Execute(sql, @params);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SQL失敗:" + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
    }
}
