namespace LorraRex.Api.Account.Data
{
    // Result codes of the contact and group requests of AccountManager
    static class ErrorCode
    {
        public const int RESULT_OK = (int)AccountConstants.Result.SUCCESS;
        public const int RESULT_INVALID_CHATROOM_MEMBER = 5;
        public const int RESULT_NO_PERMISSION_TO_KICK_OUT_USER = 6;
    }
}
