/*
 * Holds the pieces that AccountManager's request methods build on: the callback delegates that
 * every request reports through, header and response key names, process-wide static fields, and
 * the table of server paths. A request method appends one of these path templates to a
 * ServerConstant domain, fills any {n} slots with string.Format, and hands the URL and headers to
 * NetUtil. GetJsonHeaders turns the header collection into a plain string dictionary. The paths
 * are private, so only code inside the partial class can turn them into URLs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace LorraRex.Api.Account
{
    // Singleton state, request ids, callbacks and server paths of AccountManager
    public partial class AccountManager
    {
        // onSuccess(object obj)
        public delegate void OnRequestSuccessHandler(object obj);

        // onFail(Exception err)
        public delegate void OnRequestFailHandler(Exception error);

        /// <summary>
        /// GetJsonHeaders writes the Authorization entry, and GetV4Headers adds the email entry
        /// with the user name as its value.
        /// </summary>
        private const string HEADER_AUTHORIZATION = "Authorization";
        private const string HEADER_EMAIL = "email";

        // keys of a response with presigned upload links, and of the uploaded files
        public const string STATUS = "status";
        /// <summary>
        /// RESULT names the array of upload objects, so its text differs from the name of
        /// RequestField.result even though both describe a result.
        /// </summary>
        public const string RESULT = "upload_objects";
        public const string FIELDS = "fields";
        /// <summary>
        /// Holds the same text as AccountConstants.KEYS, so both constants find the same field.
        /// </summary>
        public const string KEY = "key";
        public const string OBJECT_ID = "objectId";
        public const string ORG_FILE_NAME = "orgFileName";
        public const string SIZE = "size";

        // fields of a response (their names are the keys)
        public enum RequestField
        {
            /// <summary>
            /// The members take the implicit values 0 and 1. Because the names are the keys,
            /// renaming a member changes the field it reads.
            /// </summary>
            result,
            records
        }

        // bit of a group's admin level (CommonUtil.GetAdminLevelResult); 4 is the QR code
        public enum TYPE
        {
            /// <summary>
            /// Every value is written out, so adding or reordering members never shifts the others;
            /// 4 and 6 have no member here. Read as bit positions, as the comment above describes
            /// them, KICKOUT is mask 1 &lt;&lt; 3 = 8 and CREATE_PRIVATE_SUB_GROUP is 1 &lt;&lt; 11
            /// = 2048.
            /// </summary>
            EDIT_AVATAR = 0,
            EDIT_NAME = 1,
            ADD_MEMBER = 2,
            KICKOUT = 3,
            PRIVATE_CHAT = 5,
            POST_ANNOUNCEMENT = 7,
            MENTION_USER = 8,
            GROUP_CALL = 9,
            CREATE_SUB_GROUP = 10,
            CREATE_PRIVATE_SUB_GROUP = 11
        }

        /// <summary>
        /// It is static, so there is one copy per process however many AccountManager objects
        /// exist. It starts null.
        /// </summary>
        private static AccountManager instance = null;
        /// <summary>
        /// Readonly, so any lock taken on it always uses the same object.
        /// </summary>
        private static readonly object lockObj = new object();

        // request id -> retries done so far
        private static Dictionary<int, int> requestIDs = new Dictionary<int, int>();
        /// <summary>
        /// A static int that starts at 1 and is shared by every AccountManager. It has no
        /// synchronization of its own.
        /// </summary>
        private static int currentID = 1;

        /// <summary>
        /// One generator serves the whole process. Each GenerateId call stands alone and reads no
        /// shared state.
        /// </summary>
        private static readonly MsgIdGenerator MSG_ID_GENERATOR = new MsgIdGenerator();

        // Headers of a request sent through the WebSocket proxy: GetHeaders(userName) and the Authorization token
        public static Dictionary<string, string> GetJsonHeaders(string userName, string token)
        {
            // GetHeaders(userName) supplies the base set. It is copied key by key because a
            // NameValueCollection allows several values per key and a null key, and a
            // Dictionary<string, string> allows neither.
            NameValueCollection headers = GetHeaders(userName);
            Dictionary<string, string> jsonHeaders = new Dictionary<string, string>();
            foreach (string key in headers.AllKeys)
            {
                // A null key, which NameValueCollection permits, becomes the empty string, because
                // Dictionary throws on null keys. The indexer joins several values of one key with
                // commas, so a key added with a and then b yields the single value a,b.
                jsonHeaders[key ?? ""] = headers[key];
            }
            // This runs after the loop, so the token replaces any Authorization value that
            // GetHeaders supplied. The token goes in as given, without the SecureUtil.EncodeBase64
            // step that most request methods apply to their token.
            jsonHeaders[HEADER_AUTHORIZATION] = token;
            return jsonHeaders;
        }

        /// <summary>
        /// Nested and private, so only AccountManager can make ids through it.
        /// </summary>
        private class MsgIdGenerator
        {
            public string GenerateId()
            {
                // The N format gives 32 lowercase hex digits with no hyphens or braces, so every
                // id is exactly 32 characters long.
                return Guid.NewGuid().ToString("N");
            }
        }

        // Paths below ServerConstant.GetApiDomain() (GetCallDomain() for the call ones); {n}: the callers' string.Format arguments

        #region accounts
        private static string URL_OP_LOGIN = "/api/accounts/enterprise/enterprise_account_login";
        /// <summary>
        /// Each path is a composite format string. string.Format fills {0}, {1} and so on in
        /// argument order and inserts the values verbatim, with no URL encoding, so callers must
        /// pass values already fit for a path segment or query.
        /// </summary>
        private static string URL_OP_CHANGE_PASSWORD = "/api/accounts/enterprise/change_eln_password";
        private static string URL_SET_DISPLAYNAME = "/api/accounts/enterprise/set_displayname";
        private static string URL_GET_ENTERPRISE_LIST = "/api/accounts/enterprise/appsetting";
        private static string URL_DESKTOP_LOGOUT = "/api/accounts/desktop_logout";
        private static string URL_REMOTE_DELETE = "/api/accounts/remote_delete";
        private static string URL_RESET_PASSWORD = "/api/accounts/reset_password";
        /// <summary>
        /// If a caller passes fewer arguments than a template has slots, string.Format throws
        /// FormatException before any request is made. Extra arguments are ignored.
        /// </summary>
        private static string URL_UPDATE_PROFILE = "/api/accounts/{0}/update_profile";
        private static string URL_GET_PROFILE = "/api/accounts/get_profile";
        private static string URL_POST_PROFILE_GET_BY_NAME = "/api/accounts/get_through_profile_by_name_post";
        private static string URL_SET_PUBLIC_KEY = "/api/accounts/{0}/set_public_key";
        private static string URL_GET_PUBLIC_KEY = "/api/accounts/{0}/get_public_key/{1}";
        private static string URL_SET_CHAT_KEY = "/api/accounts/{0}/set_chat_key";
        private static string URL_GET_CHAT_KEY = "/api/accounts/{0}/get_chat_key/{1}/{2}";
        private static string URL_SAVE_PRIVATE_KEY = "/api/accounts/save_private_key";
        private static string URL_GET_PRIVATE_KEY = "/api/accounts/get_private_key";
        private static string URL_GET_SYNC_KEY = "/api/accounts/get_sync_key";
        private static string URL_GET_SERVER_PUBLIC_KEY = "/api/accounts/get_server_public_key";
        /// <summary>
        /// Unlike most templates, this one carries a query string. {1} lands after user_name=
        /// unescaped, so the user name must already be query-safe.
        /// </summary>
        private static string URL_GET_REMOTE_CONTROL = "/api/accounts/remote_control/{0}?user_name={1}";
        private static string URL_GET_BOT_INFO = "/api/accounts/bots/info/{0}/{1}";
        private static string URL_GET_BOT_INFO_BY_ID = "/api/accounts/bots/info_by_id/{0}/{1}";
        private static string URL_GET_BOT_CHAT_KEY = "/api/accounts/bots/chat_key/{0}/{1}/{2}";
        private static string URL_GET_TAG = "/api/accounts/{0}/tag";
        private static string URL_SET_TAG = "/api/accounts/tag";
        private static string URL_DELETE_TAG = "/api/accounts/{0}/tag/{1}";
        private static string URL_ADD_TAG_CONTACT = "/api/accounts/tag/contact";
        private static string URL_DELETE_TAG_CONTACT = "/api/accounts/tag/contact/delete";
        private static string URL_BROADCAST = "/api/accounts/{0}/admin/broadcast";
        private static string URL_GET_KEEP_BACKUP_KEY = "/api/accounts/{0}/get_keep_backup_key";
        private static string URL_GET_KEEP_LIST_AFTER_KEEPID = "/api/accounts/{0}/get_keep_list_after_keepid/{1}";
        private static string URL_DELETE_KEEP_FILE = "/api/accounts/{0}/delete_keep_file/{1}";
        private static string URL_BATCH_DELETE_KEEP = "/api/accounts/batch_delete_keep_file";
        private static string URL_ILLEGAL_REPORT = "/api/accounts/{0}/illegal_report/{1}/{2}/{3}";
        private static string URL_POST_DETECT_INFO = "/api/accounts/post_detect_info";
        private static string URL_GET_DETECT_INFO = "/api/accounts/get_detect_info/{0}";
        private static string URL_DEL_GROUP_BACKGROUND = "/api/accounts/del_group_background_setting";
        /// <summary>
        /// These three sit under /account rather than /api, so they are appended to the same domain
        /// without the /api prefix.
        /// </summary>
        private static string URL_USER_SETTING = "/account/usersetting";
        private static string URL_REMOTE_SETTING = "/account/remotesetting";
        private static string URL_PHONE_VALID = "/account/phone_valid";
        private static string URL_GET_CAPTCHA = "/api/captcha";
        /// <summary>
        /// GetPublicKeyV4 fills the slots with target, withEcdh, withKem and withPqVersion. Target
        /// bob with 1, 1 and 2 gives /api/accounts/get_public_key_v4/bob/1/1/2.
        /// </summary>
        private static string URL_GET_PUBLIC_KEY_V4 = "/api/accounts/get_public_key_v4/{0}/{1}/{2}/{3}";
        /// <summary>
        /// GetEncapedKey fills {0} with its target. SetEncapedKey posts to the next path and
        /// carries the target in the body instead.
        /// </summary>
        private static string URL_GET_ENCAPED_KEY = "/api/accounts/get_encaped_key/{0}";
        private static string URL_SET_ENCAPED_KEY = "/api/accounts/set_encaped_key";
        private static string URL_LOCK_UPDATE_KEY = "/api/accounts/lock_update_key";
        /// <summary>
        /// SetMessageTtl posts the caller's own body to this path unchanged.
        /// </summary>
        private static string URL_SET_MESSAGE_TTL = "/api/accounts/message_survival";
        /// <summary>
        /// It has no slots. CheckVersionV4 sends it with an empty token.
        /// </summary>
        private static string URL_CHECK_VERSION_V4 = "/api/accounts/check_version_v4";
        private static string URL_STICKER_MINE = "/api/accounts/declaration/mine";
        private static string URL_STICKER_SHOP = "/api/accounts/declaration/sticker_shop";
        private static string URL_STICKER_KEYWORD = "/api/accounts/declaration/sticker_keyword";
        #endregion

        #region contacts
        private static string URL_GET_CONTACTS_V2 = "/api/contacts";
        private static string URL_BLOCK_CONTACT = "/api/contacts/{0}/block";
        private static string URL_ADD_FRIEND = "/api/contacts/{0}/add_friend";
        private static string URL_DELETE_FRIEND = "/api/contacts/{0}/delete_friend/{1}/{2}";
        private static string URL_GET_RECOMMEND_FRIEND = "/api/contacts/{0}/get_recommend_friend_list";
        private static string URL_PUT_CONTACT_FAVORITE = "/api/contacts/{0}/edit_contact_favorite";
        private static string URL_GET_SEARCH_CONTACT = "/api/contacts/search_contact/{0}/{1}";
        private static string URL_POST_INVITE_CONTACTV4 = "/api/contacts/invite_contact";
        private static string URL_DELETE_CONTACTV4 = "/api/contacts/delete_contact/{0}";
        private static string URL_DEL_CONTACT_BOT = "/api/contacts/del_contact_bot/{0}";
        private static string URL_PUT_EDIT_CONTACT_PERSON_SETTING = "/api/contacts/edit_contact_person_setting";
        private static string URL_GET_READED_SETTING = "/api/contacts/get_readed_setting";
        private static string URL_GET_OFFICAL_ACCOUNT = "/api/official_accounts/recommend_list";
        #endregion

        #region groups and rooms
        private static string URL_CHANGE_CHATROOM_TITLE = "/api/groups/change_group_name";
        private static string URL_INVITE_TO_CHATROOM = "/api/groups/add_group_member";
        private static string URL_KICK_FROM_CHATROOM = "/api/groups/del_group_member";
        private static string URL_INVITE_BOT_TO_CHATROOM = "/api/groups/add_bot";
        private static string URL_KICK_BOT_FROM_CHATROOM = "/api/groups/del_bot";
        private static string URL_GET_GROUP_ANNOUNCE = "/api/groups/get_group_announce";
        private static string URL_SET_GROUP_POSITION = "/api/groups/{0}/set_group_position/{1}";
        private static string URL_SET_GROUP_BOT_POSITION = "/api/groups/set_group_bot_position";
        private static string URL_SET_ADMIN_LEVEL = "/api/groups/{0}/set_admin_level/{1}";
        private static string URL_SET_SPEAKING_FREQUENCY = "/api/groups/set_speaking_frequency";
        private static string URL_BAN_MEMBER_TO_SPEAK = "/api/groups/mute_member";
        private static string URL_APPROVE_MEMBER_TO_SPEAK = "/api/groups/approve_member";
        private static string URL_PUT_BAN_ALL_MEMBERS = "/api/groups/mute_all_members";
        private static string URL_PUT_ASSIGN_CHATROOM_OWNER = "/api/groups/assign_chatroom_owner";
        private static string URL_CHATROOM_OWNER_LEAVE = "/api/groups/chatroom_owner_leave";
        private static string URL_GET_JOINT_GROUP = "/api/groups/get_join_group/{0}";
        /// <summary>
        /// Both the path and the query take slots: {0} sits in the path and {1} follows roomid= in
        /// the query string.
        /// </summary>
        private static string URL_GET_CHATROOMS = "/api/v2/rooms/{0}/pagination?roomid={1}";
        private static string URL_GET_CHATROOMS_MEMBER = "/api/v2/chatrooms/member";
        private static string URL_GET_BLOCK_CHATROOMS = "/api/v1/users/{0}/blockUsers";
        private static string URL_POST_ROOM_INFO = "/api/rooms/room_info";
        private static string URL_POST_ANONYMOUS_ROOM_INFO = "/api/rooms/anonymous_room_info";
        private static string URL_POST_CREATE_CHATROOM_V4 = "/api/rooms/create_room";
        private static string URL_POST_REFRESH_SUB_CHATROOM_QRCODE = "/api/rooms/refresh_sub_room_qrcode";
        private static string URL_TEMP_CHATROOM = "/api/temp_chatroom/create";
        private static string URL_POST_ANONYMOUS_ROOM_CREATE = "/api/v2/anonymousChatroom";
        private static string URL_POST_ANONYMOUS_ROOM_KICK_MEMBER = "/api/v2/anonymousChatroom/kick";
        private static string URL_POST_ANONYMOUS_ROOM_LEAVE = "/api/v2/anonymousChatroom/leave";
        private static string URL_POST_ANONYMOUS_ROOM_EDIT_MY_SETTING = "/api/v2/anonymousChatroom/edit_my_setting";
        private static string URL_POST_ANONYMOUS_ROOM_EDIT_ROOM_SETTING = "/api/v2/anonymousChatroom/edit_room_setting";
        /// <summary>
        /// It has three slots, all in the path, with no query string.
        /// </summary>
        private static string URL_PUT_ANONYMOUS_MESSAGESURVIVALLIMIT = "/api/v2/anonymousChatroom/{0}/message_survival_limit/{1}/{2}";
        private static string URL_ANONYMOUS_SWITCHCHAT = "/api/v2/anonymousChatroom/switchchat";
        private static string URL_GET_RECOMMEND_CHATROOM = "/api/official_chatroom/recommend_room";
        /// <summary>
        /// LockUpdateGroupKey, UploadGroupKey and ClearGroupKey post to these paths with
        /// chatroom_id in the body. For anonymous rooms, the room id also goes into a header.
        /// </summary>
        private static string URL_UPLOAD_GROUP_KEY = "/api/groups/upload_key";
        private static string URL_CLEAR_GROUP_KEY = "/api/groups/clear_key";
        /// <summary>
        /// RefreshSubToken posts device_id here.
        /// </summary>
        private static string URL_REFRESH_SUB_TOKEN = "/api/rooms/refresh_sub_token";
        /// <summary>
        /// GetSubChatroom fills {0} with the main room id. The sub-room paths below have no slots;
        /// those requests name the room in the body.
        /// </summary>
        private static string URL_GET_SUB_CHATROOM = "/api/rooms/get_sub_room/{0}";
        private static string URL_POST_SUB_CHATROOM_DISBAND = "/api/rooms/disband_sub_room";
        private static string URL_POST_SUB_CHATROOM_KICK = "/api/rooms/kick_sub_room";
        private static string URL_POST_SUB_CHATROOM_LEAVE = "/api/rooms/sub_room_leave";
        private static string URL_POST_SUB_CHATROOM_INVITE = "/api/rooms/invite_sub_room";
        private static string URL_POST_SUB_CHATROOM_JOIN = "/api/rooms/join_sub_room";
        #endregion

        #region messages
        private static string URL_SEND_MESSAGE = "/api/messages/send_message";
        private static string URL_GET_MESSAGE = "/api/messages/get_message/{0}/{1}/{2}/{3}";
        private static string URL_HAVE_NEW_MESSAGE = "/api/messages/have_new_messages";
        private static string URL_SET_READ = "/api/messages/set_read";
        private static string URL_GET_PERSONAL_READ = "/api/messages/personal_read";
        private static string URL_GET_CHATROOM_READ = "/api/messages/chatroom_read";
        private static string URL_GET_SYNC_READ = "/api/messages/get_read";
        private static string URL_GET_MESSAGE_STATE_V4 = "/api/messages/get_state_v4/{0}";
        private static string URL_GET_MESSAGE_V4 = "/api/messages/get_message_v4/{0}/{1}";
        private static string URL_SYNC_DELETE_MESSAGE = "/api/sync_delete/{0}/delete_message/{1}";
        private static string URL_SYNC_DELETE_CHATROOM = "/api/sync_delete/{0}/delete_chatroom/{1}";
        private static string URL_SYNC_DELETE_MULTI_CHATROOM = "/api/sync_delete/{0}/delete_multi_chatroom";
        private static string URL_GET_SYNC_DELETE_MESSAGE = "/api/sync_delete/{0}/get_delete_msg/{1}/{2}";
        private static string URL_GET_SYNC_DELETE_CHATROOM = "/api/sync_delete/{0}/get_delete_chatroom/{1}/{2}";
        /// <summary>
        /// SaveDraft POSTs a draft here and GetDraftList GETs the list from the same path, so only
        /// the HTTP method tells the two apart.
        /// </summary>
        private static string URL_MESSAGE_DRAFT = "/api/draft";
        private static string URL_GET_FEEDBACK_EMOJI = "/api/messages/feedback_emoji";
        #endregion

        #region calls
        private static string URL_CALL_INVITE = "/api/call/{0}/invite";
        /// <summary>
        /// It differs from URL_INCOMING_CALL only by the {0} segment. IncomingCallV4 uses the one
        /// without that segment, on the call domain, as a PUT.
        /// </summary>
        private static string URL_INCOMING_CALL_QUERY = "/api/call/{0}/incoming_call_query";
        private static string URL_HANGUP = "/api/v1/users/hangup";
        private static string URL_CALL_REPORT = "/api/call/call_report";
        private static string URL_INCOMING_CALL = "/api/call/incoming_call_query";
        #endregion

        #region notes
        private static string URL_CREATE_NOTE = "/api/notes/{0}/create_note/{1}/{2}";
        private static string URL_ADD_NOTE_FILES = "/api/notes/{0}/add_note_files/{1}";
        private static string URL_GET_ROOM_NOTE_LIST = "/api/notes/{0}/get_room_note_list/{1}/{2}/{3}/{4}";
        private static string URL_GET_PUBLIC_NOTES = "/api/notes/{0}/get_public_notes/{1}";
        private static string URL_GET_PERSONAL_NOTES = "/api/notes/{0}/get_personal_notes/{1}/{2}";
        private static string URL_GET_NOTE = "/api/notes/{0}/get_note/{1}";
        private static string URL_GET_NOTE_STATE = "/api/notes/get_state/{0}";
        private static string URL_UPDATE_NOTE_CONTENT = "/api/notes/{0}/update_note_content/{1}";
        private static string URL_DELETE_NOTE_FILES = "/api/notes/{0}/delete_note_files";
        private static string URL_DELETE_NOTE = "/api/notes/{0}/delete_note/{1}";
        private static string URL_DELETE_NOTE_BY_ADMIN = "/api/notes/{0}/delete_note_by_admin/{1}/{2}";
        private static string URL_POST_LIKE = "/api/notes/{0}/post_like/{1}/{2}";
        private static string URL_DELETE_LIKE = "/api/notes/{0}/delete_like/{1}";
        private static string URL_DELETE_REPLY = "/api/notes/{0}/delete_reply/{1}";
        /// <summary>
        /// GetLikeList and GetReplyList fill these slots with userId, noteId and serverTime. userId
        /// 7, note 42 and time 1000 give /api/notes/7/get_like_list/42/1000.
        /// </summary>
        private static string URL_GET_LIKE_LIST = "/api/notes/{0}/get_like_list/{1}/{2}";
        private static string URL_GET_REPLY_LIST = "/api/notes/{0}/get_reply_list/{1}/{2}";
        /// <summary>
        /// GetMidReplyList passes noteId, limit and replyId after userId, in the same order as its
        /// parameters.
        /// </summary>
        private static string URL_GET_MID_REPLY = "/api/notes/{0}/get_mid_reply/{1}/{2}/{3}";
        /// <summary>
        /// GetReferReplyList fills userId, noteId, replyId, limit and referReplyId in that order.
        /// Swapping replyId and limit in either place would change the request.
        /// </summary>
        private static string URL_GET_REFER_REPLY = "/api/notes/{0}/get_refer_reply/{1}/{2}/{3}/{4}";
        #endregion

        #region files and stickers
        private static string URL_CHECK_FILE_EXPIRE = "/api/files/{0}/file_time_check/{1}";
        private static string URL_GET_UPLOAD_PRESIGNED_LINK = "/api/files/{0}/get_upload_presigned_link/{1}";
        private static string URL_GET_ANONYMOUS_UPLOAD_PRESIGNED_LINK = "/api/files/{0}/get_anonymous_upload_presigned_link/{1}/{2}";
        private static string URL_GET_SCHEDULE_UPLOAD_PRESIGNED_LINK = "/api/files/{0}/get_schedule_upload_presigned_link/{1}/{2}";
        private static string URL_GET_NOTE_UPLOAD_PRESIGNED_LINK = "/api/files/{0}/get_note_upload_presigned_link/{1}/{2}";
        private static string URL_PUT_RENAME_FILE = "/api/files/rename_file";
        private static string URL_GET_MINE_CUSTOM_STICKER = "/api/sticker/v2/get_mine";
        private static string URL_POST_COPY_CUSTOM_STICKER = "/api/sticker/v2/copy";
        private static string URL_DEL_CUSTOM_STICKER = "/api/sticker/v2/del/{0}";
        private static string URL_GET_PERSONAL_STICKER = "/api/sticker/v2/get_sticker_contact_keeps";
        #endregion

        #region qr codes
        private static string URL_GET_QRCODE_INFO = "/api/qr_code/{0}/contact_info_by_qrcode/{1}";
        private static string URL_POST_QRCODE_ACTION = "/api/qr_code/qr_code_action";
        private static string URL_POST_QRCODE_CHATROOM = "/api/qr_code/chatroom";
        private static string URL_POST_ANONYMOUS_QRCODE = "/api/qr_code/anonymouse_chatroom";
        #endregion

        #region schedules and reminders
        private static string URL_POST_SCHEDULE_MESSAGE = "/api/time_draft/{0}/post_schedule_message";
        private static string URL_GET_SCHEDULE_OVERVIEW = "/api/time_draft/{0}/get_schedule_overview/{1}/{2}";
        private static string URL_DELETE_SCHEDULE = "/api/time_draft/{0}/delete_schedule/{1}";
        private static string URL_DELETE_SCHEDULE_HISTORY = "/api/time_draft/{0}/delete_schedule_history/{1}/{2}";
        private static string URL_GET_ROOM_SCHEDULE_MESSAGE = "/api/time_draft/{0}/get_room_schedule_message/{1}/{2}/{3}/{4}";
        private static string URL_GET_REMINDER_OVERVIEW = "/api/reminder/{0}/get_reminder_overview/{1}/{2}";
        private static string URL_GET_REMINDER_MESSAGE = "/api/reminder/{0}/get_reminder_message/{1}/{2}";
        /// <summary>
        /// GetOneDayScheduleMsg fills {0} with the user name, not a numeric id, and fills {1} with
        /// the time.
        /// </summary>
        private static string URL_GET_SCHEDULE_MESSAGE = "/api/time_draft/{0}/get_scheduled_message/{1}";
        private static string URL_POST_REMINDER = "/api/reminder/post_reminder";
        /// <summary>
        /// DeleteReminder fills {0} with the reminder id. The path after it has no slot and removes
        /// them all.
        /// </summary>
        private static string URL_DELETE_REMINDER = "/api/reminder/delete_reminder/{0}";
        private static string URL_DELETE_ALL_REMINDER = "/api/reminder/delete_all_reminder";
        #endregion

        #region kanban
        private static string URL_KANBAN_POST_BOARD = "/api/v1/letskanban/{0}/kanban/board";
        private static string URL_KANBAN_POST_CARD = "/api/v1/letskanban/{0}/kanban/card";
        private static string URL_KANBAN_POST_REPLY = "/api/v1/letskanban/{0}/kanban/card/reply";
        private static string URL_KANBAN_POST_DEFAULT_TITLE = "/api/v1/letskanban/{0}/kanban/default_title";
        private static string URL_KANBAN_GET_ALL = "/api/v1/letskanban/{0}/kanban/get_all";
        private static string URL_KANBAN_GET_INFO = "/api/v1/letskanban/{0}/kanban/info/{1}";
        private static string URL_KANBAN_GET_CARD_DETAIL = "/api/v1/letskanban/{0}/kanban/{1}/card/{2}";
        private static string URL_KANBAN_GET_LOG = "/api/v1/letskanban/{0}/kanban/{1}/log/{2}";
        private static string URL_KANBAN_GET_CARD_LOG = "/api/v1/letskanban/{0}/kanban/{1}/card/{2}/log/{3}";
        /// <summary>
        /// The archive time rides in the query string, after the {1} path segment.
        /// </summary>
        private static string URL_KANBAN_LOADMORE_ARCHIVE = "/api/v1/letskanban/{0}/kanban/{1}/archive?archiveTime={2}";
        private static string URL_KANBAN_PUT_INFO = "/api/v1/letskanban/{0}/kanban/info";
        private static string URL_KANBAN_PUT_BOARD_TITLE = "/api/v1/letskanban/{0}/kanban/board/title";
        private static string URL_KANBAN_PUT_BOARD_POSITION = "/api/v1/letskanban/{0}/kanban/board/position";
        private static string URL_KANBAN_PUT_CARD_POSITION = "/api/v1/letskanban/{0}/kanban/card/position";
        private static string URL_KANBAN_PUT_CARD_ARCHIVE = "/api/v1/letskanban/{0}/kanban/card/archive";
        private static string URL_KANBAN_PUT_ALL_CARD_ARCHIVE = "/api/v1/letskanban/{0}/kanban/board/archive";
        private static string URL_KANBAN_PUT_CARD_UNARCHIVE = "/api/v1/letskanban/{0}/kanban/card/unarchive";
        private static string URL_KANBAN_PUT_CARD_EDIT = "/api/v1/letskanban/{0}/kanban/card/edit";
        private static string URL_KANBAN_PUT_SHARE_INVITE = "/api/v1/letskanban/{0}/kanban/share/invite";
        private static string URL_KANBAN_PUT_SHARE_KICK = "/api/v1/letskanban/{0}/kanban/share/kick";
        private static string URL_KANBAN_PUT_MOVE_ALL_CARDS_TO = "/api/v1/letskanban/{0}/kanban/board/move_all_cards";
        private static string URL_KANBAN_DELETE_BOARD = "/api/v1/letskanban/{0}/kanban/{1}/board/{2}";
        private static string URL_KANBAN_DELETE_CARD = "/api/v1/letskanban/{0}/kanban/{1}/card/{2}";
        private static string URL_KANBAN_DELETE_REPLY = "/api/v1/letskanban/{0}/kanban/{1}/reply/{2}";
        private static string URL_KANBAN_DELETE_CARDS = "/api/v1/letskanban/{0}/kanban/card/delete";
        private static string URL_KANBAN_DELETE_ALL_ARCHIVED_CARDS = "/api/v1/letskanban/{0}/kanban/{1}/archived_cards";
        private static string URL_KANBAN_POST_FILE = "/api/v1/letskanban/{0}/kanban/card/file";
        private static string URL_KANBAN_DELETE_FILE = "/api/v1/letskanban/{0}/kanban/card/file/delete";
        private static string URL_KANBAN_POST_READ = "/api/v1/letskanban/{0}/kanban/read";
        private static string URL_KANBAN_FAVORITE = "/api/v1/letskanban/{0}/kanban/favorite";
        /// <summary>
        /// These two have no {0} slot, unlike the other letskanban paths.
        /// </summary>
        private static string URL_POST_CHECKLIST_ITEMS = "/api/v1/letskanban/kanban/card/check_list_items";
        private static string URL_POST_SEARCH_KANBAN_CARD = "/api/v1/letskanban/kanban/card/search";
        #endregion
    }
}
