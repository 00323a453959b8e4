/*
 * Gathers the app's fixed settings in one partial class: feature switches, limits, durations in
 * milliseconds, regex patterns, numeric codes for push kinds, message states, permissions and menu
 * items, JSON and MQTT key names, database column aliases, and resource and folder paths. A few
 * static helpers read these values. They check an account against WHITE_LIST or DEVELOPER_LIST,
 * test a message for an "everyone" mention using two word arrays, and pick a text color or forward
 * icon from a bubble color index. EnableMoment combines the whitelist check with ServerConstant
 * and the stored country setting. Many values are taken from DBSchema or CompoundChatRoom, so
 * those types remain the single source for them. Values declared const are built into every caller
 * at compile time, so code that reads them must be rebuilt after a change.
 */
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.DB.Data;
using System.IO;

namespace LorraRex.Util
{
    public partial class ConstantUtil
    {
        /// <summary>
        /// INITIAL_LOCAL_DB_VERSION further down turns this into the string "84", so changing the
        /// number changes that string as well.
        /// </summary>
        public const int DB_VERSION = 84;

        /// <summary>
        /// Milliseconds: 5 * 60 * 1000 = 300000, which is five minutes.
        /// </summary>
        public const int RESENT_TIME = 5 * 60 * 1000;
        public const int CHANGE_KEY_COUNT = 300;
        public const int DOWNLOAD_MESSAGE_SIZE = 1000;
        /// <summary>
        /// Milliseconds for 60 days: 60 * 24 * 60 * 60 * 1000 = 5,184,000,000. That is larger than
        /// int.MaxValue (2,147,483,647), so the leading 60L makes the whole product use long
        /// arithmetic.
        /// </summary>
        public const long KEY_EXPIRE_TIME = 60L * 24 * 60 * 60 * 1000;

        public const string URL_REGEX_PAT = "(https?:\\/\\/[\\w-\\.]+(:\\d+)?(\\/[~()=%@:+\\w\\/\\.\\-]*)?(\\?\\S*)?(#\\S*)?)";
        public const string URL_OR_MAIL_REGEX_PAT = "(https?:\\/\\/[\\w-\\.]+(:\\d+)?(\\/[~()=%@:+\\w\\/\\.\\-]*)?(\\?\\S*)?(#\\S*)?)|([a-z0-9\\._%+!$&*=^|~#%'`?{}/\\-]+@([a-z0-9\\-]+\\.){1,}([a-z]{2,16}))";
        /// <summary>
        /// Anchored with ^ and $, so the whole input must be one address and nothing else. The last
        /// label must be 2 to 4 word characters or hyphens.
        /// </summary>
        public const string MAIL_REGEX_PAT = @"(^[\w\-\.\+]+@([\w-]+\.)+[\w-]{2,4}$)";
        /// <summary>
        /// Matches the © and ® signs, any single UTF-16 unit from U+2000 to U+3300, or a high
        /// surrogate D83C, D83D or D83E followed by a unit from D000 to DFFF. .NET strings are
        /// UTF-16, so an emoji outside the basic plane is matched as its two-unit pair.
        /// </summary>
        public const string EMOJI_REGEX_PAT = "(\\u00a9|\\u00ae|[\\u2000-\\u3300]|\\ud83c[\\ud000-\\udfff]|\\ud83d[\\ud000-\\udfff]|\\ud83e[\\ud000-\\udfff])";
        /// <summary>
        /// Matches exactly one character: a digit, "(", ")", "+", "*", "/", ",", ".", "=", a space
        /// or "-". The hyphen is last in the class, so it is a literal and not a range. A whole
        /// expression therefore has to be checked one character at a time or with repetition added
        /// by the caller.
        /// </summary>
        public const string CALC_CHAR_PAT = "([\\d()+*/,.= -])";
        /// <summary>
        /// This is 13 nines: 9,999,999,999,999.
        /// </summary>
        public const double MAX_CALC_VALUE = 9999999999999;

        public const int MESSAGE_MAX_LENGTH = 5000;

        public const int LISTMEMBER_DISPLAY_COUNT = 4;

        /// <summary>
        /// Thirty days in milliseconds: 30 * 24 * 60 * 60 * 1000 = 2,592,000,000. The L suffix
        /// keeps this product in long range, as in KEY_EXPIRE_TIME.
        /// </summary>
        public const long DATA_OVER_TIME = 30L * 24 * 60 * 60 * 1000;

        // 設定
        public const string AppName = "Tallera";
        // アセンブリセット(スタイル定義で呼んでるので適当に書けない)
        public const string PACKAGE_NAME = "LorraRex";
        // Styleファイル名
        public const string STYLE_NAME = "TalleraStyle.xaml";
        // Imageファイル名
        public const string STYLE_IMAGE = "TalleraImage.xaml";
        // Device上のアプリ表記
        public const string DEVICE_APP_NAME = "Tallera";
        // 公式アカウントのmsg
        public const string OFFICIAL_ACCOUNT = "tallera";
        // ロゴ
        public const bool LOGO_VISIBLE = true;
        // スマキャラ
        public const bool TALLERA_VISIBLE = true;
        // 電子アプリ
        public static string[] WHITE_LIST = new string[]
        {
            "b47a525ae4ba41838c4f72b19c6f3c18", // テストユーザー 証明書作成用
        };
        /// <summary>
        /// The array is empty, so IsInDeveloperList returns false for every account. Like
        /// WHITE_LIST it is a static field, not readonly, so both the array and its elements can be
        /// replaced at run time.
        /// </summary>
        public static string[] DEVELOPER_LIST = new string[]
        {
        };
        //匿名
        public const bool ENABLE_ANONYMOUS = true;
        // データベース名
        public const string DB_FILE = "tallera.db";
        // データベースファイル名
        public const string DB_STORE = "tallera.sqlite";
        // 既読後消去のサーパスフレーズの鍵交換を有効にするか
        public const bool ENABLE_BURN_AFTER_READ = true;
        // 編集
        public const bool ENABLE_EDIT = true;
        // 電話番号検索
        public const bool ENABLE_SEARCH_PHONE = true;
        // 削除される側に削除された通知を表示する
        public const bool SHOW_DELETE_TYPE = false;
        // トーク画面に時系列で未入手の返信先メッセージを表示するか
        public const bool HIDE_NON_FRIEND_REPLY = false;
        // リモート設定の初期値

        public const string DEFAULT_REMOTE_SETTING =
            "eyJ2ZXJzaW9uIjoyMDIwMTAyOSwiZGV2aWNlIjoiYW5kcm9pZCIsImZ1bmN0aW9uX2NvbmZpZyI6eyJvZmZpY2lhbF93ZWJfZG9tYWluX2xpc3QiOlsibGV0c3RhbGtjaGF0Lm5ldCJdLCJwcml2YWN5X3BvbGljeV9kb21haW5fbGlzdCI6WyJsZXRzdGFsa2NoYXQubmV0L3ByaXZhY3ktbW9iaWxlIl0sImRldGVjdF93ZWJfZG9tYWluX2xpc3QiOlsibGV0c3RhbGtjaGF0Lm5ldC9kZXRlY3QuaHRtbCJdLCJwcm9kX2FwaV9kb21haW5fbGlzdCI6WyJwcmRhcGkueWtwdHIxZHUuY29tIiwicHJkZWxiLjE2cm95LmNvbSJdLCJwcm9kX3dzX2RvbWFpbl9saXN0IjpbInByZGVsYi5qeDguY28iLCJwcmR3cy4xNnJveS5jb20iXSwicHJvZF9zaWduYWxpbmdfZG9tYWluX2xpc3QiOlsic2lnbmFsaW5nLnlrcHRyMWR1LmNvbSIsInNpZ25hbGluZy4xNnJveS5jb20iXSwicHJvZF9maWxldjJfZG9tYWluX2xpc3QiOlsiZmlsZS55a3B0cjFkdS5jb20iLCJmaWxlLjE2cm95LmNvbSJdLCJwcm9kX3N0aWNrZXJfZG9tYWluX2xpc3QiOlsicGVyc2lzdGVuY2UueWtwdHIxZHUuY29tIiwicGVyc2lzdGVuY2UuMTZyb3kuY29tIl0sInByb2RfbHMzX2RvbWFpbl9saXN0IjpbImxzMy55a3B0cjFkdS5jb20iLCJsczMuMTZyb3kuY29tIl0sInByb2Rfbm90ZV9kb21haW5fbGlzdCI6WyJub3RlLnlrcHRyMWR1LmNvbSIsIm5vdGUuMTZyb3kuY29tIl0sInByb2Rfaml0c2lfZG9tYWluX2xpc3QiOlsibzd0emJoc2t3Zi5oZWxwLXRhbGsuY29tIiwibzd0emJoc2t3Zi5oZWxwLXRhbGsubmV0Il0sImRvd25sb2FkX2lvc191cmwiOiJodHRwczovL2l0dW5lcy5hcHBsZS5jb20vYXBwL2xldHN0YWxrLWltL2lkMTI3MDA1OTMzNyIsImRvd25sb2FkX2FuZHJvaWRfdXJsIjoiaHR0cHM6Ly9pbnN0YWxsYXRpb25maWxlMi5ibG9iLmNvcmUud2luZG93cy5uZXQvYXBrL2luc3RhbGwuYXBrIiwiZG93bmxvYWRfb3N4X3VybCI6Imh0dHBzOi8vaW5zdGFsbGF0aW9uZmlsZTIuYmxvYi5jb3JlLndpbmRvd3MubmV0L2RtZy9pbnN0YWxsLmRtZyIsImRvd25sb2FkX3dpbmRvd3NfdXJsIjoiaHR0cHM6Ly9pbnN0YWxsYXRpb25maWxlMi5ibG9iLmNvcmUud2luZG93cy5uZXQvbXNpL2luc3RhbGwubXNpIiwiZmVhdHVyZV9tb21lbnRfY291bnRyeV9ibG9ja2xpc3QiOlsiWloiXSwiZW1vamlfdmVyc2lvbiI6MjAyNDA5Mjd9fQ==";

