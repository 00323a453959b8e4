/*
 * Saves one user's feedback on a chat message, rebuilds a JSON tally of all feedback values for
 * that message, and stores that tally on the message's meta row. When someone else sends type-1
 * feedback on the local user's message, it also saves or deletes a notification and may request a
 * popup. Each update and query path checks ConstantUtil.USE_LETSTALK_STORE to choose between
 * direct SQLite commands and the V2 route through GetDBInstance, which binds positional ?
 * parameters from Value arrays. SaveFeedbackMessageV2 runs its whole read-count-write sequence
 * under feedbackSaveLock.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Component;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using static LorraRex.Data.DataManager;

namespace LorraRex.DB
{
    /// <summary>  
    /// DB 관리 Class - Feedback Message 가져오기 / 저장하기  
    /// </summary>  
    internal partial class DBManager
    {
        /// <summary>
        /// Feedback Message를 저장하기 
        /// <br></br>
        /// FeedbackMessage를 entity, originmessage에 feedback을 새로고침 처리를 합니다.
        /// </summary>
        /// <param name="feedbackMessage"></param>
        /// <param name="sourceMessage"></param>
        /// <returns>처리 메시지</returns>
        public string SaveFeedbackMessageV2(FeedbackMessage feedbackMessage, BaseMessage sourceMessage)
        {    
            // A null source returns an empty string before the lock is taken, so nothing is
            // written.
            if (sourceMessage == null)
            {
                return "";
            }
            // Holding the lock across the read, the tally and the writes stops two saves that use
            // this lock from counting against the same stale set of stored rows.
            lock (feedbackSaveLock)
            {
                string result = "";
                try
                {
                    string sourceMessageOwner = sourceMessage.Owner;
                    long sourceGlobalId = sourceMessage.GlobalID;
                    bool isAlbum = sourceMessage is AlbumMediaData;
                    // An empty member list means no membership filter, so every owner's feedback
                    // is counted.
                    string myMember = "";
                    // A GlobalId of zero or less returns an empty string with nothing written;
                    // leaving the lock block releases the lock.
                    if (feedbackMessage.GlobalId <= 0)
                    {
                        return result;
                    }
                    else if (feedbackMessage.IsGroup)
                    {
                        // The chat id comes from GroupID or ChatRoomID. If the source is neither
                        // type, the `as` cast gives null, the exception is caught below, and the
                        // method returns an empty string.
                        long chatId = (sourceMessage is GroupMessage) ? (sourceMessage as GroupMessage).GroupID : (sourceMessage as AlbumMediaData).ChatRoomID;
                        GroupInfo group = DataManager.GetInstance().GetGroupInfo(chatId);
                        // An unknown group leaves myMember empty, which turns membership filtering
                        // off.
                        if (group != null)
                            myMember = group.MemberList;
                    }

                    // Keys are ordered by IntegerDecreaseComparer, and that order becomes the
                    // order of the entries in the output data array.
                    SortedDictionary<int, int> jsonDict = new SortedDictionary<int, int>(new IntegerDecreaseComparer());
                    // Loads every stored feedback row that shares this FeedbackGlobalId, meaning
                    // all feedback on the same source message.
                    ObservableCollection<FeedbackMessage> feedMsgs = GetFeedbackMessagesByFeedbackGlobalId(feedbackMessage.FeedbackGlobalId, feedbackMessage.IsGroup, true);
                    foreach (FeedbackMessage fm in feedMsgs)
                    {
                        // The sender's stored row is skipped because their new value is counted
                        // below, so a changed reaction replaces their old one instead of adding to
                        // it. Values of zero or less and value 4 (pin) are never tallied.
                        if (fm.Owner == feedbackMessage.Owner || fm.FeedbackValue <= 0 || fm.FeedbackValue == 4)
                            continue;
                        // Membership is a substring test for the quoted owner. For example, owner
                        // alice counts only if MemberList contains "alice" wrapped in double
                        // quotes.
                        if (myMember.Length == 0 || myMember.Contains("\"" + fm.Owner + "\""))
                        {
                            if (jsonDict.ContainsKey(fm.FeedbackValue))
                            {
                                jsonDict[fm.FeedbackValue] = jsonDict[fm.FeedbackValue] + 1;
                            }
                            else
                            {
                                jsonDict.Add(fm.FeedbackValue, 1);
                            }
                        }
                    }
                    // The new feedback is added under the same rules. Example: stored rows are
                    // bob=1, carol=1, alice=2, and alice now sends 1; alice's stored row is
                    // skipped, the tally is {1:2}, and adding her new value gives {1:3}. A value
                    // of zero or less only removes the sender's earlier contribution.
                    if (feedbackMessage.FeedbackValue > 0 && feedbackMessage.FeedbackValue != 4)
                    {
                        if (myMember.Length == 0 || myMember.Contains("\"" + feedbackMessage.Owner + "\""))
                        {
                            if (jsonDict.ContainsKey(feedbackMessage.FeedbackValue))
                            {
                                jsonDict[feedbackMessage.FeedbackValue] = jsonDict[feedbackMessage.FeedbackValue] + 1;
                            }
                            else
                            {
                                jsonDict.Add(feedbackMessage.FeedbackValue, 1);
                            }
                        }
                    }
                    // Each tally entry becomes {"key": feedback value, "value": count}. An empty
                    // tally gives an empty array.
                    JsonArray jsonList = new JsonArray();
                    foreach (var item in jsonDict)
                    {
                        var jsonObject = new JsonObject
                        {
                            ["key"] = item.Key, // C# int는 JSON number가 됨
                            ["value"] = item.Value
                        };
                        jsonList.Add(jsonObject);
                    }

                    // The stored and returned record has the shape {"version":1,"data":[...]}.
                    var root = new JsonObject
                    {
                        ["version"] = 1,         // JSON number
                        ["data"] = jsonList          // JSON array
                    };

                    string feedbackRecord = root.ToString();
                    // This JSON is the return value unless a later step throws, which resets the
                    // result to an empty string.
                    result = feedbackRecord;

                    string metaTable = feedbackMessage.IsGroup ? "GroupFeedback" : "PrivateFeedback";
                    // INSERT OR REPLACE lets a repeated save overwrite a conflicting row instead
                    // of failing. The id column is GroupId or ChatRoomId depending on IsGroup.
                    string sql = $"INSERT OR REPLACE INTO {metaTable} ({CommonUtil.GLOBALID}, " + (feedbackMessage.IsGroup ? "GroupId" : "ChatRoomId") +
                        ", FeedbackType, FeedbackValue, FeedbackComment, FeedbackGlobalId, ServerTime, Owner, Duedate) VALUES(?, ?, ?, ?, ?, ?, ?, ?, ?)";
                    // The values must stay in the same order as the column list above.
                    Value[] values = new Value[]
                    {
                        new Value.Integer(feedbackMessage.GlobalId),
                        new Value.Integer(feedbackMessage.ChatroomId),
                        new Value.Integer(feedbackMessage.FeedbackType),
                        new Value.Integer(feedbackMessage.FeedbackValue),
                        new Value.Text(feedbackMessage.FeedbackComment),
                        new Value.Integer(feedbackMessage.FeedbackGlobalId),
                        new Value.Integer(feedbackMessage.ServerTime),
                        new Value.Text(feedbackMessage.Owner),
                        new Value.Integer(feedbackMessage.Duedate)
                    };  
                    
                    LetstalkDb db = GetDBInstance();
                    db.Execute(sql, values);

                    // The tally is keyed by FeedbackGlobalId, the source message, not by the
                    // feedback row's own GlobalId. Album sources take precedence over the
                    // group/private choice.
                    metaTable = isAlbum ? "AlbumMessage" : feedbackMessage.IsGroup ? "GroupMessageMeta" : "PrivateMessageMeta";

                    // In SQLite, REPLACE deletes a conflicting row and inserts a new one, so
                    // columns not named here take their defaults in the new row.
                    sql = $"REPLACE INTO {metaTable} ({CommonUtil.FEEDBACKRECORD}, {CommonUtil.GLOBALID}) VALUES(?, ?)";
                    values = new Value[]
                    {
                        new Value.Text(feedbackRecord),
                        new Value.Integer(feedbackMessage.FeedbackGlobalId)
                    };
                    db.Execute(sql, values);

                    metaTable = feedbackMessage.IsGroup ? "GroupMessage" : "PrivateMessage";
                    // This adds a row under the feedback's own GlobalId with an empty owner,
                    // MsgType 400 and SendType 0. OR IGNORE leaves any existing row with that id
                    // untouched.
                    sql = $"INSERT OR IGNORE INTO {metaTable} ({CommonUtil.OWNER}, {CommonUtil.MSGTYPE}, {CommonUtil.SENDTYPE}, {CommonUtil.GLOBALID}) " +
                        "VALUES(?, ?, ?, ?)";
                    values = new Value[]
                    {
                        new Value.Text(string.Empty),
                        new Value.Integer(400),
                        new Value.Integer(0),
                        new Value.Integer(feedbackMessage.GlobalId)
                    };    
                    db.Execute(sql, values);    

                    

                    // Notification handling runs only for FeedbackType 1. Every other type stops
                    // after the database writes.
                    if (feedbackMessage.FeedbackType == 1) // #1 Feedback 보낼때 
                    {
                        string myID = "";
                        // In anonymous chats the local identity is the per-chat user name;
                        // otherwise it is the account, so the ownership test compares like with
                        // like.
                        if (CommonUtil.IsAnonymousGroup(feedbackMessage.ChatroomId))  // 473 Normal 1:1에서도 예상치안은 값이나올수있다.
                            myID = CommonUtil.GetMyUserName(feedbackMessage.ChatroomId);
                        else
                            myID = DataManager.GetInstance().GetAccount();
                        // This branch runs only when the source message is the local user's and
                        // the feedback comes from someone else.
                        if (sourceMessageOwner.Equals(myID) && !feedbackMessage.Owner.Equals(myID))// 원본메시지 내꺼이면 
                        {
                            // A pin removes any existing notification for this sender and source
                            // message instead of creating one.
                            if (feedbackMessage.FeedbackValue == 4)
                            {
                                // Pin은 알림처리하지 않음
                                DeleteNotificationMsgByGlobalId(feedbackMessage.Owner, sourceGlobalId);
                            }
                            else
                            {
                                // The feedback value is passed as a string and the id passed is
                                // the source message's GlobalId, not the feedback's.
                                SaveNotificationMsg(feedbackMessage.Owner, feedbackMessage.ChatroomId, feedbackMessage.IsGroup, sourceGlobalId, 200, feedbackMessage.ServerTime, 1,
                                    "" + feedbackMessage.FeedbackValue, 0); // 메신저 알림 db 호출  
                                // 메신저 알림창 띄우기                          
                                if (feedbackMessage.ServerTime > DataManager.LaunchAppTime)
                                {
                                    // Feedback with a server time at or before
                                    // DataManager.LaunchAppTime still gets its notification row
                                    // but no popup. The popup is also suppressed when the group or
                                    // contact is muted or cannot be found.
                                    if (feedbackMessage.IsGroup)
                                    {
                                        GroupInfo group = DataManager.GetInstance().GetGroupInfo(feedbackMessage.ChatroomId);
                                        if (group != null && !group.Mute)
                                        {
                                            // Recipients of this message receive an array holding
                                            // the group (or the contact, below) first and the
                                            // feedback second, and must unpack it in that order.
                                            object[] param = { group, feedbackMessage };
                                            WeakReferenceMessenger.Default.Send(new ViewModel.MainChatViewModel.MainChatAction() { Type = ViewModel.MainChatViewModel.MainChatActionType.ShowBollon, Param = param });//BollonWindow 띄우기 예약
                                        }
                                    }
                                    else
                                    {
                                        ChatRoom chatroom = DataManager.GetInstance().GetChatRoomByID(feedbackMessage.ChatroomId);
                                        if (chatroom != null && chatroom.Contact != null && !chatroom.Contact.Mute)
                                        {
                                            object[] param = { chatroom.Contact, feedbackMessage };
                                            WeakReferenceMessenger.Default.Send(new ViewModel.MainChatViewModel.MainChatAction() { Type = ViewModel.MainChatViewModel.MainChatActionType.ShowBollon, Param = param });//BollonWindow 띄우기 예약
                                        }
                                    }
                                }
                            }
                        }
                    }                    
                }
                catch // Index Out of Exception
                {
                    // Any exception ends up here and the caller receives an empty string. Writes
                    // that already ran are not undone.
                    result = "";
                }
                return result;
            }
        }

        /// <summary>
        /// GroupMessage를 업데이트한다 - feedbackRecord 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="feedbackRecord"></param>
        public void UpdateGroupMessageFeedbackRecord(long id, bool isAlbum, string feedbackRecord)
        {
            // The flag chooses between the direct SQLite command and the V2 database call.
            if (!ConstantUtil.USE_LETSTALK_STORE)
            {
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                string metaTable = isAlbum ? "AlbumMessage" : "GroupMessageMeta";
                // This writes the same two-column REPLACE as the V2 path, using named parameters.
                cmd.CommandText = "REPLACE INTO " + metaTable + " (" + CommonUtil.FEEDBACKRECORD + ", " + CommonUtil.GLOBALID + ") " + " VALUES(@feedback,@id) ";
                cmd.Parameters.AddWithValue("@feedback", feedbackRecord);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                cmd.Cancel();
            }
            else
            {
                UpdateGroupMessageFeedbackRecordV2(id, isAlbum, feedbackRecord);
            }
        }

        public void UpdateGroupMessageFeedbackRecordV2(long id, bool isAlbum, string feedbackRecord)
        {            
            try
            {
                // isBusy stays true only while the write runs. The finally block clears it even
                // when the write fails.
                isBusy = true;
                string metaTable = isAlbum ? "AlbumMessage" : "GroupMessageMeta";
                string sql = $"REPLACE INTO {metaTable} ({CommonUtil.FEEDBACKRECORD}, {CommonUtil.GLOBALID}) VALUES(?, ?)";
                Value[] values = new Value[]
                {
                    new Value.Text(feedbackRecord),
                    new Value.Integer(id)
                };
                LetstalkDb db = GetDBInstance();
                db.Execute(sql, values);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller cannot tell whether the record was
                // stored.
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateGroupMessageFeedbackRecordV2 :" + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }
        
        /// <summary>
        /// Feedback 처리가 덜 된 메시지들을 가져온다 
        /// <br></br> 
        /// Feedback Send가 200일때 아직 처리가 덜 된 메시지 
        /// </summary>     
        /// <returns></returns>
        public List<Message> GetUnfinishedFeedbackMessages()
        {
            // The same store flag chooses between the SQLite reader path and the V2 query.
            if (!ConstantUtil.USE_LETSTALK_STORE)
            {
                List<Message> msgList = new List<Message>();
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // The inner join returns only private messages that have a matching meta row.
                cmd.CommandText = "SELECT * FROM PRIVATEMESSAGE INNER JOIN PRIVATEMESSAGEMETA ON PRIVATEMESSAGEMETA." + CommonUtil.GLOBALID + " = PRIVATEMESSAGE." + CommonUtil.GLOBALID +
                    " WHERE " + CommonUtil.MSGTYPE + " = @msgtype AND " + CommonUtil.SENDTYPE + " = @sendtype ";
                cmd.Parameters.AddWithValue("@msgtype", 200);
                cmd.Parameters.AddWithValue("@sendtype", -1);

                SQLiteDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Each row is turned into a Message with a fresh command on the same
                    // connection while the reader stays open.
                    Message privateMessage = GetMessageFromReader(new SQLiteCommand(conn), reader);

                    /*  MMP Rule - 200 메세지는 본인이 보낸것만 }  */
                    if (privateMessage.Owner.Equals(DataManager.GetInstance().GetAccount()) && privateMessage.FromUUID.Equals(DataManager.GetInstance().GetSetting(DataManager.SettingKeys.UUID)))
                    {

                    }
                    else
                    {                                                                
                        // A message is left out only when both its owner equals this account and
                        // its FromUUID equals the UUID setting. Messages from this account with
                        // another UUID are returned.
                        msgList.Add(privateMessage);
                    }
                }

                // The reader is closed before the list is returned. The connection is not closed
                // here.
                reader.Close();
                return msgList;
            }
            else
            {
                return GetUnfinishedFeedbackMessagesV2();
            }
            
        }

        /// <summary>
        /// Does the same selection and filtering as the SQLite path, with column names written out
        /// literally.
        /// </summary>
        public List<Message> GetUnfinishedFeedbackMessagesV2()
        {
            List<Message> msgList = new List<Message>();
            string sql = "SELECT * FROM PrivateMessage INNER JOIN PrivateMessageMeta ON PrivateMessageMeta.GlobalId = PrivateMessage.GlobalId " +
                                  "WHERE MsgType = ? AND SendType = ?";

            Value[] values = new Value[]
            {
                new Value.Integer(200),
                new Value.Integer(-1)
            };
            LetstalkDb db = GetDBInstance();
            QueryResult result = db.Query(sql, values);
            // RowToDictionary pairs each row's values with the result's column names before the
            // Message is built.
            for (int i = 0; i < result.rows.Length; i++)
            {
                Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[i]);

                Message privateMessage = GetMessageFromDictionary(row);

                /*  MMP Rule - 200 메세지는 본인이 보낸것만 }  */
                if (privateMessage.Owner.Equals(DataManager.GetInstance().GetAccount()) && privateMessage.FromUUID.Equals(DataManager.GetInstance().GetSetting(DataManager.SettingKeys.UUID)))
                {

                }
                else
                {
                    // The same ownership-and-UUID exclusion as the SQLite path applies here.
                    msgList.Add(privateMessage);
                }
            }

            return msgList;
        }
    }
}
