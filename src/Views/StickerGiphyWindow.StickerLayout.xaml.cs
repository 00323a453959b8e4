/*
 * Fills the window's sticker grid for one selected key: the recent-sticker history, a product
 * found in the GetStickerMine data when IsStickerMine accepts it, or otherwise a product from
 * StickerInfo merged with the StickerPersonal setting. Every shown sticker follows the same path.
 * A local PNG path is built under the sticker folder, and a download is queued when that file is
 * missing. Tooltip keywords come from the keyword cache for the current keyword language, plus the
 * Korean cache when that language is not "ko". The result is appended as a StickerData to
 * viewModel.MyStickerList. The keyword scans rely on the cache keeping related entries next to
 * each other, because each scan stops at the first non-matching entry after a match. The method
 * only appends to the list, and it ends by setting ShowNoHistoryText from whether the list is
 * empty.
 */
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model.Results;
using LorraRex.Bean;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Properties;
using LorraRex.Util;
using LorraRex.ViewModel;
using log4net.Repository.Hierarchy;
using Microsoft.Win32.SafeHandles;
using Org.BouncyCastle.Security;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using static System.Net.Mime.MediaTypeNames;
using static Windows.UI.Input.GestureRecognizer;
using static Windows.UI.Notifications.Notification;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.Forms.DataFormats;
using File = System.IO.File;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using ListView = System.Windows.Controls.ListView;
using MediaElement = System.Windows.Controls.MediaElement;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using SystemColors = System.Windows.SystemColors;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;
using static System.Net.WebRequestMethods;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for StickerGiphyWindow.xaml
    /// </summary>
    public partial class StickerGiphyWindow : Window
    {
        /// <summary>
        /// showproduct picks the source of the stickers and must not be null, since Equals is
        /// called on it directly. Nothing here empties MyStickerList first (only the history error
        /// path clears it), so tiles are added after whatever the list already holds.
        /// </summary>
        private void LayoutSticker(string showproduct)
        {
            // History branch: the tiles come from the stored history list rather than from any
            // product's sticker array, and no price filter is applied.
            if (showproduct.Equals(LorraRex.Util.Constants.STICKER_HISTORY_PRODUCT_ID))
            {
                // An empty history sets the flag and returns at once, so the final flag assignment
                // at the end of the method is skipped on this path.
                if (DataManager.GetInstance().GetStickerHistoryList().Count == 0)
                {
                    viewModel.ShowNoHistoryText = true;
                    return;
                }
                else
                {
                    // Each history entry yields at most one tile, added in the order the history
                    // list returns them.
                    foreach (StickerData stickerData in DataManager.GetInstance().GetStickerHistoryList())
                    {
                        // Local file location is folder, product id and sticker id joined with
                        // backslashes, e.g. folder "C:\S", product "p1", sticker "s2" gives
                        // "C:\S\p1\s2.png".
                        string path = DataManager.GetInstance().GetFolder() + @"\" + stickerData.productId + @"\" + stickerData.stickerId + ".png";
                        // Only a missing file is queued for download; the tile is still added
                        // below with this path, so it can point at a file that has not arrived
                        // yet.
                        if (!File.Exists(path))
                        {
                            //다운로드 큐에 넣기
                            string url = string.Format(ServerConstant.GetStickerS3Domain(), stickerData.productId, stickerData.stickerId);
                            
                            // The URL comes from the S3 domain format string filled with product
                            // id then sticker id; the download helper also receives both ids and
                            // the target path.
                            DownloadStickerUtil.GetInstance().Add(url, path, stickerData.productId, stickerData.stickerId);
                        }

                        // The cache can be null or empty, in which case this scan is skipped and
                        // only Korean keywords (if any) end up in the tooltip.
                        JsonArray jsonArray = DataManager.GetInstance().GetStickerKeywordCache(CommonUtil.GetStickerKeywordLanguage());
                        // bFind records that the run of entries for this exact sticker has
                        // started, which lets the scan stop once that run ends.
                        bool bFind = false;
                        string keywordsEng = "";

                        if (jsonArray is not null && jsonArray.Count > 0)
                        {
                            // Linear scan. Example: entries p1/s1 "hi", p1/s1 "hey", p1/s2 "bye"
                            // while looking for p1/s1 give "hi,hey"; the third entry has the same
                            // product but a different sticker after a match, so the loop breaks.
                            for (int i = 0; i < jsonArray.Count; i++)
                            {
                                // An exception while reading one entry is swallowed, so a single
                                // bad entry does not end the scan or the method.
                                try
                                {
                                    JsonObject jsonObject = jsonArray[i] as JsonObject;
                                    if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "") == stickerData.productId)
                                    {
                                        if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_STICKER_ID, "") == stickerData.stickerId)
                                        {
                                            bFind = true;
                                            // Keywords are joined with commas: the first match
                                            // sets the string, and each later match adds "," plus
                                            // its keyword.
                                            keywordsEng += keywordsEng == "" ? CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "") : "," + CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "");
                                        }
                                        else if (bFind)
                                        {
                                            // The product still matches but the sticker id changed
                                            // after a run was found, so the run for this sticker
                                            // is over.
                                            break;
                                        }
                                    }
                                    else if (bFind)
                                    {
                                        // The product id changed after a run was found; any
                                        // further entries for this sticker would have to be
                                        // non-contiguous and are not looked for.
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }


                        // bFind is reset so the Korean scan detects its own run. keywordsEng is
                        // kept, so Korean keywords are appended after the current-language ones,
                        // e.g. "hi,hey" plus "안녕" gives "hi,hey,안녕".
                        bFind = false;
                        // When the keyword language is already "ko", the first scan has read the
                        // Korean cache, and repeating it would duplicate every keyword.
                        if (CommonUtil.GetStickerKeywordLanguage() != "ko")
                        {
                            JsonArray jsonArrayKr = DataManager.GetInstance().GetStickerKeywordCache("ko");
                            if (jsonArrayKr is not null && jsonArrayKr.Count > 0)
                            {
                                for (int i = 0; i < jsonArrayKr.Count; i++)
                                {
                                    try
                                    {
                                        JsonObject jsonObject = jsonArrayKr[i] as JsonObject;
                                        if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "") == stickerData.productId)
                                        {
                                            if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_STICKER_ID, "") == stickerData.stickerId)
                                            {
                                                bFind = true;
                                                keywordsEng += keywordsEng == "" ? CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "") : "," + CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "");
                                            }
                                            else if (bFind)
                                            {
                                                break;
                                            }
                                        }
                                        else if (bFind)
                                        {
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                        }


                        try
                        {
                            // A fresh StickerData is built from the history entry's ids and name,
                            // with the computed local path and the combined keywords as its
                            // Tooltip.
                            StickerData stickerData1 = new StickerData() { stickerId = stickerData.stickerId, StickerPath = path, productId = stickerData.productId, name = stickerData.name, Tooltip = keywordsEng };
                            // Ids beginning with either spelling, "animate" or "animeted", go
                            // through HandleStickerGif before the tile is added.
                            if (stickerData1.stickerId.StartsWith("animate") || stickerData1.stickerId.StartsWith("animeted"))
                                HandleStickerGif(stickerData1);
                            viewModel.MyStickerList.Add(stickerData1);
                        }
                        catch (Exception ex)
                        {
                            // A failure while building or adding one tile is logged.
                            LogUtil.GetInstance().Debug(typeof(StickerGiphyWindowViewModel), "error : " + ex);
                            // The whole list is then cleared and the no-history text shown. The
                            // foreach still continues, so later entries can be added again, and
                            // the final line recomputes the flag from the resulting count.
                            viewModel.MyStickerList.Clear();
                            viewModel.ShowNoHistoryText = true;
                        }
                    }
                }
            }
            else
            {
                // Parses the stored sticker-mine string into a JSON array whose items carry a
                // product id and a sticker array.
                JsonArray StickerMine = CommonUtil.GetJArray(DataManager.GetInstance().GetStickerMine());
                // IsStickerMine decides between this data and the StickerInfo-plus-personal data
                // for the same showproduct.
                if (IsStickerMine(showproduct, StickerMine))
                {
                    // Only the first item whose product id equals showproduct is used, because of
                    // the break after its stickers are processed.
                    for (int i = 0; i < StickerMine.Count; i++)
                    {
                        JsonObject item = StickerMine[i] as JsonObject;
                        string productId = CommonUtil.GetStringFromJson(item, LorraRex.Util.Constants.KEY_PRODUCT_ID, "");
                        if (productId.Equals(showproduct))
                        {
                            JsonArray jsonArray = DataManager.GetInstance().GetStickerKeywordCache(CommonUtil.GetStickerKeywordLanguage());

                            // A JsonObject serves as a string-to-string map from key to
                            // comma-joined keywords for this product.
                            JsonObject keywordsEngs = new JsonObject();
                            if (jsonArray is not null && jsonArray.Count > 0)
                            {
                                bool bFind = false;
                                // stickerIndexs holds the key read from the previous matching
                                // entry. The first entry of a run therefore adds a property, and
                                // each following one appends to it.
                                string stickerIndexs = "";
                                for (int i1 = 0; i1 < jsonArray.Count; i1++)
                                {
                                    try
                                    {
                                        JsonObject jsonObject = jsonArray[i1] as JsonObject;
                                        if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "") == productId)
                                        {
                                            bFind = true;
                                            // A key that differs from the previous one starts a
                                            // new property. This also keeps JsonObject.Add from
                                            // throwing on a duplicate key within the run.
                                            if (stickerIndexs != CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""))
                                            {
                                                keywordsEngs.Add(CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""), CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, ""));
                                            }
                                            else
                                            {
                                                // Appends to the existing value, e.g. "a" then
                                                // keyword "b" gives "a,b".
                                                keywordsEngs[stickerIndexs] = keywordsEngs[stickerIndexs]?.ToString() + "," + CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "");
                                            }
                                            stickerIndexs = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "");
                                        }
                                        else if (bFind)
                                        {
                                            // The cache is scanned only until the contiguous run
                                            // for this product ends.
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // The Korean map is built the same way. It stays empty when the
                            // keyword language is "ko", so the tooltip then holds only the first
                            // map's keywords.
                            JsonObject keywordsKors = new JsonObject();
                            if (CommonUtil.GetStickerKeywordLanguage() != "ko")
                            {
                                JsonArray jsonArrayKr = DataManager.GetInstance().GetStickerKeywordCache("ko");
                                if (jsonArrayKr is not null && jsonArrayKr.Count > 0)
                                {
                                    bool bFind = false;
                                    string stickerIndexs = "";
                                    for (int i1 = 0; i1 < jsonArrayKr.Count; i1++)
                                    {
                                        try
                                        {
                                            JsonObject jsonObject = jsonArrayKr[i1] as JsonObject;
                                            if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "") == productId)
                                            {
                                                bFind = true;
                                                if (stickerIndexs != CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""))
                                                {
                                                    keywordsKors.Add(CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""), CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, ""));
                                                }
                                                else
                                                {
                                                    keywordsKors[stickerIndexs] = keywordsKors[stickerIndexs]?.ToString() + "," + CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "");
                                                }
                                                stickerIndexs = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "");
                                            }
                                            else if (bFind)
                                            {
                                                break;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }

                            // The sticker array of the matched product; each element supplies a
                            // sticker id and a price string.
                            JsonArray stickerList = CommonUtil.GetJArrayFromJson(item, LorraRex.Util.Constants.KEY_STICKER);
                            for (int i1 = 0; i1 < stickerList.Count; i1++)
                            {
                                JsonObject jsonObject = stickerList[i1] as JsonObject;
                                string stickerIndex = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_STICKER_ID, "");
                                string price = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRICE, "");
                                // Stickers whose price string is exactly "-1" or "0" are left out.
                                // Any other value is shown, including "100" and an empty or
                                // missing price. The product check always holds here because the
                                // item was already matched.
                                if (productId.Equals(showproduct) && !price.Equals("-1") && !price.Equals("0")) 
                                {
                                    // Same path rule as in the history branch:
                                    // folder\productId\stickerId.png.
                                    string path = DataManager.GetInstance().GetFolder() + @"\" + productId + @"\" + stickerIndex + ".png";
                                    if (!File.Exists(path))
                                    {
                                        //다운로드 큐에 넣기
                                        string url = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerIndex);
                                        // A missing file is queued for download while the tile is
                                        // still created.
                                        DownloadStickerUtil.GetInstance().Add(url, path, productId, stickerIndex);
                                    }

                                    string keywordsEng = "";
                                    // Takes the value of the first property whose key equals this
                                    // sticker id. With no such key the tooltip starts empty.
                                    foreach (var keywordsEng1 in keywordsEngs)
                                    {
                                        if (keywordsEng1.Key == stickerIndex)
                                        {
                                            keywordsEng = keywordsEng1.Value.ToString();
                                            break;
                                        }
                                    }

                                    // The Korean value for the same key is appended after a comma,
                                    // or becomes the whole tooltip if nothing was found in the
                                    // first map.
                                    foreach (var keywordsKor in keywordsKors)
                                    {
                                        if (keywordsKor.Key == stickerIndex)
                                        {
                                            keywordsEng += keywordsEng == "" ? keywordsKor.Value.ToString() : "," + keywordsKor.Value.ToString();
                                            break;
                                        }
                                    }

                                    // In this branch the tile's name holds the price string rather
                                    // than a display name.
                                    StickerData stickerData = new StickerData() { stickerId = stickerIndex, StickerPath = path, productId = productId, name = price, Tooltip = keywordsEng };
                                    if (stickerData.stickerId.StartsWith("animate") || stickerData.stickerId.StartsWith("animeted"))
                                        HandleStickerGif(stickerData);
                                    viewModel.MyStickerList.Add(stickerData);
                                }
                            }

                            // Stops the product scan after the first matching item, so a duplicate
                            // product id later in the array is ignored.
                            break;
                        }
                    }
                }
                else
                {
                    // StickerInfo is parsed again on every call, so adding personal entries below
                    // changes only this local array and never StickerInfo itself.
                    JsonArray jsonArray1 = JsonNode.Parse(StickerInfo) as JsonArray; 

                    string myPacket = DataManager.GetInstance().GetSetting(SettingKeys.StickerPersonal);
                    // The StickerPersonal setting is parsed into an array whose items are appended
                    // after the StickerInfo items.
                    JsonArray my = CommonUtil.GetJArray(myPacket);
                    foreach (JsonNode jsonNode in my)
                    {
                        // DeepClone is needed because a JsonNode can belong to only one parent;
                        // adding a node still owned by the parsed setting array would throw
                        // InvalidOperationException.
                        jsonArray1.Add(jsonNode.DeepClone());
                    }

                    // Unlike the branch above, there is no break here. Every item with the
                    // requested product id contributes its stickers, e.g. an id present in both
                    // StickerInfo and the personal setting produces both sets of tiles.
                    for (int i = 0; i < jsonArray1.Count; i++)
                    {

                        JsonObject item = jsonArray1[i] as JsonObject;
                        string productId = CommonUtil.GetStringFromJson(item, LorraRex.Util.Constants.KEY_PRODUCT_ID, "");
                        if (productId.Equals(showproduct))
                        {
                            // The sticker array is read before the keyword maps are built; it is
                            // used only by the tile loop further down.
                            JsonArray stickerList = CommonUtil.GetJArrayFromJson(item, LorraRex.Util.Constants.KEY_STICKER);
                            JsonArray jsonArray = DataManager.GetInstance().GetStickerKeywordCache(CommonUtil.GetStickerKeywordLanguage());

                            // Keyword map for the current language, keyed and joined exactly as in
                            // the branch above, and empty when the cache is null or empty.
                            JsonObject keywordsEngs = new JsonObject();
                            if (jsonArray is not null && jsonArray.Count > 0)
                            {
                                bool bFind = false;
                                string stickerIndexs = "";
                                for (int i1 = 0; i1 < jsonArray.Count; i1++)
                                {
                                    try
                                    {
                                        JsonObject jsonObject = jsonArray[i1] as JsonObject;
                                        if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "") == productId)
                                        {
                                            bFind = true;
                                            if (stickerIndexs != CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""))
                                            {
                                                keywordsEngs.Add(CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""), CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, ""));
                                            }
                                            else
                                            {
                                                keywordsEngs[stickerIndexs] = keywordsEngs[stickerIndexs]?.ToString() + "," + CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "");
                                            }
                                            stickerIndexs = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "");
                                        }
                                        else if (bFind)
                                        {
                                            // Ends the scan once the contiguous run of entries for
                                            // this product has been passed.
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }


                            // The Korean map is left empty when the keyword language is "ko", so
                            // that cache is not read twice.
                            JsonObject keywordsKors = new JsonObject();
                            if (CommonUtil.GetStickerKeywordLanguage() != "ko")
                            {
                                JsonArray jsonArrayKr = DataManager.GetInstance().GetStickerKeywordCache("ko");
                                if (jsonArrayKr is not null && jsonArrayKr.Count > 0)
                                {
                                    bool bFind = false;
                                    string stickerIndexs = "";
                                    for (int i1 = 0; i1 < jsonArrayKr.Count; i1++)
                                    {
                                        try
                                        {
                                            JsonObject jsonObject = jsonArrayKr[i1] as JsonObject;
                                            if (CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "") == productId)
                                            {
                                                bFind = true;
                                                if (stickerIndexs != CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""))
                                                {
                                                    keywordsKors.Add(CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, ""), CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, ""));
                                                }
                                                else
                                                {
                                                    keywordsKors[stickerIndexs] = keywordsKors[stickerIndexs]?.ToString() + "," + CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_KEYWORD, "");
                                                }
                                                stickerIndexs = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRODUCT_ID, "");
                                            }
                                            else if (bFind)
                                            {
                                                break;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }

                            for (int i1 = 0; i1 < stickerList.Count; i1++)
                            {
                                JsonObject jsonObject = stickerList[i1] as JsonObject;
                                string stickerIndex = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_STICKER_ID, "");
                                string price = CommonUtil.GetStringFromJson(jsonObject, LorraRex.Util.Constants.KEY_PRICE, "");
                                // Same price filter as above: "-1" and "0" are skipped, and every
                                // other string, empty included, is shown.
                                if (productId.Equals(showproduct) && !price.Equals("-1") && !price.Equals("0"))
                                {
                                    // Local path and the download-on-missing rule match the other
                                    // branches.
                                    string path = DataManager.GetInstance().GetFolder() + @"\" + productId + @"\" + stickerIndex + ".png";
                                    if (!File.Exists(path))
                                    {
                                        //다운로드 큐에 넣기
                                        string url = string.Format(ServerConstant.GetStickerS3Domain(), productId, stickerIndex);
                                        DownloadStickerUtil.GetInstance().Add(url, path, productId, stickerIndex);
                                    }
 
                                    string keywordsEng = "";
                                    // The first property whose key equals the sticker id supplies
                                    // the current-language keywords.
                                    foreach (var keywordsEng1 in keywordsEngs)
                                    {
                                        if (keywordsEng1.Key == stickerIndex)
                                        {
                                            keywordsEng = keywordsEng1.Value.ToString();
                                            break;
                                        }
                                    }

                                    // Korean keywords for the same key are added after a comma
                                    // when a current-language value exists, and on their own
                                    // otherwise.
                                    foreach (var keywordsKor in keywordsKors)
                                    {
                                        if (keywordsKor.Key == stickerIndex)
                                        {
                                            keywordsEng += keywordsEng == "" ? keywordsKor.Value.ToString() : "," + keywordsKor.Value.ToString();
                                            break;
                                        }
                                    }

                                    // As in the mine branch, the price string is stored as the
                                    // tile's name.
                                    StickerData stickerData = new StickerData() { stickerId = stickerIndex, StickerPath = path, productId = productId, name = price, Tooltip = keywordsEng };
                                    // The animated-id prefix check and the HandleStickerGif call
                                    // are the same as in the other branches.
                                    if (stickerData.stickerId.StartsWith("animate") || stickerData.stickerId.StartsWith("animeted"))
                                        HandleStickerGif(stickerData);
                                    viewModel.MyStickerList.Add(stickerData);
                                }
                            }
                        }
                    }
                }
            }
            // Runs for every path except the empty-history return. It sets the flag from the final
            // count, overriding anything set earlier, e.g. by the history error path.
            viewModel.ShowNoHistoryText = viewModel.MyStickerList.Count == 0 ? true : false;
        }
    }
}
