/*
 * Holds the charset, the key exchange method and a PEM marker, together with read-sync cache key
 * formats and the JSON keys of edit and delete messages.
 */
namespace LorraRex.Util
{
    public class CommonConstant
    {
        public const string CHARSET_UTF8 = "utf-8";
        // PQ鍵交換の方式(公開鍵1568、秘密鍵3168バイト)
        public const string METHOD_KEM = "ML-KEM-1024";
        /// <summary>
        /// "-----BEGIN" opens every PEM block, so a text starting with it is PEM armored whatever
        /// kind of key it holds.
        /// </summary>
        public const string RSA_PRIVATE_KEY_HEADER = "-----BEGIN";
        public const string WRONG_ARGUMENT = "Wrong argument";

        // 既読の同期(SyncReadMap)のキー、{0}はグループID
        public const string CACHE_GROUP_MAX_READ_KEY = "group:{0}";
        /// <summary>
        /// Formats to the same string as CACHE_GROUP_MAX_READ_KEY, for example "group:42" for both.
        /// </summary>
        public const string CACHE_MOBOT_GROUP_MAX_READ_KEY = "group:{0}";

        // 編集、削除のメッセージのJSONキー
        public const string JSON_KEY_msgId = Mqtt.MqttMessage.PROP_ID;
        public const string JSON_KEY_editTime = "editTime";
        public const string JSON_KEY_action = "action";
        public const string JSON_KEY_checksum = "checksum";
        public const string JSON_KEY_deleteType = "deleteType";
        /// <summary>
        /// Two of these keys come from MqttMessage properties, so edit and delete payloads share
        /// names with MQTT messages.
        /// </summary>
        public const string JSON_KEY_ids = Mqtt.MqttMessage.PROP_MSGS;
        public const string JSON_KEY_systemDelete = "systemDelete";

        public class GlobalLangChar
        {
            public const string ENGLISH_UNDERSCORE = "en";
        }

        public class PostType
        {
            public const string ALBUM = ConstantUtil.NOTE_TYPE_ALBUM;
        }
    }
}
