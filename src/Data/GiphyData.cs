namespace LorraRex.Data
{
    // GIF(検索結果と履歴)の一件
    public class GiphyData
    {
        public string GiphyId { get; set; } = "";
        public string Url { get; set; } = "";
        public string Width { get; set; } = "";
        public string Height { get; set; } = "";
    }
}
