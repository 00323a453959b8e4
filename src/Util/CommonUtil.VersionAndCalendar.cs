/*
 * Groups static helpers for a chat client: account-name and mention checks, version comparison
 * against a server JSON reply, adding Google Calendar events, chat-room and group-admin lookups,
 * full-width-to-half-width text conversion, and popup placement on the current monitor. Version
 * work flows from GetCurrentVersionStatus through IsVersionOvered into ParseVersionToInt. Calendar
 * work flows from AddToCalendar into GetCalendarService, which builds one CalendarService on first
 * use and keeps it in a static field for later calls. The JSON extension class at the end supplies
 * the relaxed serialization used when the client secrets are reread.
 */
using LorraRex.Api.Account;
using LorraRex.DB.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using LorraRex.Views;
using static LorraRex.Util.TimeUtil;
using Screen = System.Windows.Forms.Screen;

namespace LorraRex.Util
{
    public partial class CommonUtil
    {

        private static long MAX_TIME = 10000000000000;
        /// <summary>
        /// Cached calendar client; stays null until GetCalendarService completes without throwing,
        /// and is then reused for the process lifetime.
        /// </summary>
        private static CalendarService GCalendarService = null;
        private static readonly Regex numRegex = new("^[\\d]*$");

        public static bool IsInvalidAccountName(string v)
        {
            // The lookaheads require at least one letter and one digit, and the character class
            // allows only letters, digits, '-', '_' and '~'. So "abc" (no digit) and "" both
            // return true, and "ab_1" returns false.
            var pattern = "^(?=.*[a-zA-Z])(?=.*\\d)[a-zA-Z0-9\\-_~]*$";
            Regex regex = new Regex(pattern);
            return regex.IsMatch(v) == false;
        }

