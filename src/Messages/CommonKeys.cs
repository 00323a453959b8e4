/*
 * Only string constants live here: an encoding name and JSON field names, all in one flat class
 * with no logic. The prefixes split the keys into three groups: a result code key, the keys of an
 * encapsulated-key answer, and the keys of a generated-public-key answer.
 */
namespace LorraRex.Messages
{
    /// <summary>
    /// Keys of the post-quantum key answers (encaped key, generated public key) that SendMessageManager reads.
    /// </summary>
    internal class CommonKeys
    {
        /// <summary>
        /// An encoding name, not a JSON field like the keys below.
        /// </summary>
        public const string UTF_8 = "utf-8";
        /// <summary>
        /// The one key with no group prefix.
        /// </summary>
        public const string COMMON_ERR_CODE_KEY = "result";
        public const string ENCAPED_KEY_IS_CREATOR_KEY = "is_creator";
        public const string ENCAPED_KEY_CREATOR_CIPHER = "creator_cipher";
        public const string ENCAPED_KEY_ENCRYPTED_KEY_CREATOR = "encrypted_key_creator";
        public const string ENCAPED_KEY_CIPHER = "cipher";
        public const string ENCAPED_KEY_PUBLIC_KEY_ECDH = "public_key_ecdh";
        public const string ENCAPED_KEY_PQ_VERSION_CREATOR = "pq_version_creator";
        public const string ENCAPED_KEY_PQ_VERSION_RECEIVER = "pq_version_receiver";
        public const string PUBLIC_KEY_GENERATE_PQ_VERSION = "pq_version";
        public const string PUBLIC_KEY_GENERATE_KEM = "kem_public_key";
        public const string PUBLIC_KEY_GENERATE_ECDH = "ecdh_public_key";
    }
}
