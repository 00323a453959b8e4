/*
 * Handles the sticker panel of the sticker window: it checks which sticker products the user owns,
 * fetches missing sticker PNGs and GIFs into the local data folder, decides whether the
 * new-sticker badge shows, and reacts to clicks and hovers. Owned products arrive as a JsonArray
 * of objects keyed by "id", while the stored order list holds bare ids, and GetHasNewStickerMine
 * and CheckMineStickerData walk the first while consulting the second. The hover handlers work out
 * where the enlarged preview sits inside MySList or CustomList and push the result into viewModel
 * properties, and mouse-leave clears them. AddToMyOrderList does its storage and server sync on
 * the thread pool and sends list changes back through DispatcherUtil.BeginInvoke.
 */
#pragma warning disable CA1416

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json.Nodes;
using LorraRex.DB.Data;
using Microsoft.Toolkit.Uwp.Notifications;
using LorraRex.Util;
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.ViewModel;
using System.Windows.Media;
using LorraRex.Model;
using LorraRex.Api.Account;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using System.Threading;

namespace LorraRex.Views
{
    /// <summary>
    /// StickerGiphyWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class StickerGiphyWindow : Window
    {
        /// <summary>
        /// Scans the owned-product array in order, comparing each entry's "id" with showproduct; it
        /// returns true at the first match and false when nothing matches or the array is empty.
        /// </summary>
        private bool IsStickerMine(string showproduct, JsonArray mineProducts)
        {
            bool result = false;
            for (int i = 0; i < mineProducts.Count; i++)
            {
                JsonObject jObj = mineProducts[i] as JsonObject;
                string productId = CommonUtil.GetStringFromJson(jObj, "id", "");
                if (productId.Equals(showproduct))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Fills StickerGifImage with a local GIF path, downloading the file first when it is
        /// absent. Entries named "image" or "animation" are skipped and keep their current GIF
        /// path. The path is &lt;folder&gt;\&lt;productId&gt;-&lt;stickerId&gt;.gif, so product 12
        /// sticker 3 gives ...\12-3.gif.
        /// </summary>
        private void HandleStickerGif(StickerData stickerData)
        {
            if (stickerData.name.Equals("image") || stickerData.name.Equals("animation"))
            {
                return;
            }
            string fileName = DataManager.GetInstance().GetFolder() + "\\" + stickerData.productId + "-" + stickerData.stickerId + ".gif";
            // An existing file is used at once, with no lock and no download.
            if (File.Exists(fileName))
            {
                stickerData.StickerGifImage = fileName;
            }
            else
            {
                // Locking the shared DataManager instance makes the check-then-add on the
                // pending-download set atomic among callers that lock the same object, so two
                // requests for one file start only one download.
                lock (DataManager.GetInstance())
                {
                    if (!DataManager.GetInstance().CheckDownlaodImage(fileName))
                    {
                        LogUtil.GetInstance().Debug(typeof(Message), "Stikcer Sync GIF:" + fileName);
                        string serverPath = string.Format(ServerConstant.GetStickerGifDomain(), stickerData.productId, stickerData.stickerId);
                        // The file is registered as pending before the download starts, and both
                        // the success and error callbacks remove it, so a failed download can be
                        // tried again on a later call.
                        DataManager.GetInstance().AddDownlaodImage(fileName);
                        FileManager api = new FileManager();
                        api.DownloadS3File(serverPath
                            , fileName, data =>
                            {
                                // The property is set through the dispatcher, while the pending
                                // entry is removed directly inside the callback.
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    stickerData.StickerGifImage = fileName;
                                }));
                                DataManager.GetInstance().RemoveDownlaodImage(fileName);

                            }, error => DataManager.GetInstance().RemoveDownlaodImage(fileName));
                    }
                }
            }
        }

