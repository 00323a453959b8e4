/*
 * Processes incoming chat messages and drains the stored history queue. handleFailMessage either
 * applies an edit to an earlier message found by its global ID or saves a new message. It then
 * looks up a contact key for hash_id: without one it may ask for a key, and with one it passes the
 * key to DecodeDecodeFailMessage and hands each returned message to RedoHandler. GetDbMessageType
 * maps MQTT message types onto database types for the save. HandleHistoryMessageQueue loads queued
 * temporary messages grouped by chat room topic, routes each group by topic type, deletes what it
 * loaded and reloads until nothing is left, with data-sync start and end events around the whole
 * run.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.Views;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Policy;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Timers;
using static QRCoder.PayloadGenerator;
using JsonException = System.Text.Json.JsonException;
using Message = LorraRex.DB.Data.Message;
using Timer = System.Timers.Timer;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        /// <summary>
        /// Shared between HandleHistoryMessageQueue and one-to-one list handling: the queue resets
        /// it to false before each MessageBox or SecretBase group and waits until it is true again.
        /// Nothing in this file sets it to true, so another path must do so for the wait to end.
        /// </summary>
        private bool isCurrentSaved = false;

        /// <summary>
        /// Handles one parsed message for a single chat room. tempId is not read here. Every
        /// outcome that reaches the UI goes through MqttEvent, and the notify flag is true only
        /// when the contact is not muted and the sender is not the logged-in account.
        /// </summary>
        private void handleFailMessage(JsonObject messageJObject,
            String messageFrom, Contact receiverContact, long tempId, ChatRoom chatRoom, MqttMessage.MessageType type, long hash_id, String uuid)
        {

            // The time-based duplicate check runs for every type except EDIT, because an edit
            // repeats an existing message's identity by design. A result other than -1 means a
            // stored match exists, so the message is dropped silently.
            if (type != MqttMessage.MessageType.EDIT && DBManager.GetInstance().CheckMessageDuplicate(messageFrom, CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.SendTimeKey), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LocalTimeKey)) != -1)
            {
                return;
            }
            LogUtil.GetInstance().Debug(GetType(), "message compoud test 3 handleFailMessage No duplicate:" + CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MpKey, 0).ToString());
            // The cipher type comes from the same MpKey field that is logged above, with 1 as the
            // default when the field is absent. This value decides how the key is looked up below.
            int iCipherType = CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MpKey, 1);
            if (type == MqttMessage.MessageType.EDIT)
            {
                // An edit without a RefKey field is ignored entirely. A RefKey that is not numeric
                // makes long.Parse throw, and the exception leaves this method.
                if (messageJObject[ConstantUtil.RefKey] != null)
                {
                    long ref_id = long.Parse(messageJObject[ConstantUtil.RefKey]!.ToString());
                    
                    Message refMessage = DBManager.GetInstance().GetMessageByGlobalID(ref_id);
                    
                    if (refMessage != null)
                    {
                        long lBodyTime = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.BodytimeKey);
                        // Edits are applied only if they are newer than the stored message. For
                        // example, a stored SendTime of 1000 and a BodytimeKey of 900 leave the
                        // message untouched, while 1200 replaces its content.
                        if (refMessage.SendTime >= lBodyTime)
                        {
                            //do nothing
                        }
                        else
                        {
                            LogUtil.GetInstance().Debug(GetType(), "SecretBox test 33 handle Message is a edit message::" + CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MpKey, 0).ToString());
                            // The stored row is rewritten in place with the new content, inform
                            // text, body time and hash_id before any key lookup, so it stays
                            // updated even if decoding cannot happen yet.
                            DBManager.GetInstance().EditMessage(refMessage.ID, iCipherType, -2, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.ContentKey), lBodyTime, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.InformKey), hash_id);
                            ContactKey contactKey = null;
                            // Cipher type 10 builds its key from a PQ key found by account name
                            // and hash_id, combined with this message's content. Every other type
                            // loads a stored contact key by contact ID and hash_id.
                            if (iCipherType == 10)
                            {
                                ContactPQKey contactPQKey = DataManager.GetInstance().GetContactPQKey(receiverContact.AccountName, hash_id);
                                if (contactPQKey != null)
                                {
                                    contactKey = new ContactKey(contactPQKey, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.ContentKey), receiverContact.ID);
                                }
                            }
                            else
                            {
                                // The key type is 1 for messages sent by the logged-in account and
                                // 2 for messages received from others, so the same hash_id can
                                // resolve to different keys depending on direction.
                                int iContactKeyType = messageFrom.Equals(DataManager.GetInstance().GetAccount()) ? 1 : 2;
                                contactKey = DataManager.GetInstance().GetContactKey(receiverContact.ID, hash_id, iContactKeyType);
                            }

                            if (contactKey == null)
                            {
                                // A key is requested from the peer only for cipher type 2. Other
                                // types with no key simply stop here and send no event.
                                if (iCipherType == 2)
                                {
                                    DataManager.GetInstance().DoAskKey(hash_id, messageFrom, receiverContact.AccountName);
                                }

                            }
                            else
                            {

                                // With a key in hand, every message DecodeDecodeFailMessage
                                // returns for this hash_id is passed to RedoHandler. A single
                                // arrival event then covers the whole batch instead of one event
                                // per message.
                                List<Message> decodeFailMessages = DBManager.GetInstance().DecodeDecodeFailMessage(hash_id, contactKey, iCipherType, chatRoom, messageFrom.Equals(DataManager.GetInstance().GetAccount()));
                                for (int i = 0; i < decodeFailMessages.Count; i++)
                                {
                                    RedoHandler.GetInstance().handleDecodeMessage(decodeFailMessages[i], receiverContact.AccountName, chatRoom);
                                }
                                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom), !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
                            }
                        }

                    }
                }
            }
            else
            {
                // Types that map to DB_MESSAGE_TYPE_UNKOWN are neither saved nor reported.
                DBSchema.MessageType msgType = GetDbMessageType(type);
                if (msgType != DBSchema.MessageType.DB_MESSAGE_TYPE_UNKOWN)
                {
                    // This second duplicate check is type-aware and scoped to the receiver's
                    // account, unlike the time-based check at the top of the method.
                    if (CheckMessageDuplicate(type, messageFrom, messageJObject, receiverContact.AccountName))
                    {
                        return;
                    }

                    LogUtil.GetInstance().Debug(GetType(), "message compoud test 3 handleNewMessage No duplicate 2:" + CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MpKey, 0).ToString());
                    long lLocalTime = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.LocalTimeKey);



                    // The message is saved before the key lookup, so a row exists whether or not
                    // it can be decoded yet. MpKey is read twice with different defaults: if the
                    // field is absent, one argument gets -1 and the other 0. BodytimeKey falls
                    // back to the local time.
                    long dbMessageID = DBManager.GetInstance().SaveMessage(chatRoom.ID, (int)msgType, iCipherType, CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.SendTimeKey),
                        messageFrom, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.ContentKey), lLocalTime, hash_id,
                        CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.ExtraKey), CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.ResendKey), true, CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MpKey, -1),
                        CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MpKey, 0),
                        CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.BodytimeKey, lLocalTime),
                        uuid,
                        CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.SecretTimeKey),
                        CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.SelfDestructTimeKey, -1),
                        -2, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.TimestampKey));
                    ContactKey contactKey = null;
                    if (iCipherType == 10)
                    {
                        ContactPQKey contactPQKey = DataManager.GetInstance().GetContactPQKey(receiverContact.AccountName, hash_id);
                        if (contactPQKey != null)
                        {
                            contactKey = new ContactKey(contactPQKey, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.ContentKey), receiverContact.ID);
                        }
                    }
                    else
                    {
                        int iContactKeyType = messageFrom.Equals(DataManager.GetInstance().GetAccount()) ? 1 : 2;
                        contactKey = DataManager.GetInstance().GetContactKey(receiverContact.ID, hash_id, iContactKeyType);
                    }


                    // TEST_DECODE_FAIL_MODE forces this branch even when a key exists, so the
                    // undecoded-message path can be exercised. The key request still happens only
                    // when the key is really missing.
                    if (contactKey == null || ConstantUtil.TEST_DECODE_FAIL_MODE)
                    {
                        if (contactKey == null)
                        {
                            if (iCipherType == 2)
                            {
                                DataManager.GetInstance().DoAskKey(hash_id, messageFrom, receiverContact.AccountName);
                            }
                        }

                        // Pin and feedback messages are stored but produce no new-message or
                        // arrival event in this branch.
                        if (msgType != DBSchema.MessageType.DB_MESSAGE_TYPE_PIN && msgType != DBSchema.MessageType.DB_MESSAGE_TYPE_FEEDBACK_MSG)
                        {

                            // The row is read back by its new ID so listeners receive the stored
                            // form. If the read returns null, no event is sent.
                            Message? newLocalMessage = DBManager.GetInstance().GetMessageByID(dbMessageID);
                            if (newLocalMessage != null)
                            {
                                MqttEvent.GetInstance().DispatchNewMessage(receiverContact.AccountName, newLocalMessage);
                                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom), !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
                            }
                        }
                    }
                    else
                    {
                        // The same decode-and-redo sequence as the edit path, run here for a new
                        // message whose key is already available.
                        List<Message> decodeFailMessages = DBManager.GetInstance().DecodeDecodeFailMessage(hash_id, contactKey, iCipherType, chatRoom, messageFrom.Equals(DataManager.GetInstance().GetAccount()));
                        for (int i = 0; i < decodeFailMessages.Count; i++)
                        {
                            RedoHandler.GetInstance().handleDecodeMessage(decodeFailMessages[i], receiverContact.AccountName, chatRoom);
                        }
                        MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom), !chatRoom.Contact.Mute && messageFrom != DataManager.GetInstance().GetAccount());
                    }
                }
            }
        }

        /// <summary>
        /// Only the listed MQTT types are remapped. Any other value is cast straight across, so it
        /// becomes the database type with the same underlying number. UNKOWN is the starting value
        /// but is never returned from the switch itself.
        /// </summary>
        private DBSchema.MessageType GetDbMessageType(MqttMessage.MessageType msgType)
        {
            DBSchema.MessageType type = DBSchema.MessageType.DB_MESSAGE_TYPE_UNKOWN;
            switch (msgType)
            {
                case MqttMessage.MessageType.MSG:
                case MqttMessage.MessageType.BOT_MSG:
                case MqttMessage.MessageType.SCHEDULE_MSG:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_MSG;
                    break;
                case MqttMessage.MessageType.IMAGE:
                case MqttMessage.MessageType.BOT_IMAGE:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE;
                    break;
                case MqttMessage.MessageType.VOICE:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE;
                    break;
                case MqttMessage.MessageType.VIDEO:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO;
                    break;
                case MqttMessage.MessageType.GIF:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_GIF;
                    break;
                case MqttMessage.MessageType.FILE:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_FILE;
                    break;
                case MqttMessage.MessageType.STICKER:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER;
                    break;
                case MqttMessage.MessageType.NEW_POST:
                    type = DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_POST;
                    break;
                default:
                    type = (DBSchema.MessageType)msgType;
                    break;
            }

            return type;

        }


        /// <summary>
        /// Runs until the queue is empty or ct is cancelled, and checks cancellation only between
        /// full passes, not between groups.
        /// </summary>
        private void HandleHistoryMessageQueue(CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
                return;
            // Without a stored token nothing is processed, and no data-sync events are sent.
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token).Equals(String.Empty))
            {
                return;
            }

            Dictionary<String, List<TempMessage>> MessageMap = new Dictionary<String, List<TempMessage>>();
            // Fills MessageMap with queued messages keyed by chat room topic. The returned
            // maxIndex is kept so the deletion after this pass refers to the same load.
            long maxIndex = DBManager.GetInstance().LoadTempMessagesMap(MessageMap);
            
            // Sync start is announced only after the early returns above, so every true event here
            // is paired with the false event at the end.
            MqttEvent.GetInstance().DispatchDataSync(true);
            
            LogUtil.GetInstance().Debug(GetType(), "handleHistoryMessageQueue");
            while (!ct.IsCancellationRequested)
            {
                

                foreach (var (chatRoomTopic, messages) in MessageMap)
                {
                    
                    if (messages.Count > 0)
                    {
                        
                        // The first message's topic decides the handler for the whole group. Topic
                        // types not listed here are skipped, but their rows are still deleted
                        // after the pass.
                        switch (MqttTopics.HandleTopic(messages[0].Topic))
                        {
                            case MqttTopics.TopicType.MessageBox:
                            case MqttTopics.TopicType.SecretBase:
                                {
                                    try
                                    {
                                        long t1 = TimeUtil.GetCurrentMilliseconds();
                                        isCurrentSaved = false;
                                        // The list handler's work must finish before the next
                                        // group starts. Joining the current thread with a timeout
                                        // acts as a 500 ms sleep between checks of isCurrentSaved.
                                        HandleMessageList(messages);
                                        while (!isCurrentSaved)
                                        {
                                            Thread.CurrentThread.Join(500);
                                        }
                                        long t2 = TimeUtil.GetCurrentMilliseconds();
                                        LogUtil.GetInstance().Debug(GetType(), "handleHistoryMessageQueue:" + messages[0].ChatroomTopic + " size:" + messages.Count + " time:" + (t2 - t1));
                                    }
                                    catch (Exception e)
                                    {
                                        // An exception abandons only this group. The pass
                                        // continues with the next topic, and the group's rows are
                                        // deleted with the rest, so they are not retried.
                                        LogUtil.GetInstance().Debug(GetType(), "HandleHistoryMessageQueue EXCEPTION:" + e.StackTrace);
                                    }

                                    break;
                                }
                            case MqttTopics.TopicType.GroupMessagebox:
                            case MqttTopics.TopicType.Anonymous:
                                {
                                    try
                                    {
                                        long t1 = TimeUtil.GetCurrentMilliseconds();
                                        // Group and anonymous lists are handled without the
                                        // saved-flag wait used for one-to-one lists.
                                        HandleGroupMessageList(messages);
                                        long t2 = TimeUtil.GetCurrentMilliseconds();
                                        LogUtil.GetInstance().Debug(GetType(), "handleHistoryMessageQueue Group :" + messages[0].ChatroomTopic + " size:" + messages.Count + " time:" + (t2 - t1));
                                    }
                                    catch (Exception e)
                                    {
                                        LogUtil.GetInstance().Debug(GetType(), "HandleHistoryMessageQueue HandleGroupMessageList EXCEPTION : " + e.StackTrace);
                                    }
                                    break;
                                }
                            case MqttTopics.TopicType.Announcement:
                                {
                                    long t1 = TimeUtil.GetCurrentMilliseconds();
                                    foreach (var message in messages)
                                    {
                                        // Announcements are wrapped one by one, so a failing
                                        // announcement does not stop the rest of its group.
                                        try
                                        {
                                            HandleAnnouncement(message);
                                        }
                                        catch (Exception e)
                                        {
                                            LogUtil.GetInstance().Debug(GetType(), "HandleHistoryMessageQueue HandleAnnouncement EXCEPTION : " + e.StackTrace);
                                        }
                                    }
                                    long t2 = TimeUtil.GetCurrentMilliseconds();
                                    LogUtil.GetInstance().Debug(GetType(), "handleHistoryMessageQueue:" + messages[0].Topic + " size:" + messages.Count + " time:" + (t2 - t1));
                                    break;
                                }
                        }
                    }
                }
                
                // Rows are deleted after all groups in the pass are handled, whether they
                // succeeded or not. The map is then refilled, which picks up any messages queued
                // while this pass ran.
                DBManager.GetInstance().DeleteAllTempMessages(maxIndex);
                MessageMap.Clear();
                maxIndex = DBManager.GetInstance().LoadTempMessagesMap(MessageMap);

                // An empty reload ends the loop, and cancellation ends it at the next check. Both
                // exits run the finish steps below.
                if (MessageMap.Count == 0)
                {
                    break;
                }

            }
            
            // CheckFinish runs before the sync-end event, on both normal completion and
            // cancellation.
            GetMessageManager.GetInstance().CheckFinish();
            MqttEvent.GetInstance().DispatchDataSync(false);
            

        }


    }
}
