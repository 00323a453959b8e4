/*
 * Builds the outgoing MQTT payloads for file, album and generic JSON messages sent to one contact
 * or to a group. Each builder reduces the stored original JSON to the part that is sent: a new
 * object for files, or a stripped copy from GetSendOutMsg or GetSendOutAlbumMsg otherwise. It then
 * derives a content key from the account and a per-contact or per-group string, encrypts with it,
 * and wraps the ciphertext in a message box stamped with the current milliseconds. Contact
 * builders pick a numeric encryption type from the contact kind and key, while group builders
 * choose between the group AES key and a stored group key.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Util;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.Messages
{
    internal partial class SendMessageManager
    {
        /// <summary>
        /// Builds the contact payload for a FILE message from a new object holding only the listed
        /// fields, so any other keys in the stored JSON are never sent.
        /// </summary>
        private static string CreateFileMsg(Message msg, Contact contact, ContactKey contactKey)
        {
            // "d" and "mediaType" are read with a direct ToString, so they must exist in OriMsg;
            // fileName and fileSize fall back to "" and 0 instead.
            var oriMsgObject = JsonNode.Parse(msg.OriMsg) as JsonObject;
            var passingJson = new JsonObject
            {
                { @"fileName", CommonUtil.GetStringFromJson(oriMsgObject, @"fileName", @"") },
                { @"d", oriMsgObject[@"d"].ToString() },
                { @"fileSize", CommonUtil.GetLongFromJson(oriMsgObject, @"fileSize", 0) },
                { @"mediaType", oriMsgObject[@"mediaType"].ToString() }
            };

            // fileSha256 is only considered when a non-empty id is present, and is skipped when it
            // is missing, empty or exactly "-".
            if (oriMsgObject[@"id"] != null && oriMsgObject[@"id"].ToString() != string.Empty)
            {
                passingJson.Add(@"id", oriMsgObject[@"id"].ToString());

                var fileSha256 = CommonUtil.GetStringFromJson(oriMsgObject, @"fileSha256", string.Empty);
                
                if (oriMsgObject[@"fileSha256"] != null && fileSha256.Length > 0 && !fileSha256.Equals("-"))
                {
                    passingJson.Add(@"fileSha256", fileSha256);
                }
            }

            var passingJsonString = JsonNodeExtensions.ToRelaxedJson(passingJson);
            // The account name is prefixed with "CalviVex/"; for secret-base contacts the first 12
            // characters are dropped first, so such names must have at least 12 characters or
            // Substring throws.
            var hashMsgKey = string.Format(@"CalviVex/{0}", contact.IsSecretBase() ? contact.AccountName.Substring(12) : contact.AccountName);
            var contentKey = SecureUtil.CreateHashContentKey(hashMsgKey, DataManager.GetInstance().GetAccount());
            string encryptMessage = EncryptMessage(contactKey, contentKey, passingJsonString, contact);

            // An empty result from EncryptMessage means encryption failed; the builder then
            // returns an empty string instead of a message box.
            if (encryptMessage == string.Empty)
            {
                return string.Empty;
            }

            // The order of checks matters: secret-base wins over bot, bot wins over a missing key,
            // and only a present key supplies its own hash type. For example, a bot contact with a
            // key still gets 5.
            int messageType;

            if (contact.IsSecretBase())
            {
                messageType = 6;
            }
            else if (contact.IsBotAccount())
            {
                messageType = 5;
            }
            else if (contactKey == null)
            {
                messageType = 8;
            }
            else
            {
                messageType = contactKey.GetHashType();
            }

            // The key hash ID becomes 0 when there is no contact key, matching the type 8 case
            // chosen above.
            return MqttMessage.CreateMessageBox(DataManager.GetInstance().GetAccount()
                , DataManager.GetInstance().GetSetting(SettingKeys.Nickname)
                , msg.ID
                , msg.TrTime
                , (int)MqttMessage.MessageType.FILE
                , messageType 
                , encryptMessage
                , contentKey
                , contactKey == null ? 0 : contactKey.HashID
                , 1 
                , contact.AccountName
                , TimeUtil.GetCurrentMilliseconds()
                , msg.ReadToDeleteTime
                , 1
                );
        }

        /// <summary>
        /// Same pipeline as CreateFileMsg, but the plaintext is one album item rewritten by
        /// GetSendOutAlbumMsg and the read-to-delete time is fixed at 0.
        /// </summary>
        public static string CreateAlbumMsg(AlbumMediaData albumMedia, Contact contact, ContactKey contactKey)
        {
            var oriMsgString = GetSendOutAlbumMsg(albumMedia);

            var hashMsgKey = string.Format(@"CalviVex/{0}", contact.IsSecretBase() ? contact.AccountName.Substring(12) : contact.AccountName);
            var contentKey = SecureUtil.CreateHashContentKey(hashMsgKey, DataManager.GetInstance().GetAccount());

            string encryptMessage = EncryptMessage(contactKey, contentKey, oriMsgString, contact);

            if (encryptMessage == string.Empty)
            {
                return string.Empty;
            }

            int messageType;

            if (contact.IsSecretBase())
            {
                messageType = 6;
            }
            else if (contact.IsBotAccount())
            {
                messageType = 5;
            }
            else if (contactKey == null)
            {
                messageType = 8;
            }
            else
            {
                messageType = contactKey.GetHashType();
            }

            return MqttMessage.CreateMessageBox(DataManager.GetInstance().GetAccount()
                , DataManager.GetInstance().GetSetting(SettingKeys.Nickname)
                , albumMedia.ID
                , albumMedia.TrTime
                , (int)MqttMessage.MessageType.ALBUM
                , messageType
                , encryptMessage
                , contentKey
                , contactKey == null ? 0 : contactKey.HashID
                , 1
                , contact.AccountName
                , TimeUtil.GetCurrentMilliseconds()
                , 0
                , 1
                );
        }

        /// <summary>
        /// Generic contact builder: the caller supplies the MQTT message type, and the body is the
        /// stored OriMsg stripped by GetSendOutMsg.
        /// </summary>
        public static string CreateJsonMsg(Message msg, Contact contact, ContactKey contactKey, int msgType)
        {
            var oriMsgString = msg.OriMsg;
            var oriMsgStringToSend = GetSendOutMsg(oriMsgString);

            var hashMsgKey = string.Format(@"CalviVex/{0}", contact.IsSecretBase() ? contact.AccountName.Substring(12) : contact.AccountName);
            var contentKey = SecureUtil.CreateHashContentKey(hashMsgKey, DataManager.GetInstance().GetAccount());
            string encryptMessage = EncryptMessage(contactKey, contentKey, oriMsgStringToSend, contact);

            if (encryptMessage == string.Empty)
            {
                return string.Empty;
            }

            int messageType;

            if (contact.IsSecretBase())
            {
                messageType = 6;
            }
            else if (contact.IsBotAccount())
            {
                messageType = 5;
            }
            else if (contactKey == null)
            {
                messageType = 8;
            }
            else
            {
                messageType = contactKey.GetHashType();
            }

            return MqttMessage.CreateMessageBox(DataManager.GetInstance().GetAccount()
                , DataManager.GetInstance().GetSetting(SettingKeys.Nickname)
                , msg.ID
                , msg.TrTime
                , msgType
                , messageType
                , encryptMessage
                , contentKey
                , contactKey == null ? 0 : contactKey.HashID
                , 1
                , contact.AccountName
                , TimeUtil.GetCurrentMilliseconds()
                , msg.ReadToDeleteTime
                , 1
                );
        }

        /// <summary>
        /// Rewrites one album item's JSON so it carries the album's id and the item's position
        /// instead of its own id and display fields.
        /// </summary>
        private static string GetSendOutAlbumMsg(AlbumMediaData albumMedia)
        {
            var oriMsgObject = JsonNode.Parse(albumMedia.Msg) as JsonObject;

            if (oriMsgObject[@"width"] != null)
            {
                oriMsgObject.Remove(@"width");
            }

            if (oriMsgObject[@"height"] != null)
            {
                oriMsgObject.Remove(@"height");
            }

            if (oriMsgObject[@"id"] != null)
            {
                oriMsgObject.Remove(@"id");
            }

            if (oriMsgObject[@"mediaType"] != null)
            {
                oriMsgObject.Remove(@"mediaType");
            }

            // JsonObject.Remove returns false for a missing key without throwing, so these calls
            // need no null checks.
            oriMsgObject.Remove(@"preview");
            oriMsgObject.Remove(@"id");
            oriMsgObject.Remove(@"albumIndex");

            // Removing id and albumIndex first is required because JsonObject.Add throws on a
            // duplicate key. For example, AlbumId 77 and AlbumIndex 2 end up as
            // "id":77,"albumIndex":2.
            oriMsgObject.Add(@"id", albumMedia.AlbumId);
            oriMsgObject.Add(@"albumIndex", albumMedia.AlbumIndex);

            return JsonNodeExtensions.ToRelaxedJson(oriMsgObject);
        }

        /// <summary>
        /// Net effect: width, height, id, mediaType and albumIndex are removed, while keys such as
        /// preview and fileSize stay in the output.
        /// </summary>
        private static string GetSendOutMsg(string oriMsg)
        {
            var oriMsgObject = JsonNode.Parse(oriMsg) as JsonObject;

            if (oriMsgObject[@"width"] != null)
            {
                oriMsgObject.Remove(@"width");
            }

            if (oriMsgObject[@"height"] != null)
            {
                oriMsgObject.Remove(@"height");
            }

            if (oriMsgObject[@"id"] != null)
            {
                oriMsgObject.Remove(@"id");
            }

            if (oriMsgObject[@"preview"] != null)
            {
                oriMsgObject.Remove(@"id");
            }

            if (oriMsgObject[@"preview"] != null)
            {
                oriMsgObject.Remove(@"id");
            }

            if (oriMsgObject[@"fileSize"] != null)
            {
                oriMsgObject.Remove(@"id");
            }

            if (oriMsgObject[@"id"] != null)
            {
                oriMsgObject.Remove(@"id");
            }

            if (oriMsgObject[@"mediaType"] != null)
            {
                oriMsgObject.Remove(@"mediaType");
            }

            oriMsgObject.Remove(@"id");
            oriMsgObject.Remove(@"albumIndex");

            return JsonNodeExtensions.ToRelaxedJson(oriMsgObject);
        }

        /// <summary>
        /// Encrypts one album item for a group with a symmetric key instead of a per-contact key,
        /// and always uses 0 as the read-to-delete time.
        /// </summary>
        public static string CreateGroupAlbumMsg(AlbumMediaData albumMedia, GroupInfo groupInfo)
        {
            string aesKey = DataManager.GetInstance().GetGroupAesKey(groupInfo.ID);
            int encryptMode = 6;
            long keyHashId = 0;

            // The stored group key replaces the default group AES key only in group-key-only mode
            // with a positive HashID and a found key; otherwise mode 6 and hash ID 0 remain.
            if (groupInfo.EncryptMode == GroupInfo.ENCRYPT_MODE_GROUP_KEY_ONLY && groupInfo.HashID > 0)
            {
                var groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, groupInfo.HashID);

                if (groupKey != null)
                {
                    aesKey = groupKey.Key;
                    encryptMode = 9;
                    keyHashId = groupKey.HashID;
                }
            }

            string fullKey = groupInfo.GroupType == 1 ? string.Format("GROUP/{0}/*", groupInfo.ID) : string.Format("GROUP/*/{0}", groupInfo.ID);

            string contentKey = SecureUtil.CreateHashContentKey(fullKey, DataManager.GetInstance().GetAccount());
            // KeyShuffle combines the AES key and the content key into two hex strings, which are
            // converted to bytes as the two inputs of EncryptAESMessage.
            var keys = SecureUtil.KeyShuffle(aesKey, contentKey);

            var msg = GetSendOutAlbumMsg(albumMedia);

            string encryptMsg = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(keys[0]), SecureUtil.ConvertHexStringToByte(keys[1]), msg);

            // The sender name and display name come from the group, not from the account nickname
            // used in contact messages.
            return MqttMessage.CreateGroupMessageBox(CommonUtil.GetMyUserName(groupInfo, true), 
                CommonUtil.GetMyDisplayName(groupInfo), 
                albumMedia.ID, 
                albumMedia.TrTime, 
                (int)MqttMessage.MessageType.ALBUM, 
                string.Empty,
                encryptMode,
                keyHashId,
                encryptMsg,
                contentKey,
                1,
                TimeUtil.GetCurrentMilliseconds(), 
                0,
                1
                );
        }


        /// <summary>
        /// Loads the message by ID and delegates, so the message must exist in the database.
        /// </summary>
        public static string CreateGroupMsg(long msgID, GroupInfo groupInfo, MqttMessage.MessageType type)
        {
            var groupMessage = DBManager.GetInstance().GetGroupMessageByID(msgID);
            return CreateGroupMsg(groupMessage, groupInfo, type);
        }

        /// <summary>
        /// Same key selection and encryption as CreateGroupAlbumMsg, but for any message type, with
        /// the message's own read-to-delete time.
        /// </summary>
        public static string CreateGroupMsg(GroupMessage groupMessage, GroupInfo groupInfo, MqttMessage.MessageType type)
        {
            string aesKey = DataManager.GetInstance().GetGroupAesKey(groupInfo.ID);
            int encryptMode = 6;
            long keyHashId = 0;

            if (groupInfo.EncryptMode == GroupInfo.ENCRYPT_MODE_GROUP_KEY_ONLY && groupInfo.HashID > 0)
            {
                var groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, groupInfo.HashID);

                if (groupKey != null)
                {
                    aesKey = groupKey.Key;
                    encryptMode = 9;
                    keyHashId = groupKey.HashID;
                }
            }

            string fullKey = groupInfo.GroupType == 1 ? string.Format("GROUP/{0}/*", groupInfo.ID) : string.Format("GROUP/*/{0}", groupInfo.ID);

            string contentKey = SecureUtil.CreateHashContentKey(fullKey, DataManager.GetInstance().GetAccount());
            var keys = SecureUtil.KeyShuffle(aesKey, contentKey);

            // The body is the stored OriMsg after GetSendOutMsg strips size, id, media and album
            // fields.
            var notMutableMsg = GetSendOutMsg(groupMessage.OriMsg);

            string encryptMsg = SecureUtil.EncryptAESMessage(SecureUtil.ConvertHexStringToByte(keys[0]), SecureUtil.ConvertHexStringToByte(keys[1]), notMutableMsg);

            return MqttMessage.CreateGroupMessageBox(CommonUtil.GetMyUserName(groupInfo, true),
                CommonUtil.GetMyDisplayName(groupInfo),
                groupMessage.ID,
                groupMessage.TrTime,
                (int)type,
                string.Empty,
                encryptMode,
                keyHashId,
                encryptMsg,
                contentKey,
                1,
                TimeUtil.GetCurrentMilliseconds(),
                groupMessage.ReadToDeleteTime,
                1
                );
        }
    }
}