        // かんばんの下書きを有効にしてトークに表示するか
        public const bool SYNC_DRAFT = false;
        /// <summary>
        /// Gives callers SYNC_DRAFT, currently false, through a method call instead of the constant
        /// itself.
        /// </summary>
        public static bool SyncDraft()
        {
            return SYNC_DRAFT;
        }

        // かんばん機能
        public const bool ENABLE_KANBAN = true;
        // グループ通話機能
        public const bool ENABLE_GROUP_CALL = true;
        // メッセージ取得件数
        public const int GET_MESSGE_LIMIT = 1000;
        // かんぱんの下書きを展示するか
        public const bool SHOW_DRAFT_IN_CHAT_LIST = false;
        // https接続ではproxyは無視で設定する
        public const bool ENABLE_WS_PROXY_DATA = true;
        // ログをzipファイルで暗号化する
        public const bool ENCRYPT_LOG = true;
        // 同じアドレスによるマルチログインの禁止
        public const bool MULTI_LOGIN = false;
        // ノート機能に写真、動画を付けるか
        public const bool ENABLE_NOTE_ALBUM_VIDEO = false;
        //リモート設定ファイルでサーバドメインを設定する
        public const bool ENABLE_SET_DOMAIN = false;
        // 次世代のRTC CALLを使用するか
        public const bool ENABLE_NEW_RTC_CALL = true;

        //メッセチャと下書きも含めて次世代の新しいメッセージを使用するか
        public const bool ENABLE_NEW_MESSAGE = false;
        // 安全箱1 PQ MySQL版
        public const bool ENABLE_TALLERA_PQ = true;
        //　サブグループ機能を有効にする
        public const bool ENABLE_SUB_GROUP = true;
        // 全員宛のアカウント
        public const string MENTION_ALL_ACCOUNT = "all";

        // スマートなイベントを表示する相手の最大数
        public const int IS_TYPING_DISPLAY_LIMIT = 27;
        // 入力中情報を表示する情報の表示継続時間
        public const long IS_TYPING_DISPLAY_TIME = 5000;
        // 入力中情報を送信する間隔
        public const long IS_TYPING_SEND_COLDDOWN = 2000;
        // 復号化できない部分　封印と表示する場合はtrue 非表示の場合はfalse
        public const bool SHOW_DECODE_FAIL_MESSAGES = true;
        // 削除された通知
        public const bool SHOW_DELETE_NOTIFICATION = true;

        // エージェント招待
        public const bool ENABLE_AGORA = true;

        // モーメント共有リンク
        public const bool ENABLE_SHARE_MOMENT = false;

        public static bool EnableMoment(string myAccount)
        {
            // The || short-circuits: a whitelisted account gets true without reading the Country
            // setting. Any other account gets whatever ServerConstant.EnableMoment returns for the
            // country string that DataManager's single instance has stored.
            return IsInWhiteList(myAccount) || ServerConstant.EnableMoment(DataManager.GetInstance().GetSetting(SettingKeys.Country));
        }

        // ホワイトリストに含まれるアカウントか
        public static bool IsInWhiteList(string myAccount)
        {
            // A linear scan over WHITE_LIST that stops at the first match. A null myAccount throws
            // at the Equals call as soon as the list has at least one entry.
            foreach (var account in WHITE_LIST)
            {
                // string.Equals(string) compares ordinally, so case matters: "ABC" does not match
                // "abc".
                if (myAccount.Equals(account)) return true;
            }
            // Reached only when no entry matched, including when the array is empty.
            return false;
        }

        // 開発者リストに含まれるアカウントか
        public static bool IsInDeveloperList(string myAccount)
        {
            // Same scan as IsInWhiteList but over DEVELOPER_LIST. With that array empty the loop
            // body never runs, and any input, even null, returns false.
            foreach (var account in DEVELOPER_LIST)
            {
                if (myAccount.Equals(account)) return true;
            }
            return false;
        }

        // ファイルサーバーのデータ保持期間
        public const long FILE_OVER_TIME = 30L * 24 * 60 * 60 * 1000;
        // メッセージサーバーの保持期間
        public const long MESSAGE_DURATION = 7L * 24 * 60 * 60 * 1000;
        // 返信できる件数
        public const int FEEDBACK_VALUE_MAX = 11;
        // WebPを有効
        public const bool ENABLE_WEBP = false;

        // グループの最大メンバー数
        public const int GROUP_MEMBER_MAX = 3000;

        // nolintgen-cs
        // ファイルサイズの最大サイズ 500M
        public const long MAX_FILE_SIZE = 524288000;

        /// <summary>
        /// Culture names in language-region form. The server codes below use a different, shorter
        /// scheme, so values from the two sets are not interchangeable.
        /// </summary>
        public const string LANG_EN = "en-US";
        public const string LANG_TW = "zh-TW";
        public const string LANG_CN = "zh-CN";
        public const string LANG_VN = "vi-VN";

        /// <summary>
        /// These have the same values as SERVER_LANGUAGE_ZHT and SERVER_LANGUAGE_ZHS.
        /// </summary>
        public const string TW_LANGUAGE_STR = "zht";
        public const string CN_LANGUAGE_STR = "zhs";

        /// <summary>
        /// Language codes in the server's own spelling. Seven are defined: en, zht, zhs, vi, th, ja
        /// and mm.
        /// </summary>
        public const string SERVER_LANGUAGE_EN = "en";
        public const string SERVER_LANGUAGE_ZHT = "zht";
        public const string SERVER_LANGUAGE_ZHS = "zhs";
        public const string SERVER_LANGUAGE_VN = "vi";
        public const string SERVER_LANGUAGE_TH = "th";
        public const string SERVER_LANGUAGE_JA = "ja";
        public const string SERVER_LANGUAGE_MM = "mm";
        
        // For JWT
        public const bool ENABLE_API_JWT = true;
        // スタンプサイズ
        public const int STICKER_SIZE = 180;

        // ミリ秒
        public const long MILLISECOND_OF_SECOND = 1 * 1000;
        /// <summary>
        /// 60,000 ms in one minute. The int literals are multiplied as int first and then widened
        /// to long, which works because each result fits in int.
        /// </summary>
        public const long MILLISECOND_OF_MIN = 1 * 1000 * 60;
        /// <summary>
        /// 3,600,000 ms in one hour.
        /// </summary>
        public const long MILLISECOND_OF_HOUR = 1 * 1000 * 60 * 60;
        /// <summary>
        /// 86,400,000 ms in one day, still within int range before widening.
        /// </summary>
        public const long MILLISECOND_OF_DAY = 1 * 1000 * 60 * 60 * 24;
        /// <summary>
        /// The product is long because MILLISECOND_OF_DAY is long: 86,400,000 * 365 =
        /// 31,536,000,000. Years are counted as 365 days, with no leap days.
        /// </summary>
        public const long MILLISECOND_OF_YEAR = MILLISECOND_OF_DAY * 365;
        /// <summary>
        /// 31,536,000,000 * 20 = 630,720,000,000 ms, twenty 365-day years.
        /// </summary>
        public const long MILLISECOND_OF_NO_DELETE = MILLISECOND_OF_YEAR * 20;

