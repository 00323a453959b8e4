/*
 * Holds one GIF result or history item for binding. Only GifUrl raises a change notification,
 * through SetProperty, so a view updates when it is swapped between a link and "".
 */
namespace LorraRex.Data
{
    // GIF(検索結果と履歴)の一件
    public class GiphyData : LorraRex.Util.BindableBase
    {
        /// <summary>
        /// Backing field for GifUrl. It starts as "", the value that means nothing animated is
        /// shown.
        /// </summary>
        private string gifUrl = "";

        public string GiphyId { get; set; } = "";
        public string Url { get; set; } = "";
        public string Width { get; set; } = "";
        public string Height { get; set; } = "";
        public string Size { get; set; } = "";
        public string Title { get; set; } = "";
        public string ImageGifUrl { get; set; } = "";
        // 止まった一枚目の画像(見えない間に出す)
        public string LazyLoadGifUrl { get; set; } = "";
        // 見えている間だけ動くGIFのアドレス(見えなければ "")
        public string GifUrl { get => gifUrl; set => SetProperty(ref gifUrl, value); }
    }
}
