/*
 * Gives message types as integers. The first group is taken from the DB schema enum, so the values
 * match what the database stores. The second group is fixed negative numbers.
 */
using LorraRex.DB;

namespace LorraRex.Util
{
    // メッセージの種別(DBの種別)
    public class MsgType
    {
        /// <summary>
        /// Casting an enum member gives a constant expression, so these stay const. Several names
        /// differ from their DB member: Media is ALBUM, Missed is CALL, Notification is HELLO,
        /// PostArticle is NEW_POST, and UrlShare is SHARE_POST.
        /// </summary>
        public const int Text = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_MSG;
        public const int Image = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_IMAGE;
        public const int Voice = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_VOICE;
        public const int Video = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_VIDEO;
        public const int File = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_FILE;
        public const int Media = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM;
        public const int Pin = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_PIN;
        public const int Missed = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_CALL;
        public const int Notification = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_HELLO;
        public const int PostArticle = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_NEW_POST;
        public const int UrlShare = (int)DBSchema.MessageType.DB_MESSAGE_TYPE_SHARE_POST;
        // 他の種別(この版のメッセージにはない)
        public const int CreateForm = -201;
        /// <summary>
        /// These values count down by one from -201 to -212 in declaration order. A new type would
        /// take -213 and must not repeat a value.
        /// </summary>
        public const int CreateLike = -202;
        public const int Link = -203;
        public const int ExtensionShared = -204;
        public const int CreateLocation = -205;
        public const int ReplyLocation = -206;
        public const int CreateSchedule = -207;
        public const int ScreenShot = -208;
        public const int ImojiFile = -209;
        public const int Geo_Letsmail_Res = -210;
        public const int TYPE_INVITE_PRIVATECHAT = -211;
        public const int TYPE_TXT_FLIP = -212;
    }
}
