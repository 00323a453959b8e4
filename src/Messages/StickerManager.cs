/*
 * These methods request sticker data through AccountManager and store each accepted answer in
 * DataManager's settings as relaxed JSON. Only a status of 1 counts as success. A failure is
 * logged, and nothing overwrites the values already stored. CheckStickerInfoAndKeywords stores the
 * shop list, then derives the product order and the highest product version from it. It starts the
 * keyword request right after the info request, whatever the info request's outcome.
 * SortStickerHintList is local and runs no request: it reorders hint stickers by the sticker
 * history.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace LorraRex.Messages
{
    /// <summary>
    /// Fetches the sticker shop (its products, their order and newest version), the sticker keywords, the personal stickers and the custom (favorite) stickers
    /// of the signed-in user and keeps them in the settings that DataManager reads.
    /// </summary>
    class StickerManager
    {
        /// <summary>
        /// Created on the first GetInstance call and reused after that.
        /// </summary>
        private static StickerManager instance;

        private StickerManager()
        {
        }

        public static StickerManager GetInstance()
        {
            if (instance == null)
            {
                instance = new StickerManager();
            }
            return instance;
        }

        public void CheckStickerInfoAndKeywords()
        {
            AccountManager.GetInstance().GetStickerInfo(data =>
            {
                // A null array here means a status other than 1, and the stored settings then stay
                // as they were.
                JsonArray stickers = GetDataArray(data);
                if (stickers != null)
                {
                    // The raw list is saved before the order and version are derived from it.
                    DataManager.GetInstance().SetSetting(SettingKeys.StickerInfo, stickers.ToRelaxedJson());
                    // the shop lists the products in this order; its newest product version tells the sticker panel there is something new
                    JsonArray order = new JsonArray();
                    // Starts at 0 and keeps the largest value. For example, products with versions
                    // 3, 7 and 5 store "7".
                    long lastVersion = 0;
                    foreach (JsonNode product in stickers)
                    {
                        // Product IDs are added in the shop list's order, so StickerOrder matches
                        // the list stored above.
                        order.Add(CommonUtil.GetStringFromJson(product as JsonObject, Constants.KEY_PRODUCT_ID));
                        lastVersion = Math.Max(lastVersion, CommonUtil.GetLongFromJson(product as JsonObject, Constants.KEY_VERSION));
                    }
                    DataManager.GetInstance().SetSetting(SettingKeys.StickerOrder, order.ToRelaxedJson());
                    DataManager.GetInstance().SetSetting(SettingKeys.StickerLastVersion, lastVersion.ToString());
                }
            }, error =>
            {
                LogUtil.GetInstance().Debug(typeof(StickerManager), "GetStickerInfo error: " + error.Message);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));

            // This call does not depend on the info request's outcome.
            CheckStickerKeywords();
        }

        public void CheckStickerKeywords()
        {
            AccountManager.GetInstance().GetStickerKeyword(data =>
            {
                JsonObject response = data as JsonObject;
                // Keywords are stored only when the status is 1 and "data" is an object.
                if (CommonUtil.GetIntFromJson(response, "status", 0) == 1)
                {
                    JsonObject keywords = CommonUtil.GetJsonObjectFromJson(response, "data");
                    if (keywords != null)
                    {
                        DataManager.GetInstance().SetSetting(SettingKeys.StickerKeywordCache, keywords.ToRelaxedJson());
                    }
                }
            }, error =>
            {
                LogUtil.GetInstance().Debug(typeof(StickerManager), "GetStickerKeyword error: " + error.Message);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        public void GetPersonalSticker()
        {
            AccountManager.GetInstance().GetPersonalSticker(data =>
            {
                JsonArray stickers = GetDataArray(data);
                if (stickers != null)
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.StickerPersonal, stickers.ToRelaxedJson());
                    // The stored version is this device's current time, not a server value, so
                    // every successful fetch changes it.
                    DataManager.GetInstance().SetSetting(SettingKeys.StickerPersonalVersion, TimeUtil.GetCurrentMilliseconds().ToString());
                }
            }, error =>
            {
                LogUtil.GetInstance().Debug(typeof(StickerManager), "GetPersonalSticker error: " + error.Message);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        public void GetStickerCustom()
        {
            AccountManager.GetInstance().GetCustomSticker(data =>
            {
                JsonArray stickers = GetDataArray(data);
                if (stickers != null)
                {
                    // Custom stickers go through SetStickerCustom rather than SetSetting.
                    DataManager.GetInstance().SetStickerCustom(stickers.ToRelaxedJson());
                }
            }, error =>
            {
                LogUtil.GetInstance().Debug(typeof(StickerManager), "GetCustomSticker error: " + error.Message);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        // Stickers used lately come first, in the order of the history; the others keep their order.
        public ObservableCollection<StickerData> SortStickerHintList(List<StickerData> stickers)
        {
            // A sticker counts as used when some history entry matches both its productId and its
            // stickerId.
            List<StickerData> history = DataManager.GetInstance().GetStickerHistoryList();
            List<StickerData> used = new List<StickerData>();
            List<StickerData> others = new List<StickerData>();
            foreach (StickerData sticker in stickers)
            {
                int index = history.FindIndex(h => h.productId == sticker.productId && h.stickerId == sticker.stickerId);
                if (index >= 0)
                {
                    used.Add(sticker);
                }
                else
                {
                    others.Add(sticker);
                }
            }
            // Used stickers are ordered by their position in the history. For example, with
            // history [B, A] and input [A, C, B], used becomes [B, A] and the result is [B, A, C].
            used.Sort((a, b) => history.FindIndex(h => h.productId == a.productId && h.stickerId == a.stickerId)
                .CompareTo(history.FindIndex(h => h.productId == b.productId && h.stickerId == b.stickerId)));
            // Stickers not found in the history keep their input order after the used ones.
            used.AddRange(others);
            // The input list is left as it was, and the result is a new collection.
            return new ObservableCollection<StickerData>(used);
        }

        private JsonArray GetDataArray(object data)
        {
            JsonObject response = data as JsonObject;
            if (CommonUtil.GetIntFromJson(response, "status", 0) != 1)
            {
                // Callers treat null as "do not store".
                return null;
            }
            return CommonUtil.GetJArrayFromJson(response, "data");
        }
    }
}
