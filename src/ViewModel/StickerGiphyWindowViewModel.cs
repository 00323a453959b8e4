/*
 * Holds the bindable state of the sticker and GIF picker: product, sticker and GIF lists, the
 * current selections, mode and empty-state flags, search text, layout numbers, and preview,
 * tooltip and detail-panel values. The only behaviour is a link to the chat's view model, set by
 * SetMainChatViewModel, used by RefreshHasNew and dropped by Dispose.
 */
using System.Collections.ObjectModel;
using System.Windows;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The sticker and GIF picker: my stickers, the store, the history, the GIF search, the preview and the
    /// product detail; a picked sticker or GIF goes to the chat the window was opened from.
    /// </summary>
    public class StickerGiphyWindowViewModel : BindableBase
    {
        /// <summary>
        /// StickerOrGif stores a member's name as a string from ToString, so renaming a member
        /// changes the text that comparisons against StickerOrGif see.
        /// </summary>
        public enum StickerType
        {
            sticker,
            gif,
            custom,
        }

        private ObservableCollection<StickerData> myProductList = new ObservableCollection<StickerData>();
        private ObservableCollection<StickerData> downloadProductList = new ObservableCollection<StickerData>();
        private ObservableCollection<StickerData> stickerManageList = new ObservableCollection<StickerData>();
        private ObservableCollection<StickerData> stickerCustomList = new ObservableCollection<StickerData>();
        private ObservableCollection<StickerData> myStickerList = new ObservableCollection<StickerData>();
        private ObservableCollection<StickerData> detailStickerList = new ObservableCollection<StickerData>();
        /// <summary>
        /// Unlike the sticker lists, the GIF list starts as null, so bindings and code that read it
        /// must handle a list that is not yet set.
        /// </summary>
        private ObservableCollection<GiphyData> myGifList = null;
        /// <summary>
        /// Each current selection is null until something is picked, and a null here means nothing
        /// is selected.
        /// </summary>
        private StickerData currentProduct = null;
        private StickerData currentDownload = null;
        private StickerData currentSticker = null;
        private StickerData currentStickerCustom = null;
        private GiphyData currentGiphy = null;
        /// <summary>
        /// The picker opens on the sticker tab, because the starting value is the name of
        /// StickerType.sticker.
        /// </summary>
        private string stickerOrGif = StickerType.sticker.ToString();
        /// <summary>
        /// BrowseMode and DownloadMode are separate flags. No code here keeps them from both being
        /// true.
        /// </summary>
        private bool browseMode = false;
        private bool downloadMode = false;
        private bool showControlPage = false;
        /// <summary>
        /// These flags only drive what the view shows, and nothing here sets them from the list
        /// contents. For example, ShowNoHistoryText stays false on an empty history until code sets
        /// it.
        /// </summary>
        private bool showNoHistoryText = false;
        private bool showNoGifHistoryText = false;
        private bool showGifNotFound = false;
        private bool showStickerNotFound = false;
        private bool isSearchingGif = false;
        private bool hasNewSticker = false;
        private string searchText = "";
        private string searchGifText = "";
        /// <summary>
        /// These layout numbers start at zero and are set from outside. EmptyGifItemCount is a
        /// count the view reads, and nothing here derives it from MyGifList.
        /// </summary>
        private int searchBarWidth = 0;
        private int myGridLeftMargin = 0;
        private int emptyGifItemCount = 0;
        /// <summary>
        /// Preview paths start empty. Both preview margins start as a default Thickness, which is
        /// zero on every side.
        /// </summary>
        private string previewSticker = "";
        private string previewGifSticker = "";
        private Thickness previewMargin = new Thickness();
        private Thickness previewBorderMargin = new Thickness();
        private bool toolTipPosition = false;
        private bool showToolTip = false;
        private string stickerToolTip = "";
        /// <summary>
        /// The detail panel's values are kept apart from CurrentProduct. Choosing a product does
        /// not fill them here.
        /// </summary>
        private bool detailShow = false;
        private bool detailIsDownloaded = false;
        private bool detailCanDelete = false;
        private string detailStickerTitle = "";
        private string detailStickerDesc = "";
        private string detailStickerPath = "";
        private string detailStickerGifImage = "";

        /// <summary>
        /// This is a public property with a lower-case name and a private setter. It is null until
        /// SetMainChatViewModel runs and null again after Dispose.
        /// </summary>
        public MainChatViewModel mainChatViewModel { get; private set; }

        public ObservableCollection<StickerData> MyProductList { get => myProductList; set => SetProperty(ref myProductList, value); }

        public ObservableCollection<StickerData> DownloadProductList { get => downloadProductList; set => SetProperty(ref downloadProductList, value); }

        public ObservableCollection<StickerData> StickerManageList { get => stickerManageList; set => SetProperty(ref stickerManageList, value); }

        public ObservableCollection<StickerData> StickerCustomList { get => stickerCustomList; set => SetProperty(ref stickerCustomList, value); }

        public ObservableCollection<StickerData> MyStickerList { get => myStickerList; set => SetProperty(ref myStickerList, value); }

        public ObservableCollection<StickerData> DetailStickerList { get => detailStickerList; set => SetProperty(ref detailStickerList, value); }

        public ObservableCollection<GiphyData> MyGifList { get => myGifList; set => SetProperty(ref myGifList, value); }

        public StickerData CurrentProduct { get => currentProduct; set => SetProperty(ref currentProduct, value); }

        public StickerData CurrentDownload { get => currentDownload; set => SetProperty(ref currentDownload, value); }

        public StickerData CurrentSticker { get => currentSticker; set => SetProperty(ref currentSticker, value); }

        public StickerData CurrentStickerCustom { get => currentStickerCustom; set => SetProperty(ref currentStickerCustom, value); }

        public GiphyData CurrentGiphy { get => currentGiphy; set => SetProperty(ref currentGiphy, value); }

        public string StickerOrGif { get => stickerOrGif; set => SetProperty(ref stickerOrGif, value); }

        public bool BrowseMode { get => browseMode; set => SetProperty(ref browseMode, value); }

        public bool DownloadMode { get => downloadMode; set => SetProperty(ref downloadMode, value); }

        public bool ShowControlPage { get => showControlPage; set => SetProperty(ref showControlPage, value); }

        public bool ShowNoHistoryText { get => showNoHistoryText; set => SetProperty(ref showNoHistoryText, value); }

        public bool ShowNoGifHistoryText { get => showNoGifHistoryText; set => SetProperty(ref showNoGifHistoryText, value); }

        public bool ShowGifNotFound { get => showGifNotFound; set => SetProperty(ref showGifNotFound, value); }

        public bool ShowStickerNotFound { get => showStickerNotFound; set => SetProperty(ref showStickerNotFound, value); }

        public bool IsSearchingGif { get => isSearchingGif; set => SetProperty(ref isSearchingGif, value); }

        public bool HasNewSticker { get => hasNewSticker; set => SetProperty(ref hasNewSticker, value); }

        public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }

        public string SearchGifText { get => searchGifText; set => SetProperty(ref searchGifText, value); }

        public int SearchBarWidth { get => searchBarWidth; set => SetProperty(ref searchBarWidth, value); }

        public int MyGridLeftMargin { get => myGridLeftMargin; set => SetProperty(ref myGridLeftMargin, value); }

        public int EmptyGifItemCount { get => emptyGifItemCount; set => SetProperty(ref emptyGifItemCount, value); }

        public string PreviewSticker { get => previewSticker; set => SetProperty(ref previewSticker, value); }

        public string PreviewGifSticker { get => previewGifSticker; set => SetProperty(ref previewGifSticker, value); }

        public Thickness PreviewMargin { get => previewMargin; set => SetProperty(ref previewMargin, value); }

        public Thickness PreviewBorderMargin { get => previewBorderMargin; set => SetProperty(ref previewBorderMargin, value); }

        public bool ToolTipPosition { get => toolTipPosition; set => SetProperty(ref toolTipPosition, value); }

        public bool ShowToolTip { get => showToolTip; set => SetProperty(ref showToolTip, value); }

        public string StickerToolTip { get => stickerToolTip; set => SetProperty(ref stickerToolTip, value); }

        public bool DetailShow { get => detailShow; set => SetProperty(ref detailShow, value); }

        public bool DetailIsDownloaded { get => detailIsDownloaded; set => SetProperty(ref detailIsDownloaded, value); }

        public bool DetailCanDelete { get => detailCanDelete; set => SetProperty(ref detailCanDelete, value); }

        public string DetailStickerTitle { get => detailStickerTitle; set => SetProperty(ref detailStickerTitle, value); }

        public string DetailStickerDesc { get => detailStickerDesc; set => SetProperty(ref detailStickerDesc, value); }

        public string DetailStickerPath { get => detailStickerPath; set => SetProperty(ref detailStickerPath, value); }

        public string DetailStickerGifImage { get => detailStickerGifImage; set => SetProperty(ref detailStickerGifImage, value); }

        public void SetMainChatViewModel(MainChatViewModel viewModel)
        {
            // The link is replaced, not added to, so a second call points the window at the new
            // chat.
            mainChatViewModel = viewModel;
        }

        /// <summary>
        /// Tells the chat to recheck its new-sticker mark.
        /// </summary>
        public void RefreshHasNew()
        {
            // The null-conditional call means that, before a chat is linked or after Dispose, the
            // refresh does nothing and raises no error.
            mainChatViewModel?.RefreshHasNew();
        }

        public void Dispose()
        {
            // Dispose only unlinks the chat. The lists and flags keep their contents.
            mainChatViewModel = null;
        }
    }
}
