/*
 * Sets up a sticker and Giphy picker window and keeps its lists in step with stored data and
 * download events. The constructor loads sticker info, restores saved sticker and Giphy history
 * from settings, lays out the products and then either selects the requested product or switches
 * to browse mode and opens that product's download detail. Only after that does it set up
 * drag-and-drop, subscribe to the MQTT download event and attach the search debounce tick.
 * Dropping in the manage list saves the new product order and lays the products out again.
 * Download events refresh the image path of matching stickers on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using GiphyDotNet.Manager;
using GiphyDotNet.Model.Parameters;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System.Text.Json.Nodes;
using System.Threading;
using Org.BouncyCastle.Utilities.Collections;
using System.Windows.Media.Animation;
using WPF.ObneTia.ServiceProviders.UI;


namespace LorraRex.Views;

/// <summary>
///     StickerGiphyWindow.xaml 的互動邏輯
/// </summary>
public partial class StickerGiphyWindow
{
    private const int PAGE_GIF_COUNT = 60;

    private readonly List<string>       HasViewdList = [];
    private readonly StickerGiphyWindowViewModel viewModel;
    private object LastDownObject = null;

    private StickerData DetailStickerData = null;
    private int GiphyPage = 0;
    private String GiphySearchText = "";

    private Giphy giphy = new (ServerConstant.GIPHY_KEY);
    private string StickerInfo;
    private            ListViewDragDropManager<StickerData> DragMgr;
    private            CancellationTokenSource searchCts;
    /// <summary>
    /// Debounce interval of 0.3 seconds; its Tick handler is attached only at the end of the
    /// constructor.
    /// </summary>
    private     DispatcherTimer    searchDebounceTimer = new(){Interval = TimeSpan.FromSeconds(0.3)};

    public StickerGiphyWindow(string defaultProductId)
    {
        InitializeComponent();
        gridMain.MouseDown += Grid_MouseDown;

        viewModel         = new StickerGiphyWindowViewModel();
        DataContext       = viewModel;
        viewModel.SearchBarWidth = 232;
        viewModel.MyStickerList = new ObservableCollection<StickerData>();
        StickerInfo = DataManager.GetInstance().GetStickerInfo();
        // The sticker manager is asked to check once and the info is read again. If it is still
        // empty, the constructor returns here, so history, layout, drag-drop, the MQTT
        // subscription and the timer tick are never set up for this window.
        if (StickerInfo.Length == 0) {
            StickerManager.GetInstance().CheckStickerInfoAndKeywords();
            StickerInfo = DataManager.GetInstance().GetStickerInfo();
            if (StickerInfo.Length == 0) {
                viewModel.ShowNoHistoryText = true;
                return;
            }
        }

        // get the history
        String HistoryStr = DBManager.GetInstance().GetSetting(SettingKeys.StickerHistory);
        // Only settings longer than 10 characters are parsed, so a short value such as "[]" counts
        // as no history. The parse result is cast with "as", so JSON that is not an array passes
        // null on.
        if (HistoryStr != null && !HistoryStr.Equals("") && HistoryStr.Length>10)
        {
            JsonArray JsonHistory = JsonNode.Parse(HistoryStr) as JsonArray;
            DataManager.GetInstance().ResetStickerHistoryList(JsonHistory);
        }
        else
        {
            viewModel.ShowNoHistoryText = false;
        }

        // get the giphyHistory
        String GiphyHistoryStr = DBManager.GetInstance().GetSetting(SettingKeys.GiphyHistory);
        if (GiphyHistoryStr != null && !GiphyHistoryStr.Equals("") && GiphyHistoryStr.Length>10)
        {
            JsonArray JsonHistory = JsonNode.Parse(GiphyHistoryStr) as JsonArray;
            // Walks the array from last to first, so the last stored entry is added to the Giphy
            // history list first. A missing field becomes an empty string.
            for (int i = JsonHistory.Count - 1; i >= 0; i--)
            {
                JsonObject GiphyObject = JsonHistory[i] as JsonObject;

                var data = new GiphyData
                {
                    GiphyId = CommonUtil.GetStringFromJson(GiphyObject,"id",""),
                    Url = CommonUtil.GetStringFromJson(GiphyObject,"url",""),
                    Width = CommonUtil.GetStringFromJson(GiphyObject,"width",""),
                    Height = CommonUtil.GetStringFromJson(GiphyObject,"height","")
                };
                DataManager.GetInstance().AddGiphyHistoryList(data);
            }
        }

        // Layout runs before the lookup below, which reads MyProductList and DownloadProductList.
        LayoutProduct("");

        // check input product
        var products = DataManager.GetInstance().GetMyOrderList();
        // For the history product, the first item of ProductList is selected through a queued
        // BeginInvoke call rather than inline.
        if (defaultProductId.Equals(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID))
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                if (ProductList.Items.Count > 0)
                {
                    ProductList.SelectedItem = ProductList.Items[0];
                }
            });
        }
        else
        {
            // A product id that is in the user's order list makes the first matching MyProductList
            // entry current. Any other id is treated as a downloadable product.
            if (IsProductIdExists (defaultProductId,products))
            {
                // find product
                for (int i = 0; i < viewModel.MyProductList.Count; i++)
                {
                    if (viewModel.MyProductList[i].productId == defaultProductId)
                    {
                        viewModel.CurrentProduct = viewModel.MyProductList[i];
                        break;
                    }
                }
            }
            else
            {
                // Browse mode is switched on only if it is off. The current sticker version is
                // then recorded as the history version, and the new-sticker flags are refreshed.
                // After that, the first matching download entry becomes current and its detail is
                // shown.
                DispatcherUtil.Invoke(() =>
                {
                    if (!viewModel.BrowseMode)
                    {
                        viewModel.BrowseMode = true;
                        viewModel.ShowControlPage = false;
                        DataManager.GetInstance().SetHistoryLastVersion(DataManager.GetInstance().GetStickerLastVersion());
                        SetHasNewSticker();
                        viewModel.RefreshHasNew();
                    }
                    for (int i = 0; i < viewModel.DownloadProductList.Count; i++)
                    {
                        if (viewModel.DownloadProductList[i].productId == defaultProductId)
                        {
                            viewModel.CurrentDownload = viewModel.DownloadProductList[i];
                            ShowStickerDetail(viewModel.DownloadProductList[i]);
                            break;
                        }
                    }
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (ProductList.Items.Count > 0)
                        {
                            ProductList.SelectedItem = ProductList.Items[0];
                        }
                    });
                });
            }
        }
   
        // Runs on every path that gets this far, so in the browse branch SetHasNewSticker is
        // called a second time.
        SetHasNewSticker();
        InitDragDropManager();
        MqttEvent.GetInstance().OnStickerDownloaded += mqttManager_OnStickerDownloaded;
        searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
    }

    private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // DragMove is only attempted for the left button. Any exception it throws, such as
            // when the button is no longer pressed, is logged at debug level instead of closing
            // the window.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
        catch (Exception exception)
        {
            LogUtil.GetInstance().Debug(typeof(LoginWindow), exception.StackTrace);
        }
    }

    private void InitDragDropManager()
    {
        DragMgr = new ListViewDragDropManager<StickerData>(ManageList);
        
        DragMgr.ListView = this.ManageList;

        DragMgr.ShowDragAdorner     = true;
        DragMgr.DragAdornerOpacity = 0.5;

        ManageList.DragEnter += OnListViewDragEnter;
        ManageList.Drop   += OnListViewDrop;
    }

    private void OnListViewDragEnter(Object sender, DragEventArgs e)
    {
        // Every drag over the list shows the Move effect, whatever data is being dragged.
        e.Effects = DragDropEffects.Move;
    }

    private void OnListViewDrop(object sender, DragEventArgs e)
    {
        // The order saved is the current order of StickerManageList, by product id. The products
        // are then laid out again with the history product id.
        LastDownObject = null;
        JsonArray folderList = new JsonArray();
        foreach (StickerData data in viewModel.StickerManageList)
        {
            folderList.Add(data.productId);
        }
        DataManager.GetInstance().SetMyOrderList(folderList);
        LayoutProduct(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID);
    }

    private void mqttManager_OnStickerDownloaded(string productId, string stickerId)
    {
        // refresh the panel
            if (viewModel.MyProductList != null)
            {
                // Only the first sticker whose product and sticker ids both match is updated.
                // MyStickerList is searched separately below.
                for (int j = 0; j < viewModel.MyProductList.Count; j++)
                {
                    StickerData data = viewModel.MyProductList[j];
                    if (data.productId.Equals(productId) && data.stickerId.Equals(stickerId))
                    {
                        DispatcherUtil.BeginInvoke((() =>
                        {
                            // The path is cleared before the real one is set, so a property that
                            // only notifies on change still notifies when the file path is the
                            // same as before. For product "p1" and sticker "s2", the path becomes
                            // the folder followed by "/p1/s2.png".
                            data.StickerPath = "";
                            data.StickerPath = DataManager.GetInstance().GetFolder() + "/" + productId + "/" + stickerId + ".png";
                            
                        }));
                        break;
                    }
                }
            }
            if (viewModel.MyStickerList != null)
            {
                for (int j = 0; j < viewModel.MyStickerList.Count; j++)
                {
                    StickerData data = viewModel.MyStickerList[j];
                    if (data.productId.Equals(productId) && data.stickerId.Equals(stickerId))
                    {
                        // This is the same refresh as above, for the first matching entry in
                        // MyStickerList, and it is also queued on the dispatcher.
                        DispatcherUtil.BeginInvoke((() =>
                        {
                            data.StickerPath = "";
                            data.StickerPath = DataManager.GetInstance().GetFolder() + "/" + productId + "/" + stickerId + ".png";
                        }));
                        break;
                    }
                }
            }
    }
}
