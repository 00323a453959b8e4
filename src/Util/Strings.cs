/*
 * Holds JSON field names, a calendar permission scope and text keys, plus a Decrypt helper that
 * only passes its arguments on.
 */
namespace LorraRex.Util
{
    public class Strings
    {
        // メッセージのJSON
        public const string KEY_MENTIONS = "mention";
        // バージョン確認の応答
        public const string KEY_LASTEST_VERSION = "latest_version";
        public const string KEY_LOWEST_VERSION = "lowest_version";
        // カレンダーの権限
        public const string KEY_SCOPE = "https://www.googleapis.com/auth/calendar";
        // メンバーリストのアカウント
        public const string KEY_DISPLAY_NAME = LorraRex.DB.Data.GroupInfo.JSON_KEY_MEMBER_LIST_ACCOUNT;

        // 画面の文字列(言語の辞書のキー)
        public const string Warning = "Warning";
        public const string Remove = "Remove";

        // 難読化ツールの隠し文字列の復号(DBManager.FeedbackAndDeleteAll が呼ぶ名前)。復号の代わり(stubs/Obfuscator)に渡すだけ
        public static string Decrypt(string value, string key, int index, int length)
        {
            // Passes the four arguments unchanged and returns StringDecryptor's result, with no
            // checks of its own.
            return CommunityToolkit.Mvvm.Messaging.__Internals.StringDecryptor.Decrypt(value, key, index, length);
        }
    }
}
