/*
 * Sends broadcast messages to every member of a tag and starts scheduled sends to a single contact
 * or a group. SendBroadcastMessage loads the stored broadcast by id, builds one JSON payload with
 * the sender, the message body and a per-member account list, and hands it to
 * AccountManager.Broadcast. Its callbacks update the stored status, add failed messages to the
 * warning list and dispatch the change through MqttEvent. Both schedule methods build the message
 * text first and report failure through DispatchSendSchedule with -1 ids when the target is null
 * or the built text is empty.
 */
using System;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Messages
{
    internal partial class SendMessageManager
    {
        #region PUBLIC
        public static void SendBroadcastMessage(long id, TagData tagData, MqttMessage.MessageType type)
        {
            BroadcastMessage broadcastMessages = DBManager.GetInstance().GetBroadcastMessageByID(id);

            JsonObject pushData = new JsonObject
            {
                ["userId"] = DataManager.GetInstance().GetAccountId(),
                ["Data"] = DataManager.GetInstance().GetAccount(),
                ["message"] = CreateBroadcastMsg(broadcastMessages, type)
            };

            JsonArray memberArray = new JsonArray();

            // Group members are told apart by ContactType: a group gets a chatroomId and its
            // avatar path is formatted with its id, while a person gets a passportId and an avatar
            // path formatted with the user name. A group's accountName is left empty.
            for (int i = 0; i < tagData.TagMembers.Count; i++)
            {
                JsonObject memberObject = new JsonObject();
                if (tagData.TagMembers[i].ContactType == (int)Contact.Type.group)
                {
                    GroupInfo groupInfo = DBManager.GetInstance().GetGroupInfoByID(tagData.TagMembers[i].UserId);
                    memberObject.Add("accountName", "");
                    memberObject.Add("chatroomId", tagData.TagMembers[i].UserId);
                    memberObject.Add("avatar", String.Format(Constant.Api.AVATAR_PATH, tagData.TagMembers[i].UserId));
                }
                else
                {
                    memberObject.Add("accountName", tagData.TagMembers[i].UserName);
                    memberObject.Add("passportId", tagData.TagMembers[i].UserId);
                    memberObject.Add("avatar", String.Format(Constant.Api.AVATAR_PATH, tagData.TagMembers[i].UserName));
                }
                memberArray.Add(memberObject);
            }
            pushData.Add("accounts", memberArray);
            LogUtil.GetInstance().Debug(typeof(SendMessageManager), "pushData =  " + pushData.ToRelaxedJson());

            // The success callback, the error callback, the account id, the token setting and the
            // payload are passed in that order. Each callback captures broadcastMessages and
            // tagData so it can dispatch the change for this tag.
            AccountManager.GetInstance().Broadcast(
            (data) =>
            {
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), "pushData = " + (data as JsonObject).ToRelaxedJson());

                JsonObject responseObj = (data as JsonObject);
                // The response's "result" must hold an integer string; int.Parse throws on
                // anything else.
                int resultCode = int.Parse(responseObj["result"].ToString());

                if (resultCode == 1)
                {
                    // Only the listed types set SUCCESS in the database. For any other type the
                    // stored status stays as it was, but the message is still re-read and
                    // dispatched below.
                    switch (type)
                    {
                        case MqttMessage.MessageType.MSG:
                        case MqttMessage.MessageType.PIN:
                        case MqttMessage.MessageType.GIF:
                        case MqttMessage.MessageType.IMAGE:
                        case MqttMessage.MessageType.STICKER:
                        case MqttMessage.MessageType.LOCATION:
                            DBManager.GetInstance().UpdateBroadcastMessageStatusById(id, (int)MessageBase.Status.SUCCESS);
                            break;
                        case MqttMessage.MessageType.VIDEO:
                        case MqttMessage.MessageType.FILE:
                            DBManager.GetInstance().UpdateBroadcastMessageStatusById(id, (int)MessageBase.Status.SUCCESS);
                            break;
                    }

                    // Update Data
                    broadcastMessages = DBManager.GetInstance().GetBroadcastMessageByID(broadcastMessages.ID);
                    // Dispatch change
                    MqttEvent.GetInstance().DispatchBroadcastMessageChange(tagData.TagId, broadcastMessages);
                }
                else if (resultCode == 429)
                {
                    // Limit Dialog
                    DataManager.GetInstance().GetShowWarnList().Add(broadcastMessages);
                    MqttEvent.GetInstance().DispatchBroadcastMessageChange(tagData.TagId, broadcastMessages);

                    WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                    {
                        Type = MainChatViewModel.MainChatActionType.BroadcastLimitDialog,
                        Param = int.Parse(responseObj["contactCount"].ToString())
                    });
                }
                else
                {
                    DataManager.GetInstance().GetShowWarnList().Add(broadcastMessages);
                    // Fail Handler
                    MqttEvent.GetInstance().DispatchBroadcastMessageChange(tagData.TagId, broadcastMessages);
                }
            },
            (error) =>
            {
                // A transport or service error marks the message the same way as a failed result.
                // It also tells the chat view to show a service error.
                DataManager.GetInstance().GetShowWarnList().Add(broadcastMessages);
                MqttEvent.GetInstance().DispatchBroadcastMessageChange(tagData.TagId, broadcastMessages);

                LogUtil.GetInstance().Debug(typeof(SendMessageManager), error.Message);
                WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction()
                {
                    Type = MainChatViewModel.MainChatActionType.ServiceError
                });
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token), pushData);
        }

        public static void SendScheduleMessage(string messageToSend, Contact contact, long taskTime, long chatroomId, int msgType, string oriMsg, Schedule scheduleDetail, JsonObject fileObject = null)
        {
            // A null contact ends the send at once. The -1 ids and the null argument in the
            // dispatch signal failure for this taskTime.
            if (contact == null)
            {
                MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
                return;
            }
            string message = CreateScheduleMsg(messageToSend, contact, msgType);
            // An empty string from CreateScheduleMsg is taken to mean the message could not be
            // built, so the same failure dispatch is sent.
            if (message == string.Empty)
            {
                MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
            }
            else
            {
                // The contact's account name is the target. False is passed where the group
                // variant passes true.
                SendScheduleMsg(message, contact.AccountName, taskTime, chatroomId, msgType, oriMsg, false, scheduleDetail, fileObject);
            }
        }

        public static void SendGroupScheduleMessage(string messageToSend, GroupInfo groupInfo, long taskTime, int msgType, string oriMsg, Schedule scheduleDetail, JsonObject fileObject = null)
        {
            if (groupInfo == null)
            {
                MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
                return;
            }

            string message = CreateGroupScheduleMsg(messageToSend, groupInfo, msgType);
            if (message == string.Empty)
            {
                MqttEvent.GetInstance().DispatchSendSchedule(-1, taskTime, null, -1);
            }
            else
            {
                // The group id is used twice: as a string for the target and as the chatroom id.
                SendScheduleMsg(message, groupInfo.ID.ToString(), taskTime, groupInfo.ID, msgType, oriMsg, true, scheduleDetail, fileObject);
            }
        }

        #endregion
    }
}
