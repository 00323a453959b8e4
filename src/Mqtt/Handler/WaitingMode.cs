namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Status of a saved reminder notification.
    /// </summary>
    internal enum WaitingMode
    {
        PENDING = 1
    }
}
