// Stands in for GiphyDotNet.Model.Parameters.SearchParameter (GiphyDotNet, which can't be had here).
namespace GiphyDotNet.Model.Parameters
{
    public class SearchParameter
    {
        public string Query { get; set; }

        public int Offset { get; set; }

        public int Limit { get; set; }
    }
}
