/*
 * Plain property holders for key sync data: per-user and per-group key sets, private key strings
 * and a pq_version number, plus a key and hash pair type and a DefaultData subtype with start and
 * end times.
 */
namespace LorraRex.Api.Account.Data
{
    class SyncKeyDatas
    {
        public UserSyncKeyData[] user { get; set; }
        public GroupSyncKeyData[] group { get; set; }
        public string pri_key { get; set; }
        public long pq_version { get; set; }
        public string ecdh_pri_key { get; set; }
        public string kem_pri_key { get; set; }
    }

    class SyncKey
    {
        // scene and e2e id of a key row saved from a sync (DBManager.SaveDecodeKeys)
        public enum SCENE { SHARE_CONTACT = 0 }
        /// <summary>
        /// Each of these enums defines only a zero member.
        /// </summary>
        public enum E2E_ID { NONE = 0 }

        public string key { get; set; }
        public long hash_id { get; set; }
    }

    class UMData : DefaultData
    {
        public long um_start_time { get; set; }
        public long um_end_time { get; set; }
    }

    class UserSyncKeyData
    {
        /// <summary>
        /// Encode and decode keys are kept in separate arrays, and either stays null until
        /// assigned.
        /// </summary>
        public SyncKey[] encode_keys { get; set; }
        public SyncKey[] decode_keys { get; set; }
        public string user_name { get; set; }
    }
}
