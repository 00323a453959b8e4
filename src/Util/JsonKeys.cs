/*
 * Names the JSON keys read and written for account, contact, note-like and file data. Several keys
 * share string values with other key classes.
 */
namespace LorraRex.Util
{
    public class JsonKeys
    {
        public const string Status = "status";
        public const string ContactList = "contact_list";
        public const string NoteLikeList = "note_like_list";
        /// <summary>
        /// The key is the capitalized "Account". JSON key lookups match case exactly.
        /// </summary>
        public const string UserId = "Account";
        public const string BotId = "CalvivexAIAccount";
        public const string OriUserId = "ori_user_id";
        public const string PhotoPath = "photo_path";
        public const string FilePath = "file_path";
        // the account of a shared contact card, as MqttMessage.CreateJsonContact writes it (MessageKeyConstant.CONTACT_ACCOUNT)
        public const string JK_USER_NAME = Mqtt.MessageKeyConstant.CONTACT_ACCOUNT;
        public const string JK_DURATION = "duration";
        /// <summary>
        /// The file id is stored under "url", the same string as MessageKey.URL.
        /// </summary>
        public const string JK_FILE_ID = "url";
        public const string JK_LOCAL_PATH = "localPath";
        public const string JK_EXPIRED = "expired";
    }
}
