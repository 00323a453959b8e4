/*
 * Reads resend candidates and the feedback value of SELF messages from the chat message store, as
 * part of DBManager. GetSendFailMessagesV2 filters a room's messages by account, device UUID,
 * source, status, type, feedback, local global id and age, and returns at most the newest match.
 * GetSelfFeedbackByGlobalId hands off to GetSelfFeedbackByGlobalIdV2 when
 * ConstantUtil.USE_LETSTALK_STORE is set, and otherwise queries SQLite directly. Both pick the
 * account to match in the same way and return -1 when no usable value is found.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Media.Media3D;
using log4net.Plugin;
using System.Data.SQLite.Generic;
using System.Security.Cryptography;
using Microsoft.Win32;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Data;
using LorraRex.Convertor;
using System.Text.Json;
using WelsaLin;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// #17311
        /// DB스토어에서 chatroom id에 해당하는 재전송 대상 메세지 리스트를 가져옴
        /// s_time값은 300000밀리초 이내의 값만을 조회함
        /// </summary>
        /// <param name="chatRoomId"></param>
        /// <returns></returns>
        public List<BaseMessage> GetSendFailMessagesV2(long chatRoomId)
        {
            List<BaseMessage> messageList = new List<BaseMessage>();
            // The current time is written into the SQL text when the query is built, and each
            // row's source time is subtracted from it. For example, at now=1,000,000, a row with
            // source time 750,000 is 250,000 ms old and passes the 300000 limit, while a row at
            // 650,000 is 350,000 ms old and is excluded. Rows come back newest first.
            var query = $@"SELECT * FROM {DBSchema.DB_CHATROOM_MESSAGE_TABLE_NAME} WHERE {DBSchema.DB_CHATROOM_ID}=? AND {DBSchema.DB_CHATROOM_DELETED}=? AND {DBSchema.DB_CHATROOM_ACCOUNT}=? AND {DBSchema.DB_CHATROOM_UUID}=? AND {DBSchema.DB_CHATROOM_MESSAGE_SOURCE}=? AND {DBSchema.DB_CHATROOM_MESSAGE_STATUS}<=? AND {DBSchema.DB_CHATROOM_MESSAGE_TYPE} IN ({DBSchema.GetSupportMessageTypes()}) AND {DBSchema.DB_CHATROOM_MESSAGE_FEED_BACK}<>? AND {TimeUtil.GetCurrentMilliseconds()} - {DBSchema.DB_CHATROOM_MESSAGE_SOURCE_TIME}<=? AND {DBSchema.DB_CHATROOM_MESSAGE_LOCAL_GLOBAL_ID}<>? ORDER BY {DBSchema.DB_CHATROOM_MESSAGE_SOURCE_TIME} DESC";

            // These values fill the nine ? placeholders in order: room id, deleted flag, account,
            // UUID, message source, status ceiling, excluded feedback, age limit in milliseconds
            // and excluded local global id.
            Value[] args = {
                new Value.Integer(chatRoomId),
                new Value.Integer(1L),
                new Value.Text(DataManager.GetInstance().GetAccount()),
                new Value.Text(DataManager.GetInstance().GetSetting(DataManager.SettingKeys.UUID)),
                new Value.Integer(1L),
                new Value.Integer(100L),
                new Value.Integer(11L),
                new Value.Integer(300000L),
                new Value.Integer(404L)
            };

            var db = GetDBInstance();
            var rows = db.Query(query, args);
            // The unconditional break means only the first, newest row is converted, so the list
            // holds zero or one message.
            for (int i = 0; i < rows.rows.Length; i++)
            {
                Dictionary<string, Value> row = RowToDictionary(rows.columns, rows.rows[i]);
                messageList.Add((BaseMessage)GetMessageFromDictionary(row));
                // #17381 최대 메세지 가져오는 개수 default 1개			
                break;
            }
            return messageList;
        }

        /// <summary>
        /// #22926 #22585 SELF메세지의 Feedback 값을 DB에서 Query해 확인
        /// </summary>
        /// <param name="globalId"></param>
        /// <param name="isGroup"></param>
        /// <param name="chatroomId"></param>
        /// <returns></returns>
        public int GetSelfFeedbackByGlobalId(long globalId, Boolean isGroup, long chatroomId = -1)
        {
            // When the flag is set, the V2 store path answers and none of the SQLite code below
            // runs.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetSelfFeedbackByGlobalIdV2(globalId, isGroup, chatroomId);
            }

            int feedback = -1;
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    var account = DataManager.GetInstance().GetAccount();

                    // In an anonymous group, the group's anonymous name replaces the account for
                    // matching. If the group info is null, the account is kept.
                    if (isGroup)
                    {
                        var gInfo = DataManager.GetInstance().GetGroupInfo(chatroomId);

                        if (gInfo != null)
                        {
                            if (gInfo.GroupType == DBSchema.GroupType.Anonymous)
                            {
                                account = gInfo.AnonymousName;
                            }
                        }

                        cmd.CommandText =
                        $@"SELECT Feedback FROM ChatroomMessage WHERE LocalGlobalId=? AND Account=?";
                    }
                    else
                    {
                        cmd.CommandText =
                        $@"SELECT Feedback FROM ChatroomMessage WHERE LocalGlobalId=? AND ChatRoomId=? AND Account=?";
                    }

                    // The parameter names do not appear in the SQL. The values line up with the ?
                    // placeholders by the order they are added: global id first, then account.
                    cmd.Parameters.AddWithValue("@param1", globalId);
                    cmd.Parameters.AddWithValue("@param3", account);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        // Only the first row is read. A Feedback value that does not parse as an
                        // int falls through to the final return of -1.
                        if (reader.HasRows)
                        {
                            reader.Read();
                            var temp = -1;
                            if (Int32.TryParse(reader["Feedback"].ToString(), out temp))
                            {
                                return temp;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            // Any exception during connect, query or read is swallowed, so callers get -1 both for
            // no match and for a failure.
            return feedback;
        }

        public int GetSelfFeedbackByGlobalIdV2(long globalId, Boolean isGroup, long chatroomId = -1)
        {
            int feedback = -1;
            try
            {
                var account = DataManager.GetInstance().GetAccount();
                if (isGroup)
                {
                    var gInfo = DataManager.GetInstance().GetGroupInfo(chatroomId);
                    if (gInfo != null)
                    {
                        if (gInfo.GroupType == DBSchema.GroupType.Anonymous)
                        {
                            account = gInfo.AnonymousName;
                        }
                    }
                }

                // This query never filters on chat room id, for group or one-to-one rooms alike.
                // Here chatroomId only feeds the anonymous-name lookup.
                var query = $@"SELECT {DBSchema.DB_CHATROOM_MESSAGE_FEED_BACK} FROM {DBSchema.DB_CHATROOM_MESSAGE_TABLE_NAME}
                    WHERE {DBSchema.DB_CHATROOM_MESSAGE_LOCAL_GLOBAL_ID}=?
                    AND {DBSchema.DB_CHATROOM_ACCOUNT}=?";
                Value[] args = { new Value.Integer(globalId), new Value.Text(account) };
                var db = GetDBInstance();
                var rows = db.Query(query, args);
                for (int i = 0; i < rows.rows.Length; i++)
                {
                    // The first column of the first row holds the feedback, converted by
                    // GetIntValue. Any later rows are ignored.
                    feedback = GetIntValue(rows.rows[i].values[0]);
                    break;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged at debug level and feedback stays -1.
                LogUtil.GetInstance().Debug(typeof(DBManager), "#getSelfFeedbackByGlobalId Exception : " + ex.Message);
            };
            return feedback;

        }
    }
}
