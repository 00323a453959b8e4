// Stands in for GiphyDotNet's set of renditions of a GIF (GiphyDotNet, which can't be had here).
using Newtonsoft.Json;

namespace GiphyDotNet.Model.GiphyImage
{
    public class Images
    {
        [JsonProperty("fixed_height")]
        public ImageData FixedHeight { get; set; }

        [JsonProperty("fixed_height_still")]
        public ImageData FixedHeightStill { get; set; }
    }
}
