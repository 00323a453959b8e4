namespace LorraRex
{
    /// <summary>Which side started a one-to-one call (RtcCallWindow).</summary>
    public static class Call
    {
        public enum CallDirection
        {
            OUTGOING,
            INCOMING,
        }
    }
}