        /// <summary>
        /// Six-digit hex color with no alpha part, unlike the eight-digit ARGB values WHITE and
        /// BLACK below.
        /// </summary>
        public const string MENU_SELECTED_COLOR = "#F0F1F7";
        // 暗号化モード
        public const string ENCRYPT_MODE_GROUP_AES = "GROUP_AES";
        /// <summary>
        /// The two mode names are plain strings, so any comparison against them is exact text
        /// matching.
        /// </summary>
        public const string ENCRYPT_MODE_GROUP_ENCRYPT = "GROUP_ENCRYPT";
        // 画像の拡張子
        public const string IMAGE_EXTENSION1 = ".jpg";
        /// <summary>
        /// Each extension is lowercase and includes the leading dot, the same form
        /// Path.GetExtension returns. Whether "PHOTO.JPG" matches depends on the case handling of
        /// the caller's comparison.
        /// </summary>
        public const string IMAGE_EXTENSION2 = ".png";
        public const string IMAGE_EXTENSION3 = ".bmp";
        public const string IMAGE_EXTENSION4 = ".jpeg";

        /// <summary>
        /// GIF sits apart from the other four image extensions but has the same form.
        /// </summary>
        public const string IMAGE_EXTENSION5 = ".gif";

        //PDF
        public const string PDF_EXTENSION = ".pdf";

        //EXCEL
        public const string EXCEL_EXTENSION1 = ".xlsx";
        /// <summary>
        /// Both Excel extensions plus CSV share the EXCEL prefix, so CSV files are grouped with
        /// spreadsheets.
        /// </summary>
        public const string EXCEL_EXTENSION2 = ".xls";
        public const string EXCEL_EXTENSION3 = ".csv";

        //PPT
        public const string POWERPOINT_EXTENSION1 = ".ppt";
        /// <summary>
        /// Same dotted lowercase form as the image extensions.
        /// </summary>
        public const string POWERPOINT_EXTENSION2 = ".pptx";

        //WORD
        public const string WORD_EXTENSION1 = ".doc";
        /// <summary>
        /// Same dotted lowercase form as the image extensions.
        /// </summary>
        public const string WORD_EXTENSION2 = ".docx";

        //ZIP
        public const string ZIP_EXTENSION = ".zip";

        // プッシュ通知の種別(SignalingServerに合わせて跳ねること)
        public const int PUSH_TYPE_USER_SENT_MESSAGE = 1;
        /// <summary>
        /// The codes are not sequential: 4, 7, 8 and 9 are unused, and large values such as 400 and
        /// 600 appear. They cannot be treated as a dense range, and a new code must avoid every
        /// existing value.
        /// </summary>
        public const int PUSH_TYPE_ANNOUNCE = 2;
        public const int PUSH_TYPE_REMOTE_CONTROL = 3;
        public const int PUSH_TYPE_USER_REMOTE_CONTROL = 6; // jsonは受信したユーザのアカウント
        public const int PUSH_TYPE_CALL = 5;
        public const int PUSH_TYPE_MESSAGE = 10;
        public const int PUSH_TYPE_DEVICE_LOGOUT = 11;
        public const int PUSH_TYPE_CLEAR_DEVICE = 12;
        public const int PUSH_TYPE_PERMISSION_UPDATE = 13;
        /// <summary>
        /// 20 sits next to 10 (PUSH_TYPE_MESSAGE) as a separate message push kind, so the two must
        /// be handled apart.
        /// </summary>
        public const int PUSH_TYPE_MESSAGE_V2 = 20;
        public const int PUSH_TYPE_REMINDER = 400;
        public const int PUSH_TYPE_DISBAND_GROUP = 600;


        // ログ送信(2021/11/10は廃止)
        public const int PUSH_TYPE_SEND_LOG = 1000;

        // 重複チェック
        public const int DUPLICATE_CHECK_MODE_UNDEFINED = -1;
        /// <summary>
        /// The codes run -1 to 2. -1 (UNDEFINED) marks that no mode has been chosen, and 2
        /// (NO_CHECK) turns the check off.
        /// </summary>
        public const int DUPLICATE_CHECK_MODE_TR_ID_TIME = 0;
        public const int DUPLICATE_CHECK_MODE_GLOBAL_ID = 1;
        public const int DUPLICATE_CHECK_MODE_NO_CHECK = 2;

        // 参加者情報
        public const int CONFERENCE_CALL_TYPE_JOIN = 1;
        /// <summary>
        /// Only 1 (join) and 2 (leave) are defined. Zero is not a member event.
        /// </summary>
        public const int CONFERENCE_CALL_TYPE_LEAVE = 2;

        // 安全箱1
        public const long SAFEBOX_KEY_CONTACT_ID = -1;
        /// <summary>
        /// A negative id used as the safe box's contact id.
        /// </summary>
        public const int GET_KEEP_LIST_LIMIT_COUNT = 50;
        public const int SAFEBOX_DOWNLOAD_STATUS_COMPLETED = 100;

        // 権限
        public const int MemberAdminLevelCount = 12;
        /// <summary>
        /// The levels run 0 through 11 with no gaps, which matches MemberAdminLevelCount of 12. A
        /// new level needs the next number, 12, and the count raised to 13.
        /// </summary>
        public const int ADMIN_LEVEL_EDIT_PROFILE_PHOTO = 0; //プロファイル画像の編集
        public const int ADMIN_LEVEL_EDIT_GROUP_NAME = 1; //グループ名の編集
        public const int ADMIN_LEVEL_ADD_MEMBERS = 2; //メンバーの追加
        public const int ADMIN_LEVEL_REMOVE_MEMBERS = 3; //メンバーの除外
        public const int ADMIN_LEVEL_INVITE_BY_LINK_OR_QRCODE = 4; //リンク・ QRコードによる招待
        public const int ADMIN_LEVEL_PRIVATE_MESSAGE_PERMISSION = 5; //プライベートメッセージの許可
        public const int ADMIN_LEVEL_CHAT_HISTORY_INDEX = 6; //トーク履歴のインデックス化
        public const int ADMIN_LEVEL_BLOCK_POST = 7; //モーメントのブロック
        public const int ADMIN_LEVEL_ALLOW_REMINDER = 8; //リマインダーの許可
        public const int ADMIN_LEVEL_BLOCK_CALL = 9; //メンバーによる通話の開始をブロック
        public const int ADMIN_LEVEL_CREATE_SUB_GROUP = 10; // サブグループの作成を制限
        public const int ADMIN_LEVEL_CREATE_PRIVATE_SUB_GROUP = 11; // プライベートなサブグループの作成を制限

        // オーナー権限
        public const int ChatroomFunctionControlCount = 3;
        /// <summary>
        /// Codes 0 to 2 match ChatroomFunctionControlCount of 3. Adding a control means raising
        /// that count too.
        /// </summary>
        public const int CHATROOM_FUNCTION_CONTROL_CALL = 0; //通話機能の利用制限
        public const int CHATROOM_FUNCTION_CONTROL_KANBAN = 1; //かんばん機能の利用制限
        public const int CHATROOM_FUNCTION_CONTROL_SUSPEND = 2; //一時停止メッセージング

        // かんばん機能ログのオペレータタイプ
        public const int LOG_CREATE_KANBAN = 0; //かんばん(ボード)を作成しました
        /// <summary>
        /// Kanban log operation codes run 0 through 26 with no gaps. Their comments give the
        /// display text, where {{key}} is the old value and {{value}} is the new one or the
        /// affected item.
        /// </summary>
        public const int LOG_CREATE_BOARD = 1; //リストを作成しました
        public const int LOG_CREATE_CARD = 2; //カードを作成しました
        public const int LOG_UPDATE_KANBAN_TITLE = 3; //かんばんのタイトルが、「{{key}}」から「{{value}}」に更新されました
        public const int LOG_UPDATE_KANBAN_BACKGROUND = 4; //かんばんの背景が更新しました
        public const int LOG_UPDATE_BOARD_TITLE = 5; //リストのタイトルが「{{key}}」から「{{value}}」に更新されました
        public const int LOG_UPDATE_BOARD_POSITION = 6; //リストの位置が更新されました
        public const int LOG_UPDATE_CARD_TITLE = 7; //カードのタイトルが「{{key}}」から「{{value}}」に更新されました
        public const int LOG_UPDATE_CARD_CONTENT = 8; //カードの説明が更新されました
        public const int LOG_UPDATE_CARD_POSITION = 9; //カードの位置が更新されました
        public const int LOG_UPDATE_CARD_DELEGATE = 10; //カードの担当者が「{{key}}」から「{{value}}」に更新されました
        public const int LOG_UPDATE_CARD_EXPIRE = 11; //カードの期限が「{{key}}」から「{{value}}」に更新されました
        public const int LOG_UPDATE_CARD_BOARD = 12; ///カードが「{{key}}」に移動しました
        public const int LOG_ARCHIVE_CARD = 13; //カードがアーカイブされました
        public const int LOG_UNARCHIVE_CARD = 14; //カードが、未アーカイブ状態になりました
        public const int LOG_INVITE_VIEWER = 15; //「{{value}}」を閲覧者として追加しました
        public const int LOG_KICK_VIEWER = 16; //「{{value}}」をこのかんばんから除外しました
        public const int LOG_DELETE_BOARD = 17; //「リスト」が削除されました
        public const int LOG_DELETE_CARD = 18; //「カード」が削除されました
        public const int LOG_CREATE_REPLY = 19; //「{{value}}」にコメントしました
        public const int LOG_DELETE_REPLY = 20; //「{{value}}」のコメントが削除されました
        public const int LOG_ADD_FILE = 21; //「{{value}}」が追加されました
        public const int LOG_DELETE_FILE = 22; //「{{value}}」が削除されました
        /// <summary>
        /// 23 to 25 are the bulk versions of the single-card operations 13, 12 and 14.
        /// </summary>
        public const int LOG_ARCHIVE_CARD_ALL = 23; //カードが一括アーカイブ状態になりました
        public const int LOG_MOVE_ALL_CARDS = 24; //カードが一括移動しました
        public const int LOG_UNARCHIVE_CARDS = 25; //カードが一括未アーカイブ状態になりました
        public const int LOG_UPDATE_CARD_LABEL = 26; //カードのラベルが「{{key}}」から「{{value}}」に更新されました

