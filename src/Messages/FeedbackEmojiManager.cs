/*
 * Resolves feedback emoji entries from a cached JSON list and turns them into local image file
 * paths, queuing a download for any file not yet on disk. GetFeedbackEmojiArray loads the list
 * lazily through InitFeedbackJson, which also records the list's version. GetValueObject finds an
 * entry by its value, and the image getters turn that entry into a path or a placeholder.
 * CheckFeedbackEmojiVersion asks AccountManager for the list at most once an hour and stores and
 * reloads it when the version is newer. All of this state lives in one shared instance.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Util;
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace LorraRex.Messages
{
    class FeedbackEmojiManager
    {
        private JsonArray FeedbackEmojiArray = null;
        private JsonObject FeedbackEmojiJson = null;
        /// <summary>
        /// -1 means no list has been loaded yet; InitFeedbackJson sets it from the JSON "version"
        /// field, passing 0 as the fallback.
        /// </summary>
        private int FeedbackVersion = -1;

        /// <summary>
        /// CheckFeedbackEmojiVersion skips fetches within one hour after this stamp; resetting it
        /// to 0 moves that hour into the past.
        /// </summary>
        private long EmojiLastGetTime = 0;

        /// <summary>
        /// Lazy builds the single instance on the first GetInstance call and is thread-safe in its
        /// default mode.
        /// </summary>
        private static readonly Lazy<FeedbackEmojiManager> instance = new Lazy<FeedbackEmojiManager>(() => new FeedbackEmojiManager());

        public static FeedbackEmojiManager GetInstance()
        {
            return instance.Value;
        }



        /// <summary>
        /// Looks up the entry whose "value" matches and returns its local image path or the
        /// placeholder.
        /// </summary>
        public string GetFeedBackImg(int value)
        {

            JsonObject feedbackObject = GetValueObject(GetFeedbackEmojiArray(), value);
            return GetFeedBackImg(feedbackObject);
        }

        public string GetFeedBackImg(JsonObject feedbackObject)
        { 
            // With no entry the path stays empty, File.Exists returns false, and the placeholder
            // comes back without any download being queued.
            string imgPath = "";

            if (feedbackObject != null)
            {
                imgPath = GetFeedbackPath() + CommonUtil.GetStringFromJson(feedbackObject, "file", "")+".jpg";
            }

          

            if (!File.Exists(imgPath))
            {
                if (feedbackObject != null)
                {
                    String emojiDomain = String.Format(ServerConstant.GetEmojiDomain(), CommonUtil.GetStringFromJson(feedbackObject, "file", ""));
                    // Queues the download to the same local path, passing the entry's width or 0
                    // if it does not parse; the placeholder is returned until a later call finds
                    // the file on disk.
                    DownloadEmojiUtil.GetInstance().Add(emojiDomain, imgPath, CommonUtil.ParseToInt(CommonUtil.GetStringFromJson(feedbackObject, "width", ""), 0));
                }
                return "assests/img/no_img.png";
            }
            else
                return imgPath;
        }
        public string GetFeedBackPng(int value)
        {

            JsonObject feedbackObject = GetValueObject(GetFeedbackEmojiArray(), value);
            return GetFeedBackPng(feedbackObject);
        }
        public string GetFeedBackPng(JsonObject feedbackObject)
        {
            string imgPath = "";

            if (feedbackObject != null)
            {
                // Uses the same local file name as GetFeedBackImg; only the download address
                // format differs.
                imgPath = GetFeedbackPath() + CommonUtil.GetStringFromJson(feedbackObject, "file", "") + ".jpg";
            }



            if (!File.Exists(imgPath))
            {
                if (feedbackObject != null)
                {
                    String emojiDomain = String.Format(ServerConstant.GetEmojiPngDomain(), CommonUtil.GetStringFromJson(feedbackObject, "file", ""));
                    DownloadEmojiUtil.GetInstance().Add(emojiDomain, imgPath, CommonUtil.ParseToInt(CommonUtil.GetStringFromJson(feedbackObject, "width", ""), 0));
                }
                return "assests/img/no_img.png";
            }
            else
                return imgPath;
        }

        private String GetFeedbackPath()
        {
            // Creates the folder on first use; if creation throws, the path is still returned.
            string folder = DataManager.GetInstance().GetFolder()+ "feedback/";
            try
            {
                if (!System.IO.Directory.Exists(folder))
                {
                    System.IO.Directory.CreateDirectory(folder);
                }
            }
            catch (Exception e) { }

            return folder;
        }

        private JsonObject GetValueObject(JsonArray jArray, int value)
        {

            JsonObject feedbackObject = null;

            // Fast guess that maps values to positions as if value 4 had no entry: 1→0, 2→1, 3→2,
            // 5→3, 6→4. The entry's own "value" must match, and an out-of-range index or a
            // mismatch falls through to the scan.
            int index = value <= 3 ? value - 1 : value - 2;

            try {
                JsonObject emojiObj = jArray[index] as JsonObject;
                if (emojiObj["value"].ToString() == value.ToString())
                {
                    feedbackObject = emojiObj;
                }
            }
            catch (Exception e) { }
            
            // Linear scan of every entry; the result stays null when nothing matches.
            if(feedbackObject == null)
            {
                for(int i = 0; i < jArray.Count; i++)
                {
                    JsonObject sCheck = jArray[i] as JsonObject;
                    if (sCheck["value"].ToString() == value.ToString())
                    {
                        feedbackObject = sCheck;
                        break;

                    }
                }
            }


            return feedbackObject;
        }

        public JsonArray GetFeedbackEmojiArray()
        {

            // Loads only while the array is null, so a failed load is retried on the next call.
            if (FeedbackEmojiArray == null)
            {
                InitFeedbackJson();

            }

            return FeedbackEmojiArray;
        }
        public void InitFeedbackJson()
        {
            try
            {
                FeedbackEmojiJson = DataManager.GetInstance().GetFeedbackEmojiJson();
                FeedbackVersion = CommonUtil.GetIntFromJson(FeedbackEmojiJson, "version", 0);
                FeedbackEmojiArray = CommonUtil.GetJArrayFromJson(FeedbackEmojiJson, "array");
            }
            catch (Exception e) { }
           
        }

        public void AddEmojiHistory(int feedbackValue)
        {
     
            // Non-positive values and value 4 are never added to history, and values with no
            // matching entry are ignored.
            if (feedbackValue > 0 && feedbackValue != 4)
            {
                JsonObject obj = GetValueObject(GetFeedbackEmojiArray(), feedbackValue);
                if (obj != null)
                {
                    DataManager.GetInstance().AddEmojiHistoryList(new EmojiData(obj, 0));
                }
            }
        }

        /// <summary>
        /// Returns the "values" node as it is when present, which is null if it is not an array;
        /// otherwise builds an array from the comma-separated "value" string.
        /// </summary>
        public JsonArray GetFeedbackValues(JsonObject jsonObject)
        {

            JsonArray jsonArray = new JsonArray();

            try {
                if (jsonObject["values"] == null)
                {
                    if (jsonObject["value"] != null)
                    {
                        string[] values = jsonObject["value"].ToString().Split(',');
                        for (int i = 0; i < values.Length; i++)
                        {
                            int value = CommonUtil.ParseToInt(values[i], 0);
                            if (value > 0)
                            {
                                // "no" reverses GetValueObject's mapping from position i: 0→1,
                                // 1→2, 2→3, 3→5. For "3,0,5" this yields {no 1, value 3} and {no
                                // 3, value 5}, and the zero is skipped.
                                JsonObject tmp = new JsonObject()
                                {
                                    ["no"] = (i + (i < 3 ? 1 : 2)),
                                    ["value"] = value
                                };

                                jsonArray.Add(tmp);
                            }
                        }
                    }
                }
                else
                {

                    jsonArray = jsonObject["values"] as JsonArray;
                }
            }
            catch (Exception e) { }

            // After an exception, the entries added before it are still returned.
            return jsonArray;
        }



        public void CheckFeedbackEmojiVersion()
        {
            long now = TimeUtil.GetCurrentMilliseconds();

            // Returns early when the last fetch lies within the past hour (3,600,000 ms).
            if (EmojiLastGetTime < now && (EmojiLastGetTime + 1000 * 3600) > now)
                return;

            // The stamp is set before the request, so calls made while it is pending are throttled
            // too.
            EmojiLastGetTime = now;

            // Loads the stored list first so that the comparison below uses its version rather
            // than -1.
            if (FeedbackVersion == -1)
            {
                GetFeedbackEmojiArray();
            }

            AccountManager.GetInstance().GetFeedbackEmojiJson(delegate (object data)
            {
                JsonObject obj = data as JsonObject;
                // Only a strictly newer version replaces the stored setting, after which
                // InitFeedbackJson reloads the fields.
                if (CommonUtil.GetIntFromJson(obj, "version", 0) > FeedbackVersion)
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.FeedbackEmojiJson, obj.ToString());
                    InitFeedbackJson();
                }
            }, delegate(Exception e)
            {
                // A failed request clears the stamp so the next check retries instead of waiting
                // an hour.
                EmojiLastGetTime = 0;
            });
        }

        public void CheckGetFeedbackEmoji(long emojiVersion)
        {
            if (FeedbackVersion == -1)
            {
                GetFeedbackEmojiArray();
            }

            // A newer version announced by the caller clears the hourly throttle and forces a
            // fetch.
            if(emojiVersion > FeedbackVersion)
            {
                EmojiLastGetTime = 0;
                CheckFeedbackEmojiVersion();
            }
        }


    }
}
