/*
 * Holds the process-wide state of the signed-in user behind one lazily created instance: the
 * account name and id, a settings cache backed by DBManager, and in-memory caches of contacts,
 * groups, chat rooms, last messages, images, file paths and open windows. Most lookups follow one
 * pattern: check a ConcurrentDictionary, fall back to DBManager on a miss, and store any non-null
 * result so later calls skip the database. SetAccount has to run on sign-in and sign-out, because
 * it clears the settings, contact, group, chat room and last-message caches and the cached account
 * id. SetSetting writes the cache and the database together. The plain Dictionary and List members
 * are handed out by reference, so callers share and change them directly.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Views;

namespace LorraRex.Data
{
    // ログイン中のユーザー、設定、画面間で共有する状態を持つ
    internal partial class DataManager
    {
        // 連絡先の鍵の種類(ContactKey.HashType と比べる。値は MqttMessage.HashType のもの)
        public enum KeyHashType
        {
            BOT = 1,
            BOT_OTP = 10,
        }

        /// <summary>
        /// Null until the first GetInstance call and never reset afterwards, so the one instance
        /// outlives sign-outs and SetAccount is what clears the per-user state.
        /// </summary>
        private static DataManager instance = null;
        private static readonly object instanceLock = new object();

        // CefSharpの初期化が済んだか
        public static bool CefInialized = false;
        // アプリの起動時刻
        public static readonly long LaunchAppTime = TimeUtil.GetCurrentMilliseconds();
        // 連絡先を同期した時刻
        public static long SyncContactTime = 0;

        // チャットルームの種別(スレッド画面のサムネイル)
        public const string CHAT_ROOM_TYPE_USER = "0";

        // メンバーリスト、QRコードのJSONキー
        public const string FLAG_CONTACT_ACCOUNT = GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT;
        /// <summary>
        /// These aliases reuse GroupInfo's JSON keys, so member lists read here match the ones
        /// GroupInfo writes.
        /// </summary>
        public const string FLAG_CONTACT_DISPLAY_NAME = GroupInfo.JSON_KEY_MEMBER_LIST_NAME;
        public const string FLAG_CONTACT_ID = GroupInfo.JSON_KEY_MEMBER_LIST_USER_ID;
        /// <summary>
        /// CheckGroupOwner and GetMemberPosition read a member's position number under this key.
        /// </summary>
        private const string FLAG_CONTACT_POSITION = GroupInfo.JSON_KEY_MEMBER_LIST_POSITION;
        public const string FLAG_QR_CODE_PAYLOAD = "payload";
        public const string FLAG_QR_CODE_TOKEN = "token";

        /// <summary>
        /// Middle segment of each per-user path: LocalApplicationData, then AppName, then this
        /// folder, then the account name (see GetFolder).
        /// </summary>
        private const string DATA_FOLDER = "Data";
        /// <summary>
        /// Ten minutes in milliseconds (10 * 60 * 1000 = 600000). NeedGetProfile returns false
        /// until this much time has passed since the recorded fetch.
        /// </summary>
        private const long GET_PROFILE_INTERVAL = 10 * 60 * 1000;
        /// <summary>
        /// One minute in milliseconds (60000). DoAskKey drops a repeat request for the same sender,
        /// contact and hash inside this window.
        /// </summary>
        private const long ASK_KEY_COLD_DOWN = 60 * 1000;

        /// <summary>
        /// Empty while signed out. SetAccount also copies it into Bean.StaticRef.AccountID.
        /// </summary>
        private string account = string.Empty;
        /// <summary>
        /// -1 means not loaded yet. GetAccountId parses the AccountId setting on first use, and
        /// SetAccount puts -1 back so the next account's value is read.
        /// </summary>
        private long accountId = -1;

        // 設定のキャッシュ(DBに保存する)
        private readonly ConcurrentDictionary<string, string> settingCache = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Keyed by account name. GetContactByID and GetContactByUserId scan its values one by one
        /// before they fall back to the database.
        /// </summary>
        private readonly ConcurrentDictionary<string, Contact> contactMap = new ConcurrentDictionary<string, Contact>();
        /// <summary>
        /// Keyed by group ID. GetGroupInfoFromCache reads only this map, so it returns null for a
        /// group not loaded yet.
        /// </summary>
        private readonly ConcurrentDictionary<long, GroupInfo> groupInfoMap = new ConcurrentDictionary<long, GroupInfo>();
        /// <summary>
        /// Keyed by the contact's account name, not by room ID. GetChatRoomByID scans the values
        /// instead.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChatRoom> chatRoomMap = new ConcurrentDictionary<string, ChatRoom>();
        /// <summary>
        /// Keyed by chat room ID. Values are typed BaseMessage, so GetLastMessage casts them back
        /// with as.
        /// </summary>
        private readonly ConcurrentDictionary<long, BaseMessage> lastMessageMap = new ConcurrentDictionary<long, BaseMessage>();
        /// <summary>
        /// Keyed by group ID. RemoveGroupInfo clears the entry together with the group's info.
        /// </summary>
        private readonly ConcurrentDictionary<long, BaseMessage> groupLastMessageMap = new ConcurrentDictionary<long, BaseMessage>();
        /// <summary>
        /// Keys take the form groupId-account, for example "12-user1". A null contact can be stored
        /// here too and is returned as a hit.
        /// </summary>
        private readonly ConcurrentDictionary<string, Contact> groupContactMap = new ConcurrentDictionary<string, Contact>();
        /// <summary>
        /// Same key form as groupContactMap. The contact is built from the group's member list
        /// alone, never from the contact table.
        /// </summary>
        private readonly ConcurrentDictionary<string, Contact> anonymousContactMap = new ConcurrentDictionary<string, Contact>();
        /// <summary>
        /// Names set by AddToEditDisplayNameMap. GetContact puts them back onto contacts read fresh
        /// from the database, so a reload keeps the edited name.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> editDisplayNameMap = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Plain Dictionary, returned as is by SyncReadMap; it has no locking of its own.
        /// </summary>
        private readonly Dictionary<string, long> syncReadMap = new Dictionary<string, long>();
        /// <summary>
        /// Returned by reference by GetGettingKeyMap; no method here writes to it.
        /// </summary>
        private readonly Dictionary<string, int> gettingKeyMap = new Dictionary<string, int>();
        /// <summary>
        /// Returned by reference by ContactKeyMap; no method here writes to it.
        /// </summary>
        private readonly Dictionary<string, PublicKey> contactKeyMap = new Dictionary<string, PublicKey>();
        /// <summary>
        /// Maps the sender-contact-hash string built in DoAskKey to the millisecond time of the
        /// last request. DoAskKey locks on this map.
        /// </summary>
        private readonly Dictionary<string, long> askKeyMap = new Dictionary<string, long>();

        /// <summary>
        /// Retry counters for downloads, handed out by reference. These three maps have no locking
        /// here.
        /// </summary>
        private readonly Dictionary<string, int> downloadEmojiRetryCount = new Dictionary<string, int>();
        private readonly Dictionary<long, int> downloadSafeBoxRetryCount = new Dictionary<long, int>();
        private readonly Dictionary<object, long> downloadVideoRetryTime = new Dictionary<object, long>();
        /// <summary>
        /// Handed out by GetConvertList and keyed by message instance, so two message objects with
        /// the same content count as different keys unless BaseMessage overrides equality.
        /// </summary>
        private readonly Dictionary<BaseMessage, VideoConverter> convertList = new Dictionary<BaseMessage, VideoConverter>();
        /// <summary>
        /// RemoveShowWarnList and CheckShowWarning lock on this list object itself. GetShowWarnList
        /// returns the same list.
        /// </summary>
        private readonly List<object> showWarnList = new List<object>();

        // 画像のキャッシュ(WPFの型はここで読み込まない)
        private readonly ConcurrentDictionary<string, object> imageMap = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Keyed by file path like imageMap. AddBmp freezes each BitmapSource before storing it.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> bmpMap = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Keys combine key, size and font size with underscores, for example "abc_L_12", so each
        /// size and font gets its own cached image.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> thumbMap = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// Used as a set: AddDownlaodImage stores 0, and CheckDownlaodImage tests only whether the
        /// path is present.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> downloadImageMap = new ConcurrentDictionary<string, byte>();

        // 開いている画面
        private readonly Dictionary<string, object> chatWindowMap = new Dictionary<string, object>();
        /// <summary>
        /// Keyed by the caller's window ID; each accessor below locks on this map.
        /// </summary>
        private readonly Dictionary<string, object> createMomentWindowMap = new Dictionary<string, object>();

        /// <summary>
        /// Maps an object ID to a local file. GetCacheFilePath checks that the file still exists
        /// before returning the path.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> cacheFilePathMap = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, UrlLinkData> urlPreviewMap = new ConcurrentDictionary<string, UrlLinkData>();
        /// <summary>
        /// Only key presence matters to GetIllegalAlert; the stored timestamp is not read here.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> illegalAlertMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Account name to the time passed to UpdateGetProfileTime, compared against
        /// GET_PROFILE_INTERVAL.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> getProfileTimeMap = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// Keyed by room ID. SetPostUnread creates an empty entry when none exists.
        /// </summary>
        private readonly ConcurrentDictionary<string, PostCacheData> postCacheMap = new ConcurrentDictionary<string, PostCacheData>();
        private readonly ConcurrentDictionary<string, string> kanbanTitleMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Kanban ID to read time. UpdateReadTime overwrites the entry without comparing it to the
        /// older value.
        /// </summary>
        private readonly ConcurrentDictionary<long, long> kanbanReadTimeMap = new ConcurrentDictionary<long, long>();
        /// <summary>
        /// Topic to a private deep copy of the schedule list. GetRoomSchedule only hands out
        /// copies, and DeleteRoomSchedule edits the stored array in place.
        /// </summary>
        private readonly ConcurrentDictionary<string, JsonArray> roomScheduleMap = new ConcurrentDictionary<string, JsonArray>();
        /// <summary>
        /// Keys are the topic followed by the message's hash code, and the value is the topic; see
        /// IsHandledMessage.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> handledMessageMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Locked on itself in AddToDuedateQueue and SetDuedateQueue. The reminder timer touches it
        /// from a thread-pool thread.
        /// </summary>
        private readonly List<BaseMessage> duedateQueue = new List<BaseMessage>();
        private readonly List<string> apiCountList = new List<string>();
        private readonly List<KanbanSimpleData> kanbanList = new List<KanbanSimpleData>();

        /// <summary>
        /// The three history lists below are created on first access by their getters.
        /// ResetStickerHistoryList replaces the sticker list outright.
        /// </summary>
        private List<StickerData> stickerHistoryList;
        private List<GiphyData> giphyHistoryList;
        private List<EmojiData> emojiHistoryList;
        // トークルームの背景の設定(SettingKeys.BackgroundImageInfo の "ルーム.拡張子" の並び)
        private readonly List<string> backgroundInfoList = new List<string>();
        /// <summary>
        /// Null until StartUnfinishedReminderTimer creates it. Once set it is kept, so later start
        /// calls return without doing anything.
        /// </summary>
        private System.Threading.Timer reminderTimer = null;

        // 画面で共有する状態
        public bool SysLock { get; set; } = false;
        public bool HasNewLastVer { get; set; } = false;
        public bool SaveSyncTime { get; set; } = false;
        /// <summary>
        /// Null until some caller fills it in; nothing here computes it.
        /// </summary>
        public System.Drawing.Rectangle[] ScreenRect { get; set; } = null;
        /// <summary>
        /// Scale factor, where 1.0 means no scaling.
        /// </summary>
        public double DpiX { get; set; } = 1.0;

        /// <summary>
        /// Private, so the only way to get an instance is GetInstance.
        /// </summary>
        private DataManager()
        {
        }

        /// <summary>
        /// Double-checked creation: the outer null test skips the lock once the instance exists,
        /// and the inner one stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static DataManager GetInstance()
        {
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new DataManager();
                    }
                }
            }
            return instance;
        }

        #region ログインユーザー

        // ログインしたアカウントを設定する(ログアウトは空文字)
        public void SetAccount(string accountName)
        {
            // Null becomes empty, so GetFolder and name comparisons never see null and Length
            // checks below are safe.
            account = accountName ?? string.Empty;
            // the chat compares a message's owner with it (MessageTemplateSelector, MainChatViewModel)
            Bean.StaticRef.AccountID = account;
            // Reset so GetAccountId reads the new account's stored ID rather than keeping the
            // previous one.
            accountId = -1;
            // Clearing the settings cache makes the next GetSetting go to DBManager instead of
            // returning values cached for the previous account.
            settingCache.Clear();
            contactMap.Clear();
            groupInfoMap.Clear();
            chatRoomMap.Clear();
            lastMessageMap.Clear();
            groupLastMessageMap.Clear();
            groupContactMap.Clear();
            anonymousContactMap.Clear();
            // Only a non-empty name is persisted, so signing out with an empty name leaves the
            // last signed-in account in the application settings.
            if (account.Length > 0)
            {
                Properties.Settings.Default.Account = account;
                Properties.Settings.Default.Save();
            }
        }

        public string GetAccount()
        {
            return account;
        }

        /// <summary>
        /// A missing or non-numeric setting makes TryParse yield 0, and that 0 is cached. For
        /// example, an empty setting gives accountId 0, and the setting is not read again until
        /// SetAccount or SetAccountId.
        /// </summary>
        public long GetAccountId()
        {
            if (accountId < 0)
            {
                long.TryParse(GetSetting(SettingKeys.AccountId), out long id);
                accountId = id;
            }
            return accountId;
        }

        /// <summary>
        /// Updates the cached value and the stored setting together, so GetAccountId needs no
        /// reparse.
        /// </summary>
        public void SetAccountId(long id)
        {
            accountId = id;
            SetSetting(SettingKeys.AccountId, id.ToString());
        }

        /// <summary>
        /// Uses the literal key "Email", not a SettingKeys member; SetEmail uses the same literal.
        /// </summary>
        public string GetEmail()
        {
            return GetSetting("Email");
        }

        public void SetEmail(string email)
        {
            SetSetting("Email", email);
        }

        /// <summary>
        /// Returns an empty string when no key is stored; SetUpOwnKey relies on that to decide
        /// whether to fetch or create a key.
        /// </summary>
        public string GetPrivateKey()
        {
            return GetSetting(SettingKeys.PrivateKey);
        }

        public string GetECDHPrivateKey()
        {
            return GetSetting(SettingKeys.ECDHPrivateKey);
        }

        public string GetKemPrivateKey()
        {
            return GetSetting(SettingKeys.KemPrivateKey);
        }

        /// <summary>
        /// The four getters here go through GetLongSetting, so a missing or non-numeric value reads
        /// as 0.
        /// </summary>
        public long GetPQVersion()
        {
            return GetLongSetting(SettingKeys.PQVersion);
        }

        public long GetDefaultKeyCreateDate()
        {
            return GetLongSetting(SettingKeys.DefaultKeyCreateDate);
        }

        public void SetDefaultKeyCreateDate(long createDate)
        {
            SetSetting(SettingKeys.DefaultKeyCreateDate, createDate.ToString());
        }

        // データフォルダ(アカウントごと)
        public string GetFolder()
        {
            return GetFolder(account);
        }

        /// <summary>
        /// Creates the folder as a side effect on every call. For example, account "user1" gives
        /// LocalApplicationData, AppName, Data, user1. A null name is treated as empty.
        /// </summary>
        public string GetFolder(string userName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ConstantUtil.AppName, DATA_FOLDER, userName ?? string.Empty);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        // メッセージの画像、音声を置くフォルダ(最後に区切り)
        public string GetMsgImageFolder()
        {
            // Built by joining strings, not with Path.Combine, so every separator comes from the
            // ConstantUtil values. The trailing SEPARATOR lets callers append a file name
            // directly. CreateDirectory does nothing when the folder already exists.
            string folder = GetFolder() + ConstantUtil.FILE_FOLDER_IMAGE + ConstantUtil.SEPARATOR;
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string GetMsgVoiceFolder()
        {
            string folder = GetFolder() + ConstantUtil.FILE_NAME_VOICE + ConstantUtil.SEPARATOR;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// With no PortraitKey setting this returns an empty string instead of a path, so callers
        /// can test the result's length.
        /// </summary>
        public string GetSelfThumbPath()
        {
            string portraitKey = GetSetting(SettingKeys.PortraitKey);
            if (portraitKey.Length == 0)
            {
                return "";
            }
            return HeadPortraitUtil.GetThumbPath(account, portraitKey);
        }

        #endregion

        #region 設定

        public string GetSetting(string key)
        {
            // A cached empty string also counts as a hit, because GetOrAdd below caches empty for
            // a missing key. A missing setting therefore reaches the database once per sign-in.
            if (settingCache.TryGetValue(key, out string value))
            {
                return value;
            }
            // GetOrAdd keeps a value SetSetting cached meanwhile: the one read before it would hide it until the next sign-in
            return settingCache.GetOrAdd(key, DBManager.GetInstance()?.GetSetting(key) ?? string.Empty);
        }

        public void SetSetting(string key, string value)
        {
            // Null is stored as empty, matching GetSetting's empty-for-missing rule, so readers
            // never see null.
            value ??= string.Empty;
            // The cache is written before the database, so readers see the new value at once. If
            // DBManager has no instance, only the cache changes.
            settingCache[key] = value;
            DBManager.GetInstance()?.SetSetting(key, value);
        }

        /// <summary>
        /// Returns 0 for a missing or non-numeric value: "" gives 0, "abc" gives 0, "12" gives 12.
        /// </summary>
        private long GetLongSetting(string key)
        {
            long.TryParse(GetSetting(key), out long value);
            return value;
        }

        /// <summary>
        /// Stored under SettingKeys.GetMessageTime; SetLastSequenceID writes the same key.
        /// </summary>
        public long GetLastSequenceID()
        {
            return GetLongSetting(SettingKeys.GetMessageTime);
        }

        public void SetLastSequenceID(long sequenceId)
        {
            SetSetting(SettingKeys.GetMessageTime, sequenceId.ToString());
        }

        public long GetFirstSequenceID()
        {
            return GetLongSetting(SettingKeys.FirstSequenceID);
        }

        public long GetFirstProgressTimestamp()
        {
            return GetLongSetting(SettingKeys.FirstProgressTimestamp);
        }

        public long GetMessageStateModifyTime()
        {
            return GetLongSetting(SettingKeys.MessageStateModifyTime);
        }

        public void SetMessageStateModifyTime(long time)
        {
            SetSetting(SettingKeys.MessageStateModifyTime, time.ToString());
        }

        public long GetLastDeletedMessageId()
        {
            return GetLongSetting(SettingKeys.LastDeletedMessageId);
        }

        public void SetLastDeletedMessageId(long id)
        {
            SetSetting(SettingKeys.LastDeletedMessageId, id.ToString());
        }

        public long GetLastDeletedChatroomId()
        {
            return GetLongSetting(SettingKeys.LastDeletedChatroomId);
        }

        public void SetLastDeletedChatroomId(long id)
        {
            SetSetting(SettingKeys.LastDeletedChatroomId, id.ToString());
        }

        public long GetLastRefreshTokenTime()
        {
            return GetLongSetting(SettingKeys.LastRefreshTokenTime);
        }

        public void SetLastRefreshTokenTime(long time)
        {
            SetSetting(SettingKeys.LastRefreshTokenTime, time.ToString());
        }

        public long GetLastKeepId()
        {
            return GetLongSetting(SettingKeys.LastKeepId);
        }

        /// <summary>
        /// True only for exactly "1"; unset or any other value reads as false.
        /// </summary>
        public bool IsSyncDelete()
        {
            return GetSetting(SettingKeys.IsSyncDelete) == "1";
        }

        /// <summary>
        /// Inverted flag: only "1" turns Enter-to-send off, so an unset setting means Enter sends.
        /// </summary>
        public bool IsSendMessageByEnter()
        {
            return GetSetting(SettingKeys.MessageSend) != "1";
        }

        public string GetMutePush()
        {
            return GetSetting(SettingKeys.MutePush);
        }

        public void SetMutePush(string value)
        {
            SetSetting(SettingKeys.MutePush, value);
        }

        /// <summary>
        /// Anything but "0", an unset value included, counts as showing. SetShowForwardFrom writes
        /// only "1" or "0".
        /// </summary>
        public bool GetShowForwardFrom()
        {
            return GetSetting(SettingKeys.ShowForwardFrom) != "0";
        }

        public void SetShowForwardFrom(bool show)
        {
            SetSetting(SettingKeys.ShowForwardFrom, show ? "1" : "0");
        }

        /// <summary>
        /// Reads as 0 when unset or not a number.
        /// </summary>
        public int GetTextBubbleColor()
        {
            int.TryParse(GetSetting(SettingKeys.TextBubbleColor), out int color);
            return color;
        }

        public void SetTextBubbleColor(int color)
        {
            SetSetting(SettingKeys.TextBubbleColor, color.ToString());
        }

        public string GetChatWallpaper()
        {
            return GetSetting(SettingKeys.ChatWallpaper);
        }

        /// <summary>
        /// Falls back to the user profile's Downloads folder when nothing is set. The fallback is
        /// not written back, so the setting stays empty.
        /// </summary>
        public string GetDownloadPath()
        {
            string path = GetSetting(SettingKeys.DownloadPath);
            if (path.Length == 0)
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
            return path;
        }

        // 既読後消去の時間(設定なしは0)
        public long GetDisappearTimeDuration()
        {
            // Reads the literal key "DisappearTimeDuration", not a SettingKeys member.
            return GetLongSetting("DisappearTimeDuration");
        }

        // 保存したフィードバック絵文字の JSON (設定なしは空の JsonObject)
        public JsonObject GetFeedbackEmojiJson()
        {
            // An unset or unparsable value gives a new empty object, so callers can read keys
            // without a null check. That object is not saved.
            return CommonUtil.GetJsonObjectFromString(GetSetting(SettingKeys.FeedbackEmojiJson)) ?? new JsonObject();
        }

        #endregion

        #region 連絡先

        /// <summary>
        /// A null or empty name returns null without touching the database. With reload true the
        /// cache is skipped and the database copy replaces the cached one.
        /// </summary>
        public Contact GetContact(string accountName, bool reload = false)
        {
            if (string.IsNullOrEmpty(accountName))
            {
                return null;
            }
            if (!reload && contactMap.TryGetValue(accountName, out Contact contact))
            {
                return contact;
            }
            contact = DBManager.GetInstance()?.GetContactByAccountName(accountName);
            // When the database has no such contact, the cache is left as it was, so a reload that
            // finds nothing returns null while an older cached entry stays in place.
            if (contact != null)
            {
                // A name edited through AddToEditDisplayNameMap is put back onto the freshly read
                // object, so a reload keeps the edit.
                if (editDisplayNameMap.TryGetValue(accountName, out string editName))
                {
                    contact.EditDisplayName = editName;
                }
                contactMap[accountName] = contact;
            }
            return contact;
        }

        /// <summary>
        /// Passing a null contact removes the cached entry instead of storing null.
        /// </summary>
        public void SetContact(string accountName, Contact contact)
        {
            if (string.IsNullOrEmpty(accountName)) return;
            if (contact == null)
            {
                contactMap.TryRemove(accountName, out _);
                return;
            }
            contactMap[accountName] = contact;
        }

        public Contact RefreshContact(string accountName)
        {
            return GetContact(accountName, true);
        }

        /// <summary>
        /// Reloads from the database by the contact's account name and returns that copy, or the
        /// given object when the database has none. The reload also refreshes the cache.
        /// </summary>
        public Contact CheckDBContact(Contact contact)
        {
            if (contact == null) return null;
            Contact dbContact = GetContact(contact.AccountName, true);
            return dbContact ?? contact;
        }

        /// <summary>
        /// Adds a database row only when neither the cache nor the database knows the account. If
        /// AddContact returns null, SetContact only removes any cache entry, and null is returned.
        /// </summary>
        public Contact GetOrCreateContact(string accountName, string displayName, long userId)
        {
            Contact contact = GetContact(accountName);
            if (contact == null)
            {
                contact = DBManager.GetInstance()?.AddContact(accountName, displayName, userId);
                SetContact(accountName, contact);
            }
            return contact;
        }

        /// <summary>
        /// Linear scan of cached contacts first. The map's order is undefined, so when two cached
        /// contacts share an ID either may be returned.
        /// </summary>
        public Contact GetContactByID(long id)
        {
            foreach (var contact in contactMap.Values)
            {
                if (contact.ID == id) return contact;
            }
            Contact dbContact = DBManager.GetInstance()?.GetContactByID(id);
            if (dbContact != null)
            {
                SetContact(dbContact.AccountName, dbContact);
            }
            return dbContact;
        }

        /// <summary>
        /// Same scan and database fallback as GetContactByID, matched on UserId.
        /// </summary>
        public Contact GetContactByUserId(long userId)
        {
            foreach (var contact in contactMap.Values)
            {
                if (contact.UserId == userId) return contact;
            }
            Contact dbContact = DBManager.GetInstance()?.GetContactByUserId(userId);
            if (dbContact != null)
            {
                SetContact(dbContact.AccountName, dbContact);
            }
            return dbContact;
        }

        /// <summary>
        /// Priority is the edited name, then the given display name, then the account name. For
        /// example, with no edit and an empty displayName the result is accountName.
        /// </summary>
        public string GetDisplayName(string accountName, string displayName)
        {
            Contact contact = GetContact(accountName);
            if (contact != null && !string.IsNullOrEmpty(contact.EditDisplayName))
            {
                return contact.EditDisplayName;
            }
            return string.IsNullOrEmpty(displayName) ? accountName : displayName;
        }

        /// <summary>
        /// Null is stored as empty. A cached contact is updated at once, so GetDisplayName sees the
        /// change without a reload.
        /// </summary>
        public void AddToEditDisplayNameMap(string accountName, string editDisplayName)
        {
            editDisplayNameMap[accountName] = editDisplayName ?? "";
            if (contactMap.TryGetValue(accountName, out Contact contact))
            {
                contact.EditDisplayName = editDisplayName ?? "";
            }
        }

        /// <summary>
        /// Removes only the stored override. A cached contact keeps its EditDisplayName until
        /// GetContact reloads it from the database.
        /// </summary>
        public void RemoveFromEditDisplayNameMap(string accountName)
        {
            editDisplayNameMap.TryRemove(accountName, out _);
        }

        // 自分用のトークルーム(秘密基地)
        public Contact GetSecretBaseContact()
        {
            // The account is put into the SECRET_BASE_ACCOUNT pattern, and a missing contact is
            // created with the user's Nickname setting as its display name.
            string secretAccount = string.Format(ConstantUtil.SECRET_BASE_ACCOUNT, account);
            Contact contact = GetContact(secretAccount);
            if (contact == null)
            {
                contact = DBManager.GetInstance()?.AddContact(secretAccount, GetSetting(SettingKeys.Nickname));
                SetContact(secretAccount, contact);
            }
            return contact;
        }

        /// <summary>
        /// Hands out the shared dictionary itself, not a copy.
        /// </summary>
        public Dictionary<string, PublicKey> ContactKeyMap()
        {
            return contactKeyMap;
        }

        /// <summary>
        /// DBManager takes the arguments in the order contactId, keyType, hashId, which differs
        /// from this method's own order.
        /// </summary>
        public ContactKey GetContactKey(long contactId, long hashId, int keyType)
        {
            return DBManager.GetInstance()?.GetContactKey(contactId, keyType, hashId);
        }

        public ContactPQKey GetContactPQKey(string contactName, long pqKeyVersion)
        {
            return DBManager.GetInstance()?.GetContactPQKey(contactName, pqKeyVersion);
        }

        public Dictionary<string, int> GetGettingKeyMap()
        {
            return gettingKeyMap;
        }

        // 復号できないメッセージの鍵を送信者に求める(同じ鍵は一定時間に一度)
        public void DoAskKey(long hashId, string messageFrom, string contactAccount)
        {
            // Keys have the form sender-contact-hash, for example "a-b-5". The same hash from a
            // different sender is throttled separately.
            string askKey = messageFrom + "-" + contactAccount + "-" + hashId.ToString();
            long now = TimeUtil.GetCurrentMilliseconds();
            // The check and the update happen under one lock, so two threads asking at the same
            // moment cannot both pass. For example, a last request at 10000 blocks until now
            // passes 70000, since 10000 + 60000 must be at or below now.
            lock (askKeyMap)
            {
                if (askKeyMap.TryGetValue(askKey, out long lastTime) && lastTime + ASK_KEY_COLD_DOWN > now)
                {
                    return;
                }
                askKeyMap[askKey] = now;
            }
            LogUtil.GetInstance().Debug(typeof(DataManager), "DoAskKey:" + askKey);
        }

        /// <summary>
        /// True when no time is recorded. For example, a record of 0 and a current time of 700000
        /// give 600000 &lt; 700000, so true.
        /// </summary>
        public bool NeedGetProfile(string accountName)
        {
            if (getProfileTimeMap.TryGetValue(accountName, out long time))
            {
                return time + GET_PROFILE_INTERVAL < TimeUtil.GetCurrentMilliseconds();
            }
            return true;
        }

        /// <summary>
        /// Stores the time the caller passes in, not the current time.
        /// </summary>
        public void UpdateGetProfileTime(string accountName, long time)
        {
            getProfileTimeMap[accountName] = time;
        }

        /// <summary>
        /// Returns true when any timestamp was stored for the ID, whatever its value.
        /// </summary>
        public bool GetIllegalAlert(string id)
        {
            return illegalAlertMap.ContainsKey(id);
        }

        public void SetIllegalAlert(string id, string timestamp)
        {
            illegalAlertMap[id] = timestamp;
        }

        public void RemoveIllegalAlert(string id)
        {
            illegalAlertMap.TryRemove(id, out _);
        }

        #endregion

        #region グループ

        /// <summary>
        /// A database miss is not cached, so each later call for an unknown group queries again.
        /// </summary>
        public GroupInfo GetGroupInfo(long groupId)
        {
            if (groupInfoMap.TryGetValue(groupId, out GroupInfo info))
            {
                return info;
            }
            info = DBManager.GetInstance()?.GetGroupInfoByID(groupId);
            if (info != null)
            {
                groupInfoMap[groupId] = info;
            }
            return info;
        }

        /// <summary>
        /// Reads the cache only. SetGroupDetail and ClearGroupKey use it so that they change
        /// nothing for groups not yet loaded.
        /// </summary>
        public GroupInfo GetGroupInfoFromCache(long groupId)
        {
            groupInfoMap.TryGetValue(groupId, out GroupInfo info);
            return info;
        }

        public void SetGroupInfo(long groupId, GroupInfo info)
        {
            if (info == null)
            {
                groupInfoMap.TryRemove(groupId, out _);
                return;
            }
            groupInfoMap[groupId] = info;
        }

        /// <summary>
        /// Also drops the group's cached last message. Member caches keyed by the group are left
        /// for ClearGroupContactCache and ResetAnonymousContactMap.
        /// </summary>
        public void RemoveGroupInfo(long groupId)
        {
            groupInfoMap.TryRemove(groupId, out _);
            groupLastMessageMap.TryRemove(groupId, out _);
        }

        /// <summary>
        /// Returns an empty string for an unknown group.
        /// </summary>
        public string GetGroupName(long groupId)
        {
            GroupInfo info = GetGroupInfo(groupId);
            return info == null ? "" : info.GroupName;
        }

        // キャッシュしたグループ情報の一項目を書き換える(key は画面の項目名か group_info の列名: GroupDetail)
        public void SetGroupDetail(long groupId, string key, object value)
        {
            // Only the cached object changes, and nothing is written to the database here. A group
            // not in the cache makes this a no-op.
            GroupInfo info = GetGroupInfoFromCache(groupId);
            if (info == null) return;
            // Keys that match no case are ignored. Convert throws on values that do not fit the
            // target type, for example "abc" to Int64.
            switch (key)
            {
                // Several aliases set the same field: "name" and the group-name column both set
                // GroupName, and "icon", "photoKey" and the photo-key column all set PhotoKey.
                case "name":
                case DB.DBSchema.GROUP_INFO_GROUP_NAME:
                    info.GroupName = Convert.ToString(value);
                    break;
                case "icon":
                case "photoKey":
                case DB.DBSchema.GROUP_INFO_PHOTO_KEY:
                    info.PhotoKey = Convert.ToString(value);
                    break;
                case "thumbPath":
                    info.ThumbPath = Convert.ToString(value);
                    break;
                case "me":
                    info.Me = Convert.ToString(value);
                    break;
                case DB.DBSchema.GROUP_INFO_MEMBER_LIST:
                    info.MemberList = Convert.ToString(value);
                    break;
                case DB.DBSchema.GROUP_INFO_BOT_IDS:
                    info.BotIds = Convert.ToString(value);
                    break;
                case DB.DBSchema.GROUP_INFO_MEMBER_MODIFY_TIME:
                    info.MemberModifyTime = Convert.ToInt64(value);
                    break;
                case DB.DBSchema.GROUP_INFO_SWITCH_CHAT:
                    info.SwitchChat = Convert.ToBoolean(value);
                    break;
                case GroupDetail.UpdateShowInChatlist:
                    info.ShowInChatList = Convert.ToBoolean(value);
                    break;
                case GroupDetail.LastTimestamp:
                    info.LastUpdateTime = Convert.ToInt64(value);
                    break;
            }
        }

        public bool CheckIsSelfAdmin(GroupInfo groupInfo)
        {
            if (groupInfo == null) return false;
            // Any position at or above GROUP_ADMIN_POS counts. A user missing from the member list
            // gets GROUP_NONE_POS from GetMemberPosition.
            return GetMemberPosition(groupInfo, CommonUtil.GetMyUserName(groupInfo, true)) >= ConstantUtil.GROUP_ADMIN_POS;
        }

        // グループのオーナーのアカウント
        public string CheckGroupOwner(GroupInfo groupInfo)
        {
            // Returns an empty string when there is no group, no member list, a parse failure or
            // no member at GROUP_OWNER_POS. The first owner in list order wins.
            if (groupInfo == null || string.IsNullOrEmpty(groupInfo.MemberList)) return "";
            try
            {
                // If the JSON root is not an array, members is null and the foreach throws; the
                // catch logs it and an empty string is returned.
                JsonArray members = JsonNode.Parse(groupInfo.MemberList) as JsonArray;
                foreach (var node in members)
                {
                    JsonObject member = node as JsonObject;
                    if (CommonUtil.GetIntFromJson(member, FLAG_CONTACT_POSITION) == ConstantUtil.GROUP_OWNER_POS)
                    {
                        return CommonUtil.GetStringFromJson(member, FLAG_CONTACT_ACCOUNT);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DataManager), "CheckGroupOwner:" + e.Message);
            }
            return "";
        }

        /// <summary>
        /// groupInfo must not be null, because it is dereferenced at once. CheckIsSelfAdmin checks
        /// for null before calling.
        /// </summary>
        private int GetMemberPosition(GroupInfo groupInfo, string accountName)
        {
            if (string.IsNullOrEmpty(groupInfo.MemberList)) return ConstantUtil.GROUP_NONE_POS;
            try
            {
                JsonArray members = JsonNode.Parse(groupInfo.MemberList) as JsonArray;
                foreach (var node in members)
                {
                    JsonObject member = node as JsonObject;
                    if (CommonUtil.GetStringFromJson(member, FLAG_CONTACT_ACCOUNT) == accountName)
                    {
                        return CommonUtil.GetIntFromJson(member, FLAG_CONTACT_POSITION);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DataManager), "GetMemberPosition:" + e.Message);
            }
            return ConstantUtil.GROUP_NONE_POS;
        }

        public List<Contact> GetGroupMember(GroupInfo groupInfo)
        {
            List<Contact> result = new List<Contact>();
            // Returns an empty list for no group or no member list, and also when the JSON fails
            // to parse, since parsing happens before anything is added.
            if (groupInfo == null || string.IsNullOrEmpty(groupInfo.MemberList)) return result;
            try
            {
                JsonArray members = JsonNode.Parse(groupInfo.MemberList) as JsonArray;
                foreach (var node in members)
                {
                    string accountName = CommonUtil.GetStringFromJson(node as JsonObject, FLAG_CONTACT_ACCOUNT);
                    // Members without an account entry are skipped rather than added as null.
                    if (accountName.Length == 0) continue;
                    result.Add(GetGroupContact(groupInfo, accountName));
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DataManager), "GetGroupMember:" + e.Message);
            }
            return result;
        }

        public Contact GetGroupContact(GroupInfo groupInfo, string accountName)
        {
            // Without a group this is a plain contact lookup.
            if (groupInfo == null) return GetContact(accountName);
            string key = groupInfo.ID + "-" + accountName;
            if (groupContactMap.TryGetValue(key, out Contact contact))
            {
                return contact;
            }
            // The stored contact is preferred. Otherwise one is built from the member list, with
            // GroupType 1 passed as the third argument.
            contact = GetContact(accountName) ?? CommonUtil.GetContactByMemberList(groupInfo.MemberList, accountName, groupInfo.GroupType == 1);
            // The result is cached even when null, so a miss keeps returning null until
            // ClearGroupContactCache runs for the group.
            groupContactMap[key] = contact;
            return contact;
        }

        public void ClearGroupContactCache(long groupId)
        {
            // The dash keeps group 12's prefix "12-" from matching keys of group 123. Keys returns
            // a snapshot, so removing entries while looping is allowed.
            string prefix = groupId + "-";
            foreach (var key in groupContactMap.Keys)
            {
                if (key.StartsWith(prefix)) groupContactMap.TryRemove(key, out _);
            }
        }

        public string GetGroupMemberDisplayName(GroupInfo groupInfo, string accountName)
        {
            // GroupType 1 groups go through GetAnonymousContact, which ignores the contact table.
            // A null contact falls back to the raw account name.
            Contact contact = groupInfo != null && groupInfo.GroupType == 1
                ? GetAnonymousContact(groupInfo, accountName)
                : GetGroupContact(groupInfo, accountName);
            return contact == null ? accountName : contact.GetDisplayName();
        }

        // 匿名グループのメンバー
        public Contact GetAnonymousContact(GroupInfo groupInfo, string accountName)
        {
            if (groupInfo == null) return GetContact(accountName);
            string key = groupInfo.ID + "-" + accountName;
            if (anonymousContactMap.TryGetValue(key, out Contact contact))
            {
                return contact;
            }
            // Always built from the member list with true, and cached even when null, until
            // ResetAnonymousContactMap clears the group's prefix.
            contact = CommonUtil.GetContactByMemberList(groupInfo.MemberList, accountName, true);
            anonymousContactMap[key] = contact;
            return contact;
        }

        public Contact GetAnonymousContactByUserId(GroupInfo groupInfo, long userId)
        {
            if (groupInfo == null) return GetContactByUserId(userId);
            // Not cached, unlike GetAnonymousContact, so each call searches the member list again.
            return CommonUtil.GetContactByMemberList(groupInfo.MemberList, userId);
        }

        public void ResetAnonymousContactMap(long groupId)
        {
            // Same prefix rule as ClearGroupContactCache: "12-" does not match group 123.
            string prefix = groupId + "-";
            foreach (var key in anonymousContactMap.Keys)
            {
                if (key.StartsWith(prefix)) anonymousContactMap.TryRemove(key, out _);
            }
        }

        public string GetGroupAesKey(long id)
        {
            // The seed index is the absolute ID modulo 100. For example, ID -1234 gives 34.
            // Math.Abs throws OverflowException for long.MinValue.
            string seedKey = AnnounceKey.getInstance().GetAnnounceKeyById((int)(Math.Abs(id) % 100));
            return SecureUtil.CreateGroupAesKey(id, seedKey);
        }

        public string GetPostAesKey(string roomId)
        {
            // The seed index is derived from the room ID by SecureUtil.GetKeyIdFromSeed, unlike
            // the group form above, which takes it straight from the numeric ID.
            string seedKey = AnnounceKey.getInstance().GetAnnounceKeyById(SecureUtil.GetKeyIdFromSeed(roomId));
            return SecureUtil.CreatePostAesKey(roomId, seedKey);
        }

        public GroupKey GetGroupKey(long groupId, long hashId)
        {
            // Group keys are always read and saved under KEY_VER_AES, whatever key type the caller
            // has in mind.
            return DBManager.GetInstance()?.GetGroupKey(groupId, (int)DBSchema.KeyType.KEY_VER_AES, hashId);
        }

        public void SetGroupKey(long groupId, long hashId, string key)
        {
            DBManager.GetInstance()?.SaveGroupKey(groupId, (int)DBSchema.KeyType.KEY_VER_AES, hashId, key);
        }

        public void ClearGroupKey(long groupId)
        {
            // Only the cached group's HashID is reset. Keys already saved through SetGroupKey stay
            // in the database.
            GroupInfo info = GetGroupInfoFromCache(groupId);
            if (info != null)
            {
                info.HashID = 0;
            }
        }

        #endregion

        #region トークルーム

        /// <summary>
        /// A database miss is not cached, so the next call queries again.
        /// </summary>
        public ChatRoom GetChatRoomByAccountName(string accountName)
        {
            if (chatRoomMap.TryGetValue(accountName, out ChatRoom room))
            {
                return room;
            }
            room = DBManager.GetInstance()?.GetChatRoomByAccountName(accountName);
            if (room != null)
            {
                chatRoomMap[accountName] = room;
            }
            return room;
        }

        /// <summary>
        /// type is passed to CreateNewChatRoom only when no room exists yet. An existing room is
        /// returned whatever its type.
        /// </summary>
        public ChatRoom GetOrCreateChatRoom(string accountName, int type = 0)
        {
            ChatRoom room = GetChatRoomByAccountName(accountName);
            if (room != null)
            {
                return room;
            }
            // A missing contact is created with the account name as its display name and user ID
            // 0. If that fails, null is returned and no room is created.
            Contact contact = GetOrCreateContact(accountName, accountName, 0);
            if (contact == null)
            {
                return null;
            }
            DBManager.GetInstance()?.CreateNewChatRoom(contact.ID, type);
            // Reads the room back after creating it so the cached object is the database row. If
            // creation failed, this returns null.
            return GetChatRoomByAccountName(accountName);
        }

        public ChatRoom GetChatRoomByID(long chatRoomId)
        {
            // Linear scan of cached rooms first. A database hit is then cached under its account
            // name.
            foreach (var room in chatRoomMap.Values)
            {
                if (room.ID == chatRoomId) return room;
            }
            ChatRoom dbRoom = DBManager.GetInstance()?.GetChatRoomByID(chatRoomId);
            if (dbRoom != null)
            {
                chatRoomMap[dbRoom.AccountName] = dbRoom;
            }
            return dbRoom;
        }

        public Message GetLastMessage(ChatRoom chatRoom)
        {
            if (chatRoom == null) return null;
            if (lastMessageMap.TryGetValue(chatRoom.ID, out BaseMessage message))
            {
                // Values are stored as BaseMessage. If something other than a Message was set for
                // this room, the cast gives null without a database lookup.
                return message as Message;
            }
            Message dbMessage = DBManager.GetInstance()?.GetLastMessage(chatRoom.ID);
            if (dbMessage != null)
            {
                lastMessageMap[chatRoom.ID] = dbMessage;
            }
            return dbMessage;
        }

        public void SetLastMessage(long chatRoomId, BaseMessage message)
        {
            // A null message clears the entry, so the next GetLastMessage reads the database
            // again.
            if (message == null)
            {
                lastMessageMap.TryRemove(chatRoomId, out _);
                return;
            }
            lastMessageMap[chatRoomId] = message;
        }

        public GroupMessage GetGroupLastMessage(GroupInfo groupInfo)
        {
            if (groupInfo == null) return null;
            if (groupLastMessageMap.TryGetValue(groupInfo.ID, out BaseMessage message))
            {
                // Same cast rule as GetLastMessage: a non-GroupMessage entry yields null.
                return message as GroupMessage;
            }
            GroupMessage dbMessage = DBManager.GetInstance()?.GetLastGroupMessage(groupInfo.ID);
            if (dbMessage != null)
            {
                groupLastMessageMap[groupInfo.ID] = dbMessage;
            }
            return dbMessage;
        }

        public void SetGroupLastMessage(long groupId, BaseMessage message)
        {
            if (message == null)
            {
                groupLastMessageMap.TryRemove(groupId, out _);
                return;
            }
            groupLastMessageMap[groupId] = message;
        }

        public void UpdateGroupLastSeenTime(ChatRoom chatRoom)
        {
            if (chatRoom == null) return;
            // Sets the in-memory room object only; nothing is saved here.
            chatRoom.LastUpdateTime = TimeUtil.GetCurrentMilliseconds();
        }

        // 既読の同期(相手アカウント -> 既読時刻)
        public Dictionary<string, long> SyncReadMap()
        {
            return syncReadMap;
        }

        public bool IsHandledMessage(string topic, string message)
        {
            // The key is the topic followed by the message text's hash code. String hash codes can
            // change between process runs, so the key only holds within one run.
            string key = topic + message.GetHashCode().ToString();
            if (handledMessageMap.ContainsKey(key))
            {
                // The first call records the key and returns false; a later call with the same
                // topic and message returns true.
                return true;
            }
            handledMessageMap[key] = topic;
            return false;
        }

        public List<object> GetShowWarnList()
        {
            return showWarnList;
        }

        public void RemoveShowWarnList(object message)
        {
            lock (showWarnList)
            {
                showWarnList.Remove(message);
            }
        }

        public bool CheckShowWarning(object message)
        {
            lock (showWarnList)
            {
                return showWarnList.Contains(message);
            }
        }

        // 期限付きメッセージの削除待ち
        public void AddToDuedateQueue(BaseMessage message)
        {
            lock (duedateQueue)
            {
                if (!duedateQueue.Contains(message))
                {
                    duedateQueue.Add(message);
                }
            }
        }

        public void SetDuedateQueue()
        {
            lock (duedateQueue)
            {
                long now = TimeUtil.GetCurrentMilliseconds();
                // Removes messages whose due date has passed. A due date of 0 or less means none,
                // so the message stays. For example, at now 1000, due 999 is removed and due 0 is
                // kept.
                duedateQueue.RemoveAll(m => m.Duedate > 0 && m.Duedate < now);
            }
        }

        public void StartUnfinishedReminderTimer()
        {
            if (reminderTimer != null) return;
            // The first run is immediate (due time 0) and then repeats every 60000 ms on a
            // thread-pool thread. That is why SetDuedateQueue locks the queue.
            reminderTimer = new System.Threading.Timer(o => SetDuedateQueue(), null, 0, 60 * 1000);
        }

        #endregion

        #region ファイル、画像

        public Dictionary<string, int> GetDownloadEmojiRetryCount()
        {
            return downloadEmojiRetryCount;
        }

        public Dictionary<long, int> GetDownloadSafeBoxRetryCount()
        {
            return downloadSafeBoxRetryCount;
        }

        public Dictionary<object, long> GetDownloadVideoRetryTime()
        {
            return downloadVideoRetryTime;
        }

        public Dictionary<BaseMessage, VideoConverter> GetConvertList()
        {
            return convertList;
        }

        public string GetCacheFilePath(string objectId)
        {
            // Returns an empty string for an unknown ID or a file that no longer exists. The stale
            // entry stays in the map.
            if (cacheFilePathMap.TryGetValue(objectId, out string path) && File.Exists(path))
            {
                return path;
            }
            return "";
        }

        public void SetCacheFilePath(string objectId, string path)
        {
            cacheFilePathMap[objectId] = path;
        }

        /// <summary>
        /// The four path helpers below place files under the account folder, a kind folder and a
        /// subfolder; GetFilePath creates the folders first.
        /// </summary>
        public string GetPostFilePath(string objectId, string fileName)
        {
            return GetFilePath("Post", objectId, fileName);
        }

        public string GetKanbanFilePath(string objectId, string fileName)
        {
            return GetFilePath("Kanban", objectId, fileName);
        }

        public string GetEachKanbanFilePath(string key, long kanbanId)
        {
            return GetFilePath("Kanban", kanbanId.ToString(), key);
        }

        public string GetScheduleFilePath(string fileName, long reminderId)
        {
            return GetFilePath("Schedule", reminderId.ToString(), fileName);
        }

        public string GetPreviewImgPath(string url)
        {
            // The file name is the SHA-1 of the URL's UTF-8 bytes, so the same URL always maps to
            // the same file. A null URL hashes the empty string.
            return GetFilePath("Preview", "", SecureUtil.ByteToSHA1(System.Text.Encoding.UTF8.GetBytes(url ?? "")));
        }

        /// <summary>
        /// Path.Combine skips an empty subfolder, so the Preview files sit directly in the Preview
        /// folder.
        /// </summary>
        private string GetFilePath(string kind, string subFolder, string fileName)
        {
            string folder = Path.Combine(GetFolder(), kind, subFolder);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // GetFileName keeps only the last path segment, so "a\b.png" becomes "b.png". A null
            // name leaves just the folder path.
            return Path.Combine(folder, Path.GetFileName(fileName ?? ""));
        }

        public UrlLinkData GetUrlPreviewLink(string url)
        {
            urlPreviewMap.TryGetValue(url, out UrlLinkData data);
            return data;
        }

        public void SetUrlPreviewLink(string url, UrlLinkData data)
        {
            // A null URL or null data is ignored, so no null ever enters the map.
            if (url == null || data == null) return;
            urlPreviewMap[url] = data;
        }

        public BitmapImage GetImage(string path)
        {
            // A null path returns null, since ConcurrentDictionary does not accept null keys.
            if (path != null && imageMap.TryGetValue(path, out object image))
            {
                return image as BitmapImage;
            }
            return null;
        }

        public void AddImage(string path, BitmapImage image)
        {
            if (path == null || image == null) return;
            // A frozen image is read-only and can be used from threads other than the one that
            // created it. Images that cannot freeze are cached unfrozen.
            if (image.CanFreeze && !image.IsFrozen)
            {
                image.Freeze();
            }
            imageMap[path] = image;
        }

        public BitmapSource GetBmp(string path)
        {
            if (path != null && bmpMap.TryGetValue(path, out object bmp))
            {
                return bmp as BitmapSource;
            }
            return null;
        }

        public void AddBmp(string path, BitmapSource bmp)
        {
            if (path == null || bmp == null) return;
            // Same freezing rule as AddImage, for the separate bitmap cache.
            if (bmp.CanFreeze && !bmp.IsFrozen)
            {
                bmp.Freeze();
            }
            bmpMap[path] = bmp;
        }

        // 画像がない時の頭文字のサムネイル
        public BitmapImage GetThumb(string key, string size, bool isUserCache, float fontSize)
        {
            string mapKey = key + "_" + size + "_" + fontSize;
            if (thumbMap.TryGetValue(mapKey, out object thumb))
            {
                return thumb as BitmapImage;
            }
            // The id passed to ImageUtil comes from CommonUtil.GetTxtNum of the key. A size
            // starting with "L" selects the large variant, and a null size selects the normal one.
            string id = CommonUtil.GetTxtNum(key).ToString();
            BitmapImage image = size != null && size.StartsWith("L")
                ? ImageUtil.getGroupPhotoL(key, id)
                : ImageUtil.getGroupPhoto(key, id, fontSize);
            thumbMap[mapKey] = image;
            return image;
        }

        public BitmapImage GetBitmapImage(string path, string defaultPath = "", int decodeWidth = 0)
        {
            // The cache is checked by path first. A missing file falls back to defaultPath, and a
            // source that is not a file on disk is loaded as an application pack resource.
            BitmapImage image = GetImage(path);
            if (image != null) return image;
            string source = !string.IsNullOrEmpty(path) && File.Exists(path) ? path : defaultPath;
            if (string.IsNullOrEmpty(source)) return null;
            try
            {
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not kept open after
                // this returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
                image.UriSource = File.Exists(source) ? new Uri(source, UriKind.Absolute) : new Uri("pack://application:,,," + source);
                image.EndInit();
                // The image is cached under path even when defaultPath was loaded, so after a
                // later download the default keeps coming back until RemoveDownlaodImage clears
                // that path.
                AddImage(path ?? source, image);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DataManager), "GetBitmapImage:" + e.Message);
                return null;
            }
            return image;
        }

        public void RemoveCardImage(string objectId)
        {
            // Removes every cached image whose key contains objectId anywhere, so a short ID can
            // also match other paths.
            foreach (var key in imageMap.Keys)
            {
                if (key.Contains(objectId)) imageMap.TryRemove(key, out _);
            }
        }

        // ダウンロード中の画像
        public bool CheckDownlaodImage(string path)
        {
            return path != null && downloadImageMap.ContainsKey(path);
        }

        public void AddDownlaodImage(string path)
        {
            if (path == null) return;
            downloadImageMap[path] = 0;
        }

        public void RemoveDownlaodImage(string path)
        {
            if (path == null) return;
            // Also drops the cached images for the path, so the next GetBitmapImage or GetBmp
            // reads the file again.
            downloadImageMap.TryRemove(path, out _);
            imageMap.TryRemove(path, out _);
            bmpMap.TryRemove(path, out _);
        }

        public void CheckThumbAndImagePath()
        {
            // Clears the download mark for every path whose file now exists; paths still missing
            // stay marked.
            foreach (var path in downloadImageMap.Keys)
            {
                if (File.Exists(path)) downloadImageMap.TryRemove(path, out _);
            }
        }

        #endregion

        #region スタンプ、絵文字

        public string GetStickerInfo()
        {
            return GetSetting(SettingKeys.StickerInfo);
        }

        public string GetStickerMine()
        {
            return GetSetting(SettingKeys.StickerMine);
        }

        public string GetStickerCustom()
        {
            return GetSetting(SettingKeys.StickerCustom);
        }

        public void SetStickerCustom(string value)
        {
            SetSetting(SettingKeys.StickerCustom, value);
        }

        public void AddStickerCustom(string stickerId)
        {
            // An unparsable setting starts a new array. An ID already present leaves the setting
            // unchanged, and a new ID goes to the front.
            JsonArray array = CommonUtil.GetJArray(GetStickerCustom()) ?? new JsonArray();
            foreach (var item in array)
            {
                if (item != null && item.ToString() == stickerId) return;
            }
            array.Insert(0, stickerId);
            SetStickerCustom(array.ToRelaxedJson());
        }

        public JsonArray GetStickerOrder()
        {
            return CommonUtil.GetJArray(GetSetting(SettingKeys.StickerOrder)) ?? new JsonArray();
        }

        public JsonArray GetMyOrderList()
        {
            return CommonUtil.GetJArray(GetSetting(SettingKeys.MyOrderList)) ?? new JsonArray();
        }

        public void SetMyOrderList(JsonArray orderList)
        {
            SetSetting(SettingKeys.MyOrderList, orderList == null ? "" : orderList.ToRelaxedJson());
        }

        // 言語ごとのスタンプのキーワード
        public JsonArray GetStickerKeywordCache(string language)
        {
            // Reads the whole cache object, then takes the array stored under the language key.
            JsonObject cache = CommonUtil.GetJsonObjectFromString(GetSetting(SettingKeys.StickerKeywordCache));
            return CommonUtil.GetJArrayFromJson(cache, language);
        }

        public long GetStickerLastVersion()
        {
            return GetLongSetting(SettingKeys.StickerLastVersion);
        }

        public long GetHistoryLastVersion()
        {
            return GetLongSetting(SettingKeys.HistoryLastVersion);
        }

        public void SetHistoryLastVersion(long version)
        {
            SetSetting(SettingKeys.HistoryLastVersion, version.ToString());
        }

        public long GetHistoryLastViewedVersion()
        {
            return GetLongSetting(SettingKeys.HistoryLastViewdVersion);
        }

        public void SetHistoryLastViewedVersion(long version)
        {
            SetSetting(SettingKeys.HistoryLastViewdVersion, version.ToString());
        }

        public long GetLastPersonalViewedVersion()
        {
            return GetLongSetting(SettingKeys.LastPersonalViewedVersion);
        }

        public void SetLastPersonalViewedVersion(long version)
        {
            SetSetting(SettingKeys.LastPersonalViewedVersion, version.ToString());
        }

        public List<StickerData> GetStickerHistoryList()
        {
            stickerHistoryList ??= new List<StickerData>();
            return stickerHistoryList;
        }

        public void ResetStickerHistoryList(JsonArray history)
        {
            // Always replaces the list, so a null history leaves it empty. Items that fail to
            // deserialize are skipped.
            stickerHistoryList = new List<StickerData>();
            if (history == null) return;
            foreach (var item in history)
            {
                try
                {
                    StickerData data = System.Text.Json.JsonSerializer.Deserialize<StickerData>(item.ToJsonString());
                    if (data != null) stickerHistoryList.Add(data);
                }
                catch (Exception)
                {
                }
            }
        }

        public void AddStickerHistoryList(StickerData sticker)
        {
            List<StickerData> list = GetStickerHistoryList();
            // Any earlier entry with the same stickerId is removed so the sticker moves to the
            // front. The list then keeps 30: adding a 31st drops the last one.
            list.RemoveAll(s => s.stickerId == sticker.stickerId);
            list.Insert(0, sticker);
            if (list.Count > 30) list.RemoveAt(list.Count - 1);
        }

        public List<GiphyData> GetGiphyHistoryList()
        {
            giphyHistoryList ??= new List<GiphyData>();
            return giphyHistoryList;
        }

        public void AddGiphyHistoryList(GiphyData data)
        {
            List<GiphyData> list = GetGiphyHistoryList();
            // Remove drops only the first equal item, then the data goes to the front. The list is
            // capped at 30 the same way.
            list.Remove(data);
            list.Insert(0, data);
            if (list.Count > 30) list.RemoveAt(list.Count - 1);
        }

        public List<string> GetBackgroundInfoList()
        {
            return backgroundInfoList;
        }

        public void AddBackgroundInfoList(string backgroundInfo)
        {
            // Adds without a duplicate check; RemoveBackgroundInfo removes only the first match.
            backgroundInfoList.Add(backgroundInfo);
        }

        public void RemoveBackgroundInfo(string backgroundInfo)
        {
            backgroundInfoList.Remove(backgroundInfo);
        }

        public List<EmojiData> GetEmojiHistoryList()
        {
            emojiHistoryList ??= new List<EmojiData>();
            return emojiHistoryList;
        }

        public void AddEmojiHistoryList(EmojiData emoji)
        {
            // No duplicate check here, unlike the sticker and Giphy lists, so the same emoji can
            // appear more than once. The cap is still 30.
            List<EmojiData> list = GetEmojiHistoryList();
            list.Insert(0, emoji);
            if (list.Count > 30) list.RemoveAt(list.Count - 1);
        }

        #endregion

        #region モーメント、かんばん、予約

        public PostCacheData GetPostCache(string roomId)
        {
            postCacheMap.TryGetValue(roomId, out PostCacheData data);
            return data;
        }

        public void ResetPostCache(string roomId)
        {
            postCacheMap.TryRemove(roomId, out _);
        }

        public void SetPostUnread(string roomId, bool haveUnread)
        {
            // When no entry exists, an empty post list is created with this flag and the current
            // time.
            PostCacheData data = GetPostCache(roomId);
            if (data != null)
            {
                data.HaveUnread = haveUnread;
            }
            else
            {
                postCacheMap[roomId] = new PostCacheData(new List<PostData>(), haveUnread, TimeUtil.GetCurrentMilliseconds());
            }
        }

        public string GetKanbanTitle(string roomId)
        {
            kanbanTitleMap.TryGetValue(roomId, out string title);
            // An unknown room returns an empty string, never null.
            return title ?? "";
        }

        public void SetKanbanTitle(string roomId, string title)
        {
            kanbanTitleMap[roomId] = title ?? "";
        }

        public List<KanbanSimpleData> GetKanbanList()
        {
            return kanbanList;
        }

        public void UpdateReadTime(long kanbanId, long readTime)
        {
            kanbanReadTimeMap[kanbanId] = readTime;
        }

        public bool NeedRefreshRoomSchedule(string topic)
        {
            // True until GetRoomSchedule has stored a list for the topic.
            return !roomScheduleMap.ContainsKey(topic);
        }

        // トークルームの予約メッセージ(サーバーから取ったものを保つ)。一覧を ResKey.LIST に持つ JsonObject を返す
        public JsonObject GetRoomSchedule(string topic, JsonArray list)
        {
            if (list != null)
            {
                // The incoming list is deep-copied by a JSON round trip, so later changes by the
                // caller do not reach the cache.
                roomScheduleMap[topic] = JsonNode.Parse(list.ToJsonString()) as JsonArray;
            }
            roomScheduleMap.TryGetValue(topic, out JsonArray cached);
            // The caller also gets a deep copy, or an empty array for an unknown topic, so changes
            // to the result leave the cache alone.
            JsonArray copy = cached == null ? new JsonArray() : JsonNode.Parse(cached.ToJsonString()) as JsonArray;
            return new JsonObject { { ResKey.LIST, copy } };
        }

        public void DeleteRoomSchedule(string topic, long reminderId)
        {
            if (!roomScheduleMap.TryGetValue(topic, out JsonArray list)) return;
            // Walks backwards so that RemoveAt does not skip the item after a removed one. Every
            // entry with the ID is removed from the cached array.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (CommonUtil.GetLongFromJson(list[i] as JsonObject, "id") == reminderId)
                {
                    list.RemoveAt(i);
                }
            }
        }

        public List<string> GetApiCountList()
        {
            return apiCountList;
        }

        #endregion

        #region 画面

        // 開いている個別のトーク画面(なければnull)
        public ChatWindow GetChatWindow(Contact contact, GroupInfo groupInfo)
        {
            lock (chatWindowMap)
            {
                chatWindowMap.TryGetValue(GetChatWindowKey(contact, groupInfo), out object window);
                return window as ChatWindow;
            }
        }

        public void AddChatWindow(Contact contact, GroupInfo groupInfo, ChatWindow window)
        {
            lock (chatWindowMap)
            {
                chatWindowMap[GetChatWindowKey(contact, groupInfo)] = window;
            }
        }

        public void RemoveChatWindow(Contact contact, GroupInfo groupInfo)
        {
            lock (chatWindowMap)
            {
                chatWindowMap.Remove(GetChatWindowKey(contact, groupInfo));
            }
        }

        private static string GetChatWindowKey(Contact contact, GroupInfo groupInfo)
        {
            // A group takes priority over the contact. With both null the key is just "C", so all
            // such windows share one entry.
            return groupInfo != null ? "G" + groupInfo.ID : "C" + contact?.AccountName;
        }

        // 開いている投稿画面(なければnull)
        public CreateMomentWindow GetCreateMomentWindow(string windowId)
        {
            lock (createMomentWindowMap)
            {
                // A missing ID, or a value of another type, yields null.
                createMomentWindowMap.TryGetValue(windowId, out object window);
                return window as CreateMomentWindow;
            }
        }

        public void AddCreateMomentWindow(string windowId, CreateMomentWindow window)
        {
            lock (createMomentWindowMap)
            {
                createMomentWindowMap[windowId] = window;
            }
        }

        public void RemoveCreateMomentWindow(string windowId)
        {
            lock (createMomentWindowMap)
            {
                createMomentWindowMap.Remove(windowId);
            }
        }

        #endregion
    }
}
