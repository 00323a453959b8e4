/*
 * Sends one-to-one messages and applies the server's acknowledgement of a sent message.
 * SendMessage saves or loads the local row, picks the contact key through CheckContactKey, builds
 * the body and passes it to SendMsg. When the server answers, UpdateSentMessage writes the status,
 * global id and server time to the album media, group or one-to-one table, then
 * HandleMessageDelivery reloads the affected rows and raises the change events. Feedback messages
 * update the message they refer to. Other messages update their album's status and server time,
 * get a due date from the room's deletion settings, and raise a message-arrived event unless they
 * are pins.
 */
using System;
using System.Collections.Generic;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Api.Account;
using LorraRex.Mqtt;
using LorraRex.Util;
using LorraRex.Messages.Data;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Security.Policy;
using System.Linq;

namespace LorraRex.Messages
{
    partial class SendMessageManager
    {
        private static Dictionary<string, bool> updateKeyMap = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a sent type to the number stored in the message table: IMAGE becomes 2, VOICE 3 and
        /// VIDEO 6, and every other type keeps its own enum value. GetControlType below undoes this
        /// mapping.
        /// </summary>
        public static int GetDbType(MqttMessage.MessageType type)
        {
            switch (type)
            {
                case MqttMessage.MessageType.IMAGE:
                    return 2;
                case MqttMessage.MessageType.VOICE:
                    return 3;
                case MqttMessage.MessageType.VIDEO:
                    return 6;
                default:
                    return (int)type;
            }
        }

        /// <summary>
        /// Reverses GetDbType: stored 2, 3 and 6 turn back into IMAGE, VOICE and VIDEO. Any other
        /// number is cast straight to MqttMessage.MessageType, so a value with no named member
        /// passes through unchanged.
        /// </summary>
        public static MqttMessage.MessageType GetControlType(int msgType)
        {
            switch (msgType)
            {
                case 2:
                    return MqttMessage.MessageType.IMAGE;
                case 3:
                    return MqttMessage.MessageType.VOICE;;
                case 6:
                    return MqttMessage.MessageType.VIDEO; ;
                default:
                    return (MqttMessage.MessageType)msgType;
            }
        }

        /// <summary>
        /// Called with the global id and server time the server assigned to a sent message.
        /// server_time must hold a decimal integer, since each branch parses it with Int64.Parse,
        /// which throws otherwise.
        /// </summary>
        public static void UpdateSentMessage(SendMessageData messageData, long global_id, string server_time)
        {
            var echo = messageData.GetEcho();

            // A message whose echo starts with "unsent" is left as it is: no status, time or
            // delivery handling is applied.
            if (echo.StartsWith(ResendMessageManager.UnableToSendEchoPrefix))
            {
                return;
            }
                        
            // A feedback message keeps status UNKNOWN (0); every other type becomes SUCCESS (11).
            var status = messageData.MsgType() == (int)MqttMessage.MessageType.FEEDBACK_MSG ? (int)MessageBase.Status.UNKNOWN : (int)MessageBase.Status.SUCCESS;
            
            // The row is updated in exactly one table. IsAlbum is checked before IsGroup, so an
            // album item goes to the album media table even when it is also marked as group.
            if (messageData.IsAlbum())
            {
                DBManager.GetInstance().UpdateAlbumMediaStatusById(messageData.MsgID(), status);
                DBManager.GetInstance().UpdateAlbumMediaTimeAndGID(messageData.MsgID(), global_id, Int64.Parse(server_time));
            }
            else if (messageData.IsGroup())
            {
                DBManager.GetInstance().UpdateGroupMessageStatusById(messageData.MsgID(), status);
                DBManager.GetInstance().UpdateGroupMessageTimeAndGID(messageData.MsgID(), global_id, Int64.Parse(server_time), true);
            }
            else
            {
                // For a bot account the sent row is also marked read right away; other contacts
                // only get the new status.
                if (messageData.IsBotAccount())
                {
                    DBManager.GetInstance().UpdateMessageStatusById(messageData.MsgID(), status);
                    DBManager.GetInstance().UpdateMessageRead(messageData.MsgID());
                }
                else
                {
                    DBManager.GetInstance().UpdateMessageStatusById(messageData.MsgID(), status);
                }
                DBManager.GetInstance().UpdateMessageTimeAndGID(messageData.MsgID(), global_id, Int64.Parse(server_time), true);
            }
            
            // Runs after the database writes, so the rows HandleMessageDelivery reloads already
            // carry the new status and server time.
            HandleMessageDelivery(messageData);
        }

