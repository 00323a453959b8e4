/*
 * Holds string constants for the screens. Most values equal the constant's name and serve as keys
 * looked up in the language and style resource dictionaries to get text, images or brushes.
 * Sections group the keys that different screens read, so one key value can also appear under
 * other constant names elsewhere, as AnonymousName and Warning do. A few members are finished text
 * rather than keys: a file dialog filter, error and log prefixes, and composite format strings.
 * Lookups match the value exactly, so a value must stay identical to its dictionary entry even
 * where the spelling looks odd.
 */
namespace LorraRex.Util
{
    // 画面の文字列と画像(言語の辞書、スタイルのキー)
    public class ResourceKeys
    {
        /// <summary>
        /// StringConstant.AnonymousName has the same value, so both names reach one dictionary
        /// entry.
        /// </summary>
        public const string AnonymousName = "AnonymousName";
        public const string BG_CHAT_ROOMBG = "BG_CHAT_ROOMBG";
        /// <summary>
        /// CANCEL_3 is a separate key from CANCEL, COMMON_CANCEL_KEY, Common_Cancel and BCancel
        /// below, so each of them needs its own entry in every language dictionary.
        /// </summary>
        public const string CANCEL_3 = "CANCEL_3";
        public const string CHG_CREATE_2ND_GRP2 = "CHG_CREATE_2ND_GRP2";
        public const string DELETE_TIMING_NONE = "DELETE_TIMING_NONE";
        /// <summary>
        /// Not a key but a file dialog filter in the form description|patterns, with the patterns
        /// separated by ';', so the dialog offers one choice covering five image extensions. The
        /// '|' separated parts must come in pairs, or the file dialog rejects the filter with an
        /// ArgumentException.
        /// </summary>
        public const string DEMO_DATA_FILTER_DESC = "Image files (*.bmp, *.jpg, *.jpeg, *.png, *.gif)|*.bmp; *.jpg; *.jpeg; *.png; *.gif";
        public const string DeletedUser = "DeletedUser";
        public const string ERROR_CANNOT_CHANGE_THIS = "ERROR_CANNOT_CHANGE_THIS";
        public const string ERROR_MSG_BACKGROUND_FAILURE = "ERROR_MSG_BACKGROUND_FAILURE";
        /// <summary>
        /// Text prefix, not a key; the error detail is appended after the trailing space, e.g.
        /// "Failed. Error: " + "timeout".
        /// </summary>
        public const string FAIL_2_ERROR = "Failed. Error: ";
        public const string FOR_BUSINESS_ACCOUNTS = "FOR_BUSINESS_ACCOUNTS";
        public const string LogoIcon = "LogoIcon";
        public const string MyNameTitle = "MyNameTitle";
        public const string OK_2 = "OK_2";
        /// <summary>
        /// Composite format: string.Format fills {0} with the status, {1} with the group and {2}
        /// with the time. Passing fewer than three arguments makes string.Format throw a
        /// FormatException.
        /// </summary>
        public const string SURVIVAL_TIME_FAIL = "Set survival time failed: status={0} group={1} time={2}";
        /// <summary>
        /// The TAIMING_* values keep this spelling because each must equal its dictionary entry
        /// character for character; renaming only the constant is harmless.
        /// </summary>
        public const string TAIMING_12_HOUR = "TAIMING_12_HOUR";
        public const string TAIMING_15_DAYS = "TAIMING_15_DAYS";
        public const string TAIMING_1_DAY = "TAIMING_1_DAY";
        public const string TAIMING_1_MONTH = "TAIMING_1_MONTH";
        public const string TAIMING_1_WEEK = "TAIMING_1_WEEK";
        public const string TAIMING_3_DAYS = "TAIMING_3_DAYS";
        public const string TAIMING_60_MIN = "TAIMING_60_MIN";
        public const string TeamRoleImg = "TeamRoleImg";
        public const string TimeDays = "TimeDays";
        /// <summary>
        /// TimeHour and TimeHours are distinct keys, so the singular and the plural wording each
        /// need their own entry.
        /// </summary>
        public const string TimeHour = "TimeHour";
        public const string TimeHours = "TimeHours";
        public const string TimeMinute = "TimeMinute";
        public const string TimeSecond = "TimeSecond";
        public const string URL_LIST_OUT_PUT_TO_QR_CODE_WINDOW = "URL_LIST_OUT_PUT_TO_QR_CODE_WINDOW";

