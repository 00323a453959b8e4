/*
 * Describes one sticker for the sticker panel: plain metadata properties plus four bindable ones
 * (StickerPath, IsDownloaded, IsNew, StickerGifImage) that raise PropertyChanged only when the new
 * value differs from the stored one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorraRex.DB.Data
{
    public class StickerData : INotifyPropertyChanged
    {
        // the product id of the "recently used" pseudo-product the sticker panel shows first
        public const string HISTORY_PRODUCT_ID = "history";

        public string Tooltip { get; set; } = "";
        public int stickerType { get; set; } = 0;
        private string stickerPath;
        /// <summary>
        /// Both flags start false, so setting either to false on a new instance raises no
        /// notification.
        /// </summary>
        private bool isDownloaded;
        private bool isNew;
        /// <summary>
        /// Starts empty rather than null, so assigning "" to a new instance raises no notification.
        /// </summary>
        private string stickerGifImage = "";

        public StickerData()
        {
            this.isMineSticker = false;
        }

        /// <summary>
        /// These metadata properties are plain auto-properties, so changing them raises no
        /// PropertyChanged.
        /// </summary>
        public string stickerId { get; set; }
        public string productId { get; set; }
        public string name { get; set; }
        public string title { get; set; }
        public string desc { get; set; }
        public string author { get; set; }
        public long version { get; set; }
        public bool isMineSticker { get; set; }

        /// <summary>
        /// The string passed to NotifyPropertyChanged must match the property name exactly, or
        /// listeners bound to StickerPath will not refresh; the same holds for the three properties
        /// below.
        /// </summary>
        public string StickerPath
        {
            get => stickerPath;
            set
            {
                if(stickerPath != value)
                {
                    stickerPath = value;
                    NotifyPropertyChanged("StickerPath");
                }
            }
        }

        public bool IsDownloaded
        {
            get => isDownloaded;
            set
            {
                if (isDownloaded != value)
                {
                    isDownloaded = value;
                    this.NotifyPropertyChanged("IsDownloaded");
                }
            }
        }
        public bool IsNew
        {
            get => isNew;
            set
            {
                if (isNew != value)
                {
                    isNew = value;
                    this.NotifyPropertyChanged("IsNew");
                }
            }
        }
        public string StickerGifImage
        {
            get => stickerGifImage;
            set
            {
                if (stickerGifImage != value)
                {
                    stickerGifImage = value;
                    NotifyPropertyChanged("StickerGifImage");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers the null-conditional call does nothing, so setting properties before
        /// any binding raises nothing.
        /// </summary>
        protected void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        protected void NotifyPropertyChanged(string propName, int reserved)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
