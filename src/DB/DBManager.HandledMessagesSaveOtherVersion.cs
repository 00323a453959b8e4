/*
 * Writes a batch of handled chat messages for one chat room into the local SQLite store. The whole
 * batch runs under dbLock in a single transaction. Album messages that are already read and carry
 * an album id are set aside, grouped by album id, and saved through SaveHandledAlbumMessages after
 * the commit. Every other message is inserted into MESSAGES. A text message whose sender is not
 * the logged-in account also gets a MENTION row. Any exception is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using LorraRex.Control;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Feature;
using LorraRex.Http;
using LorraRex.Model;
using LorraRex.UI.Dialog;
using LorraRex.UI.Login;
using LorraRex.UI.View;
using LorraRex.Util;
using log4net.Core;
using WelsaLin;
using Microsoft.Win32;
namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Only the dictionary's values are read, and its keys are ignored. An empty dictionary
        /// still opens and commits an empty transaction, and skips the album step.
        /// </summary>
        public void SaveHandledMessagesV2(Dictionary<long, JsonObject> handledList, ChatRoom chatRoom)
        {
            // Holding dbLock for the whole method keeps this batch from interleaving with any
            // other code that locks dbLock, including the album save at the end.
            lock (dbLock)
            {
                try
                {
                    // Maps each album id to the message objects that belong to it, in the order
                    // they were met in handledList.
                    Dictionary<string, List<JsonObject>> albumlist = new Dictionary<string, List<JsonObject>>();
                    var db = GetDBInstance();
                    // Every insert below joins this one transaction, so the rows become visible
                    // together at CommitTransaction.
                    db.BeginTransaction();
                    foreach (var row in handledList)
                    {
                        var data = row.Value;
                        var status = GetMessageStatus(data);
                        var messageType = GetDbMessageType(CommonUtil.GetIntFromJson(data, d_.messageType, 0));
                        // A message is diverted only when both tests pass. An unread ALBUM
                        // message, or a READ message of another type, takes the normal insert
                        // path.
                        if (status == (int)MessageStatus.READ && messageType == (int)MessageType.ALBUM)
                        {
                            var albumId = CommonUtil.GetAlbumId(CommonUtil.GetStringFromJson(data, d_.msg, ""));
                            // An empty album id means no album could be extracted from the msg
                            // text, so the message falls through to the ordinary MESSAGES insert.
                            if (albumId.Length > 0)
                            {
                                AddToAlbumList(albumlist, albumId, data);
                                // Skips the MESSAGES and MENTION inserts for this row, because the
                                // album save handles it later.
                                continue;
                            }
                        }
                        string userAccount;
                        switch (messageType)
                        {
                            // Message types 903 and 904 are stored under the fixed
                            // KANBAN_MSG_OWNER account instead of the message's source.
                            case 903:
                            case 904:
                                {
                                    userAccount = ConstantUtil.KANBAN_MSG_OWNER;
                                }
                                break;
                            default:
                                // A missing source yields an empty account string. That string is
                                // still compared against the logged-in account below.
                                userAccount = CommonUtil.GetStringFromJson(data, d_.source, "");
                                break;
                        }
                        var source = CommonUtil.GetLongFromJson(data, d_.seq, 0);
                        var duedate = CommonUtil.GetLongFromJson(data, d_.duedate);
                        // The source is read here as a long with a default of -1, whereas
                        // userAccount above reads the same key as a string.
                        var saveDuedate = GetSaveDuedate(chatRoom.ID,
                            duedate,
                            CommonUtil.GetLongFromJson(data, d_.source, -1), false);
                        // CALL messages are always stored with YES in this value. Other types take
                        // whatever integer sits under msgType.
                        var readYn = CommonUtil.GetIntFromJson(data, d_.messageType) == (int)MessageType.CALL ? (int)YNType.YES : CommonUtil.GetIntFromJson(data, d_.msgType);
                        // SENDFAIL messages get NO, and all other types get YES.
                        var sendFail = messageType == (int)DbMessageType.SENDFAIL ? (int)YNType.NO : (int)YNType.YES;
                        var uId = CommonUtil.GetStringFromJson(data, ConstantUtil.UNIQUE_ID_KEY);
                        // Under SQLite's OR IGNORE, a row that would break a unique or primary-key
                        // constraint is skipped silently instead of raising. Saving the same
                        // message twice therefore does not throw.
                        var sql = "INSERT OR IGNORE INTO MESSAGES (CHATID,MSGTYPE,USERACCOUNT,MSG,TIME,SRC_TIME,MSGID,IFNO,STATUS,MSGREAD,PC,SRC_IFNO,FILEPATH,SENDFAIL,DUEDATE,DT_TYPE,SOURCE,TASK_MOVING_CODE,TASK_NOTI_STATUS,TASK_SEQ,TASK_ENTITY_ID,TASK_EXTRA,REF_SOURCE,UNIQUE_ID) " +
                            "VALUES(@chatid,@msgtype,@useraccount,@msg,@time,@src_time,@msgid,@info,@status,@msgread,@pc,@srcinfo,@filepath,@sendfail,@deadline,@dttype,@source,@taskmovingcode,@tasknotistatus,@taskseq,@taskentityid,@taskextra,@refsource,@uniqueId)";
                        Value[] parameters = {
                            new Value.Integer(chatRoom.ID),
                            new Value.Integer(messageType),
                            new Value.Text(userAccount),
                            new Value.Text(CommonUtil.GetStringFromJson(data, d_.msg, "")),
                            new Value.Integer(CommonUtil.GetLongFromJson(data, d_.messageType)),
                            new Value.Integer(CommonUtil.GetLongFromJson(data, d_.time)),
                            new Value.Integer(CommonUtil.GetLongFromJson(data, d_.messageType)),
                            new Value.Integer(CommonUtil.GetIntFromJson(data, d_.seq)),
                            new Value.Integer(CommonUtil.GetLongFromJson(data, d_.source)),
                            new Value.Text(CommonUtil.GetStringFromJson(data, d_.file, "")),
                            new Value.Integer(status),
                            new Value.Integer(CommonUtil.GetIntFromJson(data, d_.messageType) == (int)MessageType.DATE && status >= 0 ? (int)YNType.YES : (int)YNType.NO),
                            new Value.Text(string.Empty),
                            new Value.Integer(sendFail),
                            new Value.Integer(saveDuedate),
                            new Value.Integer(CommonUtil.GetIntFromJson(data, d_.messageType)),
                            new Value.Integer(CommonUtil.GetLongFromJson(data, d_.seq)),
                            new Value.Integer(source),
                            new Value.Integer(duedate),
                            new Value.Text(CommonUtil.GetStringFromJson(data, d_.messageType, "")),
                            new Value.Integer(CommonUtil.GetLongFromJson(data, d_.t_source)),
                            new Value.Integer(readYn),
                            new Value.Text(uId)
                        };
                        db.Execute(sql, parameters);
                        //User base - Mention
                        if (userAccount != DataManager.GetInstance().GetAccount()
                            && messageType == (int)MessageType.TEXT)
                        {
                            // Uses a plain INSERT, so a constraint failure throws into the catch
                            // below. In that case CommitTransaction is never reached for the
                            // batch.
                            sql = "INSERT INTO MENTION(USERACCOUNT, CHATID, MSGTYPE, SOURCE, T_SOURCE, SRC_IFNO, IFNO, MSG) VALUES(@userAccount, @chatId, @msgType, @source, @uSource, @srcIfno, @ifno, @msg)";
                            parameters = new Value[]{
                                new Value.Text(userAccount),
                                new Value.Integer(chatRoom.ID),
                                new Value.Integer(0L),
                                new Value.Integer(source),
                                new Value.Integer(4L),
                                new Value.Integer(duedate),
                                new Value.Integer(1L),
                                new Value.Text(string.Empty)
                            };
                            db.Execute(sql, parameters);
                        }
                    }
                    // The commit happens before the album save, so the album rows are written
                    // outside this transaction, though still under the lock.
                    db.CommitTransaction();
                    if (albumlist.Count > 0)
                    {
                        // Runs only when at least one read album message with a non-empty album id
                        // was collected above.
                        SaveHandledAlbumMessages(albumlist, chatRoom);
                    }
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, at Debug level, and nothing is
                    // rethrown. Callers get no failure signal beyond this log line.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "[SaveHandledMessagesV2]" + e.Message);
                }
            }
        }
    }
}