        /// <summary>
        /// 判斷訊息中是否有@自己
        /// </summary>
        public static bool IsAtMe(GroupMessage message, string myDisplayNAme)
        {
            bool result = false;
            // Only plain text messages are checked; null or any other message type yields false.
            if (message != null && message.MsgType == (int)DB.DBSchema.MessageType.DB_MESSAGE_TYPE_MSG)
            {
                // This is a plain substring test, so text that merely begins with the display name
                // after '@' also counts.
                if (message.Msg.Contains("@" + myDisplayNAme))
                {
                    result = true;
                }
                else
                {
                    // Falls back to the "@all" keywords in every supported language; the first hit
                    // ends the search.
                    foreach (var s in ConstantUtil.AT_ALL_LANG)
                    {
                        if (message.Msg.Contains("@" + s))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 判斷版本是否相符合
        /// </summary>
        public static bool IsVersionOvered(string newVer, string localVer)
        {
            try
            {
                //判斷目前exe的版本號
                string[] localStrList = localVer.Split('.');
                int[] localVerList = new int[localStrList.Length];
                // An unparsable local version is treated as outdated, so any server version counts
                // as newer.
                if (!ParseVersionToInt(localStrList, localVerList))
                {
                    return true;
                }

                string[] newStrList = newVer.Split('.');
                int[] newVerList = new int[newStrList.Length];
                // An unparsable server version never triggers an update.
                if (!ParseVersionToInt(newStrList, newVerList))
                {
                    return false;
                }
                if (newVerList.Length > localVerList.Length)
                {//伺服器的版本號段數多過本地
                    return true;
                }

                // Compares segment by segment up to the server's length; the first difference
                // decides. "1.2.10" against "1.2.9" gives true at the third segment, and "1.3"
                // against "1.2.5" gives true at the second. Equal prefixes fall through to false.
                for (int i = 0; i < newVerList.Length; i++)
                {
                    if (newVerList[i] != localVerList[i])
                    {
                        return newVerList[i] > localVerList[i];
                    }
                }
            }
            catch (Exception e)
            {
            }
            return false;
        }

        private static bool ParseVersionToInt(string[] strList, int[] verList)
        {
            bool result = false;
            try
            {
                // Stops at the first non-numeric or out-of-range segment and returns false,
                // leaving later entries of verList at zero.
                for (int i = 0; i < verList.Length; i++)
                {
                    verList[i] = int.Parse(strList[i]);
                }

                result = true;
            }
            catch (Exception e)
            {
                //版本解析錯誤
            }

            return result;
        }

        /// <summary>
        /// 解析訊息裡的標注陣列
        /// </summary>
        public static JsonArray? GetMentionArray(string msg)
        {
            JsonArray? atArray = null;
            try
            {
                var json = JsonNode.Parse(msg) as JsonObject;
                // Yields null when the text is not a JSON object, the mentions key is absent or
                // not an array, or parsing throws.
                atArray = json?[Strings.KEY_MENTIONS] as JsonArray;
            }
            catch (Exception e)
            {
            }
            return atArray;
        }
        /// <summary>
        /// 回傳版本號是否正確
        /// </summary>
        public static int GetCurrentVersionStatus(string reponse)
        {
            //JSON解析錯誤
            int status = 501;
            try
            {
                // Any parse failure, or a missing version key (ToString on null throws), leaves
                // the status at 501.
                if (JsonNode.Parse(reponse) is JsonObject json)
                {
                    var ver = AccountManager.getClient_ver();
                    if (!IsVersionOvered(json[Strings.KEY_LASTEST_VERSION].ToString(), ver))
                    {//目前已經是最新版
                        status = 503;
                    }
                    else if (IsVersionOvered(json[Strings.KEY_LOWEST_VERSION].ToString(), ver))
                    {//需要強制更新
                        status = 504;

                    }
                    else if (IsVersionOvered(json[Strings.KEY_LASTEST_VERSION].ToString(), ver))
                    {//需要更新
                        status = 505;
                    }
                }
            }
            catch (Exception e)
            {

            }

            return status;
        }

        public static TimeSpan GetTimeSpan(long time)
        {
            // Any value above MAX_TIME is replaced by the current time in milliseconds before it
            // is converted.
            return TimeSpan.FromMilliseconds(time > MAX_TIME ? GetCurrentMilliseconds() : time);
        }

        public static TimeSpan GetTimeSpan(double time)
        {
            return TimeSpan.FromMilliseconds(time > MAX_TIME ? GetCurrentMilliseconds() : time);
        }

        /// <summary>
        /// 加入行事曆
        /// </summary>
        /// <returns>回傳是否有加入行事曆</returns>
        public static bool AddToCalendar(string title, long timestamp)
        {
            bool result = false;
            try
            {
                // Building the service can throw, for example on bad secrets or a failed
                // authorization; the catch below turns that into a false result.
                var service = GetCalendarService();
                if (service == null)
                {
                    LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "Calendar service is null");
                    return false;
                }
                DateTimeOffset offset = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);

                // The UTC wall-clock time is written without an offset, and the zone is supplied
                // separately through the TimeZone field.
                var str = offset.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                EventDateTime eventDate = new EventDateTime() { DateTimeRaw = str, TimeZone = "Asia/Taipei" };
                // Start and End share the same instant, so the event has zero length.
                var newEvent = new Event() { Summary = title, Description = title, Start = eventDate, End = eventDate };
                // Inserts into the signed-in user's primary calendar; Execute blocks until the
                // request completes.
                EventsResource.InsertRequest insert = service.Events.Insert(newEvent, "primary");
                insert.Execute();
                result = true;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "Exception: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// 初始化行事曆的Service物件
        /// </summary>
        private static CalendarService? GetCalendarService()
        {
            if (GCalendarService == null)
            {
                JsonObject json = JsonNode.Parse(Properties.Settings.Default.GoogleCalendarClientSecrets) as JsonObject;
                // The token-store folder name is the lower-cased output of SecureUtil.ByteToSHA1
                // over a fixed UTF-8 string, so every run reuses the same folder under the temp
                // path.
                string foldername = SecureUtil.ByteToSHA1(Encoding.GetEncoding("UTF-8").GetBytes("LetsTalk")).ToLower();
                string ggpath = Path.Combine(ZipUtil.GetTempPath(""), "letslog" + foldername);

                // The secrets setting is reparsed and reserialized with relaxed escaping, then
                // handed to GoogleClientSecrets as a stream.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json.ToRelaxedJson())))
                {
                    var secrets = GoogleClientSecrets.FromStream(stream).Secrets;
                    // Blocks on the authorization; if the FileDataStore holds no stored token, the
                    // broker asks the user to authorize in a browser before continuing.
                    var credential = GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, new[] { Strings.KEY_SCOPE }, "user", CancellationToken.None, new FileDataStore(ggpath, true)).Result;
                    GCalendarService = new CalendarService(new BaseClientService.Initializer() { HttpClientInitializer = credential, ApplicationName = "LetsTalk" });
                }
            }
            return GCalendarService;
        }

        /// <summary>
        /// 比較兩個ChatRoom是否相等
        /// </summary>
        public static bool IsSameChatroom(CompoundChatRoom chatRoom1, CompoundChatRoom chatRoom2)
        {
            bool result = false;
            if (chatRoom1 != null && chatRoom2 != null)
            {
                // Private rooms compare the first room's ID with the second room's ContactID, so
                // swapping the arguments compares different fields. Group rooms compare GroupInfo
                // IDs on both sides.
                if ((chatRoom1.ChatRoom != null && chatRoom2.ChatRoom != null && chatRoom1.ChatRoom.ID == chatRoom2.ChatRoom.ContactID)
                    || (chatRoom1.GroupInfo != null && chatRoom2.GroupInfo != null && chatRoom1.GroupInfo.ID == chatRoom2.GroupInfo.ID))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// 全型字轉半型
        /// </summary>
        public static string ToNarrow(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            var sb = new StringBuilder(input.Length);
            foreach (var c in input)
            {
                // The full-width block maps to ASCII by a fixed offset, e.g. '！' (65281) - 65248 =
                // 33, which is '!'.
                if (c >= 65281 && c <= 65374)
                {
                    // 全型標點符號、英數字
                    sb.Append((char)(c - 65248));
                }
                else if (c == 12288)
                {
                    // 全型空白
                    sb.Append(' ');
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static bool IsGroupAdmin(GroupInfo groupInfo, string userName)
        {
            bool result = false;
            try
            {
                // Only the first member whose display name matches decides the result; a position
                // greater than zero means admin. Any exception, such as a malformed member list,
                // yields false.
                var arr = GetJArray(groupInfo.MemberList);
                for (int i = 0; i < arr.Count; i++)
                {
                    var obj = arr[i] as JsonObject;
                    if (GetStringFromJson(obj, Strings.KEY_DISPLAY_NAME) == userName)
                    {
                        result = GetIntFromJson(obj, GroupInfo.JSON_KEY_MEMBER_LIST_POSITION) > 0;
                        break;
                    }
                }
            }
            catch (Exception e)
            {

            }
            return result;
        }

        /// <summary>
        /// 這個邏輯應該要能套用到其他的PopupWindow上
        /// </summary>
        /// <returns>回傳target window的顯示位置</returns>
        public static System.Windows.Point CalWindowShowPotion(System.Windows.Point position, double dpiX, double dpiY, double winWidth, double winHeight)
        {
            // The incoming position is in WPF units; scaling it by the DPI factors gives device
            // pixels, which Screen.FromPoint needs to pick the right monitor.
            var positionPoint = new System.Drawing.Point((int) Math.Round(position.X * dpiX), (int) Math.Round(position.Y * dpiY));
            var currentScreen = Screen.FromPoint(positionPoint); // 判斷數字是哪個桌面
            var workArea = currentScreen.WorkingArea;
            // 計算當前螢幕的邊界（調整為WPF單位）
            double workLeft = workArea.Left / dpiX;
            double workTop = workArea.Top / dpiY;
            double workWidth = workArea.Width / dpiX;
            double workHeight = workArea.Height / dpiY;

            // 計算右邊
            double targetX = position.X + 20;
            double maxX = workLeft + workWidth - winWidth - 10;
            // The window sits 20 units right of the cursor and is clamped to keep a 10-unit
            // margin. Example: workLeft 0, width 1920, winWidth 400, X 1700 gives 1720 against
            // maxX 1510, so 1510. Math.Max runs last, so the left margin wins when the window is
            // wider than the area.
            targetX = Math.Max(workLeft + 10, Math.Min(targetX, maxX));

            // 計算下邊
            double targetY = position.Y;
            // If the bottom would overflow, the window moves up with a 10-unit margin. Example:
            // top 0, height 1040, winHeight 300, Y 900 gives 730.
            if (position.Y + winHeight > workTop + workHeight)
            {
                // 視窗高度要看的到
                targetY = workTop + workHeight - winHeight - 10;
            }

            // Applied after the overflow shift, so a window taller than the work area ends up
            // pinned near the top.
            if (targetY < workTop)
            {
                targetY = workTop + 10;
            }

            return new System.Windows.Point(targetX, targetY);
        }

    }

    public static class JsonNodeExtensions
    {
        public static string ToRelaxedJson(this JsonNode node)
        {
            // A null node serializes as an empty object rather than throwing.
            if (node == null) return "{}";
            return node.ToJsonString(JsonOptions.Relaxed);
        }
        public static string GetStringFromJson(this JsonNode json, string key, string @default = "")
        {
            // Extension form of the CommonUtil helper; the key lookup and fallback to the default
            // are done there.
            return CommonUtil.GetStringFromJson(json, key, @default);
        }
        public static class JsonOptions
        {
            public static readonly JsonSerializerOptions Relaxed = new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = false
            };
        }
    }
}