        // グループの未読回避の人数
        public const long GROUP_NO_READ_MEMBER_COUNT = 100;

        // SortNumのタィプ(トーク一覧で使う、並び位置の指定)
        public const int SORT_NUM_TAG = 0;
        /// <summary>
        /// Position codes for the talk list, 0 to 14. SORT_NUM_FRIEND is the one negative value,
        /// and TalkSortNum below uses it for PublicFriend.
        /// </summary>
        public const int SORT_NUM_SECRET_BASE = 1;
        public const int SORT_NUM_NEW = 2;
        public const int SORT_NUM_GROUP_INVITE = 3;
        public const int SORT_NUM_RECOMMEND = 4;
        public const int SORT_NUM_FAVORITE = 5;
        public const int SORT_NUM_LATEST = 6;
        public const int SORT_NUM_BOT = 7;
        public const int SORT_NUM_OFFICIAL_GROUP = 8;
        public const int SORT_NUM_GROUP = 9;
        public const int SORT_NUM_ANONYMOUS_GROUP = 10; 
        public const int SORT_NUM_CONTACT = 11;
        public const int SORT_NUM_ENTERPRISE = 12;
        public const int SORT_NUM_CHAT = 13;
        public const int SORT_NUM_NONE_FRIEND = 14;
        /// <summary>
        /// -1 lies outside the 0 to 14 range, so no other sort position can equal it.
        /// </summary>
        public const int SORT_NUM_FRIEND = -1;

        // コントロール部署で使う
        public const int SEARCH_TALLERA_ID_FAKE_CONTACT_ID = -999;
        //追加ユーザータブ
        public const int COMPOUND_CONTACT_TYPE_CONTACT = 0;
        /// <summary>
        /// Tab codes start at 0 here. The TagContactData codes below start at 1 for the same three
        /// kinds (contact, group, tag), so a value cannot be passed from one set to the other
        /// unchanged.
        /// </summary>
        public const int COMPOUND_CONTACT_TYPE_GROUP = 1;
        public const int COMPOUND_CONTACT_TYPE_TAG = 2;
        public const int COMPOUND_CONTACT_TYPE_ANNOUNCE = 3;
        public const int COMPOUND_CONTACT_TYPE_ENTERPRISE = 4;
        public const int COMPOUND_CONTACT_TYPE_RECOMMEND = 5;

        /// <summary>
        /// Contact is 1, group 2 and tag 3: each is one higher than the matching compound code.
        /// </summary>
        public const int TAGCONTACTDATA_CONTACT_TYPE_CONTACT = 1;
        public const int TAGCONTACTDATA_CONTACT_TYPE_GROUP = 2;
        public const int TAGCONTACTDATA_CONTACT_TYPE_TAG = 3;

        //フィルタータブ
        public const int FILTER_TAG_ALL = -1;
        /// <summary>
        /// All filter codes are negative and different from each other, from -1 (all) down to -4
        /// (anonymous).
        /// </summary>
        public const int FILTER_TAG_FRIEND = -2;
        public const int FILTER_TAG_GROUP = -3;
        public const int FILTER_TAG_ANONYMOUS = -4;

        // 返信にはステッカーを含める
        public const bool ENABLE_STICKER_REPLY = true;

        // IsTypingの表示タイプ
        public const string IS_TYPING_TYPE_USER = "user";
        /// <summary>
        /// "chatroom" here has the same text as SEARCH_FROM_CHATROOM further down, but it belongs
        /// to a separate set of values.
        /// </summary>
        public const string IS_TYPING_TYPE_GROUP = "chatroom";
        public const string IS_TYPING_TYPE_ANONYMOUS = "anonymous";

        // メッセージのステータス
        // 到着時点
        public const int MSG_STATUS_NEED_DECODE = -2;
        /// <summary>
        /// Negative states are received messages not yet processed: -2 still needs decoding, -1
        /// still needs checking. 0 is a finished message (VERIFY aliases it) and 1 is waiting on
        /// media conversion.
        /// </summary>
        public const int MSG_STATUS_NEED_CHECK = -1;

        // 復号化済み
        public const int MSG_STATUS_NORMAL = 0;

        // メディア変換
        public const int MSG_STATUS_CONVERT = 1;

        // ここから送信作業
        public const int MSG_STATUS_NEED_ENCODE = 10;
        /// <summary>
        /// Send-side states follow the send steps in order: 10 encode, 11 publish over MQTT, 12
        /// acknowledged, 13 read. A numeric "at least" comparison therefore tracks progress.
        /// </summary>
        public const int MSG_STATUS_PUBLISH_MQTT = 11;
        public const int MSG_STATUS_ACK = 12;
        public const int MSG_STATUS_READ = 13;

        /// <summary>
        /// 404 lies outside both the receive and send ranges, so a paused message never counts as
        /// part of either one.
        /// </summary>
        public const int MSG_STATUS_PAUSE = 404;

        // かんばんのフィルタ
        public const int KANBAN_FILTER_NONE = 0; //なし
        /// <summary>
        /// Filter codes 0 to 4. 0 means no filter, and 4 filters by due date, as its comment says.
        /// </summary>
        public const int KANBAN_FILTER_LABEL = 1; //ラベル
        public const int KANBAN_FILTER_DELEGATE = 2; //担当者
        public const int KANBAN_FILTER_TITLE = 3; //タイトル
        public const int KANBAN_FILTER_ON = 4; //期限
        // かんばんのソート
        public const int KANBAN_SORT_BY_CREATE_TIME_DESC = 1; //作成(新しい順)
        public const int KANBAN_SORT_BY_CREATE_TIME = 2; //作成(古い順)
        public const int KANBAN_SORT_BY_EXPIRY_TIME_DESC = 3; //期日(近い順)
        public const int KANBAN_SORT_BY_EXPIRY_TIME = 4; //期日(遠い順)

        // フィードバックの種別
        public const int FEED_BACK_TYPE_COMMENT = 1;
        // フィードバックの表現
        public const int FEED_BACK_VALUE_AGREE = 1;
        /// <summary>
        /// Reaction values run 1 to 4. CANCEL (4) is itself a value here, not the absence of one.
        /// </summary>
        public const int FEED_BACK_VALUE_DISAGREE = 2;
        public const int FEED_BACK_VALUE_HEART = 3;
        public const int FEED_BACK_VALUE_CANCEL = 4;

        /// <summary>
        /// トークルームIDフォーマット
        /// </summary>
        public const string SECRET_BASE_ACCOUNT = "#secretbase_{0}";

        // 通話のステータス
        public const int CALL_STATUS_CANCEL = 0;
        /// <summary>
        /// Call end states 0 to 4. Only 4 means the call was connected.
        /// </summary>
        public const int CALL_STATUS_DECLINE = 1;
        public const int CALL_STATUS_MISS_CALL = 2;
        public const int CALL_STATUS_NO_ANSWER = 3;
        public const int CALL_STATUS_CONNECTED = 4;

        /// <summary>
        /// The main window can vary between 836 and 1065, a span of 229. The chat window spans 500
        /// to 729, also 229. At both ends the difference is 336 (1065 - 729 = 836 - 500).
        /// </summary>
        public const int MAIN_WINDOW_MIN_WIDTH = 836;
        public const int MAIN_WINDOW_MAX_WIDTH = 1065;
        public const int CHAT_WINDOW_MIN_WIDTH = 500;
        public const int CHAT_WINDOW_MAX_WIDTH = 729;

        /// <summary>
        /// Only a default height is fixed. Unlike the widths, no minimum or maximum height is
        /// defined.
        /// </summary>
        public const int MAIN_WINDOW_DEFAULT_HEIGHT = 648;

