// Stands in for GiphyDotNet's GIF entry of a search result (GiphyDotNet, which can't be had here).
using Newtonsoft.Json;

namespace GiphyDotNet.Model.GiphyImage
{
    public class Data
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("images")]
        public Images Images { get; set; }
    }
}
