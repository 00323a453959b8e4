/*
 * Keys for dialog titles, schedule descriptions and repeat choices, and kanban buttons and
 * notices. Being internal static, the class has no instances and is usable only inside its
 * assembly. DialogTitle_Warning and STR_BTN_CLOSE are separate keys from Warning and Close
 * elsewhere, so each needs its own entry.
 */
namespace LorraRex.Util
{
    // 画面の文字列の辞書(Languages/StringResource_*.xaml)のキー(ScheduleDialog, KanbanBoardWindow)
    internal static class StringKey
    {
        public const string DialogTitle_Warning = "DialogTitle_Warning";
        public const string Dialog_Schedule_Desc1 = "Dialog_Schedule_Desc1";
        public const string Dialog_Schedule_Desc2 = "Dialog_Schedule_Desc2";
        public const string Dialog_Schedule_Desc3 = "Dialog_Schedule_Desc3";
        public const string Dialog_Schedule_Desc4 = "Dialog_Schedule_Desc4";
        public const string Dialog_Schedule_EndDateMonth = "Dialog_Schedule_EndDateMonth";
        public const string Dialog_Schedule_EndDateYear = "Dialog_Schedule_EndDateYear";
        /// <summary>
        /// Adding a repeat option means adding a constant here and an entry with that exact key to
        /// every language dictionary.
        /// </summary>
        public const string Dialog_Schedule_RepeatEveryDay = "Dialog_Schedule_RepeatEveryDay";
        public const string Dialog_Schedule_RepeatEveryMonth = "Dialog_Schedule_RepeatEveryMonth";
        public const string Dialog_Schedule_RepeatEveryWeek = "Dialog_Schedule_RepeatEveryWeek";
        public const string Dialog_Schedule_RepeatNoRepeat = "Dialog_Schedule_RepeatNoRepeat";
        public const string Dialog_Schedule_ValidTimeAlert = "Dialog_Schedule_ValidTimeAlert";
        public const string STR_BTN_CLOSE = "STR_BTN_CLOSE";
        public const string STR_BTN_LIST = "STR_BTN_LIST";
        public const string STR_DIALOG_CUS_BAN_TEXT = "STR_DIALOG_CUS_BAN_TEXT";
        public const string STR_DIALOG_CUS_BAN_TITLE = "STR_DIALOG_CUS_BAN_TITLE";
        public const string STR_DIALOG_EDIT_PERMISSION_TITLE = "STR_DIALOG_EDIT_PERMISSION_TITLE";
        public const string STR_EDIT_PERMISSION_ALERT_DESCRIPTION_TEXT = "STR_EDIT_PERMISSION_ALERT_DESCRIPTION_TEXT";
        public const string STR_KANBAN_BAN_DESC = "STR_KANBAN_BAN_DESC";
        public const string STR_KANBAN_BAN_TITLE = "STR_KANBAN_BAN_TITLE";
        public const string STR_KANBAN_CREATE = "STR_KANBAN_CREATE";
        public const string STR_KANBAN_MOVE = "STR_KANBAN_MOVE";
        public const string STR_KANBAN_SHARE = "STR_KANBAN_SHARE";
        public const string STR_MENU_ITEM_ARCHIVE_IN = "STR_MENU_ITEM_ARCHIVE_IN";
    }
}
