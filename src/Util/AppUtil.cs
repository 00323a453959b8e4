/*
 * Returns the window icon path, which is ImageUtil.SystemImageDir joined with a fixed icon file
 * name.
 */
namespace LorraRex.Util
{
    internal static class AppUtil
    {
        // 画面のタイトルバーのアイコン(アプリに含まれる画像)
        public const string APP_ICON = ImageUtil.SystemImageDir + "app_icon64_new.ico";

        public static string GetAppIconName()
        {
            return APP_ICON;
        }
    }
}
