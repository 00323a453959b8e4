using System.Text.Json.Nodes;
using LorraRex.Mqtt;
using Xunit;

namespace LorraRex.Tests
{
    // Images the chat keeps as they arrive
    public class ReceivedImageTests
    {
        // A received image is kept with its server keys and empty local paths; one without a thumb key (or image key)
        // is kept too, under the path it came with (the handler of received images and album items stores this)
        [Fact]
        public void A_received_image_is_kept_with_or_without_its_keys()
        {
            JsonObject kept = JsonNode.Parse(MqttMessage.CreateLocalImageMessage(new JsonObject { ["thumbURL"] = "t1", ["url"] = "u1" })) as JsonObject;
            Assert.Equal("t1", kept[MessageKeyConstant.IMAGE_THUMB_KEY].ToString());
            Assert.Equal("", kept[MessageKeyConstant.IMAGE_THUMB_PATH].ToString());
            Assert.Equal("", kept[MessageKeyConstant.IMAGE_PATH].ToString());

            JsonObject keyless = JsonNode.Parse(MqttMessage.CreateLocalImageMessage(new JsonObject { ["path"] = "p1" })) as JsonObject;
            Assert.Equal("", keyless[MessageKeyConstant.IMAGE_THUMB_PATH].ToString());
            Assert.Equal("p1", keyless[MessageKeyConstant.IMAGE_PATH].ToString());
        }
    }
}
