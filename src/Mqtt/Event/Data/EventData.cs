/*
 * Pairs an untyped data payload with an MqttEvent.DispatchEventType value.
 */
namespace LorraRex.Mqtt.Event.Data
{
    class EventData
    {

        public object data { get; set; }

        private MqttEvent.DispatchEventType eventType;
        internal MqttEvent.DispatchEventType EventType { get => eventType; set => eventType = value; }
    }
}
