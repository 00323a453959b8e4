/*
 * Code-behind for a sticker and GIF picker window, driven through a shared view model. Clicks on
 * sticker rows open a detail pane, and the detail pane is filled by reading stored product JSON.
 * Stickers can be removed from the stored order list on a worker thread, after which the UI lists
 * are updated. The GIF side shows local history or pages through Giphy search results. Paging
 * state is kept in GiphyPage, an item offset that counts past the page being shown, and in
 * GiphySearchText, the last query that returned results.
 */
using GiphyDotNet.Manager;
using GiphyDotNet.Model.Parameters;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LorraRex.Views
{
    public partial class StickerGiphyWindow
    {
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Unsubscribe before closing so the Deactivated handler cannot run again while the
            // window is closing.
            Deactivated -= Window_Deactivated;
            Close();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler run once, and BeginInvoke defers the close
            // until the deactivation event has finished dispatching.
            Deactivated -= Window_Deactivated;
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                btnClose_Click(null, null);
            }));
        }

        private void Product_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void StickerOrGif_Click(object sender, RoutedEventArgs e)
        {
            // Only a Uid of "sticker" selects stickers; any other Uid takes the GIF branch. The
            // sender must be a Button, or the cast yields null and this line throws.
            if ((sender as Button).Uid == "sticker")
            {
                viewModel.StickerOrGif = StickerGiphyWindowViewModel.StickerType.sticker.ToString();
                viewModel.ShowControlPage = false;
            }
            else
            {
                viewModel.StickerOrGif = StickerGiphyWindowViewModel.StickerType.gif.ToString();
                // GIF history is loaded only the first time. Later switches keep whatever list and
                // page offset are already showing.
                if (viewModel.MyGifList == null)
                {
                    GiphyPage = 0;
                    SetEmojiBtns("all");
                    viewModel.MyGifList = new ObservableCollection<GiphyData>(DataManager.GetInstance().GetGiphyHistoryList());
                    viewModel.ShowNoGifHistoryText = (viewModel.MyGifList.Count == 0);
                }
            }
        }

        #region sticker manager

        private void ManageSticker_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers the pressed element, so that the button-up handler acts only when press
            // and release land on the same element, like a click.
            LastDownObject = sender;
        }

        private void ManageSticker_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (LastDownObject != sender)
            {
                return;
            }
            LastDownObject = null;

            // Walk up from the element actually hit to its ListViewItem container. A click on
            // empty space climbs to null and is ignored.
            var element = e.Source as FrameworkElement;
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            //iteratively traverse the visual tree
            while ((dep != null) && !(dep is ListViewItem))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
            {
                return;
            }
            // Marks the event handled only when a row was hit, so clicks outside rows keep their
            // normal routing.
            e.Handled = true;

            // Maps the row container back to its bound data item. Only StickerData items open the
            // detail pane.
            object item = ManageList.ItemContainerGenerator.ItemFromContainer(dep);
            if (item is StickerData)
            {
                // Deferred through the dispatcher so the detail pane is filled after the mouse
                // event has finished routing.
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    ShowStickerDetail(item as StickerData);
                }));
            }
        }

        /// <summary>
        /// Builds the context menu per row, so the Remove command is bound to the sticker under the
        /// cursor.
        /// </summary>
        private void MyStickers_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var element = e.Source as FrameworkElement;
            DependencyObject dep = (DependencyObject)e.OriginalSource;
            //iteratively traverse the visual tree
            while ((dep != null) && !(dep is ListViewItem))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }

            if (dep == null)
            {
                return;
            }
            // Handling ContextMenuOpening cancels the default menu, so the menu built below is
            // attached to the source element and opened by hand.
            e.Handled = true;

            object item = MyStickerList.ItemContainerGenerator.ItemFromContainer(dep);
            if (item is StickerData)
            {
                element.ContextMenu = BuildMenu(item as StickerData);
                element.ContextMenu.IsOpen = true;
            }
        }

        private ContextMenu BuildMenu(StickerData sticker)
        {
            var menu = new ContextMenu();
            // The menu has one entry, whose header text comes from the application resource
            // "sticker_remove_order".
            menu.Items.Add(getMenuItem(System.Windows.Application.Current.Resources["sticker_remove_order"].ToString(), 
                new RoutedEventHandler(delegate (object sender, RoutedEventArgs e) {
                    RemoveFromMyOrderList(sticker);
                })));

            return menu;
        }

        private MenuItem getMenuItem(string header, RoutedEventHandler clickEvent)
        {
            var menuItem = new MenuItem();
            menuItem.Header = header;
            menuItem.Click += clickEvent;
            return menuItem;
        }

        private void RemoveFromMyOrderList(StickerData item)
        {
            // Storage work runs on the thread pool, and the bound collections are changed back on
            // the dispatcher thread.
            ThreadPool.QueueUserWorkItem(o =>
            {
                var orderList = DataManager.GetInstance().GetMyOrderList();
                // Entries are compared by their string form against the product id, and only the
                // first match is removed by index.
                for (int i = 0; i < orderList.Count; i++)
                {
                    if (orderList[i].ToString().Equals(item.productId))
                    {
                        orderList.RemoveAt(i);
                        break;
                    }
                }
                orderList.Remove(item.productId);
                // The edited list is written back in full, replacing the stored order list.
                DataManager.GetInstance().SetMyOrderList(orderList);

                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // Also drops the first matching entry from MyProductList and clears
                    // IsDownloaded on the first match in DownloadProductList, so that item shows
                    // as not downloaded again.
                    viewModel.StickerManageList.Remove(item);
                    for (int i = 0; i < viewModel.MyProductList.Count; i++)
                    {
                        if (viewModel.MyProductList[i].productId == item.productId)
                        {
                            viewModel.MyProductList.RemoveAt(i);
                            break;
                        }
                    }
                    for (int i = 0; i < viewModel.DownloadProductList.Count; i++)
                    {
                        if (viewModel.DownloadProductList[i].productId == item.productId)
                        {
                            viewModel.DownloadProductList[i].IsDownloaded = false;
                            break;
                        }
                    }
                }));
            });
        }

        /// <summary>
        /// DetailStickerData is kept so that the Remove and Download buttons act on the sticker
        /// currently shown.
        /// </summary>
        private void ShowStickerDetail(StickerData stickerData)
        {
            DetailStickerData = stickerData;
            viewModel.DetailStickerPath = stickerData.StickerPath;
            // Falls back to the static image when there is no animated one. For example, an empty
            // StickerGifImage makes both detail images use StickerPath.
            viewModel.DetailStickerGifImage = (stickerData.StickerGifImage.Length > 0) ? stickerData.StickerGifImage : stickerData.StickerPath;
            viewModel.DetailShow = true;
            viewModel.DetailStickerTitle = stickerData.title;
            viewModel.DetailStickerDesc = stickerData.desc;
            viewModel.DetailIsDownloaded = stickerData.IsDownloaded;

            LoadDetailSticker(stickerData.productId, stickerData.isMineSticker);
        }

        private void LoadDetailSticker(string currentId, bool isMineSticker)
        {
            var detailStickerList = new ObservableCollection<StickerData>();

            // Mine stickers are read from a separate JSON source; all others come from the general
            // sticker info.
            var allMix = JsonNode.Parse((isMineSticker) ? DataManager.GetInstance().GetStickerMine() : DataManager.GetInstance().GetStickerInfo()) as JsonArray;

            if (!isMineSticker)
            {
                // For non-mine stickers the personal product list is searched first. An empty
                // setting is treated as an empty array instead of being parsed.
                var personalStr = DataManager.GetInstance().GetSetting(SettingKeys.StickerPersonal);
                var allPersonal = (personalStr == "") ? new JsonArray() : JsonNode.Parse(personalStr) as JsonArray;
                MyStickerManagerList(allPersonal, currentId, ref detailStickerList);
            }
            // A match among personal products marks the sticker as not deletable. Otherwise it is
            // looked up in the general list and marked deletable. If personal parsing failed and
            // cleared the list, the same fallback applies.
            if(detailStickerList.Count == 0)
            {
                MyStickerManagerList(allMix, currentId, ref detailStickerList);

                viewModel.DetailCanDelete = true;
            }else
            {
                viewModel.DetailCanDelete = false;
            }

            // Assigned through the dispatcher because the collection is bound to the UI.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                viewModel.DetailStickerList = detailStickerList;
            }));
        }

        /// <summary>
        /// Appends the stickers of every product whose productId equals currentId, skipping the
        /// "main" and "tab" line entries.
        /// </summary>
        private void MyStickerManagerList(JsonArray products, string currentId, ref ObservableCollection<StickerData> resultList)
        {
            for (int i = 0; i < products.Count; i++)
            {
                var item = products[i] as JsonObject;
                var productId = CommonUtil.GetStringFromJson(item, "productId", "");
                if (productId.Equals(currentId))
                {
                    // Each product's "line" array holds its individual stickers. Each entry
                    // supplies a name and a stickerId.
                    var productLine = CommonUtil.GetJArrayFromJson(item, "line");

                    for (int j = 0; j < productLine.Count; j++)
                    {
                        JsonObject subItem = productLine[j] as JsonObject;
                        var stickerName = CommonUtil.GetStringFromJson(subItem, "name", "");
                        if (stickerName.Equals("main") || stickerName.Equals("tab"))
                        {
                            continue;
                        }

                        try
                        {
                            var stickerId = CommonUtil.GetStringFromJson(subItem, "stickerId", "");
                            // Local files live under the data folder as productId\stickerId.png.
                            // For example, product 12 with sticker 345 maps to
                            // <folder>\12\345.png.
                            var stickerPath = DataManager.GetInstance().GetFolder() + @"\" + productId + @"\" + stickerId + @".png";
                            if (!File.Exists(stickerPath))
                            {
                                // Missing files are queued for background download from a URL
                                // built from productId and stickerId. The entry still goes into
                                // the list with its local path.
                                string downStickerUrl = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                                DownloadStickerUtil.GetInstance().Add(downStickerUrl, stickerPath, productId, stickerId);
                            }
                            StickerData sticker = new StickerData()
                            {
                                stickerId = stickerId,
                                StickerPath = stickerPath,
                                productId = productId,
                                name = stickerName,
                                title = "",
                                desc = "",
                                author = "",
                                IsDownloaded = false
                            };
                            // Sticker ids beginning with "gif" or "apng" get extra handling for
                            // animated images before they are listed.
                            if (sticker.stickerId.StartsWith("gif") || sticker.stickerId.StartsWith("apng"))
                            {
                                HandleStickerGif(sticker);
                            }
                            resultList.Add(sticker);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(StickerGiphyWindowViewModel), "parse sticker list failed : " + ex);
                            // A failure on any entry empties the whole result and stops, so the
                            // caller never sees a partial list.
                            resultList.Clear();
                            return;
                        }
                    }
                }
            }
        }

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set at once, before the order list update runs in the background.
            viewModel.DetailIsDownloaded = false;
            RemoveFromMyOrderList(DetailStickerData);
        }

        private void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set at once, before the sticker is added to the order list.
            viewModel.DetailIsDownloaded = true;
            AddToMyOrderList(DetailStickerData);
        }
        private void DetailClose_Click(object sender, RoutedEventArgs e)
        {
            viewModel.DetailShow = false;
        }

        #endregion sticker manager

        #region Giphy

        /// <summary>
        /// Each emoji button restarts from offset 0 and hides the paging controls until results
        /// arrive.
        /// </summary>
        private void Emoji_Click(object sender, RoutedEventArgs e)
        {
            var uid = (sender as Button).Uid;
            viewModel.ShowControlPage = false;
            GiphyPage = 0;

            SetEmojiBtns(uid);

            // "all" shows local GIF history, and the empty-history text appears only when that
            // history has no entries. Any other Uid queries Giphy.
            if ( uid == "all" ){
                viewModel.MyGifList = new ObservableCollection<GiphyData>(DataManager.GetInstance().GetGiphyHistoryList());
                viewModel.ShowNoGifHistoryText = (viewModel.MyGifList.Count == 0);
            }else{
                viewModel.ShowNoGifHistoryText = false;
                APIGiphy(uid);
            }
        }

        /// <summary>
        /// A button whose Uid matches gets the selected template and the rest get the plain one. A
        /// uid that matches none, such as "search", leaves all nine unselected.
        /// </summary>
        private void SetEmojiBtns(string uid)
        {
            ControlTemplate selectedEmojiTemplate
                = Resources["ButtonChatEmoji_selected"] as ControlTemplate;
            ControlTemplate emojiTemplate
                = Resources["ButtonChatEmoji"] as ControlTemplate;

            BtnEmoji1.Template = (BtnEmoji1.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji2.Template = (BtnEmoji2.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji3.Template = (BtnEmoji3.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji4.Template = (BtnEmoji4.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji5.Template = (BtnEmoji5.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji6.Template = (BtnEmoji6.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji7.Template = (BtnEmoji7.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji8.Template = (BtnEmoji8.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
            BtnEmoji9.Template = (BtnEmoji9.Uid == uid) ? selectedEmojiTemplate : emojiTemplate;
        }

        private void APIGiphy(string uid, string searchText = "")
        {
            Giphy giphy = new Giphy(ServerConstant.GIPHY_KEY);
            ObservableCollection<GiphyData> tempList = null;
            string query = "";
            // Maps a mood to a query term: "peaceful" and "loved" both search "heart", and
            // "surprised" searches "confused". An unknown uid leaves the query empty.
            switch (uid)
            {
                case "happy":
                    query = "happy";
                    break;
                case "angry":
                    query = "angry";
                    break;
                case "sad":
                    query = "sad";
                    break;
                case "confused":
                    query = "confused";
                    break;
                case "tired":
                    query = "tired";
                    break;
                case "peaceful":
                    query = "heart";
                    break;
                case "loved":
                    query = "heart";
                    break;
                case "surprised":
                    query = "confused";
                    break;
                case "search":
                    query = searchText;
                    break;
            }
            // tempList refers to the same collection object that is cleared on the next line.
            if (viewModel.MyGifList != null)
            {
                tempList = viewModel.MyGifList;
                viewModel.ShowNoGifHistoryText = false;
                viewModel.MyGifList.Clear();
            }
            // An empty query reuses the last successful search text. If there is none, the request
            // is skipped, and the list has already been cleared.
            if (query == "" && GiphySearchText == "")
            {
                return;
            }
            else if (query == "" && GiphySearchText != "")
            {
                query = GiphySearchText;
            }
            // Offset is an item count, not a page number. For example, with a page size of 20,
            // GiphyPage 40 requests items 40 to 59.
            SearchParameter searchParameter = new SearchParameter()
            {
                Query = query,
                Offset = GiphyPage,
                Limit = PAGE_GIF_COUNT
            };
            // Invoke runs synchronously, so the busy flag is set before the request starts.
            DispatcherUtil.Invoke(new Action(() =>
            {
                viewModel.IsSearchingGif = true;
            }));
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForFullGCComplete();
            }));
            // The continuation runs off the UI thread. It updates GiphyPage and GiphySearchText
            // directly, and routes every view model and button change through the dispatcher.
            giphy.GifSearch(searchParameter).ContinueWith(data =>
            {
                // IsCompleted is also true for faulted or canceled tasks. In those cases reading
                // Result throws, and the catch below handles it.
                if (data.IsCompleted)
                {
                    try
                    {
                        var tempGiphyList = data.Result;
                        var giphyList = new ObservableCollection<GiphyData>();
                        if (tempGiphyList.Data.Length != 0)
                        {
                            for (int i = 0; i < tempGiphyList.Data.Length; i++)
                            {
                                var giphyData = new GiphyData();
                                giphyData.GiphyId = tempGiphyList.Data[i].Id;
                                giphyData.Url = tempGiphyList.Data[i].Images.FixedHeight.Url;
                                giphyData.Height = tempGiphyList.Data[i].Images.FixedHeight.Height;
                                giphyData.Width = tempGiphyList.Data[i].Images.FixedHeight.Width;
                                giphyList.Add(giphyData);
                            }
                            // Moves the offset past the page just received and stores the query,
                            // so that Next and Previous repeat it. For example, 20 results at
                            // offset 0 move GiphyPage to 20.
                            GiphyPage += tempGiphyList.Data.Length;
                            GiphySearchText = query;
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                viewModel.ShowNoGifHistoryText = false;
                                viewModel.IsSearchingGif = false;
                                viewModel.ShowGifNotFound = false;
                                viewModel.MyGifList = giphyList;
                                // A full page, where the count is a multiple of the page size,
                                // enables Next. A short page means the results have ended.
                                if (tempGiphyList.Data.Length % PAGE_GIF_COUNT == 0)
                                {
                                    GiphyNextPage.IsEnabled = true;
                                }
                                else
                                {
                                    GiphyNextPage.IsEnabled = false;
                                }
                                // GiphyPage at or below one page size means the first page is
                                // showing, so Previous is disabled.
                                if (GiphyPage <= PAGE_GIF_COUNT)
                                {
                                    GiphyFrontPage.IsEnabled = false;
                                }
                                else
                                {
                                    GiphyFrontPage.IsEnabled = true;
                                }
                                viewModel.ShowControlPage = true;
                                viewModel.IsSearchingGif = false;
                            }));
                        }
                        else
                        {
                            // An empty result leaves GiphyPage and GiphySearchText unchanged and
                            // shows the not-found state.
                            if (tempList != null)
                            {
                                DispatcherUtil.BeginInvoke(new Action(() =>
                                {
                                    viewModel.IsSearchingGif = false;
                                    viewModel.ShowGifNotFound = true;
                                    if (tempList.Count > 0)
                                    {
                                        viewModel.ShowNoGifHistoryText = false;
                                        viewModel.MyGifList = tempList;
                                        viewModel.ShowControlPage = true;
                                        GiphyNextPage.IsEnabled = false;
                                        if (GiphyPage > PAGE_GIF_COUNT)
                                        {
                                            GiphyFrontPage.IsEnabled = true;
                                        }
                                    }
                                }));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // A failed parse or request clears the list and resets the offset to 0.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            viewModel.IsSearchingGif = false;
                            viewModel.ShowGifNotFound = true;
                            if (viewModel.MyGifList != null)
                            {
                                viewModel.ShowNoGifHistoryText = false;
                                viewModel.MyGifList.Clear();
                            }
                            GiphyPage = 0;
                        }));
                    }
                }
                else
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        viewModel.IsSearchingGif = false;
                        viewModel.ShowGifNotFound = true;
                        if (viewModel.MyGifList != null)
                        {
                            viewModel.ShowNoGifHistoryText = false;
                            viewModel.MyGifList.Clear();
                        }
                        GiphyPage = 0;
                    }));
                }
            });
        }

        /// <summary>
        /// GiphyPage points just past the shown page, so stepping back one page needs the start of
        /// the page before it. With a page size of 20 and offset 60: quotient 3, remainder 0,
        /// giving 60 - 40 = 20. With offset 50 after a short last page: quotient 2, remainder 10,
        /// giving 40 - 20 = 20. A quotient of 1 or less does nothing.
        /// </summary>
        private void GiphyFrontPage_Click(object sender, RoutedEventArgs e)
        {
            var quotient = (GiphyPage / PAGE_GIF_COUNT);
            var remainder = GiphyPage % PAGE_GIF_COUNT;
            if (quotient > 1)
            {
                if (remainder > 0)
                {
                    GiphyPage = (quotient * PAGE_GIF_COUNT) - PAGE_GIF_COUNT;
                }
                else
                {
                    GiphyPage = (quotient * PAGE_GIF_COUNT) - (PAGE_GIF_COUNT * 2);
                }
                APIGiphy("search", GiphySearchText);
            }
        }

        /// <summary>
        /// Continues from the current offset with the last successful query, which fetches the page
        /// after the one shown.
        /// </summary>
        private void GiphyNextPage_Click(object sender, RoutedEventArgs e)
        {
            APIGiphy("search", GiphySearchText);
        }
        #endregion Giphy
    }
}
