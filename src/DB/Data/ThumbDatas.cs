/*
 * Groups an image's original and thumbnail paths, photo key and type. The constructor starts
 * PhotoKey as empty text while the paths stay null.
 */
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    public class ThumbDatas
    {
        public ThumbDatas()
        {
            PhotoKey = "";
        }
        //原始路徑
        public string OriImgPath { get; set; }
        //縮圖路徑
        public string CompressImgPath { get; set; }
        //照片Key
        public string PhotoKey { get; set; }
        //照片類型
        public int ThumbType { get; set; }
    }
}
