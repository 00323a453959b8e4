/*
 * Builds and runs read queries for one partial piece of the database manager.
 * GetMessageByTimeConditionV2 assembles a message query from SQL fragments, binds positional
 * values through the WelsaLin database instance, and turns each row into a SimpleMessage,
 * attaching group member names when the chat is a group. Two tag readers return the tags whose
 * member count is zero, ordered by name. One reader uses a direct SQLiteCommand and reader, the
 * other a parameterised WelsaLin query mapped through row dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// 指定された条件に基づいてメッセージを取得します（V2）
        /// </summary>
        /// <param name="isGroup">グループかどうか</param>
        /// <param name="chatroomId">チャットルームID</param>
        /// <param name="startTime">開始時間（条件指定の場合）</param>
        /// <param name="endTime">終了時間（条件指定の場合）</param>
        /// <returns>該当するメッセージのリスト</returns>
        public List<SimpleMessage> GetMessageByTimeConditionV2(bool isGroup, long chatroomId,
            double startTime = -1, double endTime = -1)
        {
            // Stays empty unless rows are added, so any failure caught below still yields a list.
            // A null query result makes the row loop throw, and the outer catch then returns this
            // empty list.
            List<SimpleMessage> messageList = new List<SimpleMessage>();

            try
            {
                // SELECT文を構築
                string sql = SQL_QUERIES.MESSAGE_SELECT_V2;

                // The fragments are appended in a fixed order, and that order fixes the order of
                // the placeholders. The values arrays built below must match it position by
                // position.
                if (isGroup)
                {
                    sql += SQL_QUERIES.GROUP_CHATROOM_ID_CONDITION_V2;
                }
                else
                {
                    sql += SQL_QUERIES.FRIEND_CHATROOM_ID_CONDITION_V2;
                }

                // 検索条件追加
                sql += SQL_QUERIES.MESSAGE_DATA_CONDITION_V2;
                // This extra friend condition is only appended for one-to-one chats. It is one
                // reason the two branches below bind different numbers of values.
                if (!isGroup)
                {
                    sql += SQL_QUERIES.FRIEND_MESSAGE_CONDITION_V2;
                }

                // 表示種別条件追加
                sql += string.Format(SQL_QUERIES.MESSAGE_SELECT_DISPLAYTYPE_CONDITION_V2, 
                isGroup ? SQL_QUERIES.GROUP_MESSAGE_TABLE_NAME : SQL_QUERIES.MESSAGE_TABLE_NAME, 
                SQL_QUERIES.GROUP_MEMBER_DISCLOSURE, 
                SQL_QUERIES.MAX_MEMBER_DISCLOSURE);

                if (isGroup)
                {
                    sql += SQL_QUERIES.MESSAGE_ORDER_BY_GROUP_V2;
                    // A time range is applied only when startTime is positive, so the default of
                    // -1 or a zero means no range. endTime is only bound when this condition is
                    // present.
                    if (startTime > 0)
                    {
                        sql += SQL_QUERIES.MESSAGE_SELECT_DISPLAY_TIME_CONDITION_V2;
                    }
                }
                else
                {
                    if (startTime > 0)
                    {
                        sql += SQL_QUERIES.MESSAGE_SELECT_DISPLAY_TIME_CONDITION_V2;
                    }
                }
                QueryResult? result;

                WelsaLin.Value[] values1;
                // A group query binds five values, or seven with a time range. A friend query
                // binds four, or six with a time range. Adding or removing a fragment above means
                // changing these arrays in step.
                if (isGroup)
                {
                    if(startTime > 0 ) {
                        // Convert.ToInt64 rounds the double timestamps to the nearest integer,
                        // with ties going to even. For example, 1500.5 becomes 1500 and 1501.5
                        // becomes 1502.
                        values1 = [ 
                            new WelsaLin.Value.Integer(chatroomId), 
                            new WelsaLin.Value.Integer(34),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Integer(Convert.ToInt64(startTime)), 
                            new WelsaLin.Value.Integer(Convert.ToInt64(endTime)) ];
                    } else {
                        values1 = [ 
                            new WelsaLin.Value.Integer(chatroomId), 
                            new WelsaLin.Value.Integer(34),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(1) ];
                    }

                } else {
                    if(startTime > 0 ) {
                        values1 = [ 
                            new WelsaLin.Value.Integer(chatroomId), 
                            new WelsaLin.Value.Integer(34),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Integer(0),
                            new WelsaLin.Value.Integer(Convert.ToInt64(startTime)), 
                            new WelsaLin.Value.Integer(Convert.ToInt64(endTime)) ];
                    } else {
                        values1 = [ 
                            new WelsaLin.Value.Integer(chatroomId), 
                            new WelsaLin.Value.Integer(34),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Integer(0)];
                    }
                }

                var db = GetDBInstance();
                result = db.Query(sql, values1);


                for (int i = 0; i < result.rows.Length; i++)
                {
                    var row = this.RowToDictionary(result.columns, result.rows[i]);
                    // This is declared inside the loop, so it is null again on every row. For
                    // groups, the group info lookup therefore runs once per row.
                    GroupInfo? groupInfo = null;
                    string memberName = "";
                    int type = GetIntValue(row[SQL_QUERIES.COLUMN_TYPE]);
                    int displayType = GetIntValue(row[SQL_QUERIES.COLUMN_DISPLAY_TYPE]);
                    string senderAccount = GetStringValue(row[SQL_QUERIES.COLUMN_SENDER_ACCOUNT]);
                    
                    // グループの場合はグループ情報を取得する
                    if (groupInfo == null && isGroup)
                    {
                        groupInfo = DataManager.GetInstance().GetGroupInfo(chatroomId);
                    }

                    if (groupInfo != null)
                    {
                        // If this lookup returns an empty string, the message falls back to the
                        // sender nickname column.
                        memberName = DataManager.GetInstance().GetGroupMemberDisplayName(groupInfo, senderAccount);
                    }

                    // 通話のメッセージを除去する、または、通知メッセージを除外する
                    if (displayType != 130 && type >= 11)
                    {
                        // A failure while building one message is logged with its row index and
                        // that row is skipped. The remaining rows are still read.
                        try
                        {
                            SimpleMessage message = new SimpleMessage(GetLongValue(row[SQL_QUERIES.COLUMN_SENDER_MID]),
                                GetStringValue(row[SQL_QUERIES.COLUMN_REVERSE_CONTENT]),
                                senderAccount,
                                memberName == "" ? GetStringValue(row[SQL_QUERIES.COLUMN_SENDER_NICKNAME]) : memberName,
                                GetLongValue(row[SQL_QUERIES.COLUMN_SEND_TIME]),
                                type,
                                displayType,
                                GetLongValue(row[SQL_QUERIES.COLUMN_MDATE]),
                                isGroup);

                            messageList.Add(message);
                        }
                        catch (Exception exp)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), SQL_QUERIES.MESSAGE_READ_ERROR + i.ToString() + ":" + exp.Message);
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Any failure while building or running the query ends up here. The messages
                // collected up to that point are returned.
                LogUtil.GetInstance().Debug(typeof(DBManager), SQL_QUERIES.MESSAGE_READ_ERROR_LOG + exp.Message);
            }

            return messageList;
        }
        /// <summary>
        /// メンバー0のタグ取得
        /// </summary>
        public List<TagData> GetTagWithNoMember()
        {
            var tagList = new List<TagData>();
            // The connection and command are used without a try/catch. Any database error
            // propagates to the caller, unlike in the message reader above.
            var con = this.CreateConnection(true);
            var cmd = new SQLiteCommand(con);
            // The zero is written into the SQL text rather than bound as a parameter. Only table
            // and column names from DBSchema are concatenated.
            cmd.CommandText = "SELECT * FROM " + DBSchema.TAG_TABLE_NAME + " WHERE " + DBSchema.TAG_MEMBER_COUNT + "=0" + " ORDER BY " + DBSchema.TAG_NAME;
            var reader = cmd.ExecuteReader();

            // Each row becomes a TagData in the order of the tag name sort. With no matching rows,
            // the list is returned empty.
            while (reader.Read())
            {
                tagList.Add(GetTagDataFromReader(reader));
            }

            reader.Close();
            return tagList;
        }
        /// <summary>
        /// Same selection and order as GetTagWithNoMember. Here the zero is bound as the single
        /// positional value, and rows are mapped from dictionaries instead of a reader.
        /// </summary>
        public List<TagData> GetTagWithNoMemberV2()
        {
            var tagList = new List<TagData>();
            string sql;
            WelsaLin.Value[] values1;
            
        
            // The query has exactly one placeholder, which matches the one-element values array
            // below.
            sql = $"SELECT * FROM {DBSchema.TAG_TABLE_NAME} WHERE {DBSchema.TAG_MEMBER_COUNT}=? ORDER BY {DBSchema.TAG_NAME}";
            values1 = [ 
                new WelsaLin.Value.Integer(0)
            ];

            var db = GetDBInstance();

            var result = db.Query(sql, values1);


            // Rows are converted in the order the query returns them, so the name ordering is
            // kept. An empty result leaves the list empty, and errors are not caught here.
            for (int i = 0; i < result.rows.Length; i++)
            {
                var row = this.RowToDictionary(result.columns, result.rows[i]);
                tagList.Add(GetTagDataFromDictionary(row));
            }


            return tagList;
        }
    }
}
