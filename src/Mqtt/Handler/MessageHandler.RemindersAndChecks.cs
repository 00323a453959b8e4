/*
 * Handles incoming reminder messages and the checks run on incoming messages: duplicate detection,
 * newer key-date updates, burn read times, on-demand contact creation and filtering of messages
 * deleted by sync. HandleReminderMsg has two paths. Reminders meant for other devices are filtered
 * by group relation or contact block state, then either stored as new notifications or used to
 * update an existing one. Reminders from the own account are stored under that account. Both paths
 * pull the local reminder through DBManager.GetReminderMsg and raise a balloon only for messages
 * created within the last 24 hours. The remaining helpers are independent checks over the
 * DBManager and DataManager singletons.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LorraRex.DB;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.Mqtt.Handler
{
    internal partial class MessageHandler
    {
        //notify other devices login with mobile or outlook event to others
        private void HandleReminderMsg(JsonObject msg, bool isGroup, bool remindOther)
        {
            // Any failure in this method is swallowed and logged. Examples are a missing JSON
            // field, a topic string without a '/', or a non-numeric reminder column. Nothing is
            // saved after the failing step.
            try
            {
                // Payload that is serialized into the saved notification. It gets the message id
                // field and, in most paths, the text field filled from the local reminder.
                JsonObject payOriginTemp = new JsonObject();
                if (remindOther)////// to other devices
                {
                    string contact = msg[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("ﻶⴒꌩ藑촡蛋ﲣ퉥귎", "", 1, 7)].ToString();
                    if (isGroup)
                    {
                        long roomId = 0;
                        // Takes the second '/'-separated segment of the same field later handed to
                        // GetIDFromTopic, so "x/123" gives 123. If the segment does not parse, the
                        // group check is skipped and processing continues.
                        if (long.TryParse(msg[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("ꓡᮬ싢쪻톷␙쯕ꛌ", "", 1, 5)].ToString().Split('/')[1], out roomId))
                        {
                            DB.Data.GroupInfo groupInfo = Data.DataManager.GetInstance().GetGroupInfo(roomId);
                            // A group that is unknown locally or has Relation 0 drops the reminder
                            // without storing anything.
                            if (groupInfo == null || groupInfo.Relation == 0) return;
                        }
                    }
                    else
                    {
                        DB.Data.Contact roomtoContact = Data.DataManager.GetInstance().GetContact(contact);
                        // Only a known, blocked contact stops processing. An unknown contact still
                        // gets its notification.
                        if (roomtoContact is not null && roomtoContact.Block is true) return;
                    }

                    // A new notification row is created only when none exists for this message id.
                    // Otherwise the existing row is updated in the else branch.
                    if (DBManager.GetInstance().CheckNotificationMessageByGlobalID(CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), 0L)) == null)
                    {
                        // The reminder row is read as a string array. Index 0 holds JSON with the
                        // text fields, index 2 a numeric id used as the notification's second
                        // argument and balloon target, and index 3 the notify type.
                        string[] sReminder = DBManager.GetInstance().GetReminderMsg(CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), -1L));
                        if (sReminder != null)
                        {
                            int nNotifyType = -1;
                            int nBalloonType = 400;
                            // If the parse fails, TryParse sets nNotifyType to 0, so the type-0
                            // branch below is taken while nBalloonType stays 400.
                            if (int.TryParse(sReminder[3], out nNotifyType))
                            {
                                // Only type 0 switches the balloon to type 1, which later makes
                                // the balloon carry the message id instead of -1.
                                if (nNotifyType == 0) nBalloonType = 1;
                            }
                            payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), msg[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9)].ToString());
                            // Types 0, 2, 3, 6, 8 and 34 take text handling from the reminder
                            // JSON, and type 400 gets empty text. Any other type returns here
                            // without saving a notification.
                            if (nNotifyType == 0 || nNotifyType == 2 || nNotifyType == 3 || nNotifyType == 6 || nNotifyType == 8 || nNotifyType == 34)
                            {
                                JsonObject jsoOrigin = JsonObject.Parse(sReminder[0]) as JsonObject;
                                string sTemp = CommonUtil.GetStringFromJson(jsoOrigin, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 10), "");
                                // When the JSON's (2,10) field equals the (1,4) value, the text is
                                // stored with every match of the (1,5) pattern removed. Other
                                // type-0 reminders keep the raw text, and the remaining listed
                                // types store empty text.
                                if (nNotifyType == 0 && sTemp != "" && sTemp == CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 4))
                                {
                                    string sEffected = Regex.Replace(CommonUtil.GetStringFromJson(jsoOrigin, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), ""), CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 5), string.Empty);
                                    payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), sEffected);
                                }
                                else if (nNotifyType == 0)
                                {
                                    payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), CommonUtil.GetStringFromJson(jsoOrigin, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), ""));
                                }
                                else
                                {
                                    payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), "");
                                }
                            }
                            else if (nNotifyType == 400)
                            {
                                payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), "");
                            }
                            else return;
                            // Stored as type 400, PENDING and AlarmStatus.ALARM under the contact
                            // from the message, linked to the reminder's index-2 id.
                            DBManager.GetInstance().SaveNotificationMsg(contact, long.Parse(sReminder[2]), isGroup, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), 0L), 400, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), 0L), (int)WaitingMode.PENDING, payOriginTemp.ToString(), (int)AlarmStatus.ALARM);

                            // 86400000 ms is 24 hours. A message created 25 hours ago is saved but
                            // shows no balloon, and a missing creation time (0) is always older
                            // than that.
                            if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), 0L) <= 86400000L)
                            {
                                // The balloon gets the message id only when nBalloonType was set
                                // to 1; otherwise it passes -1.
                                CommonUtil.ReminderShowBolloonMsg(msg[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("ﻶⴒꌩ藑촡蛋ﲣ퉥귎", "", 1, 7)].ToString(), isGroup, nBalloonType != 400 ? CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), -1L) : -1L, long.Parse(sReminder[2]), "", 400);//remindother show ballon
                            }
                        }
                        else//////get same reminder from others 
                        {
                            // No local reminder exists for this id, so a placeholder notification
                            // is stored with empty text, reminder id 0 and AlarmStatus.DISABLE.
                            payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), msg[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9)].ToString());//from others
                            payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), "");
                            DBManager.GetInstance().SaveNotificationMsg(contact, 0, isGroup, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), 0L), 400, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), 0L), (int)WaitingMode.PENDING, payOriginTemp.ToString(), (int)AlarmStatus.DISABLE);
                            // Restarting the unfinished-reminder timer lets the placeholder be
                            // picked up later; this path shows no balloon.
                            Data.DataManager.GetInstance().StartUnfinishedReminderTimer();
                        }
                    }
                    else
                    {
                        // The existing notification is located by matching the (1,4) column
                        // against the message's (2,11) value, and its (2,9) column is rewritten
                        // from the message.
                        Dictionary<string, string> dicOld = new Dictionary<string, string>();
                        dicOld.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 4), CommonUtil.GetStringFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), ""));
                        Dictionary<string, string> dicNew = new Dictionary<string, string>();
                        dicNew.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), CommonUtil.GetStringFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), ""));
                        DBManager.GetInstance().UpdateNotification(dicOld, dicNew);
                    }
                }
                else //////from self
                {
                    ///////////check notification exist?
                    if (DBManager.GetInstance().CheckNotificationMessageByGlobalID(CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), 0L)) != null) return;
                    // From here on, everything is saved under the own account with
                    // AlarmStatus.IMPORTED, after the early return above has ruled out an existing
                    // notification.
                    string[] sReminder = DBManager.GetInstance().GetReminderMsg(CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), -1L));
                    long lRoomtoUserId = -1;
                    long contact = 0;
                    string text = "";
                    if (sReminder != null)////////////////get reminder from local
                    {
                        payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), msg[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9)].ToString());
                        int nNotifyType = -1;
                        // A failed parse yields 0 here as well, so the type-0 handling applies.
                        int.TryParse(sReminder[3], out nNotifyType);
                        // Same type filter as for other devices: the listed types keep reminder
                        // text and 400 gets empty text. Other types return before saving. Types
                        // other than 0 in the list end with empty text too.
                        if (nNotifyType == 0 || nNotifyType == 2 || nNotifyType == 3 || nNotifyType == 6 || nNotifyType == 8 || nNotifyType == 34)
                        {
                            lRoomtoUserId = CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), -1L);
                            text = CommonUtil.GetStringFromJson(JsonObject.Parse(sReminder[0]) as JsonObject, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), "");
                            string sTemp = CommonUtil.GetStringFromJson(JsonObject.Parse(sReminder[0]) as JsonObject, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 10), "");
                            // Same pattern removal as in the other-devices path, applied only to
                            // type 0 when the (2,10) field matches.
                            if (nNotifyType == 0 && sTemp == CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 4))
                            {
                                text = Regex.Replace(text, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 5), string.Empty);
                            }
                            else if (nNotifyType != 0)
                            {
                                text = "";
                            }
                        }
                        else if (nNotifyType == 400)
                        {
                            text = "";
                        }
                        else return;


                        payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), text);//from reminder
                        DBManager.GetInstance().SaveNotificationMsg(Data.DataManager.GetInstance().GetAccount(), long.Parse(sReminder[2]), isGroup, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), 0L), 400, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), 0L), (int)WaitingMode.PENDING, payOriginTemp.ToString(), (int)AlarmStatus.IMPORTED);

                        // The reminder's index-2 id becomes the balloon's target after saving.
                        contact = long.Parse(sReminder[2]);
                    }
                    else
                    {
                        // Without a local reminder, the payload gets -1 as its id and empty text.
                        // The notification is saved with contact 0, and the balloon target is only
                        // then taken from the topic field.
                        payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), -1);
                        payOriginTemp.Add(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 3), "");
                        DBManager.GetInstance().SaveNotificationMsg(Data.DataManager.GetInstance().GetAccount(), contact, isGroup, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), 0L), 400, CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), 0L), (int)WaitingMode.PENDING, payOriginTemp.ToString(), (int)AlarmStatus.IMPORTED);
                        contact = CommonUtil.GetIDFromTopic(msg[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("ꓡᮬ싢쪻톷␙쯕ꛌ", "", 1, 5)].ToString());
                    }
                    if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - CommonUtil.GetLongFromJson(msg, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), 0L) <= 86400000L)
                    {
                        // lRoomtoUserId stays -1 unless the reminder's type fell in the listed
                        // set. The text is whatever the branch above produced.
                        CommonUtil.ReminderShowBolloonMsg(Data.DataManager.GetInstance().GetAccount(), isGroup, lRoomtoUserId, contact, text, 400);
                    }
                }
            }
            catch (Exception ex)
            {
                // The log line is a fixed prefix followed by the exception message only.
                LogUtil.GetInstance().Debug(GetType(), CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("欹鋍깢ၣ况☭뻬ꡩ", "", 4, 28) + ex.Message);
            }
        }
        /// <summary>
        /// Accepts a key creation date only if it is newer than the stored one. For example, stored
        /// 100 and incoming 200 updates both memory and DB, while 50, 0 or a null contact change
        /// nothing.
        /// </summary>
        private void CheckDefaultKeyCreateDate(DB.Data.Contact contact, long defaultKeyCreateDate)
        {
            try
            {
                if (contact != null && defaultKeyCreateDate > 0)
                {
                    if (defaultKeyCreateDate > contact.DefaultKeyCreateDate)
                    {
                        LogUtil.GetInstance().Debug(GetType(), CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("厦䈴캞텮상䶶Ꙑ鋄쵳኉", "", 6, 46) + contact.DefaultKeyCreateDate.ToString() + CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("ꨟ䭦៖ᶌ忞蔟", "됶᪱쯾썁늱娵⺽\uE57D", 1, 3) + defaultKeyCreateDate.ToString());
                        contact.DefaultKeyCreateDate = defaultKeyCreateDate;
                        // Resetting EncodeHashID to 0 alongside the new date keeps the in-memory
                        // contact and the two DB updates consistent. Any exception in these
                        // updates is silently ignored.
                        contact.EncodeHashID = 0;
                        DBManager.GetInstance().UpdatePKeyCreateDate(contact.ID, defaultKeyCreateDate);
                        DBManager.GetInstance().UpdateContactEncodeHashID(contact.ID, 0);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns true when the message should be treated as already stored. Control messages are
        /// never considered duplicates. Exceptions from parsing are not caught here and reach the
        /// caller.
        /// </summary>
        private bool CheckMessageDuplicate(MqttMessage.MessageType type, string messageFrom, JsonObject messageJObject, string receiver, bool isListMode = false)
        {
            if (isControlMessage(type)) return false;
            // Defaults to 1 when the sync field is absent, so a plain message is checked by its
            // global id.
            int nSync = 1;
            if (messageJObject[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("܌迏幎憉菋Ꭳ鏔꧁獗㞳", "ᷫ賜𬼉ᕃ స苖ᨇ﮾ஏᡲ믏ꎎ똝瀡㡠⺈㠘᥷㸚澰寲귀ᥒ㳈뿆ᙣ꾇", 3, 20)] != null)
            {
                nSync = CommonUtil.GetIntFromJson(messageJObject, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("܌迏幎憉菋Ꭳ鏔꧁獗㞳", "ᷫ賜𬼉ᕃ స苖ᨇ﮾ஏᡲ믏ꎎ똝瀡㡠⺈㠘᥷㸚澰寲귀ᥒ㳈뿆ᙣ꾇", 3, 20), 0);
            }
            if (nSync == 2)
            {
                // Sync value 2 is never a duplicate, even in list mode.
                return false;
            }
            if (nSync == 1 || isListMode)
            {
                // Mode 1, or any mode except 2 in list mode, only asks whether a message with this
                // global id already exists.
                return DBManager.GetInstance().CheckMessageGlobalIdExists(CommonUtil.GetLongFromJson(messageJObject, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), 0L));
            }
            if (nSync == 0)
            {
                // Mode 0 looks the message up by sender plus the (1,4) and (1,2) fields. It
                // returns -1 when no match is found.
                long nID = DBManager.GetInstance().CheckMessageDuplicate(messageFrom, CommonUtil.GetLongFromJson(messageJObject, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 4), 0L), CommonUtil.GetLongFromJson(messageJObject, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 1, 2), 0L));
                if (nID != -1)
                {
                    // On a match, the stored row gets the server's id and time. The listeners are
                    // then told about the change, so the caller should skip inserting the message
                    // again.
                    DBManager.GetInstance().UpdateMessageTimeAndGID(nID, long.Parse(messageJObject[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9)].ToString()), long.Parse(messageJObject[CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11)].ToString()), true);
                    DB.Data.Message updateMessage = DBManager.GetInstance().GetMessageByID(nID);
                    MqttEvent.GetInstance().DispatchMessageChange(receiver, updateMessage);
                    return true;
                }
                return false;
            }
            // Sync values other than 0, 1 and 2 outside list mode are not treated as duplicates.
            return false;
        }
        /// <summary>
        /// Only burn-read times for messages sent by the own account are applied. A missing field
        /// passes 0 as the read time.
        /// </summary>
        private void handleBurnReadTime(JsonObject messageJObject, string messageFrom, string receiver)
        {
            if (messageFrom != Data.DataManager.GetInstance().GetAccount()) return;
            long readTime = CommonUtil.GetLongFromJson(messageJObject, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("ຖꖼⶤ恿㏅", "울᯿醂觵⬨", 1, 4), 0L);
            SyncManager.GetInstance().UpdateBurnTime(receiver, receiver, readTime);
        }
        /// <summary>
        /// Returns null for the own account or an empty account. Otherwise it returns the cached
        /// contact, creating and caching a new one on first sight.
        /// </summary>
        private DB.Data.Contact getContact(string account, string displayName, long userId = 0L, string photoKey = "")
        {
            if (account.Equals(Data.DataManager.GetInstance().GetAccount()) || account.Length == 0) return null;

            DB.Data.Contact roomtoContact = Data.DataManager.GetInstance().GetContact(account);
            if (roomtoContact == null)
            {
                // An empty display name falls back to the account string.
                roomtoContact = DBManager.GetInstance().AddContact(account, displayName.Length > 0 ? displayName : account, userId, photoKey);
                Data.DataManager.GetInstance().SetContact(account, roomtoContact);
                // Accounts with this prefix get bot info fetched, and all others a user profile,
                // only when the contact was just created.
                if (account.StartsWith(CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("G", "", 1, 1)))//bot
                {
                    GetMessageManager.GetInstance().GetBotInfo(account);
                }
                else
                {
                    GetMessageManager.GetInstance().GetUserProfile(account);
                }
            }
            return roomtoContact;
        }

        /// <summary>
        /// Reports whether a group message was removed by sync, first by its global id, then
        /// optionally by the room's deletion time.
        /// </summary>
        private bool IsSyncDeletedGroupMessage(long groupId, JsonObject messageBoxTemp, bool checkDeletedRoom = true)
        {
            long globalId = CommonUtil.GetLongFromJson(messageBoxTemp, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 9), -1L);
            // A missing id (-1) skips the per-message check.
            if (globalId >= 0)
            {
                if (DBManager.GetInstance().IsSyncDeletedMessage(globalId))
                {
                    return true;
                }
            }
            if (checkDeletedRoom)
            {
                long createdTime = CommonUtil.GetLongFromJson(messageBoxTemp, CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("", "", 2, 11), 0L);
                // The room account is a fixed prefix followed by the numeric group id, and it is
                // checked against the message's creation time.
                string account = CommunityToolkit.Mvvm.Messaging.__Internals.dbzi.ro9grkz0("Ｇ", "", 1, 2) + groupId.ToString();
                if (DBManager.GetInstance().IsSyncDeletedChatroom(account, createdTime))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
