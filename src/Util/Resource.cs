/*
 * Holds string constants for the archived-cards view: board API response keys, keys into the UI
 * string dictionaries, fixed text, and log formats. Several response keys share one string.
 */
namespace LorraRex.Util
{
    // アーカイブしたカードの画面(ArchivedCardsWindow)が読む、ボードの API の応答のキー、
    // 画面の文字列の辞書(Languages/StringResource_*.xaml)のキー、ログの書式
    internal static class Resource
    {
        // ボードの API の応答のキー(KanbanCardWindow が読むものと同じ)
        public const string AUTH_STATUS = "status";
        public const string RES_CARDS = "cards";
        public const string BOARD_ID = "board_id";
        public const string POSITION = "position";
        /// <summary>
        /// STATUS_ARCHIVED reads the response's "data" field, not a status field.
        /// </summary>
        public const string STATUS_ARCHIVED = "data";
        /// <summary>
        /// LOAD_POSITION is the same "position" key as POSITION.
        /// </summary>
        public const string LOAD_POSITION = "position";
        public const string KANBAN_ACTIVITY_SERVER_TIME = "last_log_time";

        // 画面の文字列の辞書のキー
        public const string TOOL_NAME = "TOOL_NAME";
        /// <summary>
        /// Each dictionary key's string must match the entry in the language dictionaries. Renaming
        /// the constant is harmless, but changing the string breaks the lookup.
        /// </summary>
        public const string BUTTON_CLOSE = "BUTTON_CLOSE";
        public const string MENU_DELETE = "MENU_DELETE";
        public const string MENU_UNARCHIVE = "MENU_UNARCHIVE";
        public const string UNARCHIVE_ITEM = "UNARCHIVE_ITEM";
        public const string SEARCH_TOOLTIP = "SEARCH_TOOLTIP";
        public const string GENERAL_UNARCHIVE_LABEL = "GENERAL_UNARCHIVE_LABEL";
        public const string CARD_ARCHIVE_MULTI_SELECT_DELETE_TT = "CARD_ARCHIVE_MULTI_SELECT_DELETE_TT";
        public const string CARD_ARCHIVE_MULTI_SELECT_RESTORE_TT = "CARD_ARCHIVE_MULTI_SELECT_RESTORE_TT";
        public const string DIALOG_SINGLE_NO_EDIT_PERMISSION = "DIALOG_SINGLE_NO_EDIT_PERMISSION";
        public const string DIALOG_AUTHORITY_RESTRICTION_TITLE = "DIALOG_AUTHORITY_RESTRICTION_TITLE";
        public const string DIALOG_AUTHORITY_RESTRICTION_MESSAGE = "DIALOG_AUTHORITY_RESTRICTION_MESSAGE";
        public const string DIALOG_DELETE_ARCHIVED_SUB = "DIALOG_DELETE_ARCHIVED_SUB";
        public const string DIALOG_DELETE_ALL = "DIALOG_DELETE_ALL";
        public const string DIALOG_TITLE_DELETE_ARCHIVED_SUB_ALL = "DIALOG_TITLE_DELETE_ARCHIVED_SUB_ALL";
        public const string DIALOG_MULTI_ARCHIVED_CARD_DELETE = "DIALOG_MULTI_ARCHIVED_CARD_DELETE";
        // 色(Brush)のキー
        public const string THEME_BUTTON_3_FOREGROUND = "THEME_BUTTON_3_FOREGROUND";

        // 権限の制限の文言に入る画面の名前
        public const string DEF_AGENDA_WINDOW_TITLE = "Kanban";
        /// <summary>
        /// A single space.
        /// </summary>
        public const string ONE_SPACE_KEY = " ";
        // サーバーのエラーの文言(後ろに状態の番号が付く)
        public const string SERVER_ERROR_TEXT = "Server error ";

        // ログの書式
        public const string ERROR_LOG_KANBAN_STATUS = "ArchivedCards status={0} kanbanId={1} search={2}";
        /// <summary>
        /// Formats like this one need four arguments and the two delete formats need three. Passing
        /// fewer than the highest placeholder needs makes string.Format throw a FormatException.
        /// </summary>
        public const string ERROR_LOG_KANBAN_EXCEPTION = "ArchivedCards error={0} {1} kanbanId={2} search={3}";
        public const string ERROR_LOG_KANBAN_UNARCHIVE_MOVE = "ArchivedCards unarchive error={0} {1} kanbanId={2} cards={3}";
        public const string ERROR_LOG_KANBAN_DELETE = "ArchivedCards delete error={0} {1} kanbanId={2}";
        public const string ERROR_LOG_KANBAN_DELETE_ALL = "ArchivedCards delete all error={0} {1} kanbanId={2}";
    }
}
