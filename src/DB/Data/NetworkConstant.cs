using LorraRex.Mqtt;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// Message types as the message table stores them (DBSchema.MessageType, else MqttMessage.MessageType), a message's failed status, and the
    /// results an image download fails with.
    /// </summary>
    public static class NetworkConstant
    {
        public const int MESSAGE_TYPE_TEXT = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_MSG;
        public const int MESSAGE_TYPE_IMAGE = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE;
        public const int MESSAGE_TYPE_GALLERY = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM;
        public const int MESSAGE_TYPE_FILE = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_FILE;
        public const int MESSAGE_TYPE_GIF = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_GIF;
        public const int MESSAGE_TYPE_MEDIA_FILE = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO;
        public const int MESSAGE_TYPE_STICKER = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_STICKER;
        public const int MESSAGE_TYPE_CONTACT_INFO = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_CONTACT_INFO;
        public const int MESSAGE_TYPE_VOICE_CALL_LOG = (int)MqttMessage.MessageType.VOICE_CALL_REQ;
        public const int MESSAGE_TYPE_VIDEO_CALL_LOG = (int)MqttMessage.MessageType.VIDEO_CALL_REQ;
        public const int MESSAGE_TYPE_CALL_JOIN_LOG = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_CALL;
        public const int MESSAGE_TYPE_NOTE_LOG = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_CREATE_NOTE;
        public const int MESSAGE_TYPE_NOTE_USER_INVITE_LOG = (int)MqttMessage.MessageType.ADD_ALBUM_PHOTO;
        public const int MESSAGE_TYPE_NOTE_USER_JOIN_LOG = (int)MqttMessage.MessageType.DELETE_ALBUM_PHOTO;
        public const int MESSAGE_TYPE_NOTE_USER_LEAVE_LOG = (int)MqttMessage.MessageType.DELETE_ALBUM;
        public const int MESSAGE_TYPE_NOTE_USER_KICKOUT_LOG = (int)MqttMessage.MessageType.CHANGE_ALBUM_NAME;
        public const int MESSAGE_TYPE_NOTE_CHANGE_ALBUM_LOG = (int)MqttMessage.MessageType.CHANGE_ALBUM_COVER;

        // the note type of a note log that created the note
        public const string VALUE_NOTE_TYPE_CREATE = "create";

        // the status of a message whose sending failed
        public const int MESSAGE_DELIVERY_SENDING_FAIL = 404;

        // HResult of an image whose format cannot be read (NotSupportedException), and of a WebP image with no decoder
        public const int ERR_FORMAT = unchecked((int)0x80131515);
        public const int ERR_FORMAT_WEBP = unchecked((int)0x88982F50);
    }
}
