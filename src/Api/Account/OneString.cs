/*
 * Gives the anonymous room and QR code requests one place for their JSON field names and log
 * prefixes; being public const strings, their values are copied into each calling assembly at
 * compile time, so a changed value takes effect there only after that assembly is recompiled.
 */
namespace LorraRex.Api.Account
{
    // Keys and log texts of the anonymous room and QR code requests (AccountManager.AnonymousAndQrCodes);
    // the keys are those AccountManager.AnonymousRoomCreate sends for the same fields
    public static class OneString
    {
        public const string userId = "userId";
        public const string userName = "userName";
        public const string nickname = "nickname";
        /// <summary>
        /// The C# name and the wire key differ in case here, and backgroundImg differs entirely:
        /// renaming a constant leaves the sent key alone, while editing its value renames the JSON
        /// field.
        /// </summary>
        public const string userPhoto = "userphoto";
        public const string displayName = "displayName";
        public const string chatroomId = "chatroomId";
        public const string roomId = "roomId";
        public const string roomPhoto = "roomphoto";
        public const string title = "title";
        public const string introduction = "introduction";
        public const string classification = "classification";
        public const string backgroundImg = "bgimg";
        public const string adminLevel = "adminLevel";
        public const string limit = "limit";
        public const string qrToken = "qrToken";

        /// <summary>
        /// Each log text ends in " : ", so a detail appended after it reads as the request name
        /// followed by that detail.
        /// </summary>
        public const string anonymousRoomEditMySettingLog = "AnonymousRoomEditMySetting : ";
        public const string anonymousRoomEditRoomSettingLog = "AnonymousRoomEditRoomSetting : ";
        public const string getAnonymousPresignedLinkLog = "GetAnonymousPresignedLink : ";
        public const string getSchedulePresignedLinkLog = "GetSchedulePresignedLink : ";
        public const string getNotePresignedLinkLog = "GetNotePresignedLink : ";
        public const string getQRCodeInfoLog = "GetQRCodeInfo : ";
        public const string postQRCodeActionLog = "PostQRCodeAction : ";
        public const string postQrcodeChatroomLog = "PostQrcodeChatroom : ";
        public const string postAnonymousQRCodeLog = "PostAnonymousQRCode : ";
        public const string setSurvivalLimitLog = "SetSurvivalLimit : ";
        public const string setAdminLevelLog = "SetAdminLevel : ";
    }
}
