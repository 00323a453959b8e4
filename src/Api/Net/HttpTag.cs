namespace LorraRex.Api.Net
{
    // Log prefixes of the responses the account requests log
    public static class HttpTag
    {
        public const string RSP = "[RSP] ";
        public const string RSP1 = "[RSP1] ";
        public const string RSP2 = "[RSP2] ";
        public const string RSP3 = "[RSP3] ";
        public const string RSP4 = "[RSP4] ";
        public const string RSP5 = "[RSP5] ";
        public const string RSP6 = "[RSP6] ";
    }
}
