/*
 * Holds text keys for balloon notices and weekday names, plus unit letters for date-range limits.
 * Unlike the other Util files it sits in LorraRex.Const, so callers need that namespace.
 */
namespace LorraRex.Const
{
    // 画面の文字列(言語の辞書のキー)と、日付の範囲の単位
    public class StringKeys
    {
        public const string Balloon_You_Send_Text = "Balloon_You_Send_Text";
        public const string Balloon_You_Send_Text_WithMsg = "Balloon_You_Send_Text_WithMsg";
        public const string Balloon_You_Send_Voice = "Balloon_You_Send_Voice";
        public const string Balloon_You_Send_Voice_WithMsg = "Balloon_You_Send_Voice_WithMsg";
        public const string Balloon_Send_Message = "Balloon_Send_Message";
        public const string Balloon_Send_Message_Direct = "Balloon_Send_Message_Direct";

        public const string SUNDAY = "SUNDAY";
        public const string MONDAY = "MONDAY";
        public const string TUESDAY = "TUESDAY";
        public const string WEDNESDAY = "WEDNESDAY";
        public const string THURSDAY = "THURSDAY";
        public const string FRIDAY = "FRIDAY";
        public const string SATURDAY = "SATURDAY";

        // SetCalendarLimitの引数の単位(10D, 3M, 1Y)
        public const string DAY = "D";
        /// <summary>
        /// All three units are single capital letters, so a lowercase unit equals none of them.
        /// </summary>
        public const string MONTH_SHORT = "M";
        public const string YEAR = "Y";
    }
}
