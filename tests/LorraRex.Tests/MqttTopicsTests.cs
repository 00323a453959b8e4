/*
 * Checks how MqttTopics.HandleTopic classifies broker topic strings, and which topics
 * MqttManager.GetTopics builds for a user and their groups. The second test sorts the generated
 * topics back through HandleTopic, so both tests rest on the same classifier.
 */
using LorraRex.Mqtt;
using Xunit;

namespace LorraRex.Tests
{
    public class MqttTopicsTests
    {
        /// <summary>
        /// Each row pairs a topic with the name of the TopicType it should map to. Both the prefix
        /// (user, chatroom, anonymous, sys) and the last segment count, as "other/7/MessageBox"
        /// shows by falling to UnKnown.
        /// </summary>
        [Theory]
        [InlineData("user/7/MessageBox", nameof(MqttTopics.TopicType.MessageBox))]
        [InlineData("chatroom/7/MessageBox", nameof(MqttTopics.TopicType.GroupMessagebox))]
        [InlineData("anonymous/7/MessageBox", nameof(MqttTopics.TopicType.Anonymous))]
        [InlineData("user/7/SecureMessageBox", nameof(MqttTopics.TopicType.SecureMessageBox))]
        [InlineData("sys/Announce", nameof(MqttTopics.TopicType.Announce))]
        [InlineData("chatroom/7/Announce", nameof(MqttTopics.TopicType.GroupAnnounce))]
        [InlineData("sys/RemoteControl", nameof(MqttTopics.TopicType.SysRemoteControl))]
        [InlineData("user/7/RemoteControl", nameof(MqttTopics.TopicType.RemoteControl))]
        [InlineData("userNotify_7", nameof(MqttTopics.TopicType.UserNotify))]
        [InlineData("other/7/MessageBox", nameof(MqttTopics.TopicType.UnKnown))]
        public void HandleTopic_tells_each_broker_topic_apart(string topic, string expected)
        {
            Assert.Equal(Enum.Parse<MqttTopics.TopicType>(expected), MqttTopics.HandleTopic(topic));
        }

        // MqttManager.GetTopics: what the broker client subscribes to on connecting; each group of the user adds the
        // topics MqttMainHandler routes to the member list and announce handlers
        [Fact]
        public void The_broker_topics_take_in_each_group_of_the_user()
        {
            List<string> topics = MqttManager.GetTopics("ann", new long[] { 7, 8 });

            Assert.Contains("user/ann/MessageBox", topics);
            foreach (long id in new long[] { 7, 8 })
            {
                // Assert.Equal on sequences also checks order, so each group's chatroom topics
                // must come out exactly as title, member list, announce.
                Assert.Equal(new[] { MqttTopics.TopicType.GroupTitle, MqttTopics.TopicType.GroupMemberList, MqttTopics.TopicType.GroupAnnounce },
                    topics.Where(topic => topic.StartsWith("chatroom/" + id + "/")).Select(MqttTopics.HandleTopic));
            }
        }
    }
}
