// Stands in for GiphyDotNet.Model.Results.GiphySearchResult (GiphyDotNet, which can't be had here).
// Read from the JSON the GIF search API answers.
using GiphyDotNet.Model.GiphyImage;
using Newtonsoft.Json;

namespace GiphyDotNet.Model.Results
{
    public class GiphySearchResult
    {
        [JsonProperty("data")]
        public Data[] Data { get; set; }

        [JsonProperty("meta")]
        public Meta Meta { get; set; }
    }
}
