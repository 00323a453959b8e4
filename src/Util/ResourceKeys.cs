namespace LorraRex.Util
{
    // 画面の文字列と画像(言語の辞書、スタイルのキー)
    public class ResourceKeys
    {
        public const string AnonymousName = "AnonymousName";
        public const string BG_CHAT_ROOMBG = "BG_CHAT_ROOMBG";
        public const string CANCEL_3 = "CANCEL_3";
        public const string CHG_CREATE_2ND_GRP2 = "CHG_CREATE_2ND_GRP2";
        public const string DELETE_TIMING_NONE = "DELETE_TIMING_NONE";
        public const string DEMO_DATA_FILTER_DESC = "Image files (*.bmp, *.jpg, *.jpeg, *.png, *.gif)|*.bmp; *.jpg; *.jpeg; *.png; *.gif";
        public const string DeletedUser = "DeletedUser";
        public const string ERROR_CANNOT_CHANGE_THIS = "ERROR_CANNOT_CHANGE_THIS";
        public const string ERROR_MSG_BACKGROUND_FAILURE = "ERROR_MSG_BACKGROUND_FAILURE";
        public const string FAIL_2_ERROR = "Failed. Error: ";
        public const string FOR_BUSINESS_ACCOUNTS = "FOR_BUSINESS_ACCOUNTS";
        public const string LogoIcon = "LogoIcon";
        public const string MyNameTitle = "MyNameTitle";
        public const string OK_2 = "OK_2";
        public const string SURVIVAL_TIME_FAIL = "Set survival time failed: status={0} group={1} time={2}";
        public const string TAIMING_12_HOUR = "TAIMING_12_HOUR";
        public const string TAIMING_15_DAYS = "TAIMING_15_DAYS";
        public const string TAIMING_1_DAY = "TAIMING_1_DAY";
        public const string TAIMING_1_MONTH = "TAIMING_1_MONTH";
        public const string TAIMING_1_WEEK = "TAIMING_1_WEEK";
        public const string TAIMING_3_DAYS = "TAIMING_3_DAYS";
        public const string TAIMING_60_MIN = "TAIMING_60_MIN";
        public const string TeamRoleImg = "TeamRoleImg";
        public const string TimeDays = "TimeDays";
        public const string TimeHour = "TimeHour";
        public const string TimeHours = "TimeHours";
        public const string TimeMinute = "TimeMinute";
        public const string TimeSecond = "TimeSecond";
        public const string URL_LIST_OUT_PUT_TO_QR_CODE_WINDOW = "URL_LIST_OUT_PUT_TO_QR_CODE_WINDOW";
    }
}
