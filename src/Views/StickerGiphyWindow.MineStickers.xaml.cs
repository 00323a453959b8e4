/*
 * Merges a JSON array of the user's own sticker products into the window's sticker list, building
 * one StickerData per product from its titleDesc entry and its sticker file named "0".
 * AddStickerMine parses the array, skips product IDs already in the list, calls GetMineStickerData
 * for each remaining entry and inserts the result by version. GetMineStickerData builds the local
 * image path, checks that it resolves inside the sticker folder, and queues a download when the
 * file is missing; it sets the downloaded and new flags through IsProductIdExists and CheckIsNew.
 * The highest version among new items is saved as the last viewed version, so the next call will
 * not flag those items as new.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Data;

namespace LorraRex.Views
{
    public partial class StickerGiphyWindow : Window
    {
        /// <summary>
        /// A product counts as new only when its version is above the last viewed version and its
        /// ID is not in HasViewdList. For example, with version 7, last viewed 5 and the ID absent,
        /// it returns true; with version 5 and last viewed 5, it returns false.
        /// </summary>
        private Boolean CheckIsNew(String productId, Int64 version, Int64 currentVersion)
        {
            Boolean b = false;
            if (version > currentVersion)
            {
                b = true;
                foreach (String s in HasViewdList)
                {
                    if (s.Equals(productId))
                    {
                        b = false;
                        break;
                    }
                }
            }

            return b;

        }


        private void AddStickerMine(ObservableCollection<StickerData> stickerShopList, String stickerMine, JsonArray myOrderList)
        {
            // Any exception stops the whole loop without a message. Items inserted before the
            // failure stay in the list, and the last viewed version is not saved.
            try
            {
                JsonArray jsonArray = JsonNode.Parse(stickerMine) as JsonArray;
                Int64 maxVersion = 0;
                // Read once before the loop, so every entry is compared against the same stored
                // value, even though this call may raise it at the end.
                Int64 lastViewdVersion = DataManager.GetInstance().GetHistoryLastViewedVersion();

                for (int i = 0; i < jsonArray.Count; i++)
                {
                    JsonObject jsonObject = jsonArray[i] as JsonObject;
                    String productId = CommonUtil.GetStringFromJson(jsonObject, "productId", "");
                    if (CheckProductExists(productId, stickerShopList))
                    {
                        continue;
                    }
                    StickerData stickerData = GetMineStickerData(jsonObject, myOrderList, lastViewdVersion);
                    Boolean bIsInsert = false;
                    // Inserts before the first item with a lower version, which keeps a list that
                    // is already in descending order sorted. For example, [5,3] plus 4 becomes
                    // [5,4,3]. An equal version goes after the existing ones: adding 3 to [5,3]
                    // appends it.
                    for (int j = 0; j < stickerShopList.Count; j++)
                    {
                        if (stickerShopList[j].version < stickerData.version)
                        {
                            bIsInsert = true;
                            stickerShopList.Insert(j, stickerData);
                            if (stickerData.IsNew)
                            {
                                maxVersion = Math.Max(stickerData.version, maxVersion);
                            }

                            break;
                        }
                    }

                    if (!bIsInsert)
                    {
                        stickerShopList.Add(stickerData);

                        if (stickerData.IsNew)
                        {
                            maxVersion = Math.Max(stickerData.version, maxVersion);
                        }
                    }
                }

                // maxVersion stays 0 when no inserted item was new, so the stored value is left
                // unchanged.
                if (maxVersion > 0)
                {
                    DataManager.GetInstance().SetHistoryLastViewedVersion(maxVersion);
                }
            }
            catch (Exception)
            {

            }
        }

        private bool CheckProductExists(String productId, ObservableCollection<StickerData> stickerShopList)
        {

            Boolean b = false;
            for (int i = 0; i < stickerShopList.Count; i++)
            {
                if (stickerShopList[i].productId.Equals(productId))
                {
                    b = true;
                    break;
                }
            }

            return b;

        }

        /// <summary>
        /// Returns null when no sticker file is named "0", when the path check fails, or when
        /// building the item throws.
        /// </summary>
        private StickerData? GetMineStickerData(JsonObject product, JsonArray myOrderList, Int64 viewdVersion)
        {
            StickerData? stickerData = null;
            Int64 version = CommonUtil.GetLongFromJson(product, "version", 0);
            String productId = CommonUtil.GetStringFromJson(product, "productId", "");
            String title = "";
            String desc = "";
            String author = "";

            JsonObject titleDesc = CommonUtil.GetJsonObjectFromJson(product, "titleDesc");
            if (titleDesc != null)
            {
                // Each language branch reads the same "tw" entry. If that entry is absent, title,
                // desc and author stay empty strings.
                if (LanguageUtil.GetLanguage().Equals("ja"))
                {
                    if (titleDesc["tw"] != null)
                    {
                        JsonObject szhTitle = CommonUtil.GetJsonObjectFromJson(titleDesc, "tw");
                        author = CommonUtil.GetStringFromJson(szhTitle, "author", "");
                        title = CommonUtil.GetStringFromJson(szhTitle, "title", "");
                        desc = CommonUtil.GetStringFromJson(szhTitle, "desc", "");
                    }
                }
                else if (LanguageUtil.GetLanguage().Equals("ko"))
                {
                    if (titleDesc["tw"] != null)
                    {
                        JsonObject enTitle = CommonUtil.GetJsonObjectFromJson(titleDesc, "tw");
                        author = CommonUtil.GetStringFromJson(enTitle, "author", "");
                        title = CommonUtil.GetStringFromJson(enTitle, "title", "");
                        desc = CommonUtil.GetStringFromJson(enTitle, "desc", "");
                    }
                }
                else
                {
                    if (titleDesc["tw"] != null)
                    {
                        JsonObject zhTitle = CommonUtil.GetJsonObjectFromJson(titleDesc, "tw");
                        author = CommonUtil.GetStringFromJson(zhTitle, "author", "");
                        title = CommonUtil.GetStringFromJson(zhTitle, "title", "");
                        desc = CommonUtil.GetStringFromJson(zhTitle, "desc", "");
                    }
                }
            }

            JsonArray jsonFiles = CommonUtil.GetJArrayFromJson(product, "stickers");
            for (int j = 0; j < jsonFiles.Count; j++)
            {
                JsonObject file = jsonFiles[j] as JsonObject;
                String name = CommonUtil.GetStringFromJson(file, "name", "");
                // Only the first file named "0" is used. The break at the end of this block leaves
                // the loop whether or not an item was built.
                if (name.Equals("0"))
                {
                    try
                    {
                        String userVersion = CommonUtil.GetStringFromJson(file, "version", "");
                        String stickerFolder = DataManager.GetInstance().GetFolder() + "/";
                        // The path has the form folder/productId/jpg/userVersion.png. Both
                        // productId and userVersion come from the JSON, so they can contain path
                        // segments.
                        String stickerLocalFolderPath = stickerFolder + productId + "/jpg/" + userVersion + ".png";

                        // If the resolved path leaves the sticker folder, the break skips building
                        // the item, and the method returns null.
                        if (!IsInsideFolder(stickerFolder, stickerLocalFolderPath))
                        {
                            break;
                        }

                        // The item is built even when the file is only queued for download, so
                        // StickerPath can point to a file that does not exist yet.
                        if (!File.Exists(stickerLocalFolderPath))
                        {
                            String stickerS3Url = string.Format(ServerConstant.GetStickerS3Domain(), productId, userVersion);
                            DownloadStickerUtil.GetInstance().Add(stickerS3Url, stickerLocalFolderPath, productId, userVersion);

                        }

                        stickerData = new StickerData
                        {
                            stickerId = userVersion,
                            StickerPath = stickerLocalFolderPath,
                            productId = productId,
                            name = name,
                            title = title,
                            desc = desc,
                            author = author,
                            version = version,
                            isMineSticker = true,
                            IsDownloaded = IsProductIdExists(productId, myOrderList),
                            IsNew = CheckIsNew(productId, version, viewdVersion)
                        };
                        // IDs that start with either prefix string are also passed to
                        // HandleStickerGif after the item is built.
                        if (stickerData.stickerId.StartsWith("STICKER_GIF_PREFIX") || stickerData.stickerId.StartsWith("STICKER_ANIMATED_PREFIX"))
                        {
                            HandleStickerGif(stickerData);
                        }
                    }
                    catch (Exception)
                    {

                    }

                    break;
                }
            }

            return stickerData;
        }

        /// <summary>
        /// Both paths are resolved to absolute form first, so ".." segments are applied before the
        /// comparison. For example, base "/s/" and path "/s/../x/jpg/1.png" resolve to
        /// "/x/jpg/1.png", which gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(baseFolder);
            // The trailing separator stops a sibling folder such as "/s2" from matching the base
            // "/s" by prefix.
            if (!Path.EndsInDirectorySeparator(baseFull))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // The comparison ignores case.
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the ID with each element's ToString() text and returns true on the first match.
        /// An empty array gives false.
        /// </summary>
        private Boolean IsProductIdExists(string productId, JsonArray arrayList)
        {
            bool exists = false;
            for (int i = 0; i < arrayList.Count; i++)
            {
                if (productId.Equals(arrayList[i].ToString()))
                {
                    exists = true;
                    break;
                }
            }

            return exists;
        }
    }
}
