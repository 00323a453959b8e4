// Stands in for GiphyDotNet.Manager.Giphy (GiphyDotNet, the GIF search client), which can't be had here.
// Searches GIFs over HTTP; the API's base address comes from the setting GiphyApiUrl.
using System.Net.Http;
using GiphyDotNet.Model.Parameters;
using GiphyDotNet.Model.Results;
using Newtonsoft.Json;

namespace GiphyDotNet.Manager
{
    public class Giphy
    {
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly string apiKey;

        public Giphy(string apiKey)
        {
            this.apiKey = apiKey;
        }

        public async Task<GiphySearchResult> GifSearch(SearchParameter searchParameter)
        {
            string url = LorraRex.Properties.Settings.Default.GiphyApiUrl + "gifs/search"
                + "?api_key=" + Uri.EscapeDataString(apiKey ?? "")
                + "&q=" + Uri.EscapeDataString(searchParameter.Query ?? "")
                + "&offset=" + searchParameter.Offset
                + "&limit=" + searchParameter.Limit;
            using (HttpResponseMessage response = await httpClient.GetAsync(url).ConfigureAwait(false))
            {
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                GiphySearchResult result = JsonConvert.DeserializeObject<GiphySearchResult>(json) ?? new GiphySearchResult();
                if (result.Meta == null)
                {
                    result.Meta = new Model.GiphyImage.Meta { Status = (int)response.StatusCode };
                }
                return result;
            }
        }
    }
}
