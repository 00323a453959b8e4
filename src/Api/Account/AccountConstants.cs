namespace LorraRex.Api.Account
{
    // Keys and status codes of the account requests
    public static class AccountConstants
    {
        // request keys (AccountManager.KeepAndDeletedMessages)
        public const string RES_USER_ID = "userId";
        public const string RES_USER_LIST = "userList";
        public const string PRM_USER_NAME = "userName";
        public const string PRM_USER_TYPE = "userType";
        public const string PRM_TARGET_USERS = "targetUsers";
        public const string PRM_ILLEGAL_DESC = "description";
        public const string PRM_ILLEGAL_ATTACH = "attach";

        // key of the uploaded object in the fields of a presigned link
        public const string KEYS = "key";

        // "status" of a response
        public enum Result
        {
            SUCCESS = 1,
            CUS_BAN = 311
        }

        // "status" of a note response
        public enum Note
        {
            NOT_FOUND = 404
        }
    }
}