        // モーメントのルームID
        public const string PUBLIC_POST_ROOM_ID = "0";
        /// <summary>
        /// Room ids are the strings "0" to "3", not integers, so they must be compared as text.
        /// </summary>
        public const string SPECIFIC_POST_ROOM_ID = "1";
        public const string PRIVATE_POST_ROOM_ID = "2";
        public const string FRIEND_POST_ROOM_ID = "3";

        // 投稿用 画像サイズ
        // 画像枚数 1
        public const int POST_IMAGE_PANEL_WIDTH = 368;
        // 画像枚数 2
        public const int POST_IMAGE_PANEL_WIDTH_2 = 180;
        // 画像枚数 3
        public const int POST_IMAGE_PANEL_WIDTH_3 = 117;

        // 画像枚数 1
        public const int POST_IMAGE_PANEL_HEIGHT = 280;
        // 画像枚数 2, 3
        public const int POST_IMAGE_PANEL_HEIGHT_2 = 136;

        // 最も近い比率の画像サイズにするために最大何度大きくして比較するか(最終的に表示に使うサイズに縮小するときにゆがまない)
        public const double POST_IMAGE_MAX_HEIGHT_SCALE = 1.5;
        // 画像枚数 2, 3で使用
        public const double POST_IMAGE_MAX_HEIGHT_SCALE_2 = 0.8;

        /// <summary>
        /// 368 * 0.75 = 276, which is close to the single-image panel height of 280.
        /// </summary>
        public const double POST_IMAGE_DEFAULT_HEIGHT_SCALE = 0.75;
        /// <summary>
        /// Exactly half of POST_IMAGE_DEFAULT_HEIGHT_SCALE.
        /// </summary>
        public const double POST_IMAGE_DEFAULT_HEIGHT_SCALE_2 = 0.37500;

        // 全員宛の対象になるType
        public const int AT_SIGN_TYPE_KANBAN_CARD = 1;
        /// <summary>
        /// Codes 1 to 3 name where an "everyone" mention is made.
        /// </summary>
        public const int AT_SIGN_TYPE_POST = 2;
        public const int AT_SIGN_TYPE_MOMENT = 3;

        public static string[] AT_ALL_LANG = new string[]
        {
            "ทุกคน",  // th
            "все",    // ru
            "Semua",  // ms, id
            "todos",  // pt
            "Todos",  // ph
            "todo el mundo",    // es
            "جميع",   // ar
            "kila mtu",         // sw
            "Wszyscy",//pl
            "Jeder",  // de
            "Všichni",// cs
            "Allemaal",// nl
            "все",     // uk
            "Alle",// da,no,sv
            "همه", // fa ir
            "Semua orang",  // indonesian
            "बिरादर हरु" //ne  
        };

        public static string[] AT_ALL_LANG_PREFIX = new string[]
        {
            "@All",// th,ru,pt,ph,es,ar,sw,pl,de,uk,da,no,ir, ne
            "@Все",// ru
            "@Semua_", // ms
            "@Todos_", // pt,es
            "@todo_el", // es
            "@Alle_", //nl,da,no,sv
            "@همه", // fa
            "@todos_", //ph 
            "@Semua "       //id
        };

        // 全員宛のメンションを含むか
        public static bool HasAtAll(string msg)
        {
            // The prefixes are tested first and the words second, and the method returns true on
            // the first hit. "@All team" matches the first prefix, "Jeder kommt" matches a word,
            // and "hello" returns false. An empty string matches nothing and returns false. A null
            // msg throws.
            foreach (var prefix in AT_ALL_LANG_PREFIX)
            {
                if (msg.StartsWith(prefix)) return true;
            }
            foreach (var word in AT_ALL_LANG)
            {
                if (msg.Contains(word)) return true;
            }
            return false;
        }

        // 通知
        public const int GET_DIRECTION_NEXT = 0;
        /// <summary>
        /// Paging directions 0 to 2, with MIDDLE between NEXT and PREVIOUS.
        /// </summary>
        public const int GET_DIRECTION_MIDDLE = 1;
        public const int GET_DIRECTION_PREVIOUS = 2;

        /// <summary>
        /// Selection modes 0 to 6, where 0 means no check boxes are shown.
        /// </summary>
        public const int SHOW_CHECK_TYPE_NONE = 0;
        public const int SHOW_CHECK_TYPE_DELETE = 1;
        public const int SHOW_CHECK_TYPE_FORWARD = 2;
        public const int SHOW_CHECK_TYPE_KANBAN = 3;
        public const int SHOW_CHECK_TYPE_POST = 4;
        public const int SHOW_CHECK_TYPE_COPY = 5;
        public const int SHOW_CHECK_TYPE_ALBUM = 6;

        // 通知
        public const int REMINDER_DATA_TYPE_REMINDER = 0;
        public const int REMINDER_DATA_TYPE_SCHEDULE = 1;
        public const int REMINDER_DATA_TYPE_SUMMARY = 2;

        // どこから開始してるか
        public const string SEARCH_FROM_QRCODE = "qrcode";
        /// <summary>
        /// Plain strings that record where a contact search started. They are compared as exact
        /// text.
        /// </summary>
        public const string SEARCH_FROM_PHONE = "searchphone";
        public const string SEARCH_FROM_ID = "searchid";
        public const string SEARCH_FROM_CONTACT_INFO = "contactinfo";
        public const string SEARCH_FROM_GROUP_MEMBER = "groupmember";
        public const string SEARCH_FROM_NEARBY = "nearby";
        public const string SEARCH_FROM_MAIL = "searchmail";
        public const string SEARCH_FROM_CHATROOM = "chatroom";
        public const string SEARCH_FROM_SUGGEST_FRIEND = "suggestfriend";
        public const string SEARCH_FROM_MOMENT_LIKE = "momentlike";

        // ノートのタイプ
        public const string NOTE_TYPE_POST = "post";
        public const string NOTE_TYPE_ALBUM = "album";
        public const string NOTE_TYPE_ALL = "all";
        // リマインダー、お知らせのノート(この版のルームのノートにはない種類)
        public const string NOTE_TYPE_REMIND = "remind";
        public const string NOTE_TYPE_ANNOUNCE = "announce";
        public const string ALL_NOTE_TYPE = NOTE_TYPE_ALL;

        // アクションのタイプ
        public const string NOTE_ACTION_CREATE = "create";
        /// <summary>
        /// Only two note actions exist: "create" and "edit".
        /// </summary>
        public const string NOTE_ACTION_EDIT = "edit";

        // アップロードの状態
        public const int NOTE_FILE_UPLOAD_STATUS_UNFINISHED = 0;
        public const int NOTE_FILE_UPLOAD_STATUS_FINISHED = 1;
        public const int NOTE_FILE_UPLOAD_STATUS_ERROR = 2;

        // ステッカーと全画面のタイプ
        public const string STICKER_TYPE_LOTTIE_PREFIX = "st2_";
        public const string STICKER_TYPE_CUSTOMIZE_PREFIX = "st3_";
        public const string STICKER_TYPE_FULL_ANIMATION_PREFIX = "st5_";

        // ノートのファイルアイコン
        public const string IconDoc = "/Resources/image_file_doc.png";
        /// <summary>
        /// Each icon is a path rooted at "/Resources/", the same root as RESOURCE_URI, so adding
        /// RESOURCE_URI_PREFIX in front gives a full pack URI.
        /// </summary>
        public const string IconTxt = "/Resources/image_file_txt.png";
        public const string IconFile = "/Resources/image_file_file.png";
        public const string IconPdf = "/Resources/image_file_pdf.png";
        public const string IconPPT = "/Resources/image_file_ppt.png";
        public const string IconRec = "/Resources/image_file_rec.png";
        public const string IconVideo = "/Resources/image_file_video.png";
        public const string IconXlc = "/Resources/image_file_xlc.png";
        public const string IconZip = "/Resources/image_file_zip.png";
        /// <summary>
        /// Each "L" constant is the "_sizel" image of the same kind as its counterpart without the
        /// L, for example IconDoc and IconDocL.
        /// </summary>
        public const string IconDocL = "/Resources/image_file_doc_sizel.png";
        public const string IconTxtL = "/Resources/image_file_txt_sizel.png";
        public const string IconFileL = "/Resources/image_file_file_sizel.png";
        public const string IconPdfL = "/Resources/image_file_pdf_sizel.png";
        public const string IconPPTL = "/Resources/image_file_ppt_sizel.png";
        public const string IconRecL = "/Resources/image_file_rec_sizel.png";
        public const string IconVideoL = "/Resources/image_file_video_sizel.png";
        public const string IconXlcL = "/Resources/image_file_xlc_sizel.png";
        public const string IconZipL = "/Resources/image_file_zip_sizel.png";

        public const string sosi = "PLACEHOLDER_KEY_";

