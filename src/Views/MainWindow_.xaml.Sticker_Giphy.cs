/*
 * Runs the search side of a sticker and GIF picker window. Enter or a click on the search icon
 * clears the search text and cancels any running search, while typing restarts a debounce timer
 * whose tick calls StartSearchThread. SearchGiphy fetches one page of Giphy results starting at
 * GiphyPage and lays them out, and SearchSticker matches a typed word against cached keyword lists
 * for the current language and then English. Both take a CancellationToken and change the view
 * model only through DispatcherUtil, and StopSearchThread cancels the shared searchCts. Clicks
 * send the chosen item to the chat view model, and OnClosed saves GIF history and detaches
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.Threading;
using System.Diagnostics.Eventing.Reader;
using log4net.Plugin;
using File = System.IO.File;
using log4net.Repository.Hierarchy;
using System.Web;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Runtime.Intrinsics;
using System.Xml.Linq;
using Google.Apis.Services;
using Google.Apis.Util;
using ICSharpCode.SharpZipLib.Core;
using Google.Apis.Calendar.v3.Data;
using System.Windows.Interop;
using System.Drawing;
using Windows.ApplicationModel.Appointments;

using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;

using GiphyDotNet.Manager;
using GiphyDotNet.Model.Parameters;
using GiphyDotNet.Model.Results;

namespace LorraRex.Views
{
    public partial class StickerGiphyWindow : Window
    {
        /// <summary>
        /// Handles Enter in either search box. The current mode is found by comparing StickerOrGif
        /// with the enum member's name as a string, so GIF and sticker mode each get their own
        /// reset path and any other mode, such as custom, ignores the key.
        /// </summary>
        private void textSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.gif.ToString())
                {
                    if (textSearchGif.Text == "")
                    {
                        // With an empty box the key is left unhandled so it keeps routing to outer
                        // KeyDown handlers, such as Window_KeyDown, which closes the window on
                        // Enter.
                        e.Handled = false;
                        return;
                    }

                    // Marking the key handled keeps this Enter from also reaching the window-level
                    // handler that would close the window.
                    e.Handled = true;
                    viewModel.SearchGifText = ""; // 검색
                    if (viewModel.MyGifList != null)
                    {
                        // The no-history hint is hidden as well, so a cleared list does not show
                        // that message.
                        viewModel.ShowNoGifHistoryText = false;
                        viewModel.MyGifList.Clear();
                    }

                    // Paging goes back to the first page, so a later search starts again at offset
                    // 0.
                    viewModel.ShowControlPage = false;
                    GiphyPage = 0;

                    CancelSearchGiphy();
                }
                else if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.sticker.ToString())
                {
                    if (textSearch.Text == "")
                    {
                        e.Handled = false;
                        return;
                    }

                    e.Handled = true;
                    viewModel.SearchText = ""; // 검색
                    // The product selection is captured so it can be applied again after the
                    // search is cancelled.
                    object item = ProductList.SelectedItem;

                    CancelSearchSticker();

                    if (item != null)
                    {
                        // Setting the same item again would not raise a selection change, so it is
                        // cleared first and then restored to force the product's sticker list to
                        // reload in place of the search results.
                        ProductList.SelectedItem = null;
                        ProductList.SelectedItem = item;
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the running search, disposes its token source and clears the field, so a second
        /// call does nothing. Any exception from Cancel or Dispose is swallowed.
        /// </summary>
        private void StopSearchThread()
        {
            try
            {
                if (searchCts != null)
                {
                    searchCts.Cancel();
                    searchCts.Dispose();
                    searchCts = null;
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Stops the search first and then resets the GIF spinner and not-found flags on the
        /// dispatcher, so a cancelled search leaves neither indicator showing.
        /// </summary>
        public void CancelSearchGiphy()
        {
            StopSearchThread();

            DispatcherUtil.BeginInvoke(() =>
            {
                viewModel.IsSearchingGif = false;
                viewModel.ShowGifNotFound = false;
            }, 0);
        }

        /// <summary>
        /// Runs one Giphy page query. It clears the old list, calls GifSearch with the current
        /// text, offset and page size, and in the continuation either shows the not-found state or
        /// builds GiphyData items and works out how many empty placeholder cells fill the last row.
        /// The surrounding catch covers only the setup, because the continuation runs later on its
        /// own task.
        /// </summary>
        private void SearchGiphy(CancellationToken token)
        {
            try 
            { 
                string searchText = null;

                // A null view model or null search text ends the search with no change to the UI.
                if (viewModel == null || viewModel.SearchGifText == null) {
                    return;
                }

                if (token.IsCancellationRequested) return;

                // The text is read once here, so the query and the not-found log message both use
                // the same value even if the box changes while the request is running.
                searchText = viewModel.SearchGifText;

                // Shows the spinner and empties the current list before the request is sent.
                DispatcherUtil.BeginInvoke(() =>
                {
                    viewModel.IsSearchingGif = true;
                    viewModel.ShowGifNotFound = false;
                    viewModel.MyGifList.Clear();
                }, 0);

                // Forces a full collection after the old list is cleared, queued on the dispatcher
                // behind the clearing step.
                DispatcherUtil.BeginInvoke(() =>
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForFullGCComplete();
                }, 0);

                // GiphyPage is passed directly as the Giphy offset, and PAGE_GIF_COUNT sets the
                // page size.
                SearchParameter searchParam = new SearchParameter
                {
                    Query = searchText,
                    Offset = GiphyPage,
                    Limit = PAGE_GIF_COUNT
                };

                Task result = giphy.GifSearch(searchParam).ContinueWith(t =>
                {
                    // A cancelled or faulted request is shown the same way as an empty result: not
                    // found, an empty list and a cleared search box.
                    if (t.IsCanceled || t.IsFaulted)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            viewModel.IsSearchingGif = false;
                            viewModel.ShowGifNotFound = true;
                            viewModel.MyGifList.Clear();
                            textSearchGif.Text = "";
                            LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), searchText + "에 대한 결과가 없습니다.");
                        }, 0);
                    }
                    else
                    {
                        // The spinner is turned off before the token is checked, so a search
                        // cancelled at this point still does not leave it spinning.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            viewModel.IsSearchingGif = false;
                            viewModel.ShowGifNotFound = false;
                        }, 0);

                        // If a newer search or a cancel happened while the request was running,
                        // these results are dropped.
                        if (token.IsCancellationRequested) return;

                        GiphySearchResult results = t.Result;
                        // A status other than 200, missing data or zero items all lead to the
                        // not-found state.
                        if (results.Meta.Status != 200 || results.Data == null || results.Data.Length == 0) {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                viewModel.IsSearchingGif = false;
                                viewModel.ShowGifNotFound = true;
                                viewModel.MyGifList.Clear();
                                textSearchGif.Text = "";
                                LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), searchText + "에 대한 결과가 없습니다.");
                            }, 0);
                            return; 
                        }


                        // The list is built off the UI thread and assigned in one step, so the
                        // bound view sees one replacement and not one change per item.
                        ObservableCollection<GiphyData> giphyList = new ObservableCollection<GiphyData>();
                        for (int i = 0; i < results.Data.Length; i++)
                        {
                            // Each item uses the fixed-height rendition for size and URL and the
                            // fixed-height still image for lazy loading. ImageGifUrl starts empty,
                            // and the scroll handler later assigns GifUrl only to visible items.
                            GiphyData g = new GiphyData
                            {
                                Height = results.Data[i].Images.FixedHeight.Height,
                                Width = results.Data[i].Images.FixedHeight.Width,
                                Size = results.Data[i].Images.FixedHeight.Size,
                                Url = results.Data[i].Images.FixedHeight.Url,
                                ImageGifUrl = "",
                                GiphyId = results.Data[i].Id,
                                Title = results.Data[i].Title,
                                LazyLoadGifUrl = results.Data[i].Images.FixedHeightStill.Url,
                            };

                            giphyList.Add(g);
                        }

                        // Assigns the list and computes EmptyGifItemCount on the UI thread.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            viewModel.MyGifList = giphyList;

                            // Usable row width is the window width minus the grid's left margin
                            // and the 20 pixels noted for the scrollbar.
                            int continueX = LorraRex.Util.Constants.STICKER_WINDOW_WIDTH - viewModel.MyGridLeftMargin - 20; // 20은 스크롤바 width
                            double lastX = 0;
                            double remainX = 0;
                            for (int i=0; i<viewModel.MyGifList.Count; i++)
                            {
                                GiphyData g = viewModel.MyGifList[i];
                                // Scales each GIF to the fixed row height and caps its width at
                                // that height. For example, with a fixed height of 100, a 200×100
                                // GIF scales to 200 and is capped at 100, while a 50×100 GIF
                                // scales to 50.
                                double imgWidth = Convert.ToDouble(g.Width) * (double)LorraRex.Util.Constants.GIPHY_FIXED_HEIGHT / Convert.ToDouble(g.Height);
                                if (imgWidth > LorraRex.Util.Constants.GIPHY_FIXED_HEIGHT) imgWidth = LorraRex.Util.Constants.GIPHY_FIXED_HEIGHT;

                                // An item that does not fit in the remaining width, with 5 pixels
                                // of spacing, starts a new row, which sets the running position
                                // and the leftover width back to 0. Otherwise the item and its
                                // 5-pixel gap are added and the leftover width is updated.
                                if (lastX + imgWidth > continueX - 5) {
                                    lastX = 0; // 새로운 줄 시작
                                    remainX = 0;
                                }
                                else {
                                    lastX += imgWidth + 5;
                                    remainX = continueX - lastX;
                                }

                                // On the last item, the leftover width is divided by one cell
                                // (fixed height plus 5) to get the number of placeholder cells.
                                // The cast applies to remainX before the integer division, so with
                                // a fixed height of 100 a leftover of 230.4 gives 230 / 105 = 2.
                                if(viewModel.MyGifList.Count-1 == i) {
                                    if (0<(int)remainX/(LorraRex.Util.Constants.GIPHY_FIXED_HEIGHT + 5))
                                        viewModel.EmptyGifItemCount = (int)remainX / (LorraRex.Util.Constants.GIPHY_FIXED_HEIGHT + 5);
                                    else
                                        viewModel.EmptyGifItemCount = 0;
                                }
                            }
                        }, 0);
                    }
                });
            } catch (Exception) { 
            }
        }

        /// <summary>
        /// Stops the search and hides the sticker not-found message on the dispatcher. It does not
        /// touch the sticker list itself.
        /// </summary>
        public void CancelSearchSticker()
        {
            StopSearchThread();

            DispatcherUtil.BeginInvoke(() =>
            {
                viewModel.ShowStickerNotFound = false;
            }, 0);
        }

        /// <summary>
        /// Finds stickers whose keyword exactly equals the typed text, ignoring case. It scans the
        /// keyword cache for the current sticker language, then the English cache, and skips
        /// product and sticker pairs already found. Missing image files are queued for download,
        /// and the result is sorted by StickerManager and assigned on the UI thread.
        /// </summary>
        private void SearchSticker(CancellationToken token)
        {
            if (viewModel == null || viewModel.SearchText == null) return;

            if (token.IsCancellationRequested) return;

            // Both sides are lowercased, so the match ignores case, but it is still a whole-string
            // match and not a substring match.
            string text = viewModel.SearchText.ToLower();

            try {
                Dictionary<string, int> stickerMap = new Dictionary<string, int>();
                List<StickerData> searchStickerList = new List<StickerData>();

                string lang = CommonUtil.GetStickerKeywordLanguage();
#pragma warning disable
                JsonArray jsonKeyword = DataManager.GetInstance().GetStickerKeywordCache(lang);
#pragma warning restore
                // Without a cache for the current language the search ends quietly, with no
                // not-found message and no list change.
                if (jsonKeyword == null) {
                    return;
                }

                for (int i = 0; i < jsonKeyword.Count; i++)
                {
                    // Each entry has its own catch, so one bad entry is skipped and the rest of
                    // the scan continues.
                    try
                    {
                        if (token.IsCancellationRequested) return;

                        JsonObject obj = jsonKeyword[i] as JsonObject;
                        if (CommonUtil.GetStringFromJson(obj, LorraRex.Util.Constants.KEY_KEYWORD).ToLower().Equals(text))
                        {
                            string stickerId = CommonUtil.GetStringFromJson(obj, LorraRex.Util.Constants.KEY_STICKER_ID);
                            string productId = CommonUtil.GetStringFromJson(obj, LorraRex.Util.Constants.KEY_PRODUCT_ID);
                            // The key is productId followed by stickerId, so a pair listed under
                            // several matching keywords is added only once.
                            if (stickerMap.ContainsKey(productId + "" + stickerId)) continue;

                            string name = CommonUtil.GetStringFromJson(obj, LorraRex.Util.MessageKey.NAME);
                            // The local image path is the sticker folder plus productId, stickerId
                            // and the PNG extension joined with no separator.
                            string filePath = DataManager.GetInstance().GetFolder() + "" + productId + "" + stickerId + "" + LorraRex.Util.Constants.PNG;

                            // If the image is not on disk, the download is queued and the remote
                            // URL is used as the path for now, so the item can still show.
                            if (!File.Exists(filePath))
                            {
                                string url = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                                DownloadStickerUtil.GetInstance().Add(url, filePath, productId, stickerId);
                                filePath = url;
                            }

                            searchStickerList.Add(new StickerData
                            {
                                stickerId = stickerId,
                                StickerPath = filePath,
                                productId = productId,
                                name = name,
                                title = "",
                                desc = "",
                                author = "",
                                IsDownloaded = false
                            });

                            stickerMap.Add(productId + "" + stickerId, 0);
                        }
                    }
                    catch (Exception) {
                    }
                }

                // For a language other than English, English keywords are searched as well. The
                // same map is shared, so current-language matches come first and English
                // duplicates are skipped.
                if (!lang.Equals(LorraRex.Util.CommonConstant.GlobalLangChar.ENGLISH_UNDERSCORE))
                {
                    jsonKeyword = DataManager.GetInstance().GetStickerKeywordCache(LorraRex.Util.CommonConstant.GlobalLangChar.ENGLISH_UNDERSCORE);
                    if (jsonKeyword != null)
                    {
                        for (int i = 0; i < jsonKeyword.Count; i++)
                        {
                            try
                            {
                                if (token.IsCancellationRequested) return;

                                JsonObject obj = jsonKeyword[i] as JsonObject;
                                if (CommonUtil.GetStringFromJson(obj, LorraRex.Util.Constants.KEY_KEYWORD).ToLower().Equals(text))
                                {
                                    string stickerId = CommonUtil.GetStringFromJson(obj, LorraRex.Util.Constants.KEY_STICKER_ID);
                                    string productId = CommonUtil.GetStringFromJson(obj, LorraRex.Util.Constants.KEY_PRODUCT_ID);
                                    if (stickerMap.ContainsKey(productId + "" + stickerId)) continue;

                                    string name = CommonUtil.GetStringFromJson(obj, LorraRex.Util.MessageKey.NAME);
                                    string filePath = DataManager.GetInstance().GetFolder() + "" + productId + "" + stickerId + "" + LorraRex.Util.Constants.PNG;

                                    if (!File.Exists(filePath))
                                    {
                                        string url = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                                        DownloadStickerUtil.GetInstance().Add(url, filePath, productId, stickerId);
                                        filePath = url;
                                    }

                                    searchStickerList.Add(new StickerData
                                    {
                                        stickerId = stickerId,
                                        StickerPath = filePath,
                                        productId = productId,
                                        name = name,
                                        title = "",
                                        desc = "",
                                        author = "",
                                        IsDownloaded = false
                                    });

                                    stickerMap.Add(productId + "" + stickerId, 0);
                                }
                            }
                            catch (Exception) {
                            }
                        }
                    }
                }

                // Results are published only if the search was not cancelled before the dispatcher
                // ran this.
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (token.IsCancellationRequested) {
                        return;
                    }

                    viewModel.ShowStickerNotFound = searchStickerList.Count == 0;
                    // Not-found is shown only when both scans found nothing. The hint ordering
                    // comes from SortStickerHintList.
                    viewModel.MyStickerList = StickerManager.GetInstance().SortStickerHintList(searchStickerList);
                }, 0);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Sends the clicked sticker from whichever list raised the event. The list is found by
        /// comparing the ListView's Name with the view model property names. Nothing is sent while
        /// the chat blocks sending or when no item is current.
        /// </summary>
        private void MySList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (((sender as ListView).Name == nameof(viewModel.MyStickerList)))
            {
                if (viewModel.mainChatViewModel != null && viewModel.CurrentSticker != null && !viewModel.mainChatViewModel.BlockSendMessage)
                {
                    viewModel.mainChatViewModel.SendStickerData(viewModel.CurrentSticker);
                }
            }
            else if ((sender as ListView).Name == nameof(viewModel.StickerCustomList))
            {
                if (viewModel.mainChatViewModel != null && viewModel.CurrentStickerCustom != null && !viewModel.mainChatViewModel.BlockSendMessage)
                {
                    viewModel.mainChatViewModel.SendStickerData(viewModel.CurrentStickerCustom);
                    // After a custom sticker is sent, the custom list is rebuilt from the stored
                    // custom sticker string.
                    viewModel.StickerCustomList = MakeCustomList(DataManager.GetInstance().GetStickerCustom());
                }
            }
        }

        /// <summary>
        /// Sends the current GIF when the chat allows it and adds it to the GIF history, which
        /// OnClosed later saves.
        /// </summary>
        private void MyGList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.mainChatViewModel != null && !viewModel.mainChatViewModel.BlockSendMessage)
            {
                viewModel.mainChatViewModel.SendGiphyData(viewModel.CurrentGiphy);
                DataManager.GetInstance().AddGiphyHistoryList(viewModel.CurrentGiphy);
            }
        }

        /// <summary>
        /// Cancels both searches, saves the GIF history as a setting, then stops the debounce timer
        /// and detaches the MQTT, mouse and drag-and-drop handlers before disposing the view model.
        /// The search checks read the view model and searchDebounceTimer, so they run before either
        /// is torn down.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CancelSearchGiphy();
            CancelSearchSticker();

            // save gif history: a JSON array of {id, url, width, height}, as the constructor reads it back
            string gifHistory = "";
            gifHistory += "[";
            // Each history entry becomes an object with id, url, width and height, all written as
            // quoted strings.
            foreach (GiphyData g in DataManager.GetInstance().GetGiphyHistoryList()) {
                gifHistory += "{\"id\":\"" + g.GiphyId;
                gifHistory += "\",\"url\":\"" + g.Url;
                gifHistory += "\",\"width\":\"" + g.Width;
                gifHistory += "\",\"height\":\"" + g.Height;
                gifHistory += "\"},";
            }
            // Removes the trailing comma left by the last entry before the array is closed.
            gifHistory = gifHistory.Substring(0, gifHistory.Length - 1);
            gifHistory += "]";

            LogUtil.GetInstance().Debug(typeof(StickerGiphyWindowViewModel), "gifHistory=" + gifHistory);
            DBManager.GetInstance().SetSetting(DB.SettingKeys.GiphyHistory, gifHistory);


            // Timer
            if (searchDebounceTimer != null) {
                try
                {
                    // The timer is stopped and its Tick handler removed before the field is
                    // cleared, so a queued tick cannot start a search on a closing window.
                    searchDebounceTimer.Stop();
                    searchDebounceTimer.Tick -= SearchDebounceTimer_Tick;
                    searchDebounceTimer = null;
                }
                catch (Exception) { }
            }
            
            // Mqttevent
            MqttEvent.GetInstance().OnStickerDownloaded -= mqttManager_OnStickerDownloaded;

            // MouseDown
            gridMain.MouseDown -= Grid_MouseDown;

            // ListView drag and drop
            if (ManageList != null)
            {
                // These handlers are removed only when ManageList exists, because they are
                // attached to that list.
                ManageList.DragEnter -= OnListViewDragEnter;
                ManageList.Drop -= OnListViewDrop;
            }

            // binding clear
            viewModel.Dispose();

            // gif player full dispose
            giphy = null;

            // A full collection is queued on the dispatcher after the view model is disposed and
            // the Giphy client reference is dropped.
            DispatcherUtil.BeginInvoke(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForFullGCComplete();
            }, 0);

            base.OnClosed(e);
        }

        /// <summary>
        /// Enter anywhere in the window closes it through the close button handler, unless a child
        /// handler such as the search box has already marked the key handled.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // close
                btnClose_Click(sender, e);
            }
        }

        /// <summary>
        /// The search icon click does the same reset as Enter in the search box, but it always
        /// marks the mouse event handled, even when the box is empty.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.gif.ToString())
            {
                if (textSearchGif.Text == "")
                {
                    return;
                }

                viewModel.SearchGifText = ""; // 검색
                if (viewModel.MyGifList != null)
                {
                    viewModel.ShowNoGifHistoryText = false;
                    viewModel.MyGifList.Clear();
                }

                viewModel.ShowControlPage = false;
                GiphyPage = 0;

                CancelSearchGiphy();
            }
            else if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.sticker.ToString())
            {
                if (textSearch.Text == "")
                {
                    return;
                }

                viewModel.SearchText = ""; // 검색

                // Here the search is cancelled before the product selection is read, the reverse
                // of the Enter path. Both end by reselecting the same product to reload its list.
                CancelSearchSticker();

                object item = ProductList.SelectedItem;
                if (item != null)
                {
                    ProductList.SelectedItem = null;
                    ProductList.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// On every text change in GIF mode, paging goes back to page 0. Clearing a box cancels the
        /// search and empties its list. Any other edit restarts the debounce timer, so a search
        /// starts only once typing pauses for the timer's interval.
        /// </summary>
        private void textSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.gif.ToString())
            {
                viewModel.ShowControlPage = false;
                GiphyPage = 0;

                if (textSearchGif.Text == "")
                {
                    CancelSearchGiphy();

                    if (viewModel.MyGifList != null)
                    {
                        viewModel.ShowNoGifHistoryText = false;
                        viewModel.MyGifList.Clear();
                    }
                }
                else
                {
                    SetEmojiBtns("");

                    // 입력 시작
                    searchDebounceTimer.Stop();
                    // Stopping before starting restarts the interval, so each keystroke pushes the
                    // search back.
                    searchDebounceTimer.Start();
                }
            }
            else if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.sticker.ToString())
            {
                if (textSearch.Text == "")
                {
                    CancelSearchSticker();
                    // Clearing the sticker box empties the result list directly, and
                    // CancelSearchSticker only hides the not-found message.
                    viewModel.MyStickerList.Clear();
                }
                else
                {
                    // 입력 시작
                    searchDebounceTimer.Stop();
                    // Same debounce restart as GIF mode, and SearchDebounceTimer_Tick decides
                    // which search runs.
                    searchDebounceTimer.Start();
                }
            }
        }

        /// <summary>
        /// On each scroll, every GIF item is checked against the visible area. Items that intersect
        /// it get their animated URL, and all others get an empty one.
        /// </summary>
        private void MyGList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // view removeallrecele -> itemssource removed -> view removed 만 하면 gifplayer가 destroy 안됨. 강제 release
            if(MyGList.Items.Count > 0)
            {
                // The event sender is the scroll viewer, and its size is the viewport used for the
                // visibility test.
                FrameworkElement scrollViewer = (FrameworkElement)sender;
                foreach (var item in MyGList.Items)
                {
                    try
                    {
                        // Items that have no generated container are not in view, and the
                        // exception that follows for them is caught so the loop moves on.
                        FrameworkElement wrapPanel = (FrameworkElement)MyGList.ItemContainerGenerator.ContainerFromItem(item);
                        GiphyData giphyData = wrapPanel.DataContext as GiphyData;

                        if (giphyData != null)
                        {
                            giphyData.GifUrl = IsFullyOrPartiallyVisible(wrapPanel, scrollViewer) ? giphyData.Url : "";
                        }
                    }
                    catch (Exception) 
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps the child's rectangle into the scroll viewer's coordinates and tests it against the
        /// viewport from (0,0) to the viewer's render size. Any overlap counts as visible. A null
        /// child is not visible.
        /// </summary>
        protected bool IsFullyOrPartiallyVisible(FrameworkElement child, FrameworkElement scrollViewer)
        {
            if (child == null) return false;

            // TransformToAncestor throws when scrollViewer is not an ancestor of child, and the
            // scroll handler catches that per item.
            GeneralTransform transform = child.TransformToAncestor(scrollViewer);
            
            Rect bounds = transform.TransformBounds(new Rect(new System.Windows.Point(0, 0), child.RenderSize));

            Rect viewport = new Rect(new System.Windows.Point(0, 0), scrollViewer.RenderSize);

            // For example, in a 300-high viewer, a child mapped to y −50 with height 60 spans −50
            // to 10 and counts as visible, while with height 40 it ends at −10 and does not.
            return viewport.IntersectsWith(bounds);
        }

        /// <summary>
        /// Switches to the custom sticker tab and hides the paging controls and the no-history
        /// hint.
        /// </summary>
        private void CustomSticker_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ShowControlPage = false;
            viewModel.ShowNoHistoryText = false;
            viewModel.StickerOrGif = StickerGiphyWindowViewModel.StickerType.custom.ToString();
        }

        private void Image_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            StickerData sticker = (sender as System.Windows.Controls.Image).DataContext as StickerData;
            if (sticker.stickerId.StartsWith(""))
            {
                // Each right press builds a new one-item menu bound to this sticker and attaches
                // it to the pressed element.
                ContextMenu contextMenu = new ContextMenu();
                MenuItem menuItem1 = new MenuItem();
                menuItem1.Header = Application.Current.Resources["StickerDelete"].ToString();
                menuItem1.Click += (senderX, ee) =>
                {
                    // Asks the server to delete the custom sticker, using the account, token and
                    // sticker id passed in after the two callbacks. Local data changes only on
                    // success.
                    AccountManager.GetInstance().DeleteCustomSticker(
                        (data) =>
                        {
                            try
                            {
                                JsonObject json = data as JsonObject;
                                // Only status 1 counts as success. Any other status is logged, and
                                // a parse failure falls into the exception log.
                                int result = int.Parse(CommonUtil.GetStringFromJson(json, LorraRex.Util.Constants.STATUS));
                                if (result == 1)
                                {
                                    string customStickerData = DataManager.GetInstance().GetStickerCustom();
                                    // An empty stored string is treated as an empty array.
                                    JsonArray customJsonSticker = (customStickerData.Equals("") ? new JsonArray() : (JsonNode.Parse(customStickerData) as JsonArray));
                                    for (int i = 0; i < customJsonSticker.Count; i++)
                                    {
                                        // Entries are compared using the same string form
                                        // MakeCustomList uses for ids, and only the first match is
                                        // removed.
                                        if (customJsonSticker[i].ToString().Equals(sticker.stickerId))
                                        {
                                            customJsonSticker.RemoveAt(i);
                                            break;
                                        }
                                    }

                                    // The trimmed array is saved back before the visible list is
                                    // updated.
                                    DataManager.GetInstance().SetStickerCustom(customJsonSticker.ToString());

                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        // The callback may run off the UI thread, so the bound
                                        // list is changed through the dispatcher.
                                        viewModel.StickerCustomList.Remove(sticker);
                                    }, 0);
                                }
                                else
                                {
                                    LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), "/removestickerfromcustom recv : " + result.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), "/removestickerfromcustom exception : " + ex.ToString());
                            }
                        },
                        (error) =>
                        {
                            LogUtil.GetInstance().Error(typeof(StickerGiphyWindow), string.Format("/removestickerfromcustom={0}:{1}", sticker.stickerId, error.Message));
                        },
                        DataManager.GetInstance().GetAccount(),
                        DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        sticker.stickerId
                    );
                };

                contextMenu.Items.Add(menuItem1);

                (sender as FrameworkElement).ContextMenu = contextMenu;
            }
        }

        /// <summary>
        /// Turns the stored custom sticker JSON, an array of sticker ids, into StickerData items in
        /// stored order, each pointing at the local PNG for that id with empty product and name. An
        /// empty string gives an empty collection.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<StickerData> MakeCustomList(string data)
        {
#pragma warning disable
            JsonArray cusStickers = (data.Equals("") ? new JsonArray() : (JsonNode.Parse(data) as JsonArray));
#pragma warning restore
            System.Collections.ObjectModel.ObservableCollection<StickerData> stickerDataList = new System.Collections.ObjectModel.ObservableCollection<StickerData>();
            for (int j = 0; j < cusStickers.Count; j++)
            {
                // The path is the sticker folder plus the id and the PNG extension, and no
                // download is queued here for a missing file.
                string filePath = DataManager.GetInstance().GetFolder() + "" + cusStickers[j].ToString() + "" + LorraRex.Util.Constants.PNG;

                StickerData sdata = new StickerData
                {
                    stickerId = cusStickers[j].ToString(),
                    StickerPath = filePath,
                    productId = "",
                    name = ""
                };

                stickerDataList.Add(sdata);
            }

            return stickerDataList;
        }

        /// <summary>
        /// Runs once after typing pauses: the timer is stopped so it does not fire again, and the
        /// search is started.
        /// </summary>
        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            searchDebounceTimer.Stop();
            StartSearchThread();
        }
    }
}
