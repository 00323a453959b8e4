// Stands in for GiphyDotNet's meta block of an answer (GiphyDotNet, which can't be had here).
using Newtonsoft.Json;

namespace GiphyDotNet.Model.GiphyImage
{
    public class Meta
    {
        [JsonProperty("status")]
        public int Status { get; set; }
    }
}
