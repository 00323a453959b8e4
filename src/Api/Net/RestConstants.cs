namespace LorraRex.Api.Net
{
    public static class RestConstants
    {
        // mark of an official account's name (DBManager.OFFICIAL_ACCOUNT_PREFIX), left out of the name a request carries
        public const string PATH_DEL_SYMBOL = "@";
    }
}
