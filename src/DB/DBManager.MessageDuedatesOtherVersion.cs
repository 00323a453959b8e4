/*
 * Shortens message lifetimes in one chat room or group to a new due date, and returns one value
 * collected from each affected message before its content is cleared. Each public method first
 * rejects a due date outside its accepted range. It then reads every row that has no due date or
 * one later than expireTime, blanks that row's content column and marks it, and finally lowers
 * every due date later than the new one. The read must come before the blanking update, because
 * that update empties the column the list is built from. When ConstantUtil.USE_LETSTALK_STORE is
 * set, the chat-room method hands off to its V2 variant, which runs the same three statements
 * through the store returned by GetDBInstance instead of an SQLite connection.
 */
using System.Collections.Generic;
using LorraRex.Util;
using log4net;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Documents;
using System.Transactions;
using System.Web;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using LorraRex.Util.Info;
using LorraRex.Enum;
using LorraRex.ETC;
using System.Collections.Concurrent;
using LorraRex.Chat.Multimedia;
using LorraRex.Tree;
using LorraRex.Media;
using System.Runtime.Remoting;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        // >>>> 만료 시간 예약 업데이트
        public List<string> UpdateMessageDuedate(long chatroomId, long duedate, long expireTime)
        {
            // When the store flag is on, none of the SQLite code below runs and the result comes
            // wholly from UpdateMessageDuedateV2.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return UpdateMessageDuedateV2(chatroomId, duedate, expireTime);
            }
            List<string> attachmentPathes = new List<string>();
            // The bounds are 5*60*1000 = 300,000 and 40*365*24*60*60*1000 = 1,261,440,000,000; the
            // 40L literal forces long arithmetic so the upper product does not overflow int. A
            // duedate of 299,999 or of 1,261,440,000,000 returns an empty list and leaves every
            // row untouched. Passing the check also keeps duedate positive, so the text spliced
            // into the last statement holds only digits, and a due_date of 0 can never be greater
            // than it.
            if (duedate < 5 * 60 * 1000 || duedate >= 40L * 365 * 24 * 60 * 60 * 1000) // 5분 미만, 40년 이상
            {
                return attachmentPathes;
            }

            string sql = "";
            // The one connection serves all three statements below, which run in the order
            // written.
            SQLiteConnection conn = CreateConnection(true);
            using (var cmd = new SQLiteCommand(conn))
            {
                // The concatenation expands to pairs such as "message.content_json_2 as
                // content_json_2". The filter, due_date 0 or due_date greater than expireTime, is
                // the same one the first UPDATE uses, so the list covers the rows that update then
                // clears.
                sql = "SELECT message.tid, message.content_json_" + 0.ToString() + " as content_json" + "_" + 0.ToString() + ", message.content_json_" + 2.ToString() + " as content_json" + "_" + 2.ToString() + ", message.content_json_" + 3.ToString() + " as content_json" + "_" + 3.ToString() + ", message.content_json_" + 6.ToString() + " as content_json" + "_" + 6.ToString() + ", message.content_json_" + 8.ToString() + " as content_json" + "_" + 8.ToString() + " FROM message WHERE chatroom_id=@c AND (due_date=0 OR due_date>@d)";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("c", chatroomId);
                cmd.Parameters.AddWithValue("d", expireTime);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only content_json_0 is kept, read by its alias; a NULL there becomes an
                        // empty string through DBNull's ToString.
                        attachmentPathes.Add(reader["content_json_0"].ToString());
                    }
                }
            }

            // Blanks content_json_0 and sets content_json_400 on the rows just read; the chat-room
            // method writes 8 here, where the group method writes 9.
            sql = "UPDATE message SET" + " content_json_" + 0.ToString() + "='', content_json_" + 400.ToString() + "=8 WHERE chatroom_id=@c AND (due_date=0 OR due_date>@d)";
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("c", chatroomId);
                cmd.Parameters.AddWithValue("d", expireTime);

                cmd.ExecuteNonQuery();
            }

            // Only rows whose due_date exceeds the new duedate are pulled in to it, and SQLite
            // computes content_json_400 as duedate minus each row's timestamp. For duedate
            // 600,000, a row with due_date 900,000 and timestamp 100,000 ends with due_date
            // 600,000 and content_json_400 500,000. Rows with due_date 0 fail the test and keep
            // the 8 set above, while cleared rows that do match have that 8 overwritten.
            sql = "UPDATE message SET" + " due_date=" + duedate.ToString() + ",content_json_" + 400.ToString() + "=" + duedate.ToString() + "-timestamp WHERE chatroom_id=@c AND due_date>" + duedate.ToString();
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("c", chatroomId);

                cmd.ExecuteNonQuery();
            }

            return attachmentPathes;
        }
        /// <summary>
        /// Same range check and steps as UpdateMessageDuedate, but run through the store object
        /// with :c and :d placeholders; it does not test the store flag itself, so a direct call
        /// always uses the store.
        /// </summary>
        public List<string> UpdateMessageDuedateV2(long chatroomId, long duedate, long expireTime)
        {
            List<string> attachmentPathes = new List<string>();
            if (duedate < 5 * 60 * 1000 || duedate >= 40L * 365 * 24 * 60 * 60 * 1000) // 5분 미만, 40년 이상
            {
                return attachmentPathes;
            }

            string sql = "SELECT message.tid, message.content_json_" + 0.ToString() + " as content_json" + "_" + 0.ToString() + ", message.content_json_" + 2.ToString() + " as content_json" + "_" + 2.ToString() + ", message.content_json_" + 3.ToString() + " as content_json" + "_" + 3.ToString() + ", message.content_json_" + 6.ToString() + " as content_json" + "_" + 6.ToString() + ", message.content_json_" + 8.ToString() + " as content_json" + "_" + 8.ToString() + " FROM message WHERE chatroom_id=:c AND (due_date=0 OR due_date>:d)";

            // This two-value array binds chatroomId to :c and expireTime to :d for both the SELECT
            // and the first UPDATE.
            Value[] values = new Value[2] { new Value.Integer(chatroomId), new Value.Integer(expireTime) };
            LetstalkDb db = GetDBInstance();
            QueryResult qrs = db.Query(sql, values);

            for (int i = 0; i < qrs.rows.Length; i++)
            {
                attachmentPathes.Add(GetStringValue(qrs.rows[i].values[0]));
            }

            sql = "UPDATE message SET" + " content_json_" + 0.ToString() + "='', content_json_" + 400.ToString() + "=8 WHERE chatroom_id=:c AND (due_date=0 OR due_date>:d)";
            db.Execute(sql, values);

            sql = "UPDATE message SET" + " due_date=" + duedate.ToString() + ",content_json_" + 400.ToString() + "=" + duedate.ToString() + "-timestamp WHERE chatroom_id=:c AND due_date>" + duedate.ToString();
            // The last statement has only :c, so a fresh one-element array is bound to it.
            values = new Value[1] { new Value.Integer(chatroomId) };
            db.Execute(sql, values);

            return attachmentPathes;
        }
        /// <summary>
        /// Group counterpart of UpdateMessageDuedate: rows are chosen by group_id instead of
        /// chatroom_id, the first UPDATE writes 9 to content_json_400, and the store flag hands off
        /// to UpdateGroupMessageDuedateV2.
        /// </summary>
        public List<string> UpdateGroupMessageDuedate(long groupId, long duedate, long expireTime)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return UpdateGroupMessageDuedateV2(groupId, duedate, expireTime);
            }
            List<string> attachmentPathes = new List<string>();
            if (duedate < 5 * 60 * 1000 || duedate >= 40L * 365 * 24 * 60 * 60 * 1000) // 5분 미만, 40년 이상
            {
                return attachmentPathes;
            }

            string sql = "";
            SQLiteConnection conn = CreateConnection(true);
            using (var cmd = new SQLiteCommand(conn))
            {
                sql = "SELECT message.tid, message.content_json_" + 0.ToString() + " as content_json" + "_" + 0.ToString() + ", message.content_json_" + 2.ToString() + " as content_json" + "_" + 2.ToString() + ", message.content_json_" + 3.ToString() + " as content_json" + "_" + 3.ToString() + ", message.content_json_" + 6.ToString() + " as content_json" + "_" + 6.ToString() + ", message.content_json_" + 8.ToString() + " as content_json" + "_" + 8.ToString() + " FROM message WHERE group_id=@c AND (due_date=0 OR due_date>@d)";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("c", groupId);
                cmd.Parameters.AddWithValue("d", expireTime);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        attachmentPathes.Add(reader["content_json_0"].ToString());
                    }
                }
            }

            // Same clearing step as the chat-room method, keyed on group_id and writing 9 rather
            // than 8.
            sql = "UPDATE message SET" + " content_json_" + 0.ToString() + "='', content_json_" + 400.ToString() + "=9 WHERE group_id=@c AND (due_date=0 OR due_date>@d)";
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("c", groupId);
                cmd.Parameters.AddWithValue("d", expireTime);

                cmd.ExecuteNonQuery();
            }

            // As in the chat-room method, only due dates later than the new one are lowered; rows
            // with due_date 0 keep the 9 written above.
            sql = "UPDATE message SET" + " due_date=" + duedate.ToString() + ",content_json_" + 400.ToString() + "=" + duedate.ToString() + "-timestamp WHERE group_id=@c AND due_date>" + duedate.ToString();
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("c", groupId);

                cmd.ExecuteNonQuery();
            }

            return attachmentPathes;
        }
    }
}
