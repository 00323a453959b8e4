/*
 * Handlers for incoming single-chat messages of the kanban, note and post kinds, plus a payment
 * handler that only logs. Each saving handler reads fields from the message JSON, stores one row
 * through DBManager.SaveMessage and checks that a row id other than -1 came back. It then applies
 * any stored read-sync timestamp for the sender, reloads the row and raises the new-message and
 * message-arrived events through MqttEvent. Note and post handlers also build a pair key from the
 * two user ids, reset the post cache for it and raise a post refresh. Kanban commands 905 and 908
 * are stored as notifications instead, so no message events follow for them.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System.Text.Json.Nodes;
using System.Windows;
using static LorraRex.Mqtt.MqttMessage;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        private void handleKanbanMsg(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom,
            string uuid, MessageType msgType)
        {
            var content = CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.CONTENT_KEY);
            long messageId = -1;
            var msgId = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ID_KEY, 0);
            long sendTime = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LOCAL_TIME_KEY, msgId);

            // For the expire-soon and expired kanban types the stored sender becomes the fixed
            // KANBAN_MSG_OWNER value, and the notification check further down compares that value
            // rather than the transport sender. The read-sync key below is still built from
            // messageFrom.
            var from= msgType == MessageType.KANBAN_EXPIRE_SOON || msgType == MessageType.KANBAN_EXPIRED ? ConstantUtil.KANBAN_MSG_OWNER : messageFrom;

            // The command code comes from the ID_KEY field read as an int. When that field is
            // absent the default -88 matches neither command, so the record takes the regular save
            // path in the else branch.
            var cmd = CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.ID_KEY, -88);
            // Command 905 is stored only as a notification, and only when the sender is not the
            // current account and CheckIsSelfDelegate accepts the account and content. messageId
            // stays -1 on this path, so nothing is dispatched below.
            if (cmd == 905)
            {
                var account = DataManager.GetInstance().GetAccount();
                if (!messageFrom.Equals(account) && CheckIsSelfDelegate(account, content))
                {
                    DBManager.GetInstance().SaveNotificationMsg(messageFrom, chatRoom.ID, false,
                    CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), 905, sendTime, 1, content);
                }
            }
            else if (cmd == 908)
            {
                // Command 908 is stored as a notification whenever the sender is another account,
                // with no delegate check and with true as the third argument. As with 905,
                // messageId stays -1 and no message events are raised.
                var account = DataManager.GetInstance().GetAccount();
                if (!messageFrom.Equals(account))
                {
                    DBManager.GetInstance().SaveNotificationMsg(messageFrom, chatRoom.ID, true,
                        CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), 908, sendTime, 1, content);
                }
            }
            else
            {
                // The DB type comes from GetDbMessageType, the status defaults to 1 and the sender
                // is the adjusted `from`. The extra field must be present, because calling
                // ToString on a missing node throws before anything is saved.
                messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, (int)GetDbMessageType(msgType), CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.STATUS_KEY, 1),
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), from, content, msgId,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MILLISECOND_KEY), messageJObject[ConstantUtil.EXTRA_KEY].ToString(), CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.ID_KEY), true,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.RECEIVER_KEY, -1),
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), sendTime, uuid,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.CLIENT_VISION_KEY), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MSG_TYPE_KEY, -1), 11,
                  CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LAT_LONG_KEY), -1);
            }

            // -1 means no message row exists, either because the save returned -1 or because a
            // notification command was handled. In both cases no events fire.
            if (messageId != -1)
            {
                // Read sync applies only to messages from other accounts. If the stored timestamp
                // is newer than sendTime, for example 1700 against 1500, UpdateSelfMessageRead
                // runs with 1700. An equal or older timestamp changes nothing.
                if (from != DataManager.GetInstance().GetAccount())
                {
                    var key = string.Format(ConstantUtil.SYNC_READ_MAP_KEY, messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        var syncMillisecond = DataManager.GetInstance().SyncReadMap()[key];
                        if (syncMillisecond > sendTime)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, syncMillisecond);
                        }
                    }
                }
                // The row is reloaded after the read update so that listeners receive its stored
                // state. The arrived event asks for an alert only when the contact is not muted
                // and the sender is not the current account.
                var message = DBManager.GetInstance().GetMessageByID(messageId);
                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), !(chatRoom.Contact.Mute) && from != DataManager.GetInstance().GetAccount());
            }
        }

        private void handleNoteMsg(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom,
            string uuid, MessageType msgType)
        {
            // A note that DecodeNoteMsg rejects is logged and dropped, so no row is saved and no
            // event is sent. Decoding runs first because the content is read from messageJObject
            // only afterwards.
            if (!DecodeNoteMsg(messageJObject))
            {
                LogUtil.GetInstance().Debug(GetType(), "error note message====" + messageJObject.ToRelaxedJson());
                return;
            }
            var content = CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.CONTENT_KEY);
            long messageId = -1;
            var msgId = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ID_KEY, 0);
            long sendTime = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LOCAL_TIME_KEY, msgId);

            // Same save call as for kanban messages, except that the sender is always messageFrom
            // and the int read of ID_KEY defaults to 0.
            messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, (int)GetDbMessageType(msgType), CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.STATUS_KEY, 1),
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), messageFrom, content, msgId,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MILLISECOND_KEY), messageJObject[ConstantUtil.EXTRA_KEY].ToString(), CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.ID_KEY, 0), true,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.RECEIVER_KEY, -1),
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), sendTime, uuid,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.CLIENT_VISION_KEY), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MSG_TYPE_KEY, -1), 11,
                  CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LAT_LONG_KEY), -1);

            if (messageId != -1)
            {
                if (messageFrom != DataManager.GetInstance().GetAccount())
                {
                    var key = string.Format(ConstantUtil.SYNC_READ_MAP_KEY, messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        var syncMillisecond = DataManager.GetInstance().SyncReadMap()[key];
                        if (syncMillisecond > sendTime)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, syncMillisecond);
                        }
                    }
                }
                var message = DBManager.GetInstance().GetMessageByID(messageId);
                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), !(chatRoom.Contact.Mute) && messageFrom != DataManager.GetInstance().GetAccount());
                // The pair key puts the smaller user id first, so either side computes the same
                // value. For example, self 42 and contact 7 give "7_42", and self 7 and contact 42
                // also give "7_42". Equal ids take the else branch. With a contact UserId of 0 or
                // less the key stays empty, and the empty key is still passed to the cache reset
                // and the refresh.
                var r_id = "";
                if (receiverContact.UserId > 0)
                {
                    if (DataManager.GetInstance().GetAccountId() > receiverContact.UserId)
                    {
                        r_id = receiverContact.UserId.ToString() + "_" + DataManager.GetInstance().GetAccountId().ToString();
                    }
                    else
                    {
                        r_id = DataManager.GetInstance().GetAccountId().ToString() + "_" + receiverContact.UserId.ToString();
                    }
                }
                // The cache is cleared before the refresh event, so listeners that react to the
                // event reload fresh post data instead of the old cached copy.
                DataManager.GetInstance().ResetPostCache(r_id);
                MqttEvent.GetInstance().DispatchPostRefresh(r_id);
            }
        }

        /// <summary>
        /// Follows the same save, read-sync, dispatch and post-refresh sequence as handleNoteMsg,
        /// but without the decode step, so every post record reaches SaveMessage.
        /// </summary>
        private void handlePostMsg(JsonObject messageJObject, string messageFrom, Contact receiverContact, ChatRoom chatRoom,
            string uuid, MessageType msgType)
        {
            var content = CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.CONTENT_KEY);
            long messageId = -1;
            var msgId = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ID_KEY, 0);
            long sendTime = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LOCAL_TIME_KEY, msgId);

            messageId = DBManager.GetInstance().SaveMessage(chatRoom.ID, (int)GetDbMessageType(msgType), CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.STATUS_KEY, 1),
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), messageFrom, content, msgId,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MILLISECOND_KEY), messageJObject[ConstantUtil.EXTRA_KEY].ToString(), CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.ID_KEY, 0), true,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.RECEIVER_KEY, -1),
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.ACCOUNT_KEY), sendTime, uuid,
                  CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.CLIENT_VISION_KEY), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MSG_TYPE_KEY, -1), 11,
                  CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LAT_LONG_KEY), -1);

            if (messageId != -1)
            {
                if (messageFrom != DataManager.GetInstance().GetAccount())
                {
                    var key = string.Format(ConstantUtil.SYNC_READ_MAP_KEY, messageFrom);
                    if (DataManager.GetInstance().SyncReadMap().ContainsKey(key))
                    {
                        var syncMillisecond = DataManager.GetInstance().SyncReadMap()[key];
                        if (syncMillisecond > sendTime)
                        {
                            DBManager.GetInstance().UpdateSelfMessageRead(messageFrom, syncMillisecond);
                        }
                    }
                }
                var message = DBManager.GetInstance().GetMessageByID(messageId);
                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, message);
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom, null), !(chatRoom.Contact.Mute) && messageFrom != DataManager.GetInstance().GetAccount());
                // The pair key is built the same way as for notes, smaller user id first, and
                // stays empty when the contact has no positive UserId.
                var r_id = "";
                if (receiverContact.UserId > 0)
                {
                    if (DataManager.GetInstance().GetAccountId() > receiverContact.UserId)
                    {
                        r_id = receiverContact.UserId.ToString() + "_" + DataManager.GetInstance().GetAccountId().ToString();
                    }
                    else
                    {
                        r_id = DataManager.GetInstance().GetAccountId().ToString() + "_" + receiverContact.UserId.ToString();
                    }
                }
                DataManager.GetInstance().ResetPostCache(r_id);
                MqttEvent.GetInstance().DispatchPostRefresh(r_id);
            }
        }

        private void handlePayTransaction(JsonObject messageJObject,
          string messageFrom, Contact receiverContact, ChatRoom chatRoom, string uuid)
           
        {
            // Payment transactions are only written to the debug log. Nothing is saved and no
            // event is raised.
            LogUtil.GetInstance().Debug(GetType(), "handlePayTransaction====" + messageJObject.ToRelaxedJson());
        }


    }
}
