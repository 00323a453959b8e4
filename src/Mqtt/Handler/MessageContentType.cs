namespace LorraRex.Mqtt.Handler
{
    /// <summary>
    /// Content types that a received message names.
    /// </summary>
    internal class MessageContentType
    {
        public const string TEXT = "text";
        public const string LINEIMAGESTICKER = "line_image_sticker";
    }
}
