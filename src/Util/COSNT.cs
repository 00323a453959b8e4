namespace LorraRex.Util
{
    internal static class COSNT
    {
        // accounts of a secret base start with this (ConstantUtil.SECRET_BASE_ACCOUNT); the account follows the 12th character
        public const string ChatInternalPrefix = "#secretbase_";
    }
}
