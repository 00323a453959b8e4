/*
 * Abstract contract for MQTT handlers: process one topic and its message.
 */
namespace LorraRex.Mqtt.Handler
{
    abstract class MqttHandler
    {
        public abstract void HandleMessage(string topic, string message);
    }
}
