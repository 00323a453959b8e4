namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Alarm state of a saved reminder notification.
    /// </summary>
    internal enum AlarmStatus
    {
        DISABLE = 0,
        ALARM = 1,
        IMPORTED = 2
    }
}
