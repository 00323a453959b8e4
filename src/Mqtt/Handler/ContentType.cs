namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// The content type an edited message is saved with.
    /// </summary>
    internal enum ContentType
    {
        Text = 0,
        Markdown = 1
    }
}
