/*
 * Builds every server URL from one configured domain and keeps the remote feature settings that
 * can override some of those URLs. GetDomain normalizes Settings.Default.Domain on each call, and
 * the Get*Domain methods and URL properties append fixed paths or format templates to it, so a
 * settings change applies without a refresh. CheckGetRemoteSetting fetches a Base64 JSON payload,
 * and HandleRemoteSetting stores it in remoteSetting. Until that happens, the official web,
 * privacy and detect domains and the moment blocklist fall back to their defaults. The other
 * members are JSON field names for upload and card responses, and fixed flags.
 */
using System.Text.Json.Nodes;
using LorraRex.Api.Account;

namespace LorraRex.Util
{
    public class ServerConstant
    {
        // サーバーのドメインは設定(Settings.Default.Domain)から読む
        private static JsonObject remoteSetting = null;

        public const string HTTP_METHOD_GET = "GET";
        public const string HTTP_METHOD_POST = "POST";
        public const string HTTP_METHOD_DELETE = "DELETE";

        public const string NAME_ROOMID = "roomid";
        public const string PARAM_USERNAME = "username";

        // 署名付きアップロードの応答
        public const string RESULT_CODE = "status";
        public const string UPLOAD_OBJECTS = "upload_objects";
        public const string FIELDS = "fields";
        public const string KEY = "key";
        public const string S3_BUCKET_URL = "temp/";
        public const string COMPLETE = "";

        // カードのファイルの署名付きアップロードと登録(KanbanCardWindow)の応答と、送るファイルのキー
        public const string ACCOUNT_STATUS = RESULT_CODE;
        public const string ACCOUNT_DATALIST = UPLOAD_OBJECTS;
        public const string ACCOUNT_DATA = FIELDS;
        public const string ACCOUNT_KEY = KEY;
        public const string ACCOUNT_FILEID = DB.Data.KanbanKeys.OBJECT_ID;
        public const string ACCOUNT_FILENAME = DB.Data.KanbanKeys.FILE_NAME;
        public const string ACCOUNT_DATALENGTH = Constants.JSON_FILE_SIZE_KEY;
        public const string KANBAN_MSG_SRVTIME = DB.Data.KanbanKeys.LAST_LOG_TIME;
        public const string KANBAN_MSG_FILEID = DB.Data.KanbanKeys.OBJECT_ID;
        public const string KANBAN_MSG_FILENAME = DB.Data.KanbanKeys.FILE_NAME;
        public const string KANBAN_MSG_FILESIZE = Constants.JSON_FILE_SIZE_KEY;
        public const string KANBAN_MSG_MESSAGEID = Constants.MESSAGE_ID;
        public const string KANBAN_MSG_SENDERUID = DB.Data.KanbanKeys.OWNER;
        public const string SERVER_X_DATA_ROOMID = DB.Data.KanbanKeys.USER_ID;

        public const string GIPHY_KEY = "";
        public const string DEFAULT_BOT_IMAGE = "DefaultBotImage";

        public const bool USE_AKAMAI_DOMAIN = false;
        public const bool USE_API_UAT = false;
        public const bool AUTO_SEND = false;

        public static string SERVER_DOWNLOAD_URL = "";

        public enum FilterType
        {
            ALL = 0,
            NORMAL = 1,
            PROTECT = 2
        }

        /// <summary>
        /// Has one placeholder, for the version. Because it starts from GetOfficialWebDomain, a
        /// remote official domain replaces the configured one once settings have arrived.
        /// </summary>
        public static string SERVER_VERSION
        {
            get { return GetOfficialWebDomain() + "version/{0}"; }
        }

        /// <summary>
        /// {0} goes after /group/ and {1} becomes the token value; e.g.
        /// string.Format(SERVER_GROUP_CALL, 5, "t") ends in /call/group/5?token=t.
        /// </summary>
        public static string SERVER_GROUP_CALL
        {
            get { return GetCallDomain() + "/group/{0}?token={1}"; }
        }

        public static string DEFAULT_PHOTO_URL
        {
            get { return GetPhotoS3Domain() + "default.png"; }
        }

        /// <summary>
        /// A local file URI under the folder path {0}. The query values {1} to {6} are filled in
        /// this order: account, domain, token, uuid, version, backup. It is not built from
        /// GetDomain.
        /// </summary>
        public static string SERVER_TEST_SOCKETIO
        {
            get { return "file:///{0}/html/socketio.html?account={1}&domain={2}&token={3}&uuid={4}&version={5}&backup={6}"; }
        }

        // 設定のドメイン(スキームがなければhttps、末尾の/なし)を毎回読む
        private static string GetDomain()
        {
            string value = Properties.Settings.Default.Domain;
            // A blank or missing setting falls back to localhost, so every URL builder still
            // returns a well-formed address.
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "localhost";
            }
            value = value.Trim().TrimEnd('/');
            if (!value.Contains("://"))
            {
                value = "https://" + value;
            }
            return value;
        }

        // ログイン画面でドメインを変えた時
        public static void SetDeveloperDomain()
        {
            // Only logs the domain. GetDomain rereads the setting on each call, so there is no
            // cached value to reset.
            LogUtil.GetInstance().Debug(typeof(ServerConstant), "SetDeveloperDomain:" + GetDomain());
        }