        // MessageItemの種別
        public const int MSG_ITEM_REPLY = 0;
        /// <summary>
        /// Menu item codes run 0 through 22 with no gaps, and SEPARATOR (22) is the highest. A new
        /// item has to take 23 or renumber the rest.
        /// </summary>
        public const int MSG_ITEM_EDIT = 1;
        public const int MSG_ITEM_FORWARD = 2;
        public const int MSG_ITEM_COPY = 3;
        public const int MSG_ITEM_COPY_PICTURE = 4;
        public const int MSG_ITEM_COPY_MSG = 5;
        public const int MSG_ITEM_MULTI_COPY = 6;
        public const int MSG_ITEM_PIN = 7;
        public const int MSG_ITEM_REMINDER = 8;
        public const int MSG_ITEM_POST = 9;
        public const int MSG_ITEM_TO_ALBUM = 10;
        public const int MSG_ITEM_TO_KANBAN = 11;
        public const int MSG_ITEM_TO_SAVEBOX = 12;
        public const int MSG_ITEM_SAVE_AS = 13;
        public const int MSG_ITEM_SAVE = 14;
        public const int MSG_ITEM_READ_INFO = 15;
        public const int MSG_ITEM_GO_TO_CHATROOM = 16;
        public const int MSG_ITEM_CHATROOM_SCHEDULE_SETTING = 17;
        public const int MSG_ITEM_DELETE_SCHEDULE_MESSAGE = 18;
        public const int MSG_ITEM_DELETE_SCHEDULE_HISTORY = 19;
        public const int MSG_ITEM_RESEND = 20;
        public const int MSG_ITEM_DELETE = 21;
        public const int MSG_ITEM_SEPARATOR = 22;

        // ChatroomItemの種別
        public const int CHATROOM_ITEM_SINGLE = 0;
        public const int CHATROOM_ITEM_EDIT_GROUP = 1;
        public const int CHATROOM_ITEM_CREATE_GROUP = 2;
        public const int CHATROOM_ITEM_MUTE = 3;
        public const int CHATROOM_ITEM_FAVORITE = 4;
        public const int CHATROOM_ITEM_LEAVE = 5;
        public const int CHATROOM_ITEM_EDIT_NAME = 6;
        public const int CHATROOM_ITEM_BLOCK = 7;
        public const int CHATROOM_ITEM_CALL = 8;
        public const int CHATROOM_ITEM_DELETE_CAHT = 9;
        public const int CHATROOM_ITEM_CHAT_SETTING = 10;

        // クラウドのプロファイル権限
        // なし
        public const int GROUP_NONE_POS = 0;
        // 管理者
        public const int GROUP_ADMIN_POS = 9;
        // 作成者
        public const int GROUP_CREATOR_POS = 10;
        // オーナー
        public const int GROUP_OWNER_POS = 11;
        // クラウドのアルバム
        public const int ALBUM_PHOTO_LIMIT = 1000;

        // グループ名の最大値(12文字)
        public const int GROUP_NAME_LIMIT = 60;
        // かんばんのファイル名の最大値(ファイル名 20文字)
        public const int KANBAN_FILE_NAME_LIMIT = 40;
        // カードの総評の最大値
        public const int FEEDBACK_LIMIT = 200;
        // かんばんの閲覧者の機能(false: 現状、かんばんの閲覧者は送信機能だけ利用可能 / true: 送信機能と管理画面機能)
        public const bool KANBAN_VIEWER_AUTH_OPEN = false;

        // 文字のサイズ
        public const int COMMON_FONT_SIZE_S = 12;
        /// <summary>
        /// Three sizes: 12 small, 14 normal, 20 large.
        /// </summary>
        public const int COMMON_FONT_SIZE = 14;
        public const int COMMON_FONT_SIZE_L = 20;

        // 文字の色
        public static string GetFontBubbleColor(int colorIndex)
        {
            // Light text ("#F6FFE4") for color index 4, 7 and every index from 8 up; dark
            // ("#FF25160A") for all others, including negatives. For example 3 gives dark, 7 gives
            // light and 12 gives light. The two methods below use the same condition, so the three
            // must change together.
            return (colorIndex == 4 || colorIndex == 7 || colorIndex >= 8) ? "#F6FFE4" : "#FF25160A";
        }

        /// <summary>
        /// Same index rule as GetFontBubbleColor, with a brighter light color for the voice
        /// duration.
        /// </summary>
        public static string GetVoiceDurationColor(int colorIndex)
        {
            return (colorIndex == 4 || colorIndex == 7 || colorIndex >= 8) ? "#B7FF3E" : "#FF25160A";
        }

        /// <summary>
        /// Same index rule again: indexes 4, 7 and 8 or higher get the light forward icon, all
        /// other indexes the dark one.
        /// </summary>
        public static string GetForwardImage(int colorIndex)
        {
            return (colorIndex == 4 || colorIndex == 7 || colorIndex >= 8) ? "/Resources/image_chat_forward_light.png" : "/Resources/image_chat_forward_dark.png";
        }

        //ファイルダイアログの権限
        public const string OPEN_IMAGE_FILTER = "Image files (*.bmp, *.jpg, *.jpeg, *.png, *.gif)|*.bmp; *.jpg; *.jpeg; *.png; *.gif";
        /// <summary>
        /// Each filter is written as "description|patterns", with the patterns separated by
        /// semicolons. That is the form the standard open-file dialogs expect in their Filter
        /// property.
        /// </summary>
        public const string OPEN_VIDEO_FILTER = "Video files (*.3gp, *.flv, *.mkv, *.mp4, *.mov)|*.3gp; *.flv; *.mkv; *.mp4; *.mov";
            // ストアの切り替え(ネイティブのストアを使うか、SQLiteか)
        public static bool USE_LETSTALK_STORE = false;
        /// <summary>
        /// Both store switches are static fields, not const, so they can be changed at run time,
        /// unlike the constants around them.
        /// </summary>
        public static bool USE_TALLERA_STORE = false;
        // ローカルDBの初期バージョン(新しいDBは今のスキーマで作るので、更新の手順はない)
        public static readonly string INITIAL_LOCAL_DB_VERSION = DB_VERSION.ToString();
        // PQ暗号化を止める
        public const bool TURN_OFF_PQ_ENCRYPT = false;
        // 復号失敗のテスト
        public static bool TEST_DECODE_FAIL_MODE = false;
        // ログイン画面のヒント
        public static string LoginHint = "";
        // 予定を選べる期間(数と単位: 일 日、달 月、년 年; ScheduleDialog.SetCalendarLimit)
        public const string SCHEDULE_BOOKING_START = "0일";
        public const string SCHEDULE_BOOKING_END = "1년";

        // ログ: ApplicationData直下の AppName_yyyyMMdd.dmp (SendLogUtil が *.dmp を集めて送る)
        public static readonly string P_LOGS_DIR = Path.DirectorySeparatorChar + AppName + "_";
        /// <summary>
        /// {0} is a string.Format slot. The rest is a date format in which yyyyMMdd is the date and
        /// the quoted '.dmp' is kept as literal text.
        /// </summary>
        public const string TEMP_STR2 = "{0}yyyyMMdd'.dmp'";
        /// <summary>
        /// Log line layout: date, thread in brackets, level left-aligned and padded to five
        /// characters by %-5level, logger name, then the message and a newline.
        /// </summary>
        public const string P_LOGS_LAYOUT_PATTERN = "%date [%thread] %-5level %logger - %message%newline";
        public const string ERROR_TITLE = "Error:";

        // 画像のURI
        public const string RESOURCE_URI = "/Resources/";
        public const string RESOURCE_URI_PREFIX = "pack://application:,,,";
        public const string TEMP_URI = "/Temp/";
        public const string ROOT_URL = "pack://application:,,,";
        public const string IC_FORWARD = "ic_forward.png";
        public const string IC_MSG = "ic_msg.png";
        public const string SCHEDULE_ICON = "ic_schedule.png";
        public const string SCHEDULE_BURNAFTERREAD_ICON = "ic_schedule_burn_after_read.png";
        public const string EMPTY_CHAT_LOGO = "empty_chat_logo.png";
        public const string PATH_IMAGE_GOLDEN = "/Resources/image_golden.png";
        public const string PATH_IMAGE_BI = "/Resources/image_bi.png";

        /// <summary>
        /// Adds the name directly after "/Resources/": "ic_msg.png" becomes
        /// "/Resources/ic_msg.png". There is no separator check, so a name starting with "/"
        /// produces a double slash.
        /// </summary>
        public static string GetAssetsImage(string name)
        {
            return RESOURCE_URI + name;
        }

        /// <summary>
        /// Eight-digit ARGB values, opaque white and opaque black.
        /// </summary>
        public const string WHITE = "#FFFFFFFF";
        public const string BLACK = "#FF000000";

