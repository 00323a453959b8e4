/*
 * Names for two message types, whose values come from the database voice type and the MQTT
 * bot-message type.
 */
namespace LorraRex.Converter
{
    // MessageTemplateSelectorで見るメッセージの種別
    public class CommonEnum
    {
        public enum MessageType
        {
            SOUND = LorraRex.DB.DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE,
            COMMENT_BOT = LorraRex.Mqtt.MqttMessage.MessageType.BOT_MSG
        }
    }
}
