// Stands in for GiphyDotNet's one rendition of a GIF (GiphyDotNet, which can't be had here).
using Newtonsoft.Json;

namespace GiphyDotNet.Model.GiphyImage
{
    public class ImageData
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("width")]
        public string Width { get; set; }

        [JsonProperty("height")]
        public string Height { get; set; }

        [JsonProperty("size")]
        public string Size { get; set; }
    }
}
