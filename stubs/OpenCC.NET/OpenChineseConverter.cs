// Stands in for OpenCC.NET.OpenChineseConverter (OpenCC.NET, Chinese script conversion, which can't be had here).
// A small working replacement for the two called members: Windows converts between simplified and traditional
// characters (LCMapStringEx); elsewhere the text comes back unchanged. The configuration name is not used.
using System.Runtime.InteropServices;

namespace OpenCC.NET
{
    public class OpenChineseConverter
    {
        private const uint LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        private const uint LCMAP_TRADITIONAL_CHINESE = 0x04000000;

        public OpenChineseConverter(string config)
        {
        }

        public string ToTraditionalFromSimplified(string text)
        {
            return Map(text, LCMAP_TRADITIONAL_CHINESE);
        }

        public string ToSimplifiedFromTraditional(string text)
        {
            return Map(text, LCMAP_SIMPLIFIED_CHINESE);
        }

        private static string Map(string text, uint flags)
        {
            if (string.IsNullOrEmpty(text) || !OperatingSystem.IsWindows())
            {
                return text;
            }
            var result = new char[text.Length];
            int length = LCMapStringEx("zh-CN", flags, text, text.Length, result, result.Length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return length > 0 ? new string(result, 0, length) : text;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int LCMapStringEx(string lpLocaleName, uint dwMapFlags, string lpSrcStr, int cchSrc,
            [Out] char[] lpDestStr, int cchDest, IntPtr lpVersionInformation, IntPtr lpReserved, IntPtr sortHandle);
    }
}