        // メッセージのメニューとスタンプの追加(MainChat)
        public const string STICKER_ADD_ERR_FULL = "STICKER_ADD_ERR_FULL";
        public const string STICKER_ADD_ERR_FAILED = "STICKER_ADD_ERR_FAILED";
        public const string STICKER_ADD_SUCCESS = "STICKER_ADD_SUCCESS";
        public const string MSG_MENU_SAVE_TO_SAFE_BOX = "MSG_MENU_SAVE_TO_SAFE_BOX";
        public const string MSG_MENU_READ = "MSG_MENU_READ";
        public const string MSG_MENU_DELETE = "MSG_MENU_DELETE";
        public const string MSG_MENU_PIN = "MSG_MENU_PIN";
        public const string MSG_MENU_EDIT = "MSG_MENU_EDIT";
        public const string MSG_MENU_REPLY = "MSG_MENU_REPLY";
        public const string MSG_FORWARD_MSG_EXPIRE = "MSG_FORWARD_MSG_EXPIRE";
        public const string MSG_MENU_FORWARD = "MSG_MENU_FORWARD";
        public const string MSG_MENU_MULTI_COPY = "MSG_MENU_MULTI_COPY";
        // 削除の文字色(Brush)のキー
        public const string ME_COLOR = "ME_COLOR";