        /// <summary>
        /// Stickerに新着があるかどうかをセットします
        /// </summary>
        private void SetHasNewSticker()
        {
            // The badge shows when GetHasNewStickerMine finds an unordered owned product with a
            // newer version, or when the catalogue's latest version is ahead of the history
            // version; for example, catalogue version 7 against history 5 sets it even with
            // nothing new among owned products.
            long StickerLastVersion = DataManager.GetInstance().GetStickerLastVersion();
            long HistoryLastVersion = DataManager.GetInstance().GetHistoryLastVersion();
            bool HasNewStickerMine = GetHasNewStickerMine();
            viewModel.HasNewSticker = HasNewStickerMine || StickerLastVersion > HistoryLastVersion;
        }

        /// <summary>
        /// Returns true at the first owned product whose id is not in the stored order and whose
        /// "version" is greater than the last viewed history version. Products already in the order
        /// are skipped whatever their version, and a missing version reads as 0, which counts as
        /// new only when the viewed version is negative.
        /// </summary>
        private bool GetHasNewStickerMine()
        {
            JsonArray Order = DataManager.GetInstance().GetStickerOrder();
            long HistoryLastViewedVersion = DataManager.GetInstance().GetHistoryLastViewedVersion();
            JsonArray mineProduct = CommonUtil.GetJArray(DataManager.GetInstance().GetStickerMine());
            for (int i = 0; i < mineProduct.Count; i++)
            {
                JsonObject itemObj = mineProduct[i] as JsonObject;
                string Id = CommonUtil.GetStringFromJson(itemObj, "id", "");
                if (CheckProductExists(Id, Order))
                {
                    continue;
                }
                long Version = CommonUtil.GetLongFromJson(itemObj, "version", 0);
                if (HistoryLastViewedVersion < Version)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the ToString() text of each order element with productId, so the order array is
        /// expected to hold plain id values; the scan stops at the first match.
        /// </summary>
        private bool CheckProductExists(string productId, JsonArray order)
        {
            bool ret = false;
            for (int i = 0; i < order.Count; i++)
            {
                if (order[i].ToString().Equals(productId))
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        private void DownloadMode_Click(object sender, RoutedEventArgs e)
        {
            // A button whose Uid is "2" turns download mode off, and any other Uid turns it on.
            viewModel.DownloadMode = (sender as Button).Uid == "2" ? false : true;
        }

        /// <summary>
        /// Finalizer that unhooks mqttManager_OnStickerDownloaded from the shared MqttEvent and
        /// then stops and drops the search debounce timer.
        /// </summary>
        ~StickerGiphyWindow()
        {
            MqttEvent.GetInstance().OnStickerDownloaded -= mqttManager_OnStickerDownloaded;

            if (searchDebounceTimer != null)
            {
                // Exceptions raised while stopping the timer are swallowed so that finalization
                // still completes.
                try
                {
                    searchDebounceTimer.Stop();
                    searchDebounceTimer.Tick -= SearchDebounceTimer_Tick;
                    searchDebounceTimer = null;
                }
                catch (Exception)
                {
                }
            }
        }

        private void Product_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not StickerData, such as a cleared selection, leaves the grid as
            // it is; otherwise the grid and the no-history text are cleared before LayoutSticker
            // fills the grid for the chosen product.
            if ((sender as ListView).SelectedItem is StickerData select)
            {
                viewModel.MyStickerList.Clear();
                viewModel.ShowNoHistoryText = false;
                LayoutSticker(select.productId);
            }
        }

        /// <summary>
        /// Builds a preview StickerData for owned product id from its first sticker of type
        /// "image", with localized author, title and description. It returns null when the id is
        /// absent, when the product's productType is "2", when the product has no image sticker, or
        /// when building the entry throws. Only the first product with that id is examined, because
        /// the outer loop breaks after it.
        /// </summary>
        private StickerData CheckMineStickerData(string id, JsonArray mineProducts)
        {
            StickerData ret = null;
            for (int i = 0; i < mineProducts.Count; i++)
            {
                JsonObject jObj = mineProducts[i] as JsonObject;
                string productId = CommonUtil.GetStringFromJson(jObj, "id", "");
                if (productId.Equals(id))
                {
                    // Products of type "2" produce no entry: the break ends the search with ret
                    // still null.
                    if (CommonUtil.GetStringFromJson(jObj, "productType", "") == "2")
                    {
                        break;
                    }
                    long Version = CommonUtil.GetLongFromJson(jObj, "version", 0);
                    string Author = "";
                    string Title = "";
                    string Desc = "";
                    // The "vn" object maps language codes to text blocks. zh-CN and zh-TW read
                    // their own block, every other language reads the "vn" entry, and a missing
                    // block leaves all three strings empty.
                    JsonObject langList = jObj["vn"] as JsonObject;
                    if (langList != null)
                    {
                        switch (LanguageUtil.GetLanguage())
                        {
                            case "zh-CN":
                                if (langList["zh-CN"] != null)
                                {
                                    JsonObject langObj = langList["zh-CN"] as JsonObject;
                                    Author = CommonUtil.GetStringFromJson(langObj, "author", "");
                                    Title = CommonUtil.GetStringFromJson(langObj, "title", "");
                                    Desc = CommonUtil.GetStringFromJson(langObj, "desc", "");
                                }
                                break;
                            case "zh-TW":
                                if (langList["zh-TW"] != null)
                                {
                                    JsonObject langObj = langList["zh-TW"] as JsonObject;
                                    Author = CommonUtil.GetStringFromJson(langObj, "author", "");
                                    Title = CommonUtil.GetStringFromJson(langObj, "title", "");
                                    Desc = CommonUtil.GetStringFromJson(langObj, "desc", "");
                                }
                                break;
                            default:
                                if (langList["vn"] != null)
                                {
                                    JsonObject langObj = langList["vn"] as JsonObject;
                                    Author = CommonUtil.GetStringFromJson(langObj, "author", "");
                                    Title = CommonUtil.GetStringFromJson(langObj, "title", "");
                                    Desc = CommonUtil.GetStringFromJson(langObj, "desc", "");
                                }
                                break;
                        }
                    }

                    // Only the first "image" sticker is used: the break after the try stops the
                    // scan even when building the entry failed.
                    JsonArray stickerSet = CommonUtil.GetJArrayFromJson(jObj, "stickers");
                    for (int j = 0; j < stickerSet.Count; j++)
                    {
                        JsonObject stickerJObj = stickerSet[j] as JsonObject;
                        string type = CommonUtil.GetStringFromJson(stickerJObj, "type", "");
                        if (type.Equals("image"))
                        {
                            try
                            {
                                string stickerId = CommonUtil.GetStringFromJson(stickerJObj, "id", "");
                                string fileName = DataManager.GetInstance().GetFolder() + "\\" +
                                    productId + "-" + stickerId + ".png";
                                // A missing PNG is queued on DownloadStickerUtil, but the entry is
                                // still built with the local path and marked as downloaded.
                                if (!File.Exists(fileName))
                                {
                                    string serverPath = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                                    DownloadStickerUtil.GetInstance().Add(serverPath, fileName, productId, stickerId);
                                }

                                ret = new StickerData
                                {
                                    stickerId = stickerId,
                                    StickerPath = fileName,
                                    productId = productId,
                                    name = type,
                                    title = Title,
                                    desc = Desc,
                                    author = Author,
                                    version = Version,
                                    isMineSticker = true,
                                    IsDownloaded = true,
                                };
                            }
                            catch (Exception)
                            {
                            }
                            break;
                        }
                    }
                    break;
                }
            }
            return ret;
        }

        internal void SetMainChatViewModel(MainChatViewModel mainChatVW)
        {
            viewModel.SetMainChatViewModel(mainChatVW);
        }

        private void BtnPlus_Click(object sender, RoutedEventArgs e)
        {
            // Entering browse mode hides the control page and records the catalogue's current
            // version as the history version. This clears the catalogue half of the new-sticker
            // test before the badge is recomputed. A click while already browsing does nothing.
            if (!viewModel.BrowseMode)
            {
                viewModel.BrowseMode = true;
                viewModel.ShowControlPage = false;
                // This must run before SetHasNewSticker, or the badge would still be compared
                // against the old history version.
                DataManager.GetInstance().SetHistoryLastVersion(DataManager.GetInstance().GetStickerLastVersion());
                SetHasNewSticker();
                viewModel.RefreshHasNew();
            }
        }

        private void BackToSticker_Click(object sender, RoutedEventArgs e)
        {
            // Only leaves browse mode; the control page and badge state are left as they are.
            if (viewModel.BrowseMode)
            {
                viewModel.BrowseMode = false;
            }
        }

        /// <summary>
        /// Returns the laid-out width of keyWord in a default TextBlock's font at size 12 with a
        /// pixels-per-dip of 1. Image_MouseEnter uses it to decide whether the tooltip fits the
        /// preview box.
        /// </summary>
        private double MeasureString(string keyWord)
        {
            TextBlock textBlock = new TextBlock();
            FormattedText formattedText = new FormattedText(keyWord, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch), 12,
                Brushes.Black, new NumberSubstitution(), 1);
            return formattedText.Width;
        }

        /// <summary>
        /// Places the hover preview for a sticker in MySList. The box is 120 by 120 around an
        /// 80-wide sticker. With a tooltip it grows to 160 high, 40 of that for text, and it widens
        /// to 160 with a side margin of 40 when the text plus 16 of padding exceeds 120. The box is
        /// centred on the sticker, scaled by the list's zoom ratio, then clamped inside the list.
        /// </summary>
        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            StickerData item = (sender as Image)?.DataContext as StickerData;
            if (item != null)
            {
                int toolTipHeight = 0;
                int borderWidth = 120;
                int borderHeight = 120;
                int borderMarginLeft = 0;
                int stickerWidth = 80;
                if (item.Tooltip != "")
                {
                    viewModel.StickerToolTip = item.Tooltip;
                    borderHeight = 160;
                    toolTipHeight = 40;
                    viewModel.ShowToolTip = true;

                    if (MeasureString(viewModel.StickerToolTip) + 16 > borderWidth)
                    {
                        borderMarginLeft = 40;
                        borderWidth = 160;
                    }
                }
                else
                {
                    viewModel.StickerToolTip = "";
                    viewModel.ShowToolTip = false;
                }

                // The sticker's top-left corner in MySList coordinates; all the clamping below
                // compares against MySList's actual size.
                Point relativePoint = (sender as Image).TransformToAncestor(MySList)
                              .Transform(new Point(0, 0));

                // Ratio of rendered width to declared width; for example, an ActualWidth of 300
                // with a Width of 250 gives 1.2. The integer halves below are worked out before
                // this scaling.
                double zoomRatio = MySList.ActualWidth / MySList.Width;

                // With no tooltip the offset is (120-80)/2 = 20, so at ratio 1 a sticker at X 50
                // puts the preview at 30; a wide tooltip gives (160-80)/2 = 40. For Y the
                // tooltip's 40 is taken out of the height, so the vertical offset is 20 either
                // way.
                double posX = relativePoint.X - ((borderWidth - stickerWidth) / 2) * zoomRatio;
                double posY = relativePoint.Y - ((borderHeight - stickerWidth - toolTipHeight) / 2) * zoomRatio;

                // When clamped to the left edge, borderMarginLeft goes on the right side of the
                // border margin; when clamped to the right edge, it goes on the left; an unclamped
                // wide preview gets 20 on both sides.
                if (posX < 0)
                {
                    posX = 0;
                    viewModel.PreviewBorderMargin = new Thickness(0, 0, borderMarginLeft, 0);

                }
                else if ((posX + (borderWidth * zoomRatio)) > MySList.ActualWidth)
                {
                    posX = MySList.ActualWidth - (borderWidth * zoomRatio);
                    viewModel.PreviewBorderMargin = new Thickness(borderMarginLeft, 0, 0, 0);
                }
                else
                {
                    if (borderMarginLeft != 0)
                    {
                        viewModel.PreviewBorderMargin = new Thickness(20, 0, 20, 0);
                    }
                    else
                    {
                        viewModel.PreviewBorderMargin = new Thickness(0, 0, 0, 0);
                    }
                }
                // Reset on every hover, and set only when the preview would run past the bottom of
                // the list.
                viewModel.ToolTipPosition = false;
                if (posY < 0)
                {
                    posY = 0;
                }
                else if ((posY + (borderHeight * zoomRatio)) > MySList.ActualHeight)
                {
                    viewModel.ToolTipPosition = true;
                    // If the sticker's bottom is still inside the list, the preview is lifted so
                    // that at most 20 of the remaining space shows below the sticker; otherwise it
                    // is pinned to the list bottom. For example, with ActualHeight 400, a sticker
                    // at Y 310 and ratio 1: the start is 290, and 290+120 overflows, the gap is
                    // 10, and posY = 310-(120-80-10) = 280.
                    if ((relativePoint.Y + stickerWidth) < MySList.ActualHeight)
                    {
                        double additionHeight = MySList.ActualHeight - (relativePoint.Y + stickerWidth);
                        if (additionHeight > 20.0)
                        {
                            additionHeight = 20.0;
                        }
                        posY = relativePoint.Y - ((borderHeight - stickerWidth - additionHeight) * zoomRatio);
                    }
                    else
                    {
                        posY = MySList.ActualHeight - (borderHeight * zoomRatio);
                    }
                }

                viewModel.PreviewMargin = new Thickness(posX, posY, 0, 0);
                viewModel.PreviewSticker = item.StickerPath;
                // Uses the GIF when StickerGifImage is non-empty and otherwise the static image.
                viewModel.PreviewGifSticker = item.StickerGifImage.Length > 0 ? item.StickerGifImage : item.StickerPath;

            }
        }

        /// <summary>
        /// Same placement as Image_MouseEnter but for CustomList and with no tooltip. The box stays
        /// 120 by 120 and borderMarginLeft stays 0, so every branch sets a zero border margin;
        /// ToolTipPosition and StickerToolTip are not touched.
        /// </summary>
        private void ImageCustom_MouseEnter(object sender, MouseEventArgs e)
        {
            StickerData item = (sender as Image)?.DataContext as StickerData;
            if (item != null)
            {

                int toolTipHeight = 0;
                int borderWidth = 120;
                int borderHeight = 120;
                int borderMarginLeft = 0;
                int stickerWidth = 80;

                Point relativePoint = (sender as Image).TransformToAncestor(CustomList)
                              .Transform(new Point(0, 0));

                double zoomRatio = CustomList.ActualWidth / CustomList.Width;

                double posX = relativePoint.X - ((borderWidth - stickerWidth) / 2) * zoomRatio;
                double posY = relativePoint.Y - ((borderHeight - stickerWidth - toolTipHeight) / 2) * zoomRatio;

                if (posX < 0)
                {
                    posX = 0;
                    viewModel.PreviewBorderMargin = new Thickness(0, 0, borderMarginLeft, 0);

                }
                else if ((posX + (borderWidth * zoomRatio)) > CustomList.ActualWidth)
                {
                    posX = CustomList.ActualWidth - (borderWidth * zoomRatio);
                    viewModel.PreviewBorderMargin = new Thickness(borderMarginLeft, 0, 0, 0);
                }
                else
                {
                    if (borderMarginLeft != 0)
                    {
                        viewModel.PreviewBorderMargin = new Thickness(20, 0, 20, 0);
                    }
                    else
                    {
                        viewModel.PreviewBorderMargin = new Thickness(0, 0, 0, 0);
                    }
                }

                if (posY < 0)
                {
                    posY = 0;
                }
                else if ((posY + (borderHeight * zoomRatio)) > CustomList.ActualHeight)
                {
                    if ((relativePoint.Y + stickerWidth) < CustomList.ActualHeight)
                    {
                        double additionHeight = CustomList.ActualHeight - (relativePoint.Y + stickerWidth);
                        if (additionHeight > 20.0)
                        {
                            additionHeight = 20.0;
                        }
                        posY = relativePoint.Y - ((borderHeight - stickerWidth - additionHeight) * zoomRatio);
                    }
                    else
                    {
                        posY = CustomList.ActualHeight - (borderHeight * zoomRatio);
                    }
                }

                viewModel.PreviewMargin = new Thickness(posX, posY, 0, 0);
                viewModel.PreviewSticker = item.StickerPath;
                viewModel.PreviewGifSticker = item.StickerGifImage.Length > 0 ? item.StickerGifImage : item.StickerPath;

            }
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            // Empty paths hide the preview until the next mouse-enter sets them again.
            viewModel.PreviewSticker = "";
            viewModel.PreviewGifSticker = "";
        }

        private void Download_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the element actually clicked to its ListViewItem; a
            // click outside any item returns with nothing done.
            DependencyObject dep = (DependencyObject)e.OriginalSource;

            // iteratively traverse the visual tree
            while ((dep != null) && !(dep is System.Windows.Controls.ListViewItem))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
                return;

            // ItemFromContainer yields the bound StickerData only for containers of
            // AllProductList, so items of another list fail the type test and are ignored.
            if (AllProductList.ItemContainerGenerator.ItemFromContainer(dep) is StickerData)
            {
                StickerData stickerData = (StickerData)AllProductList.ItemContainerGenerator.ItemFromContainer(dep);
                AddToMyOrderList(stickerData);
                // Downloading a product flagged as new also unflags it and records its id in
                // HasViewdList.
                if (stickerData.IsNew)
                {
                    stickerData.IsNew = false;
                    HasViewdList.Add(stickerData.productId);
                }
            }
        }

