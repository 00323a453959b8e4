/*
 * Sends outgoing chat messages to the server and handles the status codes it returns, and also
 * posts scheduled messages. SendMsg and SendMessageDatas turn messages into a JSON array and pass
 * it to AccountManager.SendMessage with the stored account and token. Their callbacks route each
 * result: status 0 or a request error queues the message for resending, 702 or 311 hands it to
 * HandleTopicRejected to delete the local copy, 1 records the server's message id and topic, and a
 * top-level 2, 3 or 4 dispatches a logout. A delete message is first saved as an unfinished task,
 * and that task is removed once the server answers it with a non-zero status. SendScheduleMsg
 * builds a prefixed receiver, fills in the Schedule and reports the outcome through
 * DispatchSendSchedule.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using static LorraRex.Mqtt.MqttMessage;

namespace LorraRex.Messages;

internal partial class SendMessageManager
{
    /// <summary>
    /// Sends one message in a single-element batch, so every entry in the response's data array is
    /// applied to the same messageData.
    /// </summary>
    private static void SendMsg(long id, string messageToSend, string receiver, MessageType type, bool isGroup = false, bool isAnonymous = false, bool isAlbum = false)
    {
        SendMessageData messageData = new SendMessageData(id, receiver, messageToSend, (int)type, 0, isGroup, isAnonymous, isAlbum);

        JsonArray arrayMessages;
        // A delete is stored as an unfinished task before sending, and its id is kept on the
        // message so the callback can clear it. Other types keep the TaskId they were built with,
        // and the callback only removes a task when TaskId is not -1.
        if (type == MessageType.DELETE)
        {
            long taskId = DBManager.GetInstance().SaveUnfinishedTask((int)SchedulerManager.TaskChildTypeSub.IMMEDIATE_TASK_DELETE_CHAT, messageData.toString());
            messageData.TaskId = taskId;
        }

        JsonObject messageDict = messageData.toJson();
        arrayMessages = new JsonArray();
        arrayMessages.Add(messageDict);

        LogUtil.GetInstance().Debug(typeof(SendMessageManager), "sendTextMessage msg: " + arrayMessages.ToRelaxedJson());

        AccountManager.GetInstance().SendMessage((object data) =>
        {
            LogUtil.GetInstance().Debug(typeof(SendMessageManager), "onSendMessageSuccess: " + (data as JsonObject).ToRelaxedJson());
            JsonObject jsonObj = data as JsonObject;
            int status = int.Parse(jsonObj["status"].ToString());
            // The top-level status describes the whole request, while status 1 means the
            // per-message results are in the "data" array.
            if (status == 1)
            {
                JsonArray jArrayData = CommonUtil.GetJArrayFromJson(jsonObj, "data");
                for (var i = 0; i < jArrayData.Count; i++)
                {
                    JsonObject jsonObjData = jArrayData[i] as JsonObject;
                    int data_status = int.Parse(jsonObjData["status"].ToString());
                    // A per-message 0 means the message was not accepted, so it is queued for
                    // resending and any saved delete task is kept.
                    if (data_status == 0)
                    {
                        AddToResendMessage(messageData);
                    }
                    else
                    {
                        // Any non-zero per-message status, including codes not handled below, ends
                        // the pending delete task.
                        if (messageData.TaskId != -1)
                        {
                            DBManager.GetInstance().RemoveUnfinishedTask(messageData.TaskId);
                        }
                        if (data_status == 702 || data_status == 311)
                        {
                            HandleTopicRejected(messageData);
                        }
                        else if (data_status == 1)
                        {
                            // On success the local record is updated with the msg_id and topic
                            // assigned by the server.
                            UpdateSentMessage(messageData, long.Parse(jsonObjData["msg_id"].ToString()), jsonObjData["topic"].ToString());
                        }
                    }
                }
            }
            else if (status == 0)
            {
                AddToResendMessage(messageData);
            }
            else if (status == 2 || status == 3 || status == 4)
            {
                // For session-level failures the app logs out, and the message is neither resent
                // nor deleted.
                MqttEvent.GetInstance().DispatchLogout();
            }
            else if (status == 702 || status == 311)
            {
                // A rejection of the whole request is handled the same way as a per-message 702 or
                // 311.
                HandleTopicRejected(messageData);
            }
        }, (Exception error) =>
        {
            // A failed request is treated like status 0, so the message is logged with its echo
            // and queued for resending.
            LogUtil.GetInstance().Debug(typeof(SendMessageManager), "onSendMessageError: " + messageData.GetEcho() + ": " + error.Message);
            AddToResendMessage(messageData);
        },
        arrayMessages,
        DataManager.GetInstance().GetAccount(),
        DataManager.GetInstance().GetSetting(SettingKeys.Token));
    }

    /// <summary>
    /// Sends several messages in one request. The i-th entry of the response's data array is
    /// applied to the i-th message in messageDatas, so the server is relied on to answer in the
    /// same order.
    /// </summary>
    public static void SendMessageDatas(List<SendMessageData> messageDatas)
    {
        JsonArray arrayMessages = new JsonArray();
        foreach (SendMessageData messageData in messageDatas)
        {
            JsonObject messageDict = messageData.toJson();
            arrayMessages.Add(messageDict);
        }

        LogUtil.GetInstance().Debug(typeof(SendMessageManager), "sendTextMessage msg: " + arrayMessages.ToRelaxedJson());

        AccountManager.GetInstance().SendMessage((object data) =>
        {
            LogUtil.GetInstance().Debug(typeof(SendMessageManager), "onSendMessageSuccess: " + (data as JsonObject).ToRelaxedJson());
            JsonObject jsonObj = data as JsonObject;
            int status = int.Parse(jsonObj["status"].ToString());
            if (status == 1)
            {
                JsonArray jArrayData = CommonUtil.GetJArrayFromJson(jsonObj, "data");
                for (var i = 0; i < jArrayData.Count; i++)
                {
                    JsonObject jsonObjData = jArrayData[i] as JsonObject;
                    int data_status = int.Parse(jsonObjData["status"].ToString());
                    if (data_status == 0)
                    {
                        AddToResendMessage(messageDatas[i]);
                    }
                    else
                    {
                        if (messageDatas[i].TaskId != -1)
                        {
                            DBManager.GetInstance().RemoveUnfinishedTask(messageDatas[i].TaskId);
                        }
                        if (data_status == 702 || data_status == 311)
                        {
                            HandleTopicRejected(messageDatas[i]);
                        }
                        else if (data_status == 1)
                        {
                            UpdateSentMessage(messageDatas[i], long.Parse(jsonObjData["msg_id"].ToString()), jsonObjData["topic"].ToString());
                        }
                    }
                }
            }
            else if (status == 0)
            {
                // A top-level 0 applies to the whole batch, so every message is queued for
                // resending.
                foreach (SendMessageData messageData in messageDatas)
                {
                    AddToResendMessage(messageData);
                }
            }
            else if (status == 2 || status == 3 || status == 4)
            {
                MqttEvent.GetInstance().DispatchLogout();
            }
            else if (status == 702 || status == 311)
            {
                // A top-level rejection deletes the local copy of every message in the batch.
                foreach (SendMessageData messageData in messageDatas)
                {
                    HandleTopicRejected(messageData);
                }
            }
        }, (Exception error) =>
        {
            // On a request error every message is queued for resending, and unlike SendMsg nothing
            // is logged.
            foreach (SendMessageData data in messageDatas)
            {
                AddToResendMessage(data);
            }
        },
        arrayMessages,
        DataManager.GetInstance().GetAccount(),
        DataManager.GetInstance().GetSetting(SettingKeys.Token));
    }

    /// <summary>
    /// Removes the local copy of a message the server refused and raises delete events so views can
    /// drop it.
    /// </summary>
    public static void HandleTopicRejected(SendMessageData messageData)
    {
        // Control-type messages are left as they are.
        if (messageData.IsControlType())
        {
            return;
        }
        // For an album item, only that media row is deleted. The parent album message is removed
        // only if its AlbumMediaCount reads 0 afterwards. For example, with three items rejected
        // one by one, the parent goes only after the third.
        if (messageData.IsAlbum())
        {
            AlbumMediaData albumMedia = DBManager.GetInstance().GetAlbumMediaData(messageData.MsgID());
            if (albumMedia != null)
            {
                DBManager.GetInstance().DeleteAlbumMedia(albumMedia.ID);
                if (albumMedia.IsGroup)
                {
                    GroupMessage groupMsg = DBManager.GetInstance().GetGroupMessageByUniqueID(albumMedia.AlbumId);
                    if (groupMsg != null && groupMsg.AlbumMediaCount == 0)
                    {
                        DBManager.GetInstance().DeleteGroupMessage(groupMsg.ID);
                        MqttEvent.GetInstance().DipatchGroupMessageDelete(groupMsg.GroupID, groupMsg.ID);
                    }
                }
                else
                {
                    Message msg = DBManager.GetInstance().GetMessageByUniqueID(albumMedia.AlbumId);
                    if (msg != null && msg.AlbumMediaCount == 0)
                    {
                        DBManager.GetInstance().DeleteMessage(msg.ID);
                        ChatRoom chatRoom = DBManager.GetInstance().GetChatRoomByID(msg.ChatRoomID);
                        if (chatRoom != null)
                        {
                            MqttEvent.GetInstance().DipatchMessageDelete(chatRoom.AccountName, msg.ID);
                        }
                    }
                }
            }
            // Returning here keeps album items out of the plain-message path below.
            return;
        }
        // Group messages raise a delete event keyed by group id. Direct messages raise one keyed
        // by the chat room's account name, which is skipped when the chat room is not found even
        // though the message is still deleted.
        if (messageData.IsGroup())
        {
            GroupMessage groupMsg = DBManager.GetInstance().GetGroupMessageByID(messageData.MsgID());
            if (groupMsg != null)
            {
                DBManager.GetInstance().DeleteGroupMessage(groupMsg.ID);
                MqttEvent.GetInstance().DipatchGroupMessageDelete(groupMsg.GroupID, groupMsg.ID);
            }
        }
        else
        {
            Message msg = DBManager.GetInstance().GetMessageByID(messageData.MsgID());
            if (msg != null)
            {
                DBManager.GetInstance().DeleteMessage(msg.ID);
                ChatRoom chatRoom = DBManager.GetInstance().GetChatRoomByID(msg.ChatRoomID);
                if (chatRoom != null)
                {
                    MqttEvent.GetInstance().DipatchMessageDelete(chatRoom.AccountName, msg.ID);
                }
            }
        }
    }

    /// <summary>
    /// Posts a message to be sent later by the server on a schedule, and reports success or failure
    /// through DispatchSendSchedule, keyed by taskTime.
    /// </summary>
    private static void SendScheduleMsg(string payload, string receiver, long taskTime, long chatroomId, int msgType, string oriMsg, bool isGroup, Schedule scheduleDetail, JsonObject fileObject = null)
    {
        try
        {
            string modifiedReceiver;
            // The receiver gets a GROUP or USER prefix. A receiver that starts with the CHANNEL
            // prefix has its first 12 characters dropped before USER is prepended.
            if (isGroup)
            {
                modifiedReceiver = $"{ValueUtil.MessageChatType.GROUP}{receiver}";
            }
            else
            {
                if (receiver.StartsWith(ValueUtil.MessageChatType.CHANNEL))
                {
                    modifiedReceiver = $"{ValueUtil.MessageChatType.USER}{receiver[12..]}";
                }
                else
                {
                    modifiedReceiver = $"{ValueUtil.MessageChatType.USER}{receiver}";
                }
            }

            JsonObject param = new JsonObject
            {
                { "receiver", modifiedReceiver },
                { "payload", payload  },
                { "message_type", msgType  }
            };

            // This Schedule object is changed in place, and it is the one dispatched on success,
            // together with the job id.
            scheduleDetail.OriMsg = oriMsg;
            scheduleDetail.IsGroup = isGroup;
            scheduleDetail.MsgType = msgType;
            scheduleDetail.Topic = modifiedReceiver;

            // Schedules that are not monthly-for-each must end more than a day after five minutes
            // from now. For example, if now plus five minutes is T and EndDate is T plus 12 hours,
            // then EndDate minus 24 hours is below T and the schedule is rejected without a
            // request.
            if (scheduleDetail.Month != ValueUtil.ScheduleConst.Month.EACH)
            {
                DateTime currentDate = DateTime.Now;
                currentDate = currentDate.AddMinutes(5);
                currentDate = currentDate.ToUniversalTime();
                long currentDateInMilisecond = (long)(currentDate
                    - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

                if (scheduleDetail.EndDate - TimeUtil.ONE_DAY_MILLISECONDS < currentDateInMilisecond)
                {
                    // Failure is reported with status -1, no schedule and chat room id -1, the
                    // same shape used by every failure path here.
                    MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
                    return;
                }
            }

            AccountManager.GetInstance().PostScheduleMsg((data) =>
            {
                JsonObject resultDict = data as JsonObject;
                int status = int.Parse(resultDict["status"].ToString());
                if (status == 1)
                {
                    // On status 1, "data" holds the server's job id, which is stored on the
                    // schedule.
                    scheduleDetail.JobId = resultDict["data"].ToString();
                    MqttEvent.GetInstance().DispatchSendSchedule(status, taskTime, scheduleDetail, chatroomId);
                }
                else
                {
                    MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
                }
            }, (error) =>
            {
                MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
            },
                DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                param, scheduleDetail.EndDate,
                scheduleDetail.StartDate,
                scheduleDetail.Month,
                scheduleDetail.Hour,
                scheduleDetail.Minutes,
                scheduleDetail.Date,
                scheduleDetail.DayOfWeek,
                fileObject);
        } 
        catch (Exception)
        {
            // Any exception thrown while building or posting the request, such as a null receiver,
            // is reported as a failed schedule instead of propagating.
            MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
        }
    }
}
