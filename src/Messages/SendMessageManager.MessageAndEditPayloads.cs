/*
 * Builds the JSON payload strings that SendMessageManager sends for chat messages and their edits.
 * CreateMsg encrypts the message text with a content key made from the recipient's account marker
 * and the local account. It then picks a crypto code from the kind of contact and fills either an
 * edit payload or a regular payload, depending on the message type. CreateBase64EditMsg builds an
 * edit payload that carries Base64 text instead of ciphertext. Both methods return an empty string
 * when a step yields nothing or any exception is thrown, so callers must treat an empty result as
 * failure.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Util;
using System;
using System.Text;
using System.Text.Json.Nodes;

namespace LorraRex.Messages
{
    internal partial class SendMessageManager
    {
        /// <summary>
        /// The owner parameter defaults to empty, so only callers that pass a different account for
        /// a feedback message get an OWNER field.
        /// </summary>
        private static string CreateMsg(Message chatMessage, Contact contact, ContactKey contactKey, MqttMessage.MessageType type, long readToDeleteMillisecond, string owner = "")
        {
            try
            {

                string original = chatMessage.OriMsg;

                UTF8Encoding encoding = new UTF8Encoding();
                // For secret-base contacts the first 12 characters of the account name are dropped
                // before wrapping in hashes, so "abcdefghijklXYZ" becomes "#XYZ#". A name shorter
                // than 12 characters makes Substring throw, and the catch below turns that into an
                // empty result.
                string account = contact.IsSecretBase() ? string.Format("#{0}#", contact.AccountName.Substring(12)) : string.Format("#{0}#", contact.AccountName);
                // The same content key is written into the CONTENTKEY field of either payload.
                string content_key = SecureUtil.CreateHashContentKey(account, DataManager.GetInstance().GetAccount());
                string encrypted = EncryptMessage(contactKey, content_key, original, contact);
                // An empty ciphertext ends building early, so the caller sees the same empty
                // string as on an exception.
                if (encrypted == string.Empty)
                {
                    return string.Empty;
                }

                int hash_type;

                // The checks run in order: secret base wins over bot, and bot wins over a missing
                // key. The contact key is only read in the last branch, so a null key never
                // reaches GetHashType.
                if (contact.IsSecretBase())
                {
                    hash_type = 6;
                }
                else if(contact.IsBotAccount())
                {
                    hash_type = 5;
                }
                else if (contactKey == null)
                {
                    hash_type = 8;
                }
                else
                {
                    hash_type = contactKey.GetHashType();
                }

                JsonObject jRoot = null;
                // The edit payload uses VER 71 and KEY_VERSION 2. It carries FROM_DEVICE,
                // FROM_UUID and the global ID of the message being edited.
                if (type == MqttMessage.MessageType.EDIT)
                {
                    jRoot = new JsonObject()
                    {
                        [MsgConstants.FROM] = DataManager.GetInstance().GetAccount(),
                        [MsgConstants.NICK] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                        [MsgConstants.VER] = 71,
                        [MsgConstants.CRYPTO] = hash_type,
                        [MsgConstants.HASH] = encrypted,
                        [MsgConstants.CONTENTKEY] = content_key,
                        [MsgConstants.KEY_ID] = contactKey == null ? 0 : contactKey.HashID,
                        [MsgConstants.TYPE] = (int)MqttMessage.MessageType.EDIT,
                        [MsgConstants.FROM_DEVICE] = chatMessage.FromDevice,
                        [MsgConstants.TO] = contact.AccountName,
                        [MsgConstants.MSG_DATE] = TimeUtil.GetCurrentMilliseconds(),
                        [MsgConstants.MSG_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                        [MsgConstants.FROM_UUID] = chatMessage.FromUUID,
                        [MsgConstants.MSG_GLUUID] = chatMessage.GlobalID,
                        [MsgConstants.KEY_VERSION] = 2,
                        [MsgConstants.KEY_HASH] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
                    };
                    // When FromDevice equals 1, the message's own ID and Time name the original.
                    // Any other value uses TrId and TrTime instead.
                    if (chatMessage.FromDevice == 1)
                    {
                        jRoot.Add(MsgConstants.ORIGINAL_ID, chatMessage.ID);
                        jRoot.Add(MsgConstants.ORIGINAL_TIME, chatMessage.Time);
                    }
                    else
                    {
                        jRoot.Add(MsgConstants.ORIGINAL_ID, chatMessage.TrId);
                        jRoot.Add(MsgConstants.ORIGINAL_TIME, chatMessage.TrTime);
                    }

                    return jRoot.ToRelaxedJson();
                }
                else
                {
                    // In the regular payload, ORIGINAL_ID always comes from ID but ORIGINAL_TIME
                    // from TrTime, whatever the device. DEVICE is fixed at 1 and KEY_VERSION at 1.
                    // PIN and NEW_COMMENT types send 0 as read-to-delete time rather than the
                    // given milliseconds.
                    jRoot = new JsonObject()
                    {
                        [MsgConstants.FROM] = DataManager.GetInstance().GetAccount(),
                        [MsgConstants.NICK] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                        [MsgConstants.ORIGINAL_ID] = chatMessage.ID,
                        [MsgConstants.ORIGINAL_TIME] = chatMessage.TrTime,
                        [MsgConstants.TYPE] = (int)type,
                        [MsgConstants.CRYPTO] = hash_type,
                        [MsgConstants.HASH] = encrypted,
                        [MsgConstants.CONTENTKEY] = content_key,
                        [MsgConstants.KEY_ID] = contactKey == null ? 0 : contactKey.HashID,
                        [MsgConstants.DEVICE] = 1,
                        [MsgConstants.TO] = contact.AccountName,
                        [MsgConstants.MSG_DATE] = TimeUtil.GetCurrentMilliseconds(),
                        [MsgConstants.MSG_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                        [MsgConstants.READ_TODELETE_TIME] = (type == MqttMessage.MessageType.PIN || type == MqttMessage.MessageType.NEW_COMMENT) ? 0 : readToDeleteMillisecond,
                        [MsgConstants.KEY_VERSION] = 1,
                        [MsgConstants.KEY_HASH] = DataManager.GetInstance().GetDefaultKeyCreateDate(),
                    };

                    // OWNER is added only for feedback messages to non-secret-base contacts, when
                    // owner is set and is not the local account.
                    if (type == MqttMessage.MessageType.FEEDBACK_MSG
                        && contact.IsSecretBase() == false
                        && owner != string.Empty
                        && owner != DataManager.GetInstance().GetAccount())
                    {
                        jRoot.Add(MsgConstants.OWNER, owner);
                    }

                    return jRoot.ToRelaxedJson();
                }
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, at debug level. Callers get an empty string with
                // no other sign of the error.
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), e.StackTrace);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds an edit payload with crypto code 7, an empty content key and key id 0. The text
        /// is only Base64-encoded, so no contact key is needed.
        /// </summary>
        private static string CreateBase64EditMsg(Message chatMessage, Contact contact)
        {
            try
            {
                string original = chatMessage.OriMsg;

                UTF8Encoding encoding = new UTF8Encoding();
                string account = string.Format("#{0}#", contact.AccountName);
                // An empty encoding result returns an empty string before any JSON is built.
                string encodedText = SecureUtil.EncodeBase64(original);
                if (encodedText == string.Empty)
                {
                    return string.Empty;
                }

                JsonObject jRoot = new JsonObject()
                {
                    [MsgConstants.FROM] = DataManager.GetInstance().GetAccount(),
                    [MsgConstants.NICK] = DataManager.GetInstance().GetSetting(SettingKeys.Nickname),
                    [MsgConstants.VER] = 71,
                    [MsgConstants.CRYPTO] = 7,
                    [MsgConstants.HASH] = encodedText,
                    [MsgConstants.CONTENTKEY] = string.Empty,
                    [MsgConstants.KEY_ID] = 0,
                    [MsgConstants.TYPE] = (int)MqttMessage.MessageType.EDIT,
                    [MsgConstants.FROM_DEVICE] = chatMessage.FromDevice,
                    [MsgConstants.TO] = contact.AccountName,
                    [MsgConstants.MSG_DATE] = TimeUtil.GetCurrentMilliseconds(),
                    [MsgConstants.MSG_UUID] = DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                    [MsgConstants.FROM_UUID] = chatMessage.FromUUID,
                    [MsgConstants.MSG_GLUUID] = chatMessage.GlobalID,
                    [MsgConstants.KEY_VERSION] = 2,
                    [MsgConstants.KEY_HASH] = DataManager.GetInstance().GetDefaultKeyCreateDate()
                };
                // This uses the same rule as the encrypted edit: FromDevice 1 picks ID and Time,
                // and any other value picks TrId and TrTime.
                if(chatMessage.FromDevice == 1)
                {
                    jRoot.Add(MsgConstants.ORIGINAL_ID, chatMessage.ID);
                    jRoot.Add(MsgConstants.ORIGINAL_TIME, chatMessage.Time);
                }
                else
                {
                    jRoot.Add(MsgConstants.ORIGINAL_ID, chatMessage.TrId);
                    jRoot.Add(MsgConstants.ORIGINAL_TIME, chatMessage.TrTime);
                }

                return jRoot.ToRelaxedJson();
            }
            catch (Exception e)
            {
                // The failure contract matches CreateMsg: the stack trace goes to the debug log
                // and an empty string is returned.
                LogUtil.GetInstance().Debug(typeof(SendMessageManager), e.StackTrace);
                return string.Empty;
            }
        }
    }
}