        // 画面の文字列の辞書のキー(各画面がほかの名前の入れ物で読んでいたもの: ResourceDefine, TranslateKey, MultiLanguage, LOC,
        // StringResource, I18N, GeneralStringKeys, LanguageKey, AlertString, KanbanStringKeys, GroupChatStringKeys, Resx, Res,
        // TextResourcesKey, TrWord)
        public const string APINotGetResponse = "APINotGetResponse";
        public const string AddFriendFull = "AddFriendFull";
        public const string AddTagContactResultLog = "AddTagContactResultLog";
        public const string AtLeastOneMemberSelected = "AtLeastOneMemberSelected";
        public const string BackSolutionQRCode = "BackSolutionQRCode";
        public const string CALL_BTN = "CALL_BTN";
        public const string CANCEL = "CANCEL";
        public const string CHAT_MENU_COPY = "CHAT_MENU_COPY";
        public const string CLIPBOARD_COPIED = "CLIPBOARD_COPIED";
        /// <summary>
        /// CLOSE and Close below differ only in case, but resource keys compare case-sensitively,
        /// so they are two separate entries.
        /// </summary>
        public const string CLOSE = "CLOSE";
        public const string COMMON_CANCEL_KEY = "COMMON_CANCEL_KEY";
        public const string COPY_WITH_COUNT = "COPY_WITH_COUNT";
        public const string CantParticipatePublicGroup = "CantParticipatePublicGroup";
        public const string Caution = "Caution";
        public const string ChatMessageNoExist = "ChatMessageNoExist";
        public const string Close = "Close";
        public const string Common_Notice = "Common_Notice";
        public const string Confirm = "Confirm";
        public const string Contact = "Contact";
        public const string Create_Tag = "Create_Tag";
        public const string DELETE = "DELETE";
        public const string DELETE_WITH_COUNT = "DELETE_WITH_COUNT";
        public const string DataBaseError = "DataBaseError";
        public const string DetectWebDomain = "DetectWebDomain";
        public const string Edit_Completed = "Edit_Completed";
        public const string EndAvailablePeriodGroup = "EndAvailablePeriodGroup";
        public const string ExpiredMedia = "ExpiredMedia";
        public const string FORWARD_WITH_COUNT = "FORWARD_WITH_COUNT";
        public const string FailedToGetVerificationCodeAndContactCustomerService = "FailedToGetVerificationCodeAndContactCustomerService";
        public const string GROUP_ALL_MEMBER_REMIND_KEY = "GROUP_ALL_MEMBER_REMIND_KEY";
        public const string GROUP_CHAT_ENABLE_TO_APPROVE = "GROUP_CHAT_ENABLE_TO_APPROVE";
        public const string GROUP_CHAT_ENABLE_TO_BAN = "GROUP_CHAT_ENABLE_TO_BAN";
        public const string General = "General";
        public const string GetUserInfoError = "GetUserInfoError";
        public const string Group = "Group";
        public const string Info = "Info";
        public const string InvalidInput = "InvalidInput";
        public const string KEEP_CONFIRM_TITLE_KEY = "KEEP_CONFIRM_TITLE_KEY";
        public const string KEEP_DEL_DIALOG_MESSAGE_KEY = "KEEP_DEL_DIALOG_MESSAGE_KEY";
        public const string LBAdd = "LBAdd";
        public const string MENUITEM_TITLE_VIEWRAWDATA = "MENUITEM_TITLE_VIEWRAWDATA";
        public const string MENU_MOVE_CHAT_ROOM_KEY = "MENU_MOVE_CHAT_ROOM_KEY";
        public const string MENU_SAFE_BOX_KEY = "MENU_SAFE_BOX_KEY";
        public const string MORE_CONFIRM_DELETE_FOR_EVERYONE = "MORE_CONFIRM_DELETE_FOR_EVERYONE";
        public const string MORE_MOVE_SCHEDULE_KEY = "MORE_MOVE_SCHEDULE_KEY";
        public const string MORE_NO_MESSAGE_INFO = "MORE_NO_MESSAGE_INFO";
        public const string MORE_REMIND_ME_KEY = "MORE_REMIND_ME_KEY";
        public const string MORE_REMIND_OTHERS_KEY = "MORE_REMIND_OTHERS_KEY";
        public const string MORE_SCHEDULE_HISTORY_DELETE_INFO = "MORE_SCHEDULE_HISTORY_DELETE_INFO";
        public const string MSG_ADMIN_DELETE_CONFIRM = "MSG_ADMIN_DELETE_CONFIRM";
        public const string MSG_ALERT_TIME = "MSG_ALERT_TIME";
        public const string MSG_CHANGED_PROFILE = "MSG_CHANGED_PROFILE";
        public const string MSG_CHANGE_GROUP_INFO = "MSG_CHANGE_GROUP_INFO";
        public const string MSG_FILE = "MSG_FILE";
        public const string MSG_MEMBER_ENTER = "MSG_MEMBER_ENTER";
        public const string MSG_MEMBER_EXPEL = "MSG_MEMBER_EXPEL";
        public const string MSG_MEMBER_LEAVE = "MSG_MEMBER_LEAVE";
        public const string MSG_PLAY_TIME_LIMIT = "MSG_PLAY_TIME_LIMIT";
        public const string MSG_RESERVE_ALERT = "MSG_RESERVE_ALERT";
        public const string MSG_SEND_PICTURE = "MSG_SEND_PICTURE";
        public const string MSG_SEND_VIDEO = "MSG_SEND_VIDEO";
        /// <summary>
        /// The 'Ceck' spelling is part of the key value and has to match the dictionary entry as it
        /// stands.
        /// </summary>
        public const string Maximum10CeckedMessage = "Maximum10CeckedMessage";
        public const string Maximum50CeckedMessage = "Maximum50CeckedMessage";
        public const string Message_Deleted_Card = "Message_Deleted_Card";
        public const string MsgMomentIsDeleted = "MsgMomentIsDeleted";
        public const string Need_KanbanCard_Permission = "Need_KanbanCard_Permission";
        public const string No = "No";
        public const string NoPostDialogText = "NoPostDialogText";
        public const string Notice = "Notice";
        public const string Notice_Title = "Notice_Title";
        public const string OK = "OK";
        public const string Open = "Open";
        public const string QRCodeLabel = "QRCodeLabel";
        public const string QuickMessage = "QuickMessage";
        public const string RENAME_NO_PERMISSION = "RENAME_NO_PERMISSION";
        public const string Recent = "Recent";
        public const string SAVE_WITH_COUNT = "SAVE_WITH_COUNT";
        public const string SEARCH_CONTACT = "SEARCH_CONTACT";
        public const string Search = "Search";
        public const string SearchBlockText = "SearchBlockText";
        public const string SecurityPeriodWrongAndSetLimitMinutes = "SecurityPeriodWrongAndSetLimitMinutes";
        public const string ServerError = "ServerError";
        public const string Setting_NeedAdminRights = "Setting_NeedAdminRights";
        public const string Start_GroupCallDialog_Message = "Start_GroupCallDialog_Message";
        public const string TITLE_TEXT_COLOR = "TITLE_TEXT_COLOR";
        public const string TITLE_TIP = "TITLE_TIP";
        public const string Tag_Text_Limit = "Tag_Text_Limit";
        public const string TooMuchTry = "TooMuchTry";
        public const string Warning = "Warning";
        public const string WriteDetectSuccessAndNoPermission = "WriteDetectSuccessAndNoPermission";
        public const string WroteOn = "WroteOn";
        public const string page_anonymous_name_chat = "page_anonymous_name_chat";
        public const string page_group_name_chat = "page_group_name_chat";
        public const string room_setting_manage_member = "room_setting_manage_member";
        public const string room_setting_see_member = "room_setting_see_member";
        public const string yes = "yes";
    