        public static string GetApiDomain()
        {
            return GetDomain();
        }

        public static void SwitchLink(string url)
        {
            // Only logs the URL; nothing is stored, so URLs keep coming from the setting.
            LogUtil.GetInstance().Debug(typeof(ServerConstant), "SwitchLink:" + url);
        }

        public static string GetPhotoS3Domain()
        {
            return GetDomain() + "/ls3/";
        }

        public static string GetBotS3Domain()
        {
            return GetDomain() + "/ls3/bot/{0}";
        }

        public static string GetFileS3Domain()
        {
            return GetDomain() + "/file/temp/";
        }

        public static string GetPresignedUrl()
        {
            return GetDomain() + "/file/";
        }

        public static string GetStickerS3Domain()
        {
            // {0} and {1} fill the two path segments; the .gif and .json variants below differ
            // only in the extension.
            return GetDomain() + "/sticker/{0}/{1}.png";
        }

        public static string GetStickerGifDomain()
        {
            return GetDomain() + "/sticker/{0}/{1}.gif";
        }

        public static string GetStickerAnimationDomain()
        {
            return GetDomain() + "/sticker/{0}/{1}.json";
        }

        public static string GetEmojiDomain()
        {
            return GetDomain() + "/emoji/{0}";
        }

        public static string GetEmojiPngDomain()
        {
            return GetDomain() + "/emoji/png/{0}";
        }

        public static string GetPresistenceNoteDomain()
        {
            return GetDomain() + "/note/";
        }

        public static string GetCallDomain()
        {
            return GetDomain() + "/call";
        }

        public static string GetSignalingDomain()
        {
            return GetDomain() + "/signaling";
        }

        public static string GetBackupSignalingDomain()
        {
            // Returns exactly the GetSignalingDomain URL, so both names reach the same address.
            return GetSignalingDomain();
        }

        public static string GetVerifyUrl()
        {
            return GetDomain() + "/verify";
        }

        public static string GetOfficialWebDomain()
        {
            // A remote value wins over the default. The default keeps its trailing slash so that
            // SERVER_VERSION can append "version/{0}" directly.
            return GetFirstFromRemoteSetting("official_web_domain_list", GetDomain() + "/");
        }

        public static string GetPrivacyPolicyDomain()
        {
            return GetFirstFromRemoteSetting("privacy_policy_domain_list", GetDomain() + "/privacy/");
        }

        public static string GetDetectWebDomain()
        {
            return GetFirstFromRemoteSetting("detect_web_domain_list", GetDomain() + "/detect.html");
        }

        private static string GetFirstFromRemoteSetting(string key, string defaultValue)
        {
            try
            {
                JsonArray list = remoteSetting?["function_config"]?[key] as JsonArray;
                if (list != null && list.Count > 0)
                {
                    return "https://" + list[0].ToString();
                }
            }
            catch (Exception)
            {
            }
            return defaultValue;
        }

        // モーメントを表示しない国
        public static bool EnableMoment(string country)
        {
            try
            {
                // Returns false only when an entry equals the country exactly (ordinal,
                // case-sensitive). With no settings loaded, no blocklist, a null country or any
                // exception it returns true, so moments stay shown by default.
                JsonArray blockList = remoteSetting?["function_config"]?["feature_moment_country_blocklist"] as JsonArray;
                if (blockList != null)
                {
                    foreach (var item in blockList)
                    {
                        if (item != null && item.ToString().Equals(country)) return false;
                    }
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        public static void CheckGetRemoteSetting()
        {
            // Results arrive only through these two callbacks. A failure on either path is just
            // logged and leaves the previous remoteSetting in place.
            AccountManager.GetInstance().GetRemoteSetting((data) =>
            {
                try
                {
                    JsonObject response = data as JsonObject;
                    // Only status 1 is accepted. The data field holds Base64 text with the
                    // settings JSON; a payload that parses to something other than an object
                    // becomes null and HandleRemoteSetting ignores it, while invalid JSON throws
                    // and is logged.
                    if (CommonUtil.GetIntFromJson(response, RESULT_CODE) == 1)
                    {
                        string jsonString = SecureUtil.DecodeBase64(CommonUtil.GetStringFromJson(response, "data"));
                        HandleRemoteSetting(JsonNode.Parse(jsonString) as JsonObject);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(ServerConstant), "CheckGetRemoteSetting:" + e.Message);
                }
            }, (e) =>
            {
                LogUtil.GetInstance().Debug(typeof(ServerConstant), "CheckGetRemoteSetting:" + e.Message);
            });
        }

        public static void HandleRemoteSetting(JsonObject json)
        {
            if (json == null) return;
            // The whole object is replaced, and it is stored before the download URL is read, so
            // the new settings apply even if that later step fails.
            remoteSetting = json;
            string downloadUrl = CommonUtil.GetStringFromJson(json["function_config"] as JsonObject, "download_windows_url");
            // Only a non-empty URL overwrites SERVER_DOWNLOAD_URL, so a payload without one keeps
            // the earlier value.
            if (downloadUrl.Length > 0)
            {
                SERVER_DOWNLOAD_URL = downloadUrl;
            }
        }
    }
}
