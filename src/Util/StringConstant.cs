/*
 * Holds JSON property names for member info, read state and reaction records, plus thumbnail
 * markers and a few text keys. Names can differ from values, e.g. Version holds the key "exist".
 * UserJoinSplit is a double quote, so splitting ["a","b"] on it leaves the accounts at the odd
 * positions.
 */
namespace LorraRex.Util
{
    public class StringConstant
    {
        // メンバー情報と既読のJSONキー
        public const string UserName = "user_name";
        public const string Nickname = "nickname";
        public const string GroupUserPhotoCount = "photo_count";
        // リアクションの記録(JSON)のキー: BaseMessage.SetFeedbackView と FeedbackEmojiManager.GetFeedbackValues が読むもの
        public const string Feedback = "value";
        public const string FeedbackCount = "count";
        public const string FeedbackRecord = "values";
        public const string Version = "exist";
        // メンバーリスト(JSON)の中のアカウントの区切り
        public const string UserJoinSplit = "\"";
        // サムネイルの種類(サーバーのgif、アプリの画像)
        public const string GifMark = "http";
        /// <summary>
        /// Copies ImageUtil.SystemImageDir, so it follows any change to that constant.
        /// </summary>
        public const string LocalMark = ImageUtil.SystemImageDir;

        // 画面の文字列と画像(言語の辞書のキー)
        public const string AnonymousName = "AnonymousName";
        public const string BotGrayDefault = "BotGrayDefault";
        public const string ReadMemberBeforeAnyCount = "ReadMemberBeforeAnyCount";
        public const string UnreadMemberBeforeAnyCount = "UnreadMemberBeforeAnyCount";
    }
}
