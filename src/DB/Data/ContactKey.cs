using LorraRex.Mqtt;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A key shared with a contact (table contact_key), or one derived from a post-quantum key (ContactPQKey).
    /// </summary>
    public class ContactKey
    {
        // columns of the contact_key table, in the order the readers pass them
        public const string KEY_CONTACTID = DBSchema.COMMON_ID;
        public const string KEY_CATEGORY = DBSchema.CONTACT_KEY_KEY;
        public const string KEY_HASH = DBSchema.CONTACT_KEY_HASH_ID;

        public long ID { get; set; }
        public int HashType { get; set; }
        public string Key { get; set; }
        public long HashID { get; set; }
        public long ContactID { get; set; }
        public int SendCount { get; set; }
        public long CreateDate { get; set; }
        public ContactPQKey PQKey { get; set; }

        public ContactKey(long id, int hashType, string key, long hashId, long contactId, int sendCount, long createDate = 0)
        {
            ID = id;
            HashType = hashType;
            Key = key;
            HashID = hashId;
            ContactID = contactId;
            SendCount = sendCount;
            CreateDate = createDate;
        }

        public ContactKey(ContactPQKey pqKey, string key, long contactId)
        {
            PQKey = pqKey;
            HashType = (int)MqttMessage.HashType.TALLERA_PQ;
            Key = key;
            HashID = pqKey.PQKeyVersion;
            ContactID = contactId;
        }

        public int GetHashType()
        {
            return HashType;
        }

        // the message key of a post-quantum key, derived for one message
        public void GenerateKey(string hashContentKey)
        {
            if (PQKey != null)
            {
                Key = SecureUtil.DeriveAesKeyHKDF(PQKey.EcdhSecret, PQKey.KemSecret, hashContentKey);
            }
        }
    }
}
