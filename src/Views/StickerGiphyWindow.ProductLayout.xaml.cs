/*
 * Builds the four sticker lists the window shows and assigns each one to the view model: the "my
 * product" list, the downloadable catalog, the manage list and the custom-sticker list. The data
 * comes from JSON strings and arrays held by DataManager. Product ids from the saved order list
 * and from the personal history are merged first. Each product is then shown as a single tile,
 * taken from its first sticker of the original type, and any PNG missing on disk is queued with
 * DownloadStickerUtil. The stages run in a fixed sequence and share the parsed catalog, the
 * in-memory order list and the history array. A failure inside a try block of the first three
 * stages returns from the method and skips every later stage.
 */
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model.Parameters;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;
using KeyStickerResource = LorraRex.Util.Constants;
namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for StickerGiphyWindow.xaml
    /// </summary>
    public partial class StickerGiphyWindow : Window
    {
        /// <summary>
        /// Every stage is guarded by the same test: step is empty (the default) or contains
        /// STICKER_HISTORY_PRODUCT_ID. For any other step, no list is rebuilt, but the setup reads
        /// and the history merge into myOrderList still run.
        /// </summary>
        private void LayoutProduct(string step = "")
        {
            ObservableCollection<StickerData> myProduct = new ObservableCollection<StickerData>();

            var stickerInfo = DataManager.GetInstance().GetStickerInfo();
            // The catalog is parsed fresh on each call, so the history copies appended in stage
            // three change only this local array and never the stored string.
            JsonArray stickerArray = JsonNode.Parse(stickerInfo) as JsonArray;
            JsonArray orderArray = DataManager.GetInstance().GetStickerOrder();

            // myOrderList holds the saved order of product ids. It is changed in memory below and
            // written back only when an entry is dropped.
            JsonArray myOrderList = DataManager.GetInstance().GetMyOrderList();

            // Ids that resolve against this array are shown from it directly, before the catalog
            // or history is searched.
            JsonArray myStickerMine = CommonUtil.GetJArray(DataManager.GetInstance().GetStickerMine());

            // This version is used only by CheckIsNew in the download stage.
            var updateVersion = DataManager.GetInstance().GetHistoryLastVersion();

            var historyArray = CommonUtil.GetJArray(DataManager.GetInstance().GetSetting(SettingKeys.StickerPersonal));
            // This is the baseline for the IsNew flag on history tiles. It is read once, so every
            // comparison in this call uses the value from before any update below.
            var lastPersonalVersion = DataManager.GetInstance().GetLastPersonalViewedVersion();

            // sort history - move to order
            var moveHistory = historyArray.Where((sticker) => myOrderList.Any((x) => x.ToString() == sticker[LorraRex.Util.Constants.KEY_PRODUCT_ID].ToString()) == false).ToList();
            // History products that are not yet in the order list are pushed to its front one by
            // one, so they end up in reverse history order. For example, history [A, B] and order
            // [C] become [A, C] and then [B, A, C].
            foreach (var sticker in moveHistory)
            {
                myOrderList.Insert(0, sticker[LorraRex.Util.Constants.KEY_PRODUCT_ID].ToString());
            }

            // Stage one builds MyProductList from myOrderList, keeping the order-list sequence.
            if (step.Contains(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID) || step == "")
            {
                // A fixed "product" tile always occupies the first slot, ahead of any real
                // product.
                myProduct.Add(new StickerData() { stickerId = "product", StickerPath = "Image/product.png", productId = "product", name = "product" });

                bool isNeedUpdateOrder;
                // arrCopy collects the ids that survive this pass. Comparing its size with
                // myOrderList later tells whether anything was dropped.
                JsonArray arrCopy = new JsonArray();
                for (int i = 0; i < myOrderList.Count; i++)
                {
                    isNeedUpdateOrder = false;
                    // A mine sticker takes priority: it is kept in the order and the catalog and
                    // history are not searched for that id.
                    StickerData mineData = CheckMineStickerData(myOrderList[i].ToString(), myStickerMine);
                    if (mineData != null)
                    {
                        myProduct.Add(mineData);
                        arrCopy.Add(myOrderList[i].ToString());
                        continue;
                    }
                    // isHide is set only after a matching catalog product that is not hidden has
                    // been handled. When no product matches, or the match is hidden, the history
                    // block below is searched instead.
                    bool isHide = false;
                    for (int j = 0; j < stickerArray.Count; j++)
                    {
                        JsonObject product = stickerArray[j] as JsonObject;
                        string productId = CommonUtil.GetStringFromJson(product, Constants.KEY_PRODUCT_ID);
                        if (!productId.Equals(myOrderList[i].ToString()))
                        {
                            continue;
                        }
                        // A hidden product is marked for removal from the saved order. Because
                        // isHide stays false, a history entry with the same id can still produce a
                        // tile.
                        if (CommonUtil.GetStringFromJson(product, KeyStickerResource.KEY_STATUS) == Constants.SHOW_HIDE_STATUS_HIDE) //hide history
                        {
                            isNeedUpdateOrder = true;
                            break;
                        }
                        // Only the first sticker of the original type in the product becomes its
                        // tile; the break after the try stops the search.
                        JsonArray original = CommonUtil.GetJArrayFromJson(product, Constants.KEY_STICKER);
                        for (int k = 0; k < original.Count; k++)
                        {
                            JsonObject original2 = original[k] as JsonObject;
                            string stickerType = CommonUtil.GetStringFromJson(original2, Constants.KEY_TYPE);
                            if (stickerType.Equals(Constants.STICKER_TYPE_ORIGINAL))
                            {
                                try
                                {
                                    string stickerId = CommonUtil.GetStringFromJson(original2, Constants.KEY_STICKER_ID);
                                    // The local path is built by concatenation: folder, BAR,
                                    // product id, SLASH, sticker id, then the PNG extension.
                                    string stickerFullPath = DataManager.GetInstance().GetFolder() + Constants.BAR + productId + Constants.SLASH + stickerId + Constants.PNG_TYPE;
                                    if (!File.Exists(stickerFullPath))
                                    {
                                        string stickerUrl = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                                        // The tile is added straight away even when its file is
                                        // only queued, so its path may not exist on disk yet.
                                        DownloadStickerUtil.GetInstance().Add(stickerUrl, stickerFullPath, productId, stickerId);
                                    }
                                    myProduct.Add(new StickerData() { stickerId = stickerId, StickerPath = stickerFullPath, productId = productId, name = stickerType });
                                }
                                catch (Exception e)
                                {
                                    // Here the view model list is cleared directly and the
                                    // no-history text is shown. The return skips the remaining
                                    // stages, and the order list is not saved.
                                    LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), e.ToString());
                                    viewModel.MyProductList.Clear();
                                    viewModel.ShowNoHistoryText = true;
                                    return;
                                }
                                break;
                            }
                        }
                        // This is reached even if the product had no original sticker, so such a
                        // product yields no tile and no history lookup.
                        isHide = true;
                        break;
                    }
                    if (!isHide)
                    {
                        // max starts at the stored baseline, so it only rises when a matching
                        // history entry carries a higher version.
                        long max = lastPersonalVersion;
                        for (int j = 0; j < historyArray.Count; j++)
                        {
                            JsonObject history = historyArray[j] as JsonObject;
                            string id = CommonUtil.GetStringFromJson(history, LorraRex.Util.Constants.KEY_PRODUCT_ID);
                            if (!id.Equals(myOrderList[i].ToString()))
                            {
                                continue;
                            }
                            // For example, with a baseline of 5, an entry at version 7 sets max to
                            // 7 and its tile is flagged new, while an entry at version 5 leaves
                            // max at 5 and is not flagged.
                            long itemVersion = CommonUtil.GetLongFromJson(history, LorraRex.Util.Constants.KEY_VERSION);
                            max = Math.Max(max, itemVersion);
                            JsonArray original = CommonUtil.GetJArrayFromJson(history, Constants.KEY_STICKER);
                            for (int k = 0; k < original.Count; k++)
                            {
                                JsonObject original2 = original[k] as JsonObject;
                                string stickerType = CommonUtil.GetStringFromJson(original2, Constants.KEY_TYPE);
                                if (stickerType.Equals(Constants.STICKER_TYPE_ORIGINAL))
                                {
                                    try
                                    {
                                        string stickerId = CommonUtil.GetStringFromJson(original2, Constants.KEY_STICKER_ID);
                                        string stickerFullPath = DataManager.GetInstance().GetFolder() + Constants.BAR + id + Constants.SLASH + stickerId + Constants.PNG_TYPE;
                                        if (!File.Exists(stickerFullPath))
                                        {
                                            string stickerUrl = string.Format(ServerConstant.GetStickerS3Domain(), id, stickerId);
                                            DownloadStickerUtil.GetInstance().Add(stickerUrl, stickerFullPath, id, stickerId);
                                        }
                                        // IsNew compares against lastPersonalVersion as read at
                                        // the start of the method, not against a value stored by
                                        // an earlier iteration.
                                        myProduct.Add(new StickerData()
                                        {
                                            stickerId = stickerId,
                                            StickerPath = stickerFullPath,
                                            productId = id,
                                            name = stickerType,
                                            IsNew = itemVersion > lastPersonalVersion
                                        });
                                    }
                                    catch (Exception e)
                                    {
                                        // Errors on history tiles are only logged. Unlike the
                                        // catalog branch, the loop goes on with the next id.
                                        LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), "personal " + e);
                                    }
                                    break;
                                }
                            }
                            // Only the first history entry whose id matches is used.
                            break;
                        }
                        // The new baseline is stored, and RefreshHasNew is queued through
                        // DispatcherUtil.BeginInvoke rather than run inline.
                        if (max > lastPersonalVersion)
                        {
                            DataManager.GetInstance().SetLastPersonalViewedVersion(max);
                            DispatcherUtil.BeginInvoke(new System.Action(() =>
                            {
                                viewModel.RefreshHasNew();
                            }));
                        }
                    }

                    // Only ids flagged as hidden are left out. Mine ids were already copied above.
                    if (!isNeedUpdateOrder)
                        arrCopy.Add(myOrderList[i].ToString());
                }
                // The counts differ only when a hidden product was skipped. Ids moved in from
                // history sit in both arrays, so those alone do not trigger a save.
                if (arrCopy.Count != myOrderList.Count)
                {
                    DataManager.GetInstance().SetMyOrderList(arrCopy);
                }

                // The collection is fully built before it is handed to the view model in one
                // assignment.
                DispatcherUtil.Invoke(new System.Action(() =>
                {
                    viewModel.MyProductList = myProduct;
                }));
            }

            // Stage two builds DownloadProductList in the catalog order from GetStickerOrder, not
            // in the user's order.
            if (step.Contains(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID) || step == "")
            {
                ObservableCollection<StickerData> downloadProductList = new ObservableCollection<StickerData>();
                for (int i = 0; i < orderArray.Count; i++)
                {
                    for (int j = 0; j < stickerArray.Count; j++)
                    {
                        JsonObject product = stickerArray[j] as JsonObject;
                        string productId = CommonUtil.GetStringFromJson(product, Constants.KEY_PRODUCT_ID);
                        if (!productId.Equals(orderArray[i].ToString()))
                        {
                            continue;
                        }
                        string author = "";
                        string title = "";
                        string desc = "";
                        // Author, title and description come from the Japanese block when the
                        // language is Japanese or anything other than Korean, and from the Korean
                        // block when it is Korean. A missing block leaves all three empty.
                        JsonObject infoObj = CommonUtil.GetJsonObjectFromJson(product, Constants.KEY_INFO);
                        if (infoObj != null)
                        {
                            if (LanguageUtil.GetLanguage().Equals(LanguageUtil.LANGUAGE_JAPAN))
                            {
                                var jpObj = infoObj[LanguageUtil.JAPAN] as JsonObject;
                                if (jpObj != null)
                                {
                                    author = CommonUtil.GetStringFromJson(jpObj, KeyStickerResource.KEY_AUTHOR);
                                    title = CommonUtil.GetStringFromJson(jpObj, KeyStickerResource.KEY_TITLE);
                                    desc = CommonUtil.GetStringFromJson(jpObj, KeyStickerResource.KEY_DESCRIPTION);
                                }
                            }
                            else if (LanguageUtil.GetLanguage().Equals(LanguageUtil.LANGUAGE_KOREA))
                            {
                                var koObj = infoObj[LanguageUtil.KOREA] as JsonObject;
                                if (koObj != null)
                                {
                                    author = CommonUtil.GetStringFromJson(koObj, KeyStickerResource.KEY_AUTHOR);
                                    title = CommonUtil.GetStringFromJson(koObj, KeyStickerResource.KEY_TITLE);
                                    desc = CommonUtil.GetStringFromJson(koObj, KeyStickerResource.KEY_DESCRIPTION);
                                }
                            }
                            else
                            {
                                var jaObj = infoObj[LanguageUtil.JAPAN] as JsonObject;
                                if (jaObj != null)
                                {
                                    author = CommonUtil.GetStringFromJson(jaObj, KeyStickerResource.KEY_AUTHOR);
                                    title = CommonUtil.GetStringFromJson(jaObj, KeyStickerResource.KEY_TITLE);
                                    desc = CommonUtil.GetStringFromJson(jaObj, KeyStickerResource.KEY_DESCRIPTION);
                                }
                            }
                        }
                        // The version is read outside the try block, so a failure here is not
                        // handled by the catch below.
                        var version = (long)product[KeyStickerResource.KEY_VERSION];
                        JsonArray original = CommonUtil.GetJArrayFromJson(product, Constants.KEY_STICKER);
                        for (int k = 0; k < original.Count; k++)
                        {
                            JsonObject original2 = original[k] as JsonObject;
                            string stickerType = CommonUtil.GetStringFromJson(original2, Constants.KEY_TYPE);
                            if (stickerType.Equals(Constants.STICKER_TYPE_ORIGINAL))
                            {
                                try
                                {
                                    string stickerId = CommonUtil.GetStringFromJson(original2, Constants.KEY_STICKER_ID);
                                    string stickerFullPath = DataManager.GetInstance().GetFolder() + Constants.BAR + productId + Constants.SLASH + stickerId + Constants.PNG_TYPE;
                                    if (!File.Exists(stickerFullPath))
                                    {
                                        string stickerUrl = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                                        DownloadStickerUtil.GetInstance().Add(stickerUrl, stickerFullPath, productId, stickerId);
                                    }
                                    var data = new StickerData()
                                    {
                                        stickerId = stickerId,
                                        StickerPath = stickerFullPath,
                                        productId = productId,
                                        name = stickerType,
                                        title = title,
                                        desc = desc,
                                        author = author,
                                        version = version,
                                        IsDownloaded = IsProductIdExists(productId, myOrderList),
                                        IsNew = CheckIsNew(productId, version, updateVersion)
                                    };
                                    downloadProductList.Add(data);
                                    // Stickers whose id starts with either GIF prefix get extra
                                    // handling after they are added to the list.
                                    if (data.stickerId.StartsWith(Constants.GIF_STK_PREFIX) || data.stickerId.StartsWith(Constants.GIF_CCSTK_PREFIX))
                                    {
                                        HandleStickerGif(data);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Only the local list is cleared, so
                                    // viewModel.DownloadProductList keeps its previous value. The
                                    // return skips stages three and four.
                                    LogUtil.GetInstance().Debug(typeof(StickerGiphyWindow), "download " + e);
                                    downloadProductList.Clear();
                                    return;
                                }
                                break;
                            }
                        }
                        break;
                    }
                }
                // Mine stickers are merged in from the raw stored string together with the order
                // list before the list is published.
                AddStickerMine(downloadProductList, DataManager.GetInstance().GetStickerMine(), myOrderList);
                DispatcherUtil.Invoke(new System.Action(() =>
                {
                    viewModel.DownloadProductList = downloadProductList;
                }));
            }

            // Stage three builds StickerManageList over myOrderList, resolving each id against
            // both the catalog and the history.
            if (step.Contains(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID) || step == "")
            {
                ObservableCollection<StickerData> manageList = new ObservableCollection<StickerData>();
                bool isNeedUpdateOrder;
                JsonArray arrCopy = new JsonArray();
                // The history entries are cloned because a JsonNode can belong to only one parent,
                // and adding a parented node throws. They are appended only after stage two, so
                // the download list never sees them.
                foreach (JsonNode item in historyArray)
                {
                    stickerArray.Add(item.DeepClone());
                }
                for (int i = 0; i < myOrderList.Count; i++)
                {
                    isNeedUpdateOrder = false;
                    StickerData mineData = CheckMineStickerData(myOrderList[i].ToString(), myStickerMine);
                    if (mineData != null)
                    {
                        manageList.Add(mineData);
                        arrCopy.Add(myOrderList[i].ToString());
                        continue;
                    }
                    // Catalog entries come before the appended history copies, so a product
                    // present in both is resolved from the catalog.
                    for (int j = 0; j < stickerArray.Count; j++)
                    {
                        JsonObject product = stickerArray[j] as JsonObject;
                        string productId = CommonUtil.GetStringFromJson(product, Constants.KEY_PRODUCT_ID);
                        if (!productId.Equals(myOrderList[i].ToString()))
                        {
                            continue;
                        }
                        // The hide check also applies to the history copies here. This stage can
                        // therefore drop ids that stage one kept.
                        if (CommonUtil.GetStringFromJson(product, KeyStickerResource.KEY_STATUS) == Constants.SHOW_HIDE_STATUS_HIDE) //hide history
                        {
                            isNeedUpdateOrder = true;
                            break;

                        }
                        string author = "";
                        string title = "";
                        string desc = "";
                        JsonObject infoObj = CommonUtil.GetJsonObjectFromJson(product, Constants.KEY_INFO);
                        if (infoObj != null)
                        {
                            if (LanguageUtil.GetLanguage().Equals(LanguageUtil.LANGUAGE_JAPAN))
                            {
                                var jpObj = infoObj[LanguageUtil.JAPAN] as JsonObject;
                                if (jpObj != null)
                                {
                                    author = CommonUtil.GetStringFromJson(jpObj, KeyStickerResource.KEY_AUTHOR);
                                    title = CommonUtil.GetStringFromJson(jpObj, KeyStickerResource.KEY_TITLE);
                                    desc = CommonUtil.GetStringFromJson(jpObj, KeyStickerResource.KEY_DESCRIPTION);
                                }
                            }
                            else if (LanguageUtil.GetLanguage().Equals(LanguageUtil.LANGUAGE_KOREA))
                            {
                                var koObj = infoObj[LanguageUtil.KOREA] as JsonObject;
                                if (koObj != null)
                                {
                                    author = CommonUtil.GetStringFromJson(koObj, KeyStickerResource.KEY_AUTHOR);
                                    title = CommonUtil.GetStringFromJson(koObj, KeyStickerResource.KEY_TITLE);
                                    desc = CommonUtil.GetStringFromJson(koObj, KeyStickerResource.KEY_DESCRIPTION);
                                }
                            }
                            else
                            {
                                var jaObj = infoObj[LanguageUtil.JAPAN] as JsonObject;
                                if (jaObj != null)
                                {
                                    author = CommonUtil.GetStringFromJson(jaObj, KeyStickerResource.KEY_AUTHOR);
                                    title = CommonUtil.GetStringFromJson(jaObj, KeyStickerResource.KEY_TITLE);
                                    desc = CommonUtil.GetStringFromJson(jaObj, KeyStickerResource.KEY_DESCRIPTION);
                                }
                            }
                        }
                        JsonArray original = CommonUtil.GetJArrayFromJson(product, Constants.KEY_STICKER);
                        for (int k = 0; k < original.Count; k++)
                        {
                            JsonObject original2 = original[k] as JsonObject;
                            string stickerType = CommonUtil.GetStringFromJson(original2, Constants.KEY_TYPE);
                            if (stickerType.Equals(Constants.STICKER_TYPE_ORIGINAL))
                            {
                                try
                                {
                                    string stickerId = CommonUtil.GetStringFromJson(original2, Constants.KEY_STICKER_ID);
                                    string stickerFullPath = DataManager.GetInstance().GetFolder() + Constants.BAR + productId + Constants.SLASH + stickerId + Constants.PNG_TYPE;
                                    if (!File.Exists(stickerFullPath))
                                    {
                                        string stickerUrl = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                                        DownloadStickerUtil.GetInstance().Add(stickerUrl, stickerFullPath, productId, stickerId);
                                    }
                                    var sticker = new StickerData()
                                    {
                                        stickerId = stickerId,
                                        StickerPath = stickerFullPath,
                                        productId = productId,
                                        name = stickerType,
                                        title = title,
                                        desc = desc,
                                        author = author,
                                        IsDownloaded = true,
                                    };
                                    manageList.Add(sticker);
                                    if (sticker.stickerId.StartsWith(Constants.GIF_STK_PREFIX) || sticker.stickerId.StartsWith(Constants.GIF_CCSTK_PREFIX))
                                    {
                                        HandleStickerGif(sticker);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The local list is cleared, StickerManageList is not
                                    // replaced, and the return skips the custom stage.
                                    LogUtil.GetInstance().Debug(typeof(StickerGiphyWindowViewModel), "edit " + e);
                                    manageList.Clear();
                                    return;
                                }
                                break;
                            }
                        }
                        break;
                    }
                    if (!isNeedUpdateOrder)
                        arrCopy.Add(myOrderList[i].ToString());

                }
                // A second save can happen here. Its contents may differ from stage one's because
                // the hidden status of history copies is also checked.
                if (arrCopy.Count != myOrderList.Count)
                {
                    DataManager.GetInstance().SetMyOrderList(arrCopy);
                }
                DispatcherUtil.Invoke(new System.Action(() =>
                {
                    viewModel.StickerManageList = manageList;
                }));
            }

            if (step.Contains(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID) || step == "")
            {
                // Stage four builds StickerCustomList from a stored array of sticker ids.
                string myCustomResource = DataManager.GetInstance().GetStickerCustom();
                // An empty stored string is treated as an empty array, and then no custom list is
                // assigned at all.
                JsonArray ja = myCustomResource == "" ? new JsonArray() : JsonNode.Parse(myCustomResource) as JsonArray;
                if (ja.Count > 0)
                {
                    ObservableCollection<StickerData> myCustom = new ObservableCollection<StickerData>();
                    for (int i = 0; i < ja.Count; i++)
                    {
                        // A failure on one custom entry is swallowed without logging and skips
                        // only that entry.
                        try
                        {
                            string stickerId = ja[i].ToString();
                            // Custom stickers live in a fixed "customsticker" folder joined with
                            // BAR on both sides, unlike the product path, which uses SLASH before
                            // the sticker id.
                            string stickerFullPath = DataManager.GetInstance().GetFolder() + Constants.BAR + "customsticker" + Constants.BAR + stickerId + Constants.PNG_TYPE;
                            if (!File.Exists(stickerFullPath))
                            {
                                string stickerUrl = string.Format(ServerConstant.GetStickerS3Domain(), "customsticker", stickerId);
                                // The formatted URL gets "customsticker" appended before it is
                                // queued.
                                DownloadStickerUtil.GetInstance().Add(stickerUrl + "customsticker", stickerFullPath, "customsticker", stickerId);
                            }
                            var data = new StickerData() { stickerId = stickerId, StickerPath = stickerFullPath, productId = "customsticker", name = "" };
                            myCustom.Add(data);
                            // Only the CCSTK GIF prefix is checked for custom stickers.
                            if (data.stickerId.StartsWith(Constants.GIF_CCSTK_PREFIX))
                            {
                                HandleStickerGif(data);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // The list is replaced only when at least one entry was built, so an empty
                    // result leaves the previous custom list in place.
                    if (myCustom.Count > 0)
                    {
                        DispatcherUtil.Invoke(new System.Action(() =>
                        {
                            viewModel.StickerCustomList = myCustom;
                        }));
                    }
                }
            }
        }
    }
}
