/*
 * Holds a link preview made of its URL, title, description, image URL and update time. All five
 * are filled positionally by the constructor, and ToString renders them for logging.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    public class UrlLinkData
    {
        /// <summary>
        /// The four string arguments map onto the Preview properties in order, so swapping two of
        /// them still compiles but stores the values under the wrong names.
        /// </summary>
        public UrlLinkData(string urlLink, string urlTitle, string urlDes, string imageUrl, long updateTime)
        {
            this.PreviewUrl = urlLink;
            this.PreviewTitle = urlTitle;
            this.PreviewDesc = urlDes;
            this.PreviewImgUrl = imageUrl;
            this.PreviewUpdateTime = updateTime;
        }

        public string PreviewUrl { get; set; }
        public string PreviewTitle { get; set; }
        public string PreviewDesc { get; set; }
        public string PreviewImgUrl { get; set; }
        public long PreviewUpdateTime { get; set; }

        public override string ToString()
        {
            return "[PreviewUrl:" + PreviewUrl + ", PreviewTitle:" + PreviewTitle + ", PreviewDesc:" + PreviewDesc + ", PreviewImgUrl:" + PreviewImgUrl + ", PreviewUpdateTime:" + PreviewUpdateTime.ToString() + "]";
        }

    }
}