        // フォルダとファイル名
        public static readonly string SEPARATOR = Path.DirectorySeparatorChar.ToString();
        /// <summary>
        /// Each folder or file name here starts with the separator, so it is added straight to a
        /// base path that has no trailing separator: on Windows a base plus FILE_FOLDER_IMAGE ends
        /// in "\Image". FOLDER_PATH_GROUP also ends with a separator, so a name can follow it
        /// directly.
        /// </summary>
        public static readonly string FILE_FOLDER_IMAGE = SEPARATOR + "Image";
        public static readonly string FILE_FOLDER_STICKER = SEPARATOR + "Sticker";
        public static readonly string FILE_NAME_VOICE = SEPARATOR + "Voice";
        public static readonly string FILE_NAME_VIDEO = SEPARATOR + "Video";
        public static readonly string FOLDER_PATH_GROUP = SEPARATOR + "Group" + SEPARATOR;
        public static readonly string ALBUM_PREFIX = SEPARATOR + "Album";
        public static readonly string KANBAN_BG_STRING = SEPARATOR + "kanban_bg_";
        /// <summary>
        /// Both this and DEFAULT_PNG are ".png", so thumbnails and default images share one
        /// extension.
        /// </summary>
        public const string FILE_NAME_THUMB = ".png";
        public const string DEFAULT_PNG = ".png";

        // トークの背景(0は既定)
        public static string[] BG_LIST = new string[]
        {
            "default",
            "default_00", "default_01", "default_02", "default_03", "default_04",
            "default_05", "default_06", "default_07", "default_08", "default_09",
            "default_10", "default_11", "default_12", "default_13", "default_14",
            "default_15", "default_16", "default_17", "default_18", "default_19"
        };
        /// <summary>
        /// "0" selects BG_LIST[0], "default". BG_LIST has 21 entries: index n from 1 to 20 gives
        /// "default_" plus n - 1 in two digits, so index 1 is "default_00" and index 20 is
        /// "default_19".
        /// </summary>
        public const string DEFAULT_BG_CODE = "0";
        public const string PATH_DEFAULT_BACKGROUND = "default";
        /// <summary>
        /// The folder prefix for the built-in background images. It starts and ends with "/", so a
        /// file name can follow it directly.
        /// </summary>
        public const string PATH_PREFIX_BACKGROUND = "/Images/default/";

        // メニューの字下げ
        public const string TAB2_SPACE = "  ";
        /// <summary>
        /// Indents of two and three spaces.
        /// </summary>
        public const string TAB3_SPACE = "   ";
        // タグのフィルタの区切り
        public const string TagFilterDelim = "|";
        // 入力欄のメッセージの印
        public const string MSG_TAG = "msg:";
        // 入力欄から送る画像の印(後ろにファイルのパス)
        public const string IMG_TAG = "img:";
        /// <summary>
        /// "@" by itself, also the first character of every AT_ALL_LANG_PREFIX entry.
        /// </summary>
        public const string AT = "@";

        // トークルームの種別
        public const int ROOM_TYPE_CONTACT = CompoundChatRoom.CHATROOM_SINGLE;
        /// <summary>
        /// The room types take their values from CompoundChatRoom, so they follow it automatically.
        /// ROOM_TYPE_GROUP and COMPOUND_CHAT_ROOM_TYPE_GROUP are the same value.
        /// </summary>
        public const int ROOM_TYPE_GROUP = CompoundChatRoom.CHATROOM_GROUP;
        public const int COMPOUND_CHAT_ROOM_TYPE_GROUP = CompoundChatRoom.CHATROOM_GROUP;

        /// <summary>
        /// Search kinds 0 to 5.
        /// </summary>
        public enum SearchType { FRIEND = 0, GROUP = 1, CHAT_SUGGEST = 2, MINIMIZED_FRIEND = 3, PUBLIC_FRIEND = 4, PUBLIC_USER = 5 }
        /// <summary>
        /// Each member takes the number of a SORT_NUM constant: Favorite 5, Friends 11,
        /// PublicFriend -1, PublicUser 14. Casting a member to int gives that sort position.
        /// </summary>
        public enum TalkSortNum { Favorite = SORT_NUM_FAVORITE, Friends = SORT_NUM_CONTACT, PublicFriend = SORT_NUM_FRIEND, PublicUser = SORT_NUM_NONE_FRIEND }
        /// <summary>
        /// Off is 0 and On is 1, so a stored 0 or 1 casts directly.
        /// </summary>
        public enum SETTING_ON_OFF { Off = 0, On = 1 }
        public enum GroupType { GROUP = 0, ANONYMOUS = 1 }
        /// <summary>
        /// None is 0, so a default GroupRelation value means no relation.
        /// </summary>
        public enum GroupRelation { None = 0, Member = 1, Invite = 2, Owner = 3 }

        // ボットのテンプレートメッセージ
        public const string TEMPLATE = "template";
        /// <summary>
        /// Key and type names for a bot's template message.
        /// </summary>
        public const string ACTIONS = "actions";
        public const string TYPE = "type";
        public const string TEXT = "text";
        public const string LABEL = "label";
        public const string URI = "uri";
        public const string POSTBACK = "postback";
        public const string INPUT = "input";
        public const string CAMERA = "camera";
        public const string ACTIVITY = "activity";
        public const string QRCODE = "qrcode";
        public const string PRODUCTID = "productId";
        public const string STICKERID = "stickerId";

        // メッセージ(MQTT)のキー
        public const string UNIQUE_ID_KEY = "unique_id";
        /// <summary>
        /// MSG_TYPE_KEY and KEY_NAME_TYPE below are the same "type" key.
        /// </summary>
        public const string ID_KEY = "id";
        public const string ACCOUNT_KEY = "account";
        public const string CONTENT_KEY = "content";
        public const string MSG_TYPE_KEY = "type";
        /// <summary>
        /// Go by the value, not the name: LOCAL_TIME_KEY is "send_time". LocalTimeKey further down
        /// is the one that holds "local_time".
        /// </summary>
        public const string LOCAL_TIME_KEY = "send_time";
        public const string STATUS_KEY = "status";
        public const string MILLISECOND_KEY = "read_to_delete_millisec";
        public const string EXTRA_KEY = "extra";
        public const string RECEIVER_KEY = "receiver";
        /// <summary>
        /// The name says VISION, but the key written and read is "client_version".
        /// </summary>
        public const string CLIENT_VISION_KEY = "client_version";
        public const string LAT_LONG_KEY = "location";
        public const string KANBAN_MSG_OWNER = "kanban";
        public const string QUOTE_MESSAGE_SEQUENCE_ID = "quote_sequence_id";

        public const string MQTT_KEY_MESSAGE_BODY = "body";
        public const string MQTT_KEY_MESSAGE_CREATED = "created";
        public const string MQTT_KEY_MESSAGE_SERVER_TIME = "time";
        public const string MQTT_KEY_MESSAGE_FROM = "from";
        /// <summary>
        /// RefKey further down has the same "global_id" value, so an edit points at the message it
        /// edits through this key.
        /// </summary>
        public const string MQTT_KEY_MESSAGE_GLOBAL_ID = "global_id";
        public const string MQTT_KEY_MESSAGE_SEQUENCE_ID = "sequence_id";
        public const string MQTT_KEY_MESSAGE_TOPIC_SEQUENCE_ID = "topic_sequence_id";
        public const string MQTT_KEY_TOPIC_JOIN_REPLY_ID = "join_reply_id";
        public const string MQTT_KEY_MQTT_MSG_VIA_SYSTEM = "via_system";
        public const string MQTT_KEY_USER_ID = "user_id";
        /// <summary>
        /// MQTT_MSG_FROM_RECEIVE, MQTT_MSG_TYPE_TEXT and MQTT_MSG_CLIENT_TYPE_TEXT are all 0, so a
        /// 0 alone does not show which of these fields it came from.
        /// </summary>
        public const int MQTT_MSG_FROM_RECEIVE = 0;
        public const int MQTT_MSG_TYPE_TEXT = 0;
        public const int MQTT_MSG_TYPE_CALL = 1;
        public const int MQTT_MSG_CLIENT_TYPE_TEXT = 0;
        public const int MQTT_MSG_CLIENT_TYPE_OUTGOING = 1;
        public const string SYNC_FRIEND_READ_TYPE = "sync_friend_read";
        public const string POST_IDENTIFIER = "post";

