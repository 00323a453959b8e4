/*
 * Gives named string keys so other code can refer to each stored item through a field instead of a
 * repeated literal. Every field is static and holds text identical to its own identifier, so
 * reading SettingKeys.Nickname yields "Nickname". The class keeps no other state and has no
 * methods, and no call order is required.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.DB
{
    /// <summary>
    /// With no access modifier this class is internal, so only code in the same assembly can reach
    /// it. Callers read the keys as SettingKeys.Name without creating an instance.
    /// </summary>
    class SettingKeys
    {
        /// <summary>
        /// This constructor sets nothing. Making an instance gives no extra access, because every
        /// key belongs to the type and not to an object.
        /// </summary>
        public SettingKeys()
        {

        }

        /// <summary>
        /// Each value repeats its field name exactly, case included. For example, Token yields
        /// "Token" and ApiJwtTokenV4 yields "ApiJwtTokenV4". Renaming a field alone leaves the text
        /// that readers receive unchanged, while editing a string changes it for every caller.
        /// These are static fields, not const, so they cannot serve as switch case labels or
        /// attribute arguments.
        /// </summary>
        public static string Token = "Token";
        public static string PublicKey = "PublicKey";
        public static string PrivateKey = "PrivateKey";
        public static string GetMessageTime = "GetMessageTime";
        public static string SyncReadTime = "SyncReadTime";
        public static string LastVersion = "LastVersion";
        public static string LocalDBVersion = "LocalDBVersion";
        public static string SyncDisplayName = "SyncDisplayName";
        public static string MutePush = "MutePush";
        public static string AccountId = "AccountId";
        public static string PersonalAnnounceID = "PersonalAnnounceID";
        public static string UUID = "UUID";
        public static string BackupTime = "BackupTime";
        public static string DBVersion = "DBVersion";
        public static string AnnounceID = "AnnounceID";
        public static string Nickname = "Nickname";
        public static string StatusMessage = "StatusMessage";
        public static string IsOPVersion = "IsOPVersion";
        public static string RemoteControlID = "RemoteControlID";
        public static string SysRemoteControlID = "SysRemoteControlID";
        public static string Auth = "Auth";
        public static string ForceGetMessage = "ForceGetMessage";
        public static string HasGetContact = "HasGetContact";
        public static string HasSyncGroup = "HasSyncGroup";
        public static string StickerHistory = "StickerHistory";
        public static string GiphyHistory = "GiphyHistory";
        public static string BackgroundImageInfo = "BackgroundImageInfo";
        public static string PortraitKey = "PortraitKey";
        /// <summary>
        /// A class cannot declare two fields with one name, and each value equals its field name.
        /// So no two keys in this class share a value, even where one is a prefix of another, such
        /// as JwtToken and JwtTokenTime.
        /// </summary>
        public static string JwtToken = "JwtToken";
        public static string FirstSequenceID = "FirstSequenceID";
        public static string LastDeletedMessageId = "LastDeletedMessageId";
        public static string LastDeletedChatroomId = "LastDeletedChatroomId";
        public static string IsSyncDelete = "IsSyncDelete";
        public static string TextBubbleColor = "TextBubbleColor";
        public static string KeepEncryptedKey = "KeepEncryptedKey";
        public static string LastKeepId = "LastKeepId";
        public static string CountryCode = "CountryCode";
        public static string MyOrderList = "MyOrderList";
        public static string StickerLastVersion = "StickerLastVersion";
        public static string StickerInfo = "StickerInfo";
        public static string StickerOrder = "StickerOrder";
        public static string StickerMine = "StickerMine";
        public static string HistoryLastVersion = "HistoryLastVersion";
        /// <summary>
        /// The text equals the field name character for character. Any code that builds this key by
        /// hand instead of reading the field must use the same spelling.
        /// </summary>
        public static string HistoryLastViewdVersion = "HistoryLastViewdVersion";
        public static string StickerKeywordCache = "StickerKeywordCache";
        public static string StickerKeywordVersion = "StickerKeywordVersion";
        public static string ScreenShotWithoutLTWindow = "ScreenShotWithoutLTWindow";
        public static string ApiJwtToken = "ApiJwtToken";
        public static string BalloonDisplayText = "BalloonDisplayText";
        public static string NotificationReadTime = "NotificationReadTime";
        public static string MessageSend = "MessageSend";
        public static string DownloadPath = "DownloadPath";
        public static string ChatWallpaper = "ChatWallpaper";
        public static string Phone = "Phone";
        public static string ReminderOtherPeriod = "ReminderOtherPeriod";
        public static string ReminderOtherTime = "ReminderOtherTime";
        public static string UpdateVersion = "UpdateVersion";
        public static string Country = "Country";
        public static string DefaultKeyCreateDate = "DefaultKeyCreateDate";
        public static string ShowDraft = "ShowDraft";
        public static string HasSyncFavorite = "HasSyncFavorite";
        public static string AutoLogout = "AutoLogout";
        public static string NewFeatureDialogNum = "NewFeatureDialogNum";
        public static string StickerCustom = "StickerCustom";
        /// <summary>
        /// This key is a separate string from ApiJwtToken. Reading one of the two fields never
        /// returns the other's text.
        /// </summary>
        public static string ApiJwtTokenV4 = "ApiJwtTokenV4";
        public static string MessageJwtToken = "MessageJwtToken";
        public static string FirstProgressTimestamp = "FirstProgressTimestamp";
        public static string PreviewUrl = "PreviewUrl";
        public static string JwtTokenTime = "JwtTokenTime";
        public static string FontSize = "FontSize";
        public static string DeviceId = "DeviceId";
        public static string LastRefreshTokenTime = "LastRefreshTokenTime";
        public static string EmojiHistory = "EmojiHistory";
        public static string FeedbackEmojiJson = "FeedbackEmojiJson";
        public static string ShowForwardFrom = "ShowForwardFrom";
        public static string DontShowSetNoti = "DontShowSetNoti";
        public static string MessageStateModifyTime = "MessageStateModifyTime";
        public static string CustomId = "CustomId";

        /// <summary>
        /// These last seven keys are set apart by a blank line but follow the same rule: each one's
        /// text is its own field name. For example, PQVersion yields "PQVersion".
        /// </summary>
        public static string KemPrivateKey = "KemPrivateKey";
        public static string ECDHPrivateKey = "ECDHPrivateKey";
        public static string PQVersion = "PQVersion";
        public static string KemPublicKey = "KemPublicKey";
        public static string StickerPersonal = "StickerPersonal";
        public static string StickerPersonalVersion = "StickerPersonalVersion";
        public static string LastPersonalViewedVersion = "LastPersonalViewedVersion";
    }
}
