/*
 * Holds only string constants naming user profile JSON fields, used as lookup keys, so each value
 * must match the field name in the JSON exactly, case included.
 */
namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Keys of the user profile JSON (the UserProfile topic and the profile and contact answers).
    /// </summary>
    internal class LccConst
    {
        /// <summary>
        /// Same text as ApiContext.RES_RET and MnemonicList.RESULT, so a lookup with any of the
        /// three reads the same "result" field.
        /// </summary>
        public const string LHP_RESULT = "result";
        public const string LHP_RESULT_SECRETBASE = "secretBase";
        public const string LHP_RETURN_CODE = "returnCode";
        public const string LHP_COUNTRY_CODE = "countryCode";
        public const string LHP_USER_ID = "userId";
        public const string LHP_USER_ACCOUNTNAME = "accountName";
        public const string LHP_USER_DISPLAYNAME = "displayName";
        public const string LHP_USER_EDIT_DISPLAYNAME = "editDisplayName";
        public const string LHP_USER_PHOTOKEY = "photoKey";
        public const string LHP_USER_STATUSMESSAGE = "statusMessage";
        public const string LHP_USER_BUBBLECOLORINDEX = "bubbleColorIndex";
        public const string LHP_USER_PQVERSION = "pqVersion";
        public const string LHP_USER_PQKEYVERSION = "pqKeyVersion";
        public const string LHP_PROFILE_PKEYCREATEDATE = "pKeyCreateDate";
    }
}
