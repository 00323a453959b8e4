/*
 * Saves a batch of handled group chat messages to the local SQLite store, or hands them to
 * SaveHandledGroupMessagesV2 when ConstantUtil.USE_LETSTALK_STORE is set. In the SQLite path, the
 * work runs under dbLock and inside one transaction. Each message is classified by status and DB
 * message type: album items are set aside, and the rest go into T_MESSAGE. Mentions and
 * invite/exit events also add T_NOTIFICATION rows. After the commit, a mention sends one
 * MainMenuAction through WeakReferenceMessenger, and the collected album items go to
 * SaveHandledGroupAlbumMessages on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using LorraRex.Config;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.NotificationCenter;
using LorraRex.Properties;
using LorraRex.Request;
using LorraRex.Talk;
using LorraRex.UI;
using LorraRex.Util;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json.Nodes;
using LorraRex.DB;

using LorraRex.Util.NewMvvmAction;

namespace LorraRex.DB
{
    partial class DBManager
    {

        /// <summary>
        /// Only the values of handledList are read; the long keys are ignored. myUserName is
        /// compared with each sender id so that the user's own messages never count as mentions.
        /// </summary>
        public void SaveHandledGroupMessages(Dictionary<long, JsonObject> handledList, GroupInfo groupInfo, String myUserName)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SaveHandledGroupMessagesV2(handledList, groupInfo, myUserName);

            }
            else
            {
                // The lock is held for the whole save, including the album save after the commit,
                // so the insert and the album step are not interleaved with other code that locks
                // dbLock.
                lock (dbLock)
                {
                    try
                    {
                        // Album messages are grouped here by album id and are written only after
                        // the main transaction commits.
                        var albumMap = new Dictionary<string, List<JsonObject>>(); // 앨범메시지
                        // This connection is reused after the command and transaction blocks
                        // close, for the album save at the end.
                        SQLiteConnection saveMessageDbCon = CreateConnection(true);
                        using (SQLiteCommand cmd = new SQLiteCommand(saveMessageDbCon))
                        {
                            // All message and notification inserts share one transaction. If an
                            // exception is thrown before Commit, disposing the uncommitted
                            // transaction rolls back every row of the batch.
                            using (SQLiteTransaction trans = saveMessageDbCon.BeginTransaction())
                            {
                                // A single flag is kept so the UI is notified once per batch,
                                // however many mentions it holds.
                                bool hasNewMentionMessage = false;
                                foreach (KeyValuePair<long, JsonObject> iter in handledList)
                                {
                                    JsonObject msg = iter.Value;
                                    int state = GetMessageStatus(msg);
                                    int dbMessageType = GetDbMessageType(CommonUtil.GetIntFromJson(msg, ConstantUtil.MSG_TYPE_KEY, 0));
                                    
                                    // Only messages with status 11 and DB type 2 can be treated as
                                    // album items. They are not inserted here and skip the mention
                                    // and notification checks.
                                    if (state == 11 && dbMessageType == 2)
                                    {
                                        String albumId = CommonUtil.GetAlbumId(CommonUtil.GetStringFromJson(msg, ConstantUtil.CONTENTS_KEY, ""));
                                        // An empty album id means the message is not part of an
                                        // album, so it falls through and is stored as an ordinary
                                        // row.
                                        if (albumId.Length > 0)
                                        {
                                            AddToAlbumList(albumMap, albumId, msg);
                                            continue;
                                        }
                                    }
                                    String easyUserId = "";
                                    // DB types 903 and 904 are attributed to
                                    // ConstantUtil.KANBAN_MSG_OWNER, and every other type uses the
                                    // sender id from the message.
                                    switch (dbMessageType)
                                    {
                                        case 903:
                                        case 904:
                                            easyUserId = ConstantUtil.KANBAN_MSG_OWNER;
                                            break;
                                        default:
                                            easyUserId = CommonUtil.GetStringFromJson(msg, ConstantUtil.FROM_ID_KEY, "");
                                            break;

                                    }
                                    String userId = easyUserId;
                                    long oppMilsec = CommonUtil.GetLongFromJson(msg, ConstantUtil.OP_MILSEC_KEY, 0);
                                    long opHiow = CommonUtil.GetLongFromJson(msg, ConstantUtil.HIOW_KEY, 0);
                                    // Surveys (DB type 130) expire 600000 ms, which is ten
                                    // minutes, after the HIOW timestamp; other types take their
                                    // due date from GetSaveDuedate.
                                    long dueDate = 
                                        dbMessageType == 130 ? opHiow + 600000 :
                                        GetSaveDuedate(groupInfo.ID, opHiow, CommonUtil.GetLongFromJson(msg, ConstantUtil.HIOW_KEY, -1), true);

                                    // 설문 - 시간은 10 분으로 강제 
                                    if(dbMessageType == 130)
                                    {
                                        dueDate = opHiow + 600000;
                                    }
                                    else
                                    {
                                        // A positive group SendDueDate overrides the computed due
                                        // date. For example, opHiow 1,000,000 and SendDueDate
                                        // 86,400,000 give 87,400,000. With zero or less, the
                                        // GetSaveDuedate value stays.
                                        if (groupInfo.SendDueDate > 0)
                                        {
                                            dueDate = opHiow + groupInfo.SendDueDate;
                                        }
                                    }
                                    // This test uses the raw message type, not the mapped DB type:
                                    // raw type 71 is always stored as read (1), and any other type
                                    // keeps the read flag sent with the message.
                                    int message_read_flag = CommonUtil.GetIntFromJson(msg, ConstantUtil.MSG_TYPE_KEY, 0) == 71 ? 1 : CommonUtil.GetIntFromJson(msg, ConstantUtil.MESSAGE_READ_FLAG_KEY, 0);
                                    string adInfo = CommonUtil.GetStringFromJson(msg, ConstantUtil.CONTENTS_KEY, "");
                                    // The alpha column is 0 only for an advert (DB type 400) whose
                                    // contents are empty; every other message gets 1.
                                    int old_alpha = (adInfo.Length <= 0 && dbMessageType == 400) ? 0 : 1; // advert
                                    string uid = CommonUtil.GetStringFromJson(msg, ConstantUtil.UNIQUE_ID_KEY, "");

                                    // The mapped due date is stored in server_date, and the status
                                    // goes into old_state. The HIOW timestamp fills both sort_key
                                    // and local_date.
                                    cmd.CommandText = "INSERT INTO " + T_MESSAGE + "(message_type, message_origin_id, received_userid, sent_userid, contents, server_date, local_date, sort_key, message_read_flag, old_state, userid, advert, time_sheet, message_id, op_milsec, disp_name, etype, alpha) VALUES (@message_type, @message_origin_id, @received_userId, @sent_userid, @contents, @server_date, @local_date, @sort_key, @message_read_flag, @state, @userId, @advert, @time_sheet, @message_id, @op_milsec, @disp_name, @etype, @alpha)";
                                    cmd.Parameters.AddWithValue("@state", state);
                                    cmd.Parameters.AddWithValue("@disp_name", 0);
                                    cmd.Parameters.AddWithValue("@userId", userId);
                                    cmd.Parameters.AddWithValue("@separator", "\n");
                                    cmd.Parameters.AddWithValue("@time_sheet", "");
                                    cmd.Parameters.AddWithValue("@contents", adInfo);
                                    cmd.Parameters.AddWithValue("@message_origin_id", groupInfo.ID);
                                    // The message unique id fills both sent_userid and message_id;
                                    // received_userId below reads the same key as an int.
                                    cmd.Parameters.AddWithValue("@sent_userid", CommonUtil.GetLongFromJson(msg, ConstantUtil.MESSAGE_UNIQUE_ID_KEY, 0));
                                    cmd.Parameters.AddWithValue("@message_id", CommonUtil.GetLongFromJson(msg, ConstantUtil.MESSAGE_UNIQUE_ID_KEY, 0));
                                    cmd.Parameters.AddWithValue("@message_type", dbMessageType);
                                    cmd.Parameters.AddWithValue("@server_date", dueDate);
                                    cmd.Parameters.AddWithValue("@alpha", old_alpha);
                                    cmd.Parameters.AddWithValue("@sort_key", CommonUtil.GetLongFromJson(msg, ConstantUtil.HIOW_KEY, 0));
                                    cmd.Parameters.AddWithValue("@disp_name", CommonUtil.GetIntFromJson(msg, ConstantUtil.OPPO_DELETE_KEY, 0));
                                    cmd.Parameters.AddWithValue("@local_date", CommonUtil.GetLongFromJson(msg, ConstantUtil.HIOW_KEY, 0));
                                    cmd.Parameters.AddWithValue("@etype", "");
                                    cmd.Parameters.AddWithValue("@advert", CommonUtil.GetStringFromJson(msg, ConstantUtil.AD_KEY, ""));
                                    cmd.Parameters.AddWithValue("@received_userId", CommonUtil.GetIntFromJson(msg, ConstantUtil.MESSAGE_UNIQUE_ID_KEY, 0));
                                    cmd.Parameters.AddWithValue("@op_milsec", CommonUtil.GetLongFromJson(msg, ConstantUtil.OP_MILSEC_KEY, 0));
                                    cmd.Parameters.AddWithValue("@opp_milsec", oppMilsec);
                                    cmd.Parameters.AddWithValue("@op_hiow", opHiow);
                                    cmd.Parameters.AddWithValue("@msg_type_text", CommonUtil.GetStringFromJson(msg, ConstantUtil.MSG_TYPE_KEY, ""));
                                    cmd.Parameters.AddWithValue("@oppo_delete", CommonUtil.GetLongFromJson(msg, ConstantUtil.OPPO_DELETE_KEY, 0));
                                    cmd.Parameters.AddWithValue("@message_read_flag", message_read_flag);
                                    cmd.Parameters.AddWithValue("@unique_id", uid);

                                    cmd.ExecuteNonQuery();

                                    // Mention detection runs only for plain messages (DB type 0)
                                    // that were not sent by myUserName.
                                    if (!userId.Equals(myUserName) && dbMessageType == 0) // 멘션 (일반메시지만)
                                    {
                                        // Any failure in the mention handling, such as contents
                                        // that are not a JSON object, is caught and ignored. The
                                        // message row inserted above stays in the transaction.
                                        try
                                        {
                                            JsonObject contentsJson = CommonUtil.GetJsonObjectFromJson(msg, ConstantUtil.CONTENTS_KEY);
                                            string content = CommonUtil.GetStringFromJson(contentsJson, ConstantUtil.TEXT_KEY, "");

                                            // In groups of type 1 the user is matched by the
                                            // group's anonymous display name, and otherwise by the
                                            // nickname setting. A match needs a newline right
                                            // before the name, or HasAtAll. For example, "hi\nBob"
                                            // matches "Bob", but text that starts with "Bob" does
                                            // not.
                                            string myId = groupInfo.GroupType == 1 ? groupInfo.AnonymousDisplayName : DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                                            if (content.Contains("\n" + myId) || ConstantUtil.HasAtAll(content))
                                            {
                                                // A mention row records the sender, the group id,
                                                // the op millisecond time and the message text, with
                                                // type 1 and miss_flag 0.
                                                cmd.CommandText = "INSERT INTO " + T_NOTIFICATION + "(userid, onto_id, read_flag, time, miss_flag, type, note) VALUES (@userId, @onto_id, @read_flag, @time, @miss_flag, @type, @note)";
                                                cmd.Parameters.AddWithValue("@userId", userId);
                                                cmd.Parameters.AddWithValue("@onto_id", groupInfo.ID);
                                                cmd.Parameters.AddWithValue("@read_flag", true);
                                                cmd.Parameters.AddWithValue("@time", oppMilsec);
                                                cmd.Parameters.AddWithValue("@miss_flag", 0);
                                                cmd.Parameters.AddWithValue("@read_time", opHiow);
                                                cmd.Parameters.AddWithValue("@type", 1);
                                                cmd.Parameters.AddWithValue("@note", content);
                                                cmd.ExecuteNonQuery();
                                                // 언리드
                                                cmd.CommandText = "UPDATE " + T_GROUP_INFO + " SET unread=@unread WHERE onto_id=@onto_id";
                                                // The group is marked unread in T_GROUP_INFO within
                                                // the same transaction as the mention row.
                                                cmd.Parameters.AddWithValue("@unread", 1);
                                                cmd.Parameters.AddWithValue("@onto_id", groupInfo.ID);
                                                cmd.ExecuteNonQuery();

                                                // The passed GroupInfo object is flagged before the
                                                // commit, so the caller sees IsMentioned even if a
                                                // later step throws.
                                                groupInfo.IsMentioned = true;
                                                hasNewMentionMessage = true;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    else if (dbMessageType == 100) // 초대/퇴장 알림
                                    {
                                        // nType starts at -1 and is changed only for status 11 (0)
                                        // or status 91 (6); a notification row is written only
                                        // when nType is positive.
                                        int nType = -1;
                                        switch (state)
                                        {
                                            case 11: // JOIN
                                                nType = 0;
                                                break;
                                            case 91: // EXIT
                                                nType = 6;
                                                break;
                                        }
                                        if (nType > 0)
                                        {
                                            cmd.CommandText = "INSERT INTO " + T_NOTIFICATION + "(userid, onto_id, read_flag, time, miss_flag, type, note) VALUES (@userId, @onto_id, @read_flag, @time, @miss_flag, @type, @note)";
                                            cmd.Parameters.AddWithValue("@userId", userId);
                                            cmd.Parameters.AddWithValue("@onto_id", groupInfo.ID);
                                            cmd.Parameters.AddWithValue("@read_flag", true);
                                            cmd.Parameters.AddWithValue("@time", oppMilsec);
                                            // Invite/exit rows use miss_flag 4 and an empty note,
                                            // which sets them apart from mention rows (miss_flag 0
                                            // with the message text).
                                            cmd.Parameters.AddWithValue("@miss_flag", 4);
                                            cmd.Parameters.AddWithValue("@read_time", opHiow);
                                            cmd.Parameters.AddWithValue("@type", 1);
                                            cmd.Parameters.AddWithValue("@note", "");
                                            cmd.ExecuteNonQuery();
                                        }
                                    }
                                }
                                // Rows become visible only at this commit, and the notify and
                                // album steps below run only after it succeeds.
                                trans.Commit();

                                if (hasNewMentionMessage)
                                {
                                    // The main menu is told to show its notification state once
                                    // per batch, and only when at least one mention was found.
                                    WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.SetNotiStutas, Param = true });
                                }
                            }
                        }
                        // Album messages are saved outside the committed transaction but still
                        // under dbLock; nothing is called when no album items were collected.
                        if (albumMap.Count > 0) { SaveHandledGroupAlbumMessages(saveMessageDbCon, albumMap, groupInfo); }
                    }
                    catch (Exception e)
                    {
                        // Errors are only logged with their message, and the caller gets no sign
                        // that the batch failed.
                        LogUtil.GetInstance().Debug(typeof(DBManager), "SaveHandledGroupMessages() Error= " + e.Message);
                    }
                }
            }
        }
    }
}
