namespace LorraRex.Api.Net
{
    // Header names that carry the acting user's name (AccountManager.SpeakingAndStickers)
    public static class LetsCalendarProtocol
    {
        // beside "ac-rm-id", the room of the action
        public const string actionParamName = "ac-user-name";
        // as in AccountManager.SetUserSetting
        public const string userNameParamName = "x-zaldarex-userName";
    }
}