        // グループの管理、匿名ルーム、メッセージ(GroupManagement の resxHelper, AnonymousSetting, MainChat)
        public const string savedText = "savedText";
        public const string secondsText = "secondsText";
        public const string hourText = "hourText";
        public const string dayText = "dayText";
        public const string monthText = "monthText";
        public const string privateGroupFolderConfirmText = "privateGroupFolderConfirmText";
        public const string privateGroupMessageConfirmText = "privateGroupMessageConfirmText";
        public const string warningPrivateMessageText = "warningPrivateMessageText";
        public const string ACTIVITY_SHARE_CONTENT_HEADER = "ACTIVITY_SHARE_CONTENT_HEADER";
        public const string ACTIVITY_SHARE_CONTENT_TEMPLATE = "ACTIVITY_SHARE_CONTENT_TEMPLATE";
        public const string Any_Album_Deleted = "Any_Album_Deleted";
        public const string Any_Post_Deleted = "Any_Post_Deleted";

        // ビューモデルが読む辞書のキー(UiResource, TalleraServiceUtil, ResourceConstant, TopicConst, ResourceString(s), LangKey)
        public const string WORD_TALLERA_SOCIAL = "WORD_TALLERA_SOCIAL";
        public const string WORD_WARNING_WORD_COUNT_EXCEEDED = "WORD_WARNING_WORD_COUNT_EXCEEDED";
        public const string PLATFORM_NAME = "PLATFORM_NAME";
        public const string VERSION = "VERSION";
        public const string NEW_VERSION = "NEW_VERSION";
        public const string DOWNLOAD_IN_PROGRESS = "DOWNLOAD_IN_PROGRESS";
        public const string FILE_DOWNLOAD_TAB = "FILE_DOWNLOAD_TAB";
        public const string FILE_LIST = "FILE_LIST";
        public const string ACCOUNT_NAME_MYSELF = "ACCOUNT_NAME_MYSELF";
        public const string CHAT_TYPE_MSG_TOPIC = "CHAT_TYPE_MSG_TOPIC";
        public const string RES_TEXT_BOX_MSG_TOPIC = "RES_TEXT_BOX_MSG_TOPIC";
        public const string BTN_NAME_DELETE = "BTN_NAME_DELETE";
        public const string BTN_NAME_SOCIAL = "BTN_NAME_SOCIAL";
        public const string WindowTitle_AddGroupMemberList = "WindowTitle_AddGroupMemberList";
        public const string WindowTitle_MemberList = "WindowTitle_MemberList";
        public const string burn_after_read_on = "burn_after_read_on";
        public const string burn_time_color = "burn_time_color";
        public const string quantity_string_twenty_scheduler = "quantity_string_twenty_scheduler";