        /// <summary>
        /// Applies the effects of a delivered message to what the user sees. Feedback messages
        /// update the message they point at. Others adjust the album's parent message, set a due
        /// date, and raise change and arrival events. Each lookup that returns null ends the method
        /// without an event.
        /// </summary>
        private static void HandleMessageDelivery(SendMessageData messageData)
        {
            if (messageData.MsgType() == (int)MqttMessage.MessageType.FEEDBACK_MSG)
            {
                if (messageData.IsGroup())
                {
                    var groupMessage = DBManager.GetInstance().GetGroupMessageByID(messageData.MsgID());
                    // FeedbackMessage is built from the sent group row; when IsValid is false
                    // there is nothing to update.
                    var feedbackMessage = new FeedbackMessage(groupMessage);
                    if (!feedbackMessage.IsValid)
                    {
                        return;
                    }

                    // The target is looked up by FeedbackGlobalId among group messages first, then
                    // among album media items.
                    var localMessage = DBManager.GetInstance().GetGroupMessageByGlobalID(feedbackMessage.FeedbackGlobalId) as BaseMessage;
                    if (localMessage == null)
                    {
                        localMessage = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(feedbackMessage.FeedbackGlobalId);
                    }

                    if (localMessage == null)
                    {
                        return;
                    }

                    var groupId = localMessage is GroupMessage ? (localMessage as GroupMessage).GroupID : (localMessage as AlbumMediaData).ChatRoomID;

                    DBManager.GetInstance().SaveFeedbackMessage(feedbackMessage, localMessage);

                    // After SaveFeedbackMessage the message is read again, so the event carries
                    // the saved state. For an album item, that is the group message whose unique
                    // id equals the item's AlbumId.
                    var groupLocalMessage = localMessage is GroupMessage ? DBManager.GetInstance().GetGroupMessageByID(localMessage.ID) : DBManager.GetInstance().GetGroupMessageByUniqueID((localMessage as AlbumMediaData).AlbumId);

                    if (groupLocalMessage != null)
                    {
                        MqttEvent.GetInstance().DispatchGroupMessageChange(groupId, groupLocalMessage, false);
                    }
                }
                else
                {
                    // The one-to-one path mirrors the group path, using the message and chat room
                    // tables.
                    var message = DBManager.GetInstance().GetMessageByID(messageData.MsgID());
                    var feedbackMessage = new FeedbackMessage(message);
                    if (!feedbackMessage.IsValid)
                    {
                        return;
                    }

                    var localMessage = DBManager.GetInstance().GetMessageByGlobalID(feedbackMessage.FeedbackGlobalId) as BaseMessage;
                    if (localMessage == null)
                    {
                        localMessage = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(feedbackMessage.FeedbackGlobalId);
                    }

                    if (localMessage == null)
                    {
                        return;
                    }

                    DBManager.GetInstance().SaveFeedbackMessage(feedbackMessage, localMessage);

                    var localMessageNew = localMessage is Message ? DBManager.GetInstance().GetMessageByID(localMessage.ID) : DBManager.GetInstance().GetMessageByUniqueID((localMessage as AlbumMediaData).AlbumId);
                    if (localMessageNew != null)
                    {
                        // The change event is keyed by the other party's account. When this
                        // account owns the target, that is the chat room's AccountName; otherwise
                        // it is the target's owner.
                        if (localMessage.Owner.Equals(DataManager.GetInstance().GetAccount()))
                        {
                            var chatRoom = DBManager.GetInstance().GetChatRoomByID(localMessageNew.ChatRoomID);
                            if (chatRoom != null)
                            {
                                MqttEvent.GetInstance().DispatchMessageChange(chatRoom.AccountName, localMessageNew);
                            }
                        }
                        else
                        {
                            MqttEvent.GetInstance().DispatchMessageChange(localMessage.Owner, localMessageNew);
                        }
                    }
                }
            }
            else
            {
                if (messageData.IsGroup())
                {
                    GroupMessage groupMessage = null;

                    // A sent album item stands for one file of an album message, which is found
                    // through the unique id equal to the item's AlbumId.
                    if (messageData.IsAlbum())
                    {
                        var albumMedia = DBManager.GetInstance().GetAlbumMediaData(messageData.MsgID());
                        if (albumMedia != null)
                        {
                            groupMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(albumMedia.AlbumId);
                            if (groupMessage != null)
                            {
                                // While the album message is below SUCCESS, a delivered item sets
                                // it to SUCCESS and to the item's server time. Once it is SUCCESS,
                                // items only move the server time forward. Example: with the album
                                // at ServerTime 1000, an item at 1500 sets it to 1500; an item at
                                // 1200 after that changes nothing.
                                if (groupMessage.Status < (int)MessageBase.Status.SUCCESS)
                                {
                                    DBManager.GetInstance().UpdateGroupMessageStatusById(groupMessage.ID, (int)MessageBase.Status.SUCCESS);
                                    groupMessage.Status = (int)MessageBase.Status.SUCCESS;
                                    DBManager.GetInstance().UpdateGroupMessageTimeAndGID(groupMessage.ID, 0, albumMedia.ServerTime, false);
                                    groupMessage.ServerTime = albumMedia.ServerTime;
                                }
                                else if (groupMessage.ServerTime < albumMedia.ServerTime)
                                {
                                    DBManager.GetInstance().UpdateGroupMessageTimeAndGID(groupMessage.ID, 0, albumMedia.ServerTime, false);
                                    groupMessage.ServerTime = albumMedia.ServerTime;
                                }
                            }
                        }
                    }
                    else
                    {
                        groupMessage = DBManager.GetInstance().GetGroupMessageByID(messageData.MsgID());
                    }

                    if (groupMessage == null)
                    {
                        return;
                    }

                    var groupInfo = DataManager.GetInstance().GetGroupInfo(groupMessage.GroupID);
                    if (groupInfo != null)
                    {
                        // 메세지 삭제 시간 재설정
                        var duration = 0L;
                        // Both settings count only between 5 minutes (300,000 ms) and just under
                        // 40 years of 365 days (1,261,440,000,000 ms). A value outside that range,
                        // including 0, is ignored.
                        if (groupInfo.SendDueDate >= 5 * 60 * 1000L && groupInfo.SendDueDate < 40*365*24*3600*1000L)
                        {
                            duration = groupInfo.SendDueDate;
                        }

                        // When both settings are in range, the shorter wins. Example: SendDueDate
                        // 600,000 and MsgDeleteSec 3,600,000 give 600,000, so a message with
                        // ServerTime 1,000,000 gets a due date of 1,600,000.
                        if (groupInfo.MsgDeleteSec >= 5 * 60 * 1000L && groupInfo.MsgDeleteSec < 40 * 365 * 24 * 3600 * 1000L)   
                        {
                            if (duration > 0)
                                duration = Math.Min(duration, groupInfo.MsgDeleteSec);
                            else
                                duration = groupInfo.MsgDeleteSec;
                        }

                        // The due date counts from the server time, which for an album message was
                        // just moved to the delivered item's time. The in-memory copy gets the
                        // same Duedate before it is queued, so the queue and the event below both
                        // see the new value.
                        if (duration > 0)
                        {
                            var duedate = groupMessage.ServerTime + duration;
                            DBManager.GetInstance().UpdateDuedate(groupMessage.ID, duedate, true);
                            groupMessage.Duedate = duedate;
                            DataManager.GetInstance().AddToDuedateQueue(groupMessage);
                        }
                    }

                    MqttEvent.GetInstance().DispatchGroupMessageChange(groupMessage.GroupID, groupMessage, false);

                    // A pin updates the message but raises no message-arrived event for the room.
                    if (messageData.MsgType() != (int)MqttMessage.MessageType.PIN)
                    {
                        MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), false);
                    }
                }
                else
                {
                    Message message = null;

                    if (messageData.IsAlbum())
                    {
                        var albumMedia = DBManager.GetInstance().GetAlbumMediaData(messageData.MsgID());
                        if (albumMedia != null)
                        {
                            message = DBManager.GetInstance().GetMessageByUniqueID(albumMedia.AlbumId);
                            if (message != null)
                            {
                                if (message.Status < (int)MessageBase.Status.SUCCESS)
                                {
                                    DBManager.GetInstance().UpdateMessageStatusById(message.ID, (int)MessageBase.Status.SUCCESS);
                                    message.Status = (int)MessageBase.Status.SUCCESS;
                                    DBManager.GetInstance().UpdateMessageTimeAndGID(message.ID, 0, albumMedia.ServerTime, false);
                                    message.ServerTime = albumMedia.ServerTime;
                                }
                                else if (message.ServerTime < albumMedia.ServerTime)
                                {
                                    DBManager.GetInstance().UpdateMessageTimeAndGID(message.ID, 0, albumMedia.ServerTime, false);
                                    message.ServerTime = albumMedia.ServerTime;
                                }
                            }
                        }
                    }
                    else
                    {
                        message = DBManager.GetInstance().GetMessageByID(messageData.MsgID());
                    }

                    if (message == null)
                    {
                        return;
                    }

                    // Without a cached chat room, no due date is set and no event is raised for
                    // the one-to-one message.
                    var chatRoom = DataManager.GetInstance().GetChatRoomByID(message.ChatRoomID);
                    if (chatRoom != null)
                    {
                        // 상대방에게 보내는 메시지의 삭제시간 재설정
                        var compoundContact = chatRoom.Contact;
                        if (compoundContact != null)
                        {
                            // Only the contact's MsgDeleteSec applies here, in the same 5-minute
                            // to 40-year range as the group path; there is no second setting to
                            // compare.
                            if (compoundContact.MsgDeleteSec >= 5 * 60 * 1000L && compoundContact.MsgDeleteSec < 40 * 365 * 24 * 3600 * 1000L)
                            {
                                var duedate = message.ServerTime + compoundContact.MsgDeleteSec;
                                DBManager.GetInstance().UpdateDuedate(message.ID, duedate, false);
                                message.Duedate = duedate;
                                DataManager.GetInstance().AddToDuedateQueue(message);
                            }
                        }
                        MqttEvent.GetInstance().DispatchMessageChange(chatRoom.AccountName, message);

                        if (messageData.MsgType() != (int)MqttMessage.MessageType.PIN)
                        {
                            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatRoom), false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands a message to ResendMessageManager, which sends it again after
        /// ConstantUtil.RESENT_TIME.
        /// </summary>
        private static void AddToResendMessage(SendMessageData messageData)
        {
            ResendMessageManager.AddToResendQueue(messageData);
        }

        /// <summary>
        /// Returns false for feedback messages and for types CommonUtil.IsControlType accepts, and
        /// true for all other types.
        /// </summary>
        private static bool IsNeedSaveLastTimeType(int msgType)
        {
            if (msgType == (int)MqttMessage.MessageType.FEEDBACK_MSG)
                return false;

            if (CommonUtil.IsControlType(msgType))
                return false;

            return true;
        }

        /// <summary>
        /// Encrypts a message body with the contact's key. The key path depends on the contact:
        /// secret base, bot account, or any other contact. When any step throws, the exception is
        /// only logged and the empty string is returned.
        /// </summary>
        private static string EncryptMessage(ContactKey savedKey, string keyHash, string messageBody, Contact contact, int keyUsage)
        {
            String encryptedBody = String.Empty;
            try
            {
                if (contact.IsSecretBase())
                {
                    // KeyShuffle derives two hex strings from the saved key and keyHash; their
                    // bytes become EncryptAESMessage's first two arguments.
                    var encryptedKeys = SecureUtil.KeyShuffle(savedKey.Key, keyHash);
                    encryptedBody = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(encryptedKeys[0]), SecureUtil.ConvertHexStringToByte(encryptedKeys[1]), messageBody);
                }
                else
                {
                    if (contact.IsBotAccount())
                    {
                        // A bot account uses the saved key's hex bytes directly, with an IV taken
                        // from keyHash.
                        var ivByteData = SecureUtil.ConvertHexStringToByte(savedKey.Key);
                        var iv = SecureUtil.GetIV(keyHash);
                        encryptedBody = SecureUtil.EncryptAESMessage(ivByteData, iv, messageBody);
                    }
                    else
                    {
                        // A BOT_OTP key is regenerated from keyHash before its Key is read below.
                        if (savedKey != null && savedKey.GetHashType() == (int)DataManager.KeyHashType.BOT_OTP)
                        {
                            savedKey.GenerateKey(keyHash);
                        }

                        // With no saved key, the group AES key picked by CommonUtil.GetTxtNum of
                        // this account's name is used instead.
                        var otpKey = savedKey == null ? DataManager.GetInstance().GetGroupAesKey(CommonUtil.GetTxtNum(DataManager.GetInstance().GetAccount())) : savedKey.Key;
                        var encryptedKeys = SecureUtil.KeyShuffle(otpKey, keyHash);
                        encryptedBody = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(encryptedKeys[0]), SecureUtil.ConvertHexStringToByte(encryptedKeys[1]), messageBody);

                        if (savedKey != null && savedKey.HashType == (int)DataManager.KeyHashType.BOT)
                        {
                            DBManager.GetInstance().AddContactKeyUsage(contact.ID, 4, savedKey.HashID);
                            savedKey.SendCount = savedKey.SendCount * 5;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), e.StackTrace);
            }

            return encryptedBody;
        }
        
        /// <summary>
        /// Sends one message to a contact by type. Text-like types save a new row unless localId
        /// names one to resend. File types, edits and deletes work on the row localId names. Types
        /// not listed do nothing.
        /// </summary>
        public static void SendMessage(string messageBody, Contact contact, MqttMessage.MessageType msgType, long localId = 0, string uniqueId = "")
        {
            ContactKey savedKey = null;

            string body = string.Empty;

            switch (msgType)
            {
                case MqttMessage.MessageType.MSG:
                case MqttMessage.MessageType.EMOTICON:
                case MqttMessage.MessageType.GIF:
                case MqttMessage.MessageType.PIN:
                case MqttMessage.MessageType.CONTACT_INFO:
                case MqttMessage.MessageType.MAP:
                case MqttMessage.MessageType.FEEDBACK_MSG:
                case MqttMessage.MessageType.VOICE_CALL_REQ:
                case MqttMessage.MessageType.VIDEO_CALL_REQ:
                case MqttMessage.MessageType.COUNT_DOWN_TIME:
                case MqttMessage.MessageType.NEW_POST:
                case MqttMessage.MessageType.SHARE_POST:
                case MqttMessage.MessageType.NEW_COMMENT:
                    {
                        // A positive localId means the row already exists, so ResendMessage
                        // handles it and nothing is saved or built here.
                        if (localId > 0)
                            ResendMessage(contact, localId);
                        else
                        {
                            var readToDeleteMillisecond = contact.ReadToDeleteMillisecond;
                            var messageID = SaveTextMessage(messageBody, contact, msgType, readToDeleteMillisecond);

                            // 키 확인
                            savedKey = CheckContactKey(contact);

                            // A bot account is not sent to without a key: the saved row is marked
                            // FAIL (404) and stays in the table.
                            if (savedKey == null && contact.IsBotAccount())
                            {
                                DBManager.GetInstance().UpdateMessageStatusById(messageID, (int)MessageBase.Status.FAIL);
                                return;
                            }

                            var messageData = DBManager.GetInstance().GetMessageByID(messageID);
                            body = CreateMsg(messageData, contact, savedKey, msgType, readToDeleteMillisecond, uniqueId);
                            // An empty body means the message could not be built. The saved row is
                            // deleted and SendMessage runs again with localId still 0 and uniqueId
                            // cleared, which saves a fresh row and fetches the key again.
                            if (body == String.Empty)
                            {
                                DBManager.GetInstance().DeleteMessage(messageID);
                                SendMessage(messageBody, contact, msgType, localId, "");
                                return;
                            }

                            SendMsg(messageID, body, contact.AccountName, msgType, false, false, false);
                        }
                        break;
                    }
                // Media types save no row here: they send the one localId names, and a failed
                // build is retried on that same row.
                case MqttMessage.MessageType.IMAGE:
                case MqttMessage.MessageType.VOICE:
                case MqttMessage.MessageType.VIDEO:
                    {
                        // 키 확인
                        savedKey = CheckContactKey(contact);

                        if (savedKey == null && contact.IsBotAccount())
                        {
                            DBManager.GetInstance().UpdateMessageStatusById(localId, (int)MessageBase.Status.FAIL);
                            return;
                        }

                        //CDN에 이미지 업로드 후 확장자까지 합쳐서 서버로 전송 || 음성 메세지도 동일
                        var messageData = DBManager.GetInstance().GetMessageByID(localId);
                        body = CreateJsonMsg(messageData, contact, savedKey, (int)msgType);
                        if (body == String.Empty)
                        {
                            SendMessage(messageBody, contact, msgType, localId, "");
                            return;
                        }
                        SendMsg(localId, body, contact.AccountName, msgType, false, false, false);
                        break;
                    }
                case MqttMessage.MessageType.FILE:
                    {
                        // 키 확인
                        savedKey = CheckContactKey(contact);

                        if (savedKey == null && contact.IsBotAccount())
                        {
                            DBManager.GetInstance().UpdateMessageStatusById(localId, (int)MessageBase.Status.FAIL);
                            return;
                        }

                        var messageData = DBManager.GetInstance().GetMessageByID(localId);
                        body = CreateJsonMsg(messageData, contact, savedKey, (int)msgType);
                        if (body == String.Empty)
                        {
                            SendMessage(messageBody, contact, msgType, localId, "");
                            return;
                        }
                        SendMsg(localId, body, contact.AccountName, msgType, false, false, false);
                        break;
                    }
                case MqttMessage.MessageType.EDIT:
                    {
                        // The edit is written locally and shown at once, before any key check or
                        // sending, so the view changes before the edit goes out.
                        var message = DBManager.GetInstance().GetMessageByID(localId);
                        DBManager.GetInstance().EditMessage(localId, (int)MessageBase.EditMessageType.NFEW_MESSAGE_EDIT, message.Status, messageBody, TimeUtil.GetCurrentMilliseconds(), "", 1);
                        message = DBManager.GetInstance().GetMessageByID(localId);
                        MqttEvent.GetInstance().DispatchMessageChangeImmediately(contact.AccountName, message);

                        // 키 확인
                        savedKey = CheckContactKey(contact);

                        // A bot account without a key gets a base64 edit body; every other contact
                        // gets a body built by CreateMsg.
                        if (savedKey == null && contact.IsBotAccount())
                        {
                            body = CreateBase64EditMsg(message, contact);
                        }
                        else
                        {
                            body = CreateMsg(message, contact, savedKey, msgType, 0, "");
                        }
                        if (body == String.Empty)
                        {
                            SendMessage(messageBody, contact, msgType, localId, "");
                            return;
                        }
                        // Edits and deletes pass 0 as the row id to SendMsg, unlike new text and
                        // file messages, which pass the row they saved or loaded.
                        SendMsg(0, body, contact.AccountName, msgType, false, false, false);
                        break;
                    }
                case MqttMessage.MessageType.DELETE:
                    {
                        // A delete needs no key check; CreateDeleteMsg builds the body from the
                        // local id and contact alone.
                        body = CreateDeleteMsg(localId, contact);
                        SendMsg(0, body, contact.AccountName, msgType, false, false, false);
                        break;
                    }
                default:
                    break;
            }
        }

        private class WaitKeyMessage
        {
            public long msgId { get; set; }
            public Contact receiver { get; set; }
            public bool edit { get; set; }
            public bool isGroup { get; set; }
        }

        private delegate void del_exp(Exception error);
    }
}
