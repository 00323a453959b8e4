namespace LorraRex.Api.Net
{
    public static class RestConstants
    {
        // first letter of a bot account, left out of the name a request path carries
        public const string PATH_DEL_SYMBOL = "b";
    }
}
