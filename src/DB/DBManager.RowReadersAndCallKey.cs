/*
 * Turns database rows into the app's data objects, and keeps two small stores: call keys and post
 * read times. Most row types have two builders. One takes a SQLiteDataReader and parses each
 * column from its ToString text. The other takes the column-name-to-Value dictionary made for the
 * WelsaLin store and converts through GetIntValue, GetLongValue and GetStringValue. The call-key
 * checks try to insert the key and judge from the insert's outcome whether it was already there,
 * so calling either check also stores the key.
 */
using System;
using System.Collections.Generic;
using LorraRex.DB.Data;
using LorraRex.Util;
using System.Text.Json;
using System.Data.SQLite;
using System.Windows;
using System.Text;
using StringBuilder = System.Text.StringBuilder;
using System.Security.Cryptography;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using WelsaLin;
using System.Windows.Media.Converters;
using System.Xml.XPath;
using System.Runtime.Intrinsics.X86;
using LorraRex.DB.Data;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Builds a TagContactData from one dictionary row; the contact type decides which columns
        /// supply the deleted and changed values.
        /// </summary>
        private TagContactData GetTagContactDataFromDictionary(Dictionary<String, Value> rowMap)    
        {
            // Read outside the try, so a missing or unconvertible type column throws to the caller
            // instead of falling back to a default.
            int type = GetIntValue(rowMap[DBSchema.TAG_CONTACT_TYPE]);
            int deleted = 0;
            int changed = 0;
            // Any failure reading the status columns, such as a key absent from the row, is
            // swallowed and leaves deleted and changed at 0, so the contact is built as not
            // deleted and unchanged.
            try
            {
                // Type 1 reads the group columns; every other type value reads the user column.
                deleted = type == 1 ? GetIntValue(rowMap[DBSchema.TAG_CONTACT_GROUP_DELETED]) : GetIntValue(rowMap[DBSchema.TAG_CONTACT_USER_DELETED]);
                changed = type == 1 ? GetIntValue(rowMap[DBSchema.TAG_CONTACT_GROUP_CHANGE]) : GetIntValue(rowMap[DBSchema.TAG_CONTACT_GROUP_DELETED]);
            }
            catch
            {
            }
            // changed is collapsed to a bool: 0 gives false, and any other value, such as 2, gives
            // true.
            return new(GetLongValue(rowMap[DBSchema.TAG_CONTACT_ID]), GetStringValue(rowMap[DBSchema.TAG_CONTACT_USER_NAME]), GetLongValue(rowMap[DBSchema.TAG_CONTACT_USER_ID]), type, GetIntValue(rowMap[DBSchema.TAG_STATUS]), deleted, changed == 0 ? false : true);
        }
        private UnfinishedTaskData GetUnfinishedTaskDataFromReader(SQLiteDataReader dataReader)
        {
            // The reader-based builders convert columns through ToString and then Parse; a NULL
            // column becomes an empty string, which makes int.Parse or long.Parse throw
            // FormatException to the caller.
            return new(long.Parse(dataReader[DBSchema.UNFINISHED_TASK_FIELD_TASK_ID].ToString()), int.Parse(dataReader[DBSchema.UNFINISHED_TASK_FIELD_TYPE].ToString()), dataReader[DBSchema.UNFINISHED_TASK_FIELD_JSON].ToString());
        }

        /// <summary>
        /// Dictionary counterpart of the reader builder above, passing the same three columns in
        /// the same constructor order.
        /// </summary>
        private UnfinishedTaskData GetUnfinishedTaskDataFromDictionary(Dictionary<String, Value> rowMap)
        {
            return new(GetLongValue(rowMap[DBSchema.UNFINISHED_TASK_FIELD_TASK_ID]), GetIntValue(rowMap[DBSchema.UNFINISHED_TASK_FIELD_TYPE]), GetStringValue(rowMap[DBSchema.UNFINISHED_TASK_FIELD_JSON]));
        }

        private SafeBoxMessage GetSafeBoxMessageFromReader(SQLiteDataReader dataReader)
        {
            return new(long.Parse(dataReader[DBSchema.SAFE_BOX_MESSAGE_ID].ToString()), long.Parse(dataReader[DBSchema.SAFE_BOX_FIELD_USER_ID].ToString()), long.Parse(dataReader[DBSchema.SAFE_BOX_MEMBER_ID].ToString()), int.Parse(dataReader[DBSchema.SAFE_BOX_MESSAGE_FIELD_IS_MY_MESSAGE].ToString()), dataReader[DBSchema.SAFE_BOX_MESSAGE_FIELD_TYPE].ToString(), long.Parse(dataReader[DBSchema.SAFE_BOX_MESSAGE_FIELD_TIME].ToString()), int.Parse(dataReader[DBSchema.SAFE_BOX_MESSAGE_FIELD_STATUS].ToString()), dataReader[DBSchema.SAFE_BOX_MESSAGE_FIELD_DATA].ToString(), long.Parse(dataReader[DBSchema.SAFE_BOX_MEMBER_ID].ToString()));
        }


        private SafeBoxMessage GetSafeBoxMessageFromDictionary(Dictionary<String, Value> rowMap)
        {
            return new(GetLongValue(rowMap[DBSchema.SAFE_BOX_MESSAGE_ID]), GetLongValue(rowMap[DBSchema.SAFE_BOX_FIELD_USER_ID]), GetLongValue(rowMap[DBSchema.SAFE_BOX_MEMBER_ID]), GetIntValue(rowMap[DBSchema.SAFE_BOX_MESSAGE_FIELD_IS_MY_MESSAGE]), GetStringValue(rowMap[DBSchema.SAFE_BOX_MESSAGE_FIELD_TYPE]), GetLongValue(rowMap[DBSchema.SAFE_BOX_MESSAGE_FIELD_TIME]), GetIntValue(rowMap[DBSchema.SAFE_BOX_MESSAGE_FIELD_STATUS]), GetStringValue(rowMap[DBSchema.SAFE_BOX_MESSAGE_FIELD_DATA]), GetLongValue(rowMap[DBSchema.SAFE_BOX_MEMBER_ID]));
        }
        private UrlLinkData GetUrlLinkDataFromReader(SQLiteDataReader dataReader)
        {
            // Only URL_PREVIEW_UPDATE_TIME is parsed here, so only that column can throw on NULL;
            // the four text columns come through as empty strings.
            return new(dataReader[DBSchema.URL_LINK_FIELD_LINK_URL].ToString(), dataReader[DBSchema.URL_LINK_FIELD_THUMBNAIL_URL].ToString(),  dataReader[DBSchema.URL_LINK_FIELD_THUMBNAIL_VIDEO_URL].ToString(), dataReader[DBSchema.URL_LINK_FIELD_TITLE].ToString(), long.Parse(dataReader[DBSchema.URL_PREVIEW_UPDATE_TIME].ToString()));
        }
        private UrlLinkData GetUrlLinkDataFromDictionary(Dictionary<String, Value> rowMap)
        {
            return new(GetStringValue(rowMap[DBSchema.URL_LINK_FIELD_LINK_URL]), GetStringValue(rowMap[DBSchema.URL_LINK_FIELD_THUMBNAIL_URL]), GetStringValue(rowMap[DBSchema.URL_LINK_FIELD_THUMBNAIL_VIDEO_URL]), GetStringValue(rowMap[DBSchema.URL_LINK_FIELD_TITLE]), GetLongValue(rowMap[DBSchema.URL_PREVIEW_UPDATE_TIME]));
        }

        /// <summary>
        /// isGroup selects whether the second argument comes from the group id column or from the
        /// receiver column, and it is also passed on to the message.
        /// </summary>
        private FeedbackMessage GetFeedbackMessageFromReader(SQLiteDataReader dataReader, bool isGroup)
        {
            // The two message id columns go through int.Parse, so a stored value outside the int
            // range throws OverflowException.
            return new(long.Parse(dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_MSGID].ToString()), long.Parse(isGroup ? dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_GROUP_ID].ToString() : dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_RECEIVER].ToString()), int.Parse(dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_DATA_MESSAGE_ID].ToString()), int.Parse(dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_SERVER_MESSAGE_ID].ToString()), dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_DATA].ToString(), long.Parse(dataReader[DBSchema.FEEDBACK_MESSAGE_END_USER].ToString()), long.Parse(dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_GROUP_MESSAGE_INDEX].ToString()), dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_SENDER].ToString(), long.Parse(dataReader[DBSchema.FEEDBACK_MESSAGE_FIELD_SENDTIME].ToString()), isGroup);
        }
        private FeedbackMessage GetFeedbackMessageFromDictionary(Dictionary<string, Value> rowMap, bool isGroup)
        {
            return new(GetLongValue(rowMap[DBSchema.FEEDBACK_MESSAGE_FIELD_MSGID]), GetLongValue(rowMap[isGroup ? DBSchema.FEEDBACK_MESSAGE_FIELD_GROUP_ID : DBSchema.FEEDBACK_MESSAGE_FIELD_RECEIVER]), GetIntValue(rowMap[DBSchema.FEEDBACK_MESSAGE_FIELD_DATA_MESSAGE_ID]), GetIntValue(rowMap[DBSchema.FEEDBACK_MESSAGE_FIELD_SERVER_MESSAGE_ID]), GetStringValue(rowMap[DBSchema.FEEDBACK_MESSAGE_FIELD_DATA]), GetLongValue(rowMap[DBSchema.FEEDBACK_MESSAGE_END_USER]), GetLongValue(rowMap[DBSchema.FEEDBACK_MESSAGE_FIELD_GROUP_MESSAGE_INDEX]), GetStringValue(rowMap[DBSchema.FEEDBACK_MESSAGE_FIELD_SENDER]), GetLongValue(rowMap[DBSchema.FEEDBACK_MESSAGE_FIELD_SENDTIME])
            , isGroup);
        }
        /// <summary>
        /// Records callKey with the current time in milliseconds and returns true when the insert
        /// changed no rows.
        /// </summary>
        public bool CheckCallKeyExists(string callKey)
        {
            // Starts true and is only changed by a completed insert, so any exception, including a
            // key conflict, makes the method report the key as existing.
            bool ret = true;
            SQLiteConnection conn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(conn);
            try
            {
                cmd.CommandText = "INSERT INTO " + DBSchema.RTC_CALL_TABLE_NAME + " (" + DBSchema.RTC_CALL_KEY + ", " + DBSchema.RTC_CALL_SAVE_TIME + ") VALUES (@" + DBSchema.RTC_CALL_KEY
                + ", @" + DBSchema.RTC_CALL_SAVE_TIME + ")";
                cmd.Parameters.AddWithValue(DBSchema.RTC_CALL_KEY, callKey);
                cmd.Parameters.AddWithValue(DBSchema.RTC_CALL_SAVE_TIME, TimeUtil.GetCurrentMilliseconds());
                // ExecuteNonQuery returns the affected row count; an INSERT that succeeds affects
                // one row, which gives false.
                ret = cmd.ExecuteNonQuery() == 0;
            }
            catch (Exception e)
            {
            }
            return ret;
        }
        /// <summary>
        /// Same check against the WelsaLin store, but it returns true only when the insert fails
        /// with a primary-key constraint error; a successful insert and every other error return
        /// false.
        /// </summary>
        public bool CheckCallKeyExistsV2(string callKey)
        {
            bool ret = false;
            try
            {
                // isBusy stays raised for the whole call and is cleared in finally, whatever the
                // outcome.
                isBusy = true;
                // The order matches the two ? placeholders: the key first, then the save time.
                WelsaLin.Value[] args = { new WelsaLin.Value.Text(callKey), new WelsaLin.Value.Integer(TimeUtil.GetCurrentMilliseconds()) };
                var db = GetDBInstance();
                var query = $"INSERT INTO {DBSchema.RTC_CALL_TABLE_NAME} ({DBSchema.RTC_CALL_KEY}, {DBSchema.RTC_CALL_SAVE_TIME}) VALUES (?, ?)";
                db.Execute(query, args);
            }
            catch (WelsaLin.DbException.Database e)
            {
                // GetExceptionErrorCode extracts the error code from the exception's message text,
                // and only SQLITE_CONSTRAINT_PRIMARYKEY counts as an existing key.
                if (GetExceptionErrorCode(e.Message) == (long)(int)WelsaLin.Database_ErrorCode.SQLITE_CONSTRAINT_PRIMARYKEY) {
                    ret = true;
                }
            }
            catch (Exception exception)
            {
                // Other failures are only logged, and ret stays false.
                LogUtil.GetInstance().Debug(typeof(DBManager), exception.Message);
            }
            finally
            {
                isBusy = false;
            }
            return ret;
        }
        /// <summary>
        /// Returns the read time stored for noteId, or 0 when no row exists.
        /// </summary>
        public long GetPostReadTime(long noteId)
        {
            // When the WelsaLin store is enabled, the lookup goes to GetPostReadTimeV2 and the
            // SQLite code below is skipped.
            if (ConstantUtil.USE_LETSTALK_STORE) { return GetPostReadTimeV2(noteId); }
            long ret = 0;
            SQLiteConnection conn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = "SELECT * FROM " + DBSchema.POST_READ_TABLE_NAME + " WHERE " + DBSchema.POST_NOTE_ID + " = @noteId";
            // The note id is bound as text rather than as a number.
            cmd.Parameters.AddWithValue("@noteId", noteId.ToString());
            SQLiteDataReader dataReader = cmd.ExecuteReader();
            // Only the first row is used; the break leaves the loop after it.
            while (dataReader.Read())
            {
                ret = CommonUtil.ParseToLong(dataReader[DBSchema.POST_READ_TIME].ToString());
                break;
            }
            dataReader.Close();
            cmd.Cancel();
            return ret;
        }


    }
}
