/*
 * Writes contact rows in contact_table. One method sets a contact's friend flags. AddContact
 * inserts or replaces a whole row filled with defaults, but refuses the logged-in account itself.
 * It picks the SQLiteCommand path or the WelsaLin TalleraDb path (AddContactV2) by
 * ConstantUtil.USE_TALLERA_STORE, and both paths read the row back with GetContactByAccountName.
 * Each write raises the shared isBusy flag and clears it in finally; exceptions are logged and
 * swallowed, so a failure shows only as a null result or a row left as it was.
 */
using System;
using System.Data.SQLite;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Sets friend and request to the same value: true writes 1 and 1, false writes 0 and 0.
        /// Only rows whose account matches are touched, and no match is not treated as an error.
        /// </summary>
        public void UpdateContactFriendV2(string accountName, bool friend)
        {
            int friend_value = friend ? 1 : 0;
            int request_value = friend_value == 1 ? 1 : 0;
            SQLiteConnection m_dbConn = this.CreateConnection(true);

            try
            {
                isBusy = true;
                string sql = "UPDATE contact_table SET friend=@friend, request=@request WHERE account=@account";
                // The values are listed in the order their placeholders appear in the SQL: friend,
                // request, account.
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(friend_value),
                    new WelsaLin.Value.Integer(request_value),
                    new WelsaLin.Value.Text(accountName)
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                Util.LogUtil.GetInstance().Debug(typeof(DBManager), "Exception occurred: " + e.StackTrace + " : " + e.Message);
            }
            finally { isBusy = false; }
        }

        /// <summary>
        /// Returns the stored contact, or null for the user's own account, on an exception, or when
        /// nothing was written.
        /// </summary>
        public DB.Data.Contact AddContact(string accountName, string displayName, int status, bool block, bool favorite, long userId, string photoKey, string remark)
        {

            // Adding the logged-in account as its own contact is refused before any database work.
            if (accountName == LorraRex.Data.DataManager.GetInstance().GetAccount())
            {
                Util.LogUtil.GetInstance().DebugWithStackTrace(typeof(DBManager), "동일 로그인을 추가할수 없습니다.");
                return null;
            }
            else
            {
                // Tallera Store 이용하지 않는경우
                if(Util.ConstantUtil.USE_TALLERA_STORE == false)
                {
                    // 구버젼
                    DB.Data.Contact c = null;

                    try
                    {
                        // A contact counts as a friend only when status is exactly 1; for example,
                        // status 2 stores friend 0 while status itself is stored as 2.
                        int friend = status == 1 ? 1 : 0;
                        int blockInt = block ? 1 : 0;
                        isBusy = true;
                        SQLiteConnection m_dbConn = this.CreateConnection(true);
                        // Without a column list, the VALUES order must match the table's column
                        // order. The parameters are named, so the order of the AddWithValue calls
                        // below does not matter.
                        string sql = "INSERT OR REPLACE INTO contact_table VALUES(@account, @name, @image_url, @message, @status, @emoticon, @music, @is_favorite, @friend, @defalt_language, @translator_language, " +
                            "@push_enable, @enter_to_translation, @enter_to_send, @force_translation_open, @rection, @keep_spoken_language, @trace_count, @status_disable, @block, @contact_type, @link, @user_id, @qr_as_userinfo, @remark, @info_count, @chat_room_enter, @is_banbul, @is_mirror)";
                        SQLiteCommand cmd = new SQLiteCommand(m_dbConn);
                        cmd.CommandText = sql;
                        cmd.Parameters.AddWithValue("@account", accountName);
                        cmd.Parameters.AddWithValue("@name", displayName);
                        cmd.Parameters.AddWithValue("@image_url", "");
                        cmd.Parameters.AddWithValue("@is_favorite", favorite);
                        cmd.Parameters.AddWithValue("@friend", friend);
                        cmd.Parameters.AddWithValue("@message", "");
                        cmd.Parameters.AddWithValue("@music", "");
                        cmd.Parameters.AddWithValue("@emoticon", "");
                        cmd.Parameters.AddWithValue("@defalt_language", "");
                        cmd.Parameters.AddWithValue("@translator_language", "");
                        cmd.Parameters.AddWithValue("@push_enable", 0);
                        cmd.Parameters.AddWithValue("@enter_to_translation", 0);
                        cmd.Parameters.AddWithValue("@enter_to_send", 0);
                        cmd.Parameters.AddWithValue("@force_translation_open", 0);
                        cmd.Parameters.AddWithValue("@rection", 0);
                        cmd.Parameters.AddWithValue("@keep_spoken_language", 0);
                        cmd.Parameters.AddWithValue("@trace_count", 0);
                        cmd.Parameters.AddWithValue("@status", status);
                        cmd.Parameters.AddWithValue("@block", blockInt);
                        cmd.Parameters.AddWithValue("@contact_type", "");
                        cmd.Parameters.AddWithValue("@info_count", 0);
                        cmd.Parameters.AddWithValue("@user_id", userId);
                        cmd.Parameters.AddWithValue("@qr_as_userinfo", 0);
                        cmd.Parameters.AddWithValue("@remark", remark);
                        cmd.Parameters.AddWithValue("@chat_room_enter", 0);
                        cmd.Parameters.AddWithValue("@is_banbul", 0);
                        cmd.Parameters.AddWithValue("@is_mirror", "");
                        cmd.Parameters.AddWithValue("@status_disable", 0);
                        cmd.Parameters.AddWithValue("@link", 0);

                        // The contact is read back only when a row was written; otherwise c stays
                        // null.
                        int rowsAffected = cmd.ExecuteNonQuery();
                        
                        if (rowsAffected > 0)
                        {
                            c = this.GetContactByAccountName(accountName);
                        };

                    }
                    catch (Exception e)
                    {
                        Util.LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    finally { isBusy = false; }
                    return c;
                }
                else
                {
                    // 신버젼
                    return AddContactV2(accountName, displayName, status, block, favorite, userId, photoKey, remark);
                }
            }
        }

        // 신버젼
        public DB.Data.Contact AddContactV2(string accountName, string displayName, int status, bool block, bool favorite, long userId, string photoKey, string remark)
        {
            // Does the same write as the old path, but through TalleraDb, and reads the row back
            // whether or not anything was written.
            DB.Data.Contact c = null; 
            try
            {
                int friend = status == 1 ? 1 : 0;
                int blockInt = block ? 1 : 0;
                isBusy = true;
                // Naming the columns makes the insert independent of the table's column order. The
                // parameter array below has to follow this list instead.
                string sql = "INSERT OR REPLACE INTO contact_table " +
                             "(account, name, image_url, message, status, emoticon, music, is_favorite, friend, defalt_language, translator_language, " +
                             "push_enable, enter_to_translation, enter_to_send, force_translation_open, rection, keep_spoken_language, trace_count, status_disable, " +
                             "block, contact_type, link, user_id, qr_as_userinfo, remark, info_count, chat_room_enter, is_banbul, is_mirror) " +
                             "VALUES (@account, @name, @image_url, @message, @status, @emoticon, @music, @is_favorite, @friend, @defalt_language, @translator_language, " +
                             "@push_enable, @enter_to_translation, @enter_to_send, @force_translation_open, @rection, @keep_spoken_language, @trace_count, @status_disable, " +
                             "@block, @contact_type, @link, @user_id, @qr_as_userinfo, @remark, @info_count, @chat_room_enter, @is_banbul, @is_mirror)";

                // The entries follow the column list one for one; for example, the fifth entry,
                // status, fills the fifth column, status. Adding or moving a column means changing
                // both lists together.
                WelsaLin.Value[] parameters = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(accountName),
                    new WelsaLin.Value.Text(displayName),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Integer(status),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Integer(favorite ? 1 : 0),
                    new WelsaLin.Value.Integer(friend),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(blockInt),
                    new WelsaLin.Value.Text(""),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(userId),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Text(remark),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Integer(0),
                    new WelsaLin.Value.Text("")
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                db.Execute(sql, parameters);

                // If this lookup finds nothing, the method returns null even though no exception
                // was raised.
                c = GetContactByAccountName(accountName);

            }
            catch (Exception e)
            {
                Util.LogUtil.GetInstance().Debug(typeof(DBManager), "Exception occurred: " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
            return c;
        }


        /// <summary>
        /// Adds a plain contact: status 0, so friend 0, with no block, no favourite and an empty
        /// remark.
        /// </summary>
        public DB.Data.Contact AddContact(string accountName, string displayName, long userId = 0, string photoKey = "") 
        {
            DB.Data.Contact c = AddContact(accountName, displayName, 0, false, false, userId, photoKey, "");
            return c;
        }
    }
}