        /// <summary>
        /// ContentKey below and KEY_NAME_CONTENT further down are the same "hash_content" key.
        /// </summary>
        public const string MpKey = "hash_type";
        public const string ContentKey = "hash_content";
        /// <summary>
        /// SendTimeKey, BodytimeKey and KEY_NAME_SEND_TIME all hold "send_time", so they write and
        /// read the same field.
        /// </summary>
        public const string SendTimeKey = "send_time";
        public const string LocalTimeKey = "local_time";
        // an edit names the message it edits and its own time as SendMessageManager.CreateMsg writes them (MsgConstants.MSG_GLUUID, MSG_DATE)
        public const string RefKey = "global_id";
        public const string BodytimeKey = "send_time";
        public const string InformKey = "inform";
        public const string ExtraKey = "extra";
        public const string ResendKey = "resend";
        public const string SecretTimeKey = "secret_time";
        public const string SelfDestructTimeKey = "self_destruct_time";
        public const string TimestampKey = "timestamp";

        public const string MESSAGE_LOCAL_ID = "local_id";
        public const string MESSAGE_DATA_KEY = "data";
        public const string MESSAGE_IS_ADMIN_DELETE = "is_admin_delete";
        public const string MESSAGE_ALBUM_ID_KEY = "album_id";
        public const string KEY_NAME_TYPE = "type";
        public const string KEY_NAME_MSG_ID = "id";
        public const string KEY_NAME_SEND_TIME = "send_time";
        public const string KEY_NAME_CONTENT = "hash_content";
        /// <summary>
        /// KEY_NAME_PIN_DECODE_TIMES and PIN_DECODE_TIMES_KEY are the same key, "pin_decode_times".
        /// </summary>
        public const string KEY_NAME_PIN_DECODE_TIMES = "pin_decode_times";
        public const string KEY_NAME_GROUP_MESSAGE_ID = "group_message_id";
        public const string KEY_MSG_LATITUDE = "latitude";
        public const string KEY_MSG_LONGITUDE = "longitude";
        public const string PIN_DECODE_KEY = "pin_local_id";
        public const string PIN_DECODE_TIMES_KEY = "pin_decode_times";
        /// <summary>
        /// -1 marks that there is no id.
        /// </summary>
        public const long NO_ID = -1;

        // トピックの接頭辞
        public const string CHATROOM_PRIFIX = "#chatroom_id";
        /// <summary>
        /// Topic prefixes end in "/", so an id can be added directly after them.
        /// </summary>
        public const string CHAT_ROOM_CHANNEL_TOPIC = "chatroom/";
        public const string CONTACT_CHANNEL_TOPIC = "user/";

        // メッセージのハッシュ種別と状態
        public const int SEND_MESSAGE_HASH_TYPE_DYNAMIC = 1;
        /// <summary>
        /// Two hash types: 1 (dynamic) and 10 (ratchet).
        /// </summary>
        public const int SEND_MESSAGE_HASH_TYPE_RATCHET = 10;
        /// <summary>
        /// The aliases below take their values from DBSchema.MessageType, so they follow that enum.
        /// The names do not always match their targets: SELF_DESTRUCTION_FILE_MSG is
        /// DB_MESSAGE_TYPE_EXPIRED and SELF_DESTRUCTION_ENCODE_FILE_MSG is
        /// DB_MESSAGE_TYPE_DECODE_FAIL.
        /// </summary>
        public const int VERIFY = MSG_STATUS_NORMAL;
        public const int SEND_MESSAGE = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_MSG;
        public const int MESSAGE_KEEP = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN;
        public const int MESSAGE_NULL = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_UNKOWN;
        public const int SELF_DESTRUCTION_MESSAGE_MSG = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_READ_TO_DELETE;
        public const int SELF_DESTRUCTION_FILE_MSG = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_EXPIRED;
        public const int SELF_DESTRUCTION_ENCODE_FILE_MSG = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_DECODE_FAIL;
        /// <summary>
        /// "{0}" only holds the argument, so string.Format with it gives just the argument's text:
        /// with 42 the result is "42".
        /// </summary>
        public const string SYNC_READ_MAP_KEY = "{0}";

        // グループ一覧(サブグループ)の応答のキー
        public const string STATUS = "status";
        /// <summary>
        /// STATUS and CONTENT have the same values as STATUS_KEY and CONTENT_KEY above.
        /// </summary>
        public const string CONTENT = "content";
        public const string GROUPS = "groups";
        public const string OWNERS = "owners";
        public const string GROUP_ID = "group_id";
        public const string GROUP_NAME = "group_name";
        public const string GROUP_TYPE_KEY = "group_type";
        public const string GROUP_INVITE = "group_invite";
        public const string HAS_PERMISSION = "has_permission";
        public const string MESSAGE_LAST_MESSAGE_ID = "last_message_id";
        /// <summary>
        /// Two format slots: a status of 500 and a group of "g1" give "Request group data failed:
        /// status=500 group=g1".
        /// </summary>
        public const string MSG_REQ_GROUP_DATA_FAIL = "Request group data failed: status={0} group={1}";

        // messageテーブル
        public const string MESSAGE_TABLE = DBSchema.MESSAGE_TABLE_NAME;
        /// <summary>
        /// The column names come from DBSchema. Several are the same column: OWNER and MEMBERID are
        /// both MESSAGE_OWNER, READTIME and BURN_TIME are both MESSAGE_BURN_TIME, and TYPE is
        /// MESSAGE_SHOW.
        /// </summary>
        public const string MESSAGE_TABLE_ID = DBSchema.COMMON_ID;
        public const string MESSAGE_TABLE_OWNER = DBSchema.MESSAGE_OWNER;
        public const string MESSAGE_TABLE_MEMBERID = DBSchema.MESSAGE_OWNER;
        public const string MESSAGE_TABLE_CHATROOM_ID = DBSchema.MESSAGE_CHAT_ROOM_ID;
        public const string MESSAGE_TABLE_TYPE = DBSchema.MESSAGE_SHOW;
        public const string MESSAGE_TABLE_READCOUNT = DBSchema.MESSAGE_READ_COUNT;
        public const string MESSAGE_TABLE_READTIME = DBSchema.MESSAGE_BURN_TIME;
        public const string MESSAGE_TABLE_BURN_TIME = DBSchema.MESSAGE_BURN_TIME;
        public const string MESSAGE_TABLE_READ_TO_DELETE_TIME = DBSchema.MESSAGE_READ_TO_DELETE_MILLISEC;
        public const string MESSAGE_TABLE_DUEDATE = DBSchema.MESSAGE_DUEDATE;

        // SafeBoxMessageテーブル
        public const string SAFE_BOX_MESSAGE_TABLE = LorraRex.DB.Data.SafeBoxMessage.TABLE;
        /// <summary>
        /// These short general names (ID, SERVER_TIME, SEND_STATE) are the safe box table's columns
        /// from DBSchema. OBJECT_ID is the data field and SEND_STATE is the status field.
        /// </summary>
        public const string ID = DBSchema.COMMON_ID;
        public const string OBJECT_ID = DBSchema.SAFE_BOX_MESSAGE_FIELD_DATA;
        public const string SERVER_TIME = DBSchema.SAFE_BOX_MESSAGE_SERVER_TIME;
        public const string MESSAGE_TYPE = DBSchema.SAFE_BOX_MESSAGE_TYPE;
        public const string LAST_CREATE_TIME = DBSchema.SAFE_BOX_MESSAGE_CREATE_TIME;
        public const string SEND_STATE = DBSchema.SAFE_BOX_MESSAGE_FIELD_STATUS;

        // チャットキー取得の応答のキー(AccountManager.GetChatKey)
        public const string KEY_RESULT_CODE = "result";
        /// <summary>
        /// The names and values cross over: KEY_RESULT_CODE is "result", while RESULT_CODE is
        /// "data".
        /// </summary>
        public const string RESULT_CODE = "data";
        public const string RESULT_KEY = "key";
        public const string RESULT_TIMESTAMP = "timestamp";

        // メッセージテーブルに保存するメッセージの種別(DBSchema.MessageType の値)。
        // ノートの種別は保存される種別がないので、どの種別とも重ならない負の値
        public enum MessageType
        {
            LETSTALK_TEXT_MSG = DBSchema.MessageType.DB_MESSAGE_TYPE_MSG,
            LETSTALK_GIF_MSG = DBSchema.MessageType.DB_MESSAGE_TYPE_GIF,
            SYSTEM_CALL_INVITE_MSG = DBSchema.MessageType.DB_MESSAGE_TYPE_CALL,
            SYSTEM_CALL_INVITE_RESPONSE_MSG = DBSchema.MessageType.DB_MESSAGE_TYPE_GROUP_CALL,
            /// <summary>
            /// The note kinds run from -1001 to -1005. A new one would take the next unused
            /// negative number to stay clear of DBSchema values.
            /// </summary>
            MSG_TEXT_NOTE = -1001,
            MSG_AUDIO_NOTE = -1002,
            MSG_AUDIO_NOTE_LIVE = -1003,
            MSG_AUDIO_NOTE_SHARE = -1004,
            MSG_AUDIO_NOTE_LIVE_SHARE = -1005,
        }
    }
}