        /// <summary>
        /// On a thread-pool thread, puts the product id at the front of the stored order list,
        /// queues the view-model updates, and then calls SyncStickerMine. The sync result is only
        /// logged: result 1 is success, and neither a failed result nor an exception undoes the
        /// local order change.
        /// </summary>
        private void AddToMyOrderList(StickerData item)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                JsonArray orderList = DataManager.GetInstance().GetMyOrderList();
                // Newest first, with no check for an existing entry, so calling this twice for one
                // product stores its id twice.
                orderList.Insert(0, item.productId);
                DataManager.GetInstance().SetMyOrderList(orderList);
                DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        // MyProductList takes the item at index 1, leaving index 0 in place, so
                        // the list must already hold at least one item; StickerManageList takes it
                        // at the front.
                        viewModel.MyProductList.Insert(1, item);
                        viewModel.StickerManageList.Insert(0, item);
                        item.IsDownloaded = true;
                    }));
                AccountManager api = AccountManager.GetInstance();
                AccountManager.OnRequestSuccessHandler success = delegate(object data)
                {
                    JsonObject JObject = data as JsonObject;
                    // A missing result reads as 0 and is logged like any other value other than 1.
                    int result = CommonUtil.GetIntFromJson(JObject, "result", 0);
                    if (result == 1)
                        return;
                    LogUtil.GetInstance().Debug(typeof(StickerManager), "Error SyncStickerMine:" + result.ToString());
                };
                AccountManager.OnRequestFailHandler error = delegate(Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(StickerManager), "Error SyncStickerMine:" + ex.Message);
                };
                string account = DataManager.GetInstance().GetAccount();
                string token = DataManager.GetInstance().GetSetting(SettingKeys.Token);
                JsonArray arrProduct = new JsonArray();
                foreach (char c in item.productId.ToString())
                {
                    arrProduct.Add(c);
                }
                api.SyncStickerMine(success, error, account, token, arrProduct);
            });
        }

        private void Grid_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            var item = e.Source as FrameworkElement;
            DependencyObject dep = (DependencyObject)e.OriginalSource;

            // iteratively traverse the visual tree
            while ((dep != null) && !(dep is System.Windows.Controls.ListViewItem))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
                return;

            // The event is marked handled only when the click lands inside a list item; clicks
            // elsewhere keep bubbling.
            e.Handled = true;

            object panel = AllProductList.ItemContainerGenerator.ItemFromContainer(dep);
            if (panel is StickerData)
            {
                // Showing the detail and clearing the new flag are queued on the dispatcher
                // instead of running inside the mouse handler; the flag clearing mirrors
                // Download_MouseLeftButtonDown.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    StickerData stickerData = panel as StickerData;
                    ShowStickerDetail(panel as StickerData);
                    if (stickerData.IsNew)
                    {
                        stickerData.IsNew = false;
                        HasViewdList.Add(stickerData.productId);
                    }
                }));
            }
        }
    }
}
#pragma warning restore CA1416