        // かんばん、いいねの一覧(StringUtil, TalleraString, KanbanResources, CONFIG, Strings)
        public const string STR_CARD_ARCHIVED = "STR_CARD_ARCHIVED";
        /// <summary>
        /// This one is a key; the STR_CHANGE_BACKGROUND_KANBAN_FAIL* constants further down are log
        /// text and are not looked up.
        /// </summary>
        public const string STR_CHANGE_BACKGROUND = "STR_CHANGE_BACKGROUND";
        public const string Common_Confirm = "Common_Confirm";
        public const string Common_Cancel = "Common_Cancel";
        public const string Kanban_ConfirmDeleteListMessage = "Kanban_ConfirmDeleteListMessage";
        public const string Kanban_Delete = "Kanban_Delete";
        public const string Kanban = "Kanban";
        public const string CONTENT = "CONTENT";
        public const string PrUnblockTitle = "PrUnblockTitle";
        public const string PrUnblockContent = "PrUnblockContent";
        public const string BCancel = "BCancel";
        public const string ButtonUnblock = "ButtonUnblock";
        public const string BChat = "BChat";

        // 画面が文として出す値(辞書のキーではない: サーバーのエラーの画面の詳細、ログ)
        public const string preText = "";
        public const string suffixText = "";
        public const string Server_Error_Code = "";
        public const string Server_Error_Code_End = "";
        /// <summary>
        /// Ends in ': ' so a reason can be appended directly, e.g. "Error: " + "timeout" gives
        /// "Error: timeout".
        /// </summary>
        public const string Common_Error = "Error: ";
        /// <summary>
        /// Goes between joined log fields, e.g. "a" + LogSeparationCharacter + "b" gives "a | b".
        /// </summary>
        public const string LogSeparationCharacter = " | ";
        /// <summary>
        /// Ends in a space so an appended code stays separated, e.g. "Service error 42".
        /// </summary>
        public const string Common_Error_Message_Default = "Service error ";
        /// <summary>
        /// The four background-failure prefixes differ only in the stage named in parentheses, so a
        /// log line shows whether getting the upload link, the upload or the save failed. Each ends
        /// in ': ' so the detail can be appended.
        /// </summary>
        public const string STR_CHANGE_BACKGROUND_KANBAN_FAIL = "Change background failed: ";
        public const string STR_CHANGE_BACKGROUND_KANBAN_FAIL1 = "Change background failed (upload link): ";
        public const string STR_CHANGE_BACKGROUND_KANBAN_FAIL2 = "Change background failed (upload): ";
        public const string STR_CHANGE_BACKGROUND_KANBAN_FAIL3 = "Change background failed (save): ";
        public const string STR_GET_DATA_FAIL_KANBANBOARD_FROM_SVR = "Get board data failed: ";
        /// <summary>
        /// These reject texts end in a space rather than a colon, so appended detail follows after
        /// one space.
        /// </summary>
        public const string KANBAN_SEND_REPLY_REJECT = "Sending the comment failed ";
        public const string KANBAN_CREATE_REJECT = "Creating the card failed ";
        public const string KANBAN_MSG_CONTENT_FORMAT_REJECT = "The content has a wrong format ";
        public const string KANBAN_MSG_CONTENT_REJECT = "The content is not accepted ";
        public const string KANBAN_MSG_COLOR_REJECT = "The color is not accepted ";
        public const string KANBAN_MSG_LIST_REJECT = "The list is not accepted ";
        /// <summary>
        /// Three placeholders: {0}, then the kanban and the card. For example, arguments "x", 7, 9
        /// give "Send reply rejected: x kanban=7 card=9".
        /// </summary>
        public const string KANBAN_SEND_REPLY_REJECT_1 = "Send reply rejected: {0} kanban={1} card={2}";
        public const string KANBAN_CREATE_REJECT_1 = "Create card rejected: {0} kanban={1} card={2}";
        /// <summary>
        /// Prefixes for card notices; the detail follows the colon.
        /// </summary>
        public const string INFO_Str_System_Kanban_Card_Edit_Cancel = "Editing the card was cancelled: ";
        public const string INFO_Str_System_Kanban_Card_Checklist_Change_Fail = "Changing the checklist failed: ";
        public const string INFO_Str_System_Kanban_Card_Checklist_Change_Parse_Err = "Changing the checklist failed (answer): ";
        public const string ServerStatusAbnormal = "Server status abnormal: ";
        public const string ServiceUnavailable = "Service unavailable ";
    }
}
