namespace LorraRex.Api.Account
{
    // Keys and log texts of the anonymous room and QR code requests (AccountManager.AnonymousAndQrCodes);
    // the keys are those AccountManager.AnonymousRoomCreate sends for the same fields
    public static class OneString
    {
        public const string userId = "userId";
        public const string userName = "userName";
        public const string nickname = "nickname";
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

        public const string json1 = "AnonymousRoomEditMySetting : ";
        public const string json2 = "AnonymousRoomEditRoomSetting : ";
        public const string json3 = "GetAnonymousPresignedLink : ";
        public const string json4 = "GetSchedulePresignedLink : ";
        public const string json5 = "GetNotePresignedLink : ";
        public const string json6 = "GetQRCodeInfo : ";
        public const string json7 = "PostQRCodeAction : ";
        public const string json8 = "PostQrcodeChatroom : ";
        public const string json9 = "PostAnonymousQRCode : ";
        public const string json10 = "SetSurvivalLimit : ";
        public const string json11 = "SetAdminLevel : ";
    }
}
