/*
 * Retries decoding of stored messages that failed for lack of a key, as a singleton whose
 * StartRedo lets only one pass run at a time. A pass walks the failed direct messages, then the
 * failed group messages; with a key it decodes every failed message sharing that hash id and
 * announces each result. Post-quantum direct messages instead go through CheckGetEncapedKey, which
 * asks the server and decodes both directions in its callback. Keys still missing are skipped
 * until a later pass.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Decodes again the messages saved while their key was missing (StartRedo, CheckGetEncapedKey) and tells the
    /// chat about each message decoded at last (handleDecodeMessage, handleDecodeGroupMessage).
    /// </summary>
    class RedoHandler
    {
        private static RedoHandler instance;

        /// <summary>
        /// Guards only the isRedoing flag; the redo itself runs outside the lock.
        /// </summary>
        private readonly object redoLock = new object();
        private bool isRedoing = false;
        /// <summary>
        /// Account|hashId pairs with a key request in flight, locked on itself since the request
        /// callbacks also remove entries.
        /// </summary>
        private readonly HashSet<string> gettingEncapedKeys = new HashSet<string>();

        private RedoHandler()
        {
        }

        public static RedoHandler GetInstance()
        {
            if (instance == null)
            {
                instance = new RedoHandler();
            }
            return instance;
        }

        // askKeys: also ask the sender for the keys that are still missing.
        public void StartRedo(bool askKeys)
        {
            lock (redoLock)
            {
                // A call during a running pass returns at once and is not queued; a pass that
                // throws still clears the flag in finally.
                if (isRedoing)
                {
                    return;
                }
                isRedoing = true;
            }
            try
            {
                RedoMessages(askKeys);
                RedoGroupMessages();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(RedoHandler), "StartRedo error: " + e.Message);
            }
            finally
            {
                lock (redoLock)
                {
                    isRedoing = false;
                }
            }
        }

        private void RedoMessages(bool askKeys)
        {
            string myAccount = DataManager.GetInstance().GetAccount();
            HashSet<string> done = new HashSet<string>();
            // Each failed message is looked up through its own chat room, and rooms without a
            // contact are skipped.
            foreach (KeyValuePair<string, List<Message>> entry in DBManager.GetInstance().GetDecodeFailMessages())
            {
                foreach (Message message in entry.Value)
                {
                    ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(message.ChatRoomID);
                    if (chatRoom == null || chatRoom.Contact == null)
                    {
                        continue;
                    }
                    Contact contact = chatRoom.Contact;
                    bool fromSelf = message.Owner == myAccount;
                    // One decode call covers every failed message with this hash id in the room
                    // and direction, so the key, e.g. "5|900|True", is tried once per pass.
                    string redoKey = chatRoom.ID + "|" + message.HashID + "|" + fromSelf;
                    if (!done.Add(redoKey))
                    {
                        continue;
                    }

                    // Post-quantum messages skip the stored contact key and wait for the server's
                    // key instead.
                    if (message.HashType == (int)MqttMessage.HashType.TALLERA_PQ)
                    {
                        CheckGetEncapedKey(contact, message.HashID);
                        continue;
                    }
                    // The last argument selects by direction: 1 when this account sent the
                    // message, 2 otherwise.
                    ContactKey contactKey = DataManager.GetInstance().GetContactKey(contact.ID, message.HashID, fromSelf ? 1 : 2);
                    if (contactKey == null)
                    {
                        // Without a key the message stays failed; a request to the sender is made
                        // only when askKeys is true.
                        if (askKeys)
                        {
                            DataManager.GetInstance().DoAskKey(message.HashID, message.Owner, contact.AccountName);
                        }
                        continue;
                    }
                    List<Message> decodedMessages = DBManager.GetInstance().DecodeDecodeFailMessage(message.HashID, contactKey, message.HashType, chatRoom, fromSelf);
                    foreach (Message decodedMessage in decodedMessages)
                    {
                        handleDecodeMessage(decodedMessage, contact.AccountName, chatRoom);
                    }
                }
            }
        }

        private void RedoGroupMessages()
        {
            foreach (KeyValuePair<long, List<GroupMessage>> entry in DBManager.GetInstance().GetDecodeFailGroupMessages())
            {
                long groupId = entry.Key;
                // Groups no longer known are skipped whole.
                if (DataManager.GetInstance().GetGroupInfo(groupId) == null)
                {
                    continue;
                }
                HashSet<long> done = new HashSet<long>();
                foreach (GroupMessage message in entry.Value)
                {
                    // Each hash id is decoded once per group, as one call handles all its failed
                    // messages.
                    if (!done.Add(message.HashID))
                    {
                        continue;
                    }
                    // The group's AES key is the default; GROUP_ENCRYPT messages need the key
                    // stored for their own hash id and wait for a later pass when it is missing.
                    string aesKey = DataManager.GetInstance().GetGroupAesKey(groupId);
                    if (message.HashType == (int)MqttMessage.HashType.GROUP_ENCRYPT)
                    {
                        GroupKey groupKey = DataManager.GetInstance().GetGroupKey(groupId, message.HashID);
                        if (groupKey == null)
                        {
                            continue;
                        }
                        aesKey = groupKey.Key;
                    }
                    List<GroupMessage> decodedMessages = DBManager.GetInstance().DecodeDecodeFailGroupMessage(message.HashID, aesKey, groupId);
                    foreach (GroupMessage decodedMessage in decodedMessages)
                    {
                        handleDecodeGroupMessage(decodedMessage, groupId);
                    }
                }
            }
        }

        // Asks the server for the post-quantum key of a contact, then decodes the messages that waited for it.
        public void CheckGetEncapedKey(Contact contact, long hashId)
        {
            // E.g. account "bob" and hash 7 give "bob|7"; a second call for the same pair while
            // the first is waiting returns at once.
            string gettingKey = contact.AccountName + "|" + hashId;
            lock (gettingEncapedKeys)
            {
                if (!gettingEncapedKeys.Add(gettingKey))
                {
                    return;
                }
            }
            AccountManager.GetInstance().GetEncapedKey((object data) =>
            {
                try
                {
                    ContactPQKey contactPQKey = SendMessageManager.HandleGetEncapedKey(data as JsonObject, contact);
                    // The answer is used only when its PQ key version equals the hash id the
                    // messages failed with; any other version leaves them failed.
                    if (contactPQKey != null && contactPQKey.PQKeyVersion == hashId)
                    {
                        ChatRoom chatRoom = DataManager.GetInstance().GetOrCreateChatRoom(contact.AccountName);
                        // Both directions are tried with the same key, since messages of either
                        // side may have failed with this version.
                        ContactKey contactKey = new ContactKey(contactPQKey, "", contact.ID);
                        foreach (bool fromSelf in new bool[] { true, false })
                        {
                            List<Message> decodedMessages = DBManager.GetInstance().DecodeDecodeFailMessage(hashId, contactKey, (int)MqttMessage.HashType.TALLERA_PQ, chatRoom, fromSelf);
                            foreach (Message decodedMessage in decodedMessages)
                            {
                                handleDecodeMessage(decodedMessage, contact.AccountName, chatRoom);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(RedoHandler), "CheckGetEncapedKey error: " + e.Message);
                }
                finally
                {
                    // Removing the pair on success, failure and the error callback lets a later
                    // call ask again.
                    lock (gettingEncapedKeys)
                    {
                        gettingEncapedKeys.Remove(gettingKey);
                    }
                }
            }, (Exception e) =>
            {
                lock (gettingEncapedKeys)
                {
                    gettingEncapedKeys.Remove(gettingKey);
                }
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), contact.AccountName);
        }

        public void handleDecodeMessage(Message message, string account, ChatRoom chatRoom)
        {
            MqttEvent.GetInstance().DispatchMessageChange(account, message);
            // The change goes to the chat first; the room's last message preview is refreshed only
            // when the decoded message is that last one.
            if (chatRoom != null && chatRoom.LastMsgID == message.ID)
            {
                MqttEvent.GetInstance().DipatchRefreshLastMessage(account);
            }
        }

        public void handleDecodeGroupMessage(GroupMessage message, long groupId)
        {
            MqttEvent.GetInstance().DispatchGroupMessageChange(groupId, message);
            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
            // Same rule for groups: the group preview refreshes only for its last message, and
            // only if the group is still known.
            if (groupInfo != null && groupInfo.LastMsgID == message.ID)
            {
                MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupId);
            }
        }
    }
}
