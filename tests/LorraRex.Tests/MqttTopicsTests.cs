using LorraRex.Mqtt;
using Xunit;

namespace LorraRex.Tests
{
    public class MqttTopicsTests
    {
        [Theory]
        [InlineData("user/7/MessageBox", MqttTopics.TopicType.MessageBox)]
        [InlineData("chatroom/7/MessageBox", MqttTopics.TopicType.GroupMessagebox)]
        [InlineData("anonymous/7/MessageBox", MqttTopics.TopicType.Anonymous)]
        [InlineData("user/7/SecureMessageBox", MqttTopics.TopicType.SecureMessageBox)]
        [InlineData("sys/Announce", MqttTopics.TopicType.Announce)]
        [InlineData("chatroom/7/Announce", MqttTopics.TopicType.GroupAnnounce)]
        [InlineData("sys/RemoteControl", MqttTopics.TopicType.SysRemoteControl)]
        [InlineData("user/7/RemoteControl", MqttTopics.TopicType.RemoteControl)]
        [InlineData("userNotify_7", MqttTopics.TopicType.UserNotify)]
        [InlineData("other/7/MessageBox", MqttTopics.TopicType.UnKnown)]
        public void HandleTopic_tells_each_broker_topic_apart(string topic, object expected)
        {
            Assert.Equal((MqttTopics.TopicType)expected, MqttTopics.HandleTopic(topic));
        }
    }
}
