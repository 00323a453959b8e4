using LorraRex.Api.Constants;

namespace LorraRex.Api.Account.Data
{
    // Keys and values of the contact requests of AccountManager (profile by name, block, delete friend, display name)
    static class NetWord
    {
        // answer keys
        public const string RESULT_CODE = "resultCode";
        public const string DATA = "userInfoList";
        public const string USER_ID = "userId";

        // value of a contact in SetDisplayName's contacts
        public const string ATTRIBUTE_VALUE = "editDisplayName";

        public static class Value
        {
            // BlockOrUnBlock contactType
            public const string BLOCK_BOT_REASON = AccoutConstant.ChangeKindBots;
            public const string BLOCK_USER_REASON = AccoutConstant.ChangeKindMember;

            // SetDisplayName action removing the display names
            public const int DELETE = 2;
        }
    }
}
