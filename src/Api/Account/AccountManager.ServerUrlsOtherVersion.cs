/*
 * Holds the server endpoint addresses for the account client as private static strings. Each
 * address is a fixed path appended to the login view's DOMAIN, or to CENTER_DOMAIN for a few
 * account-setting endpoints. The strings are grouped by feature (groups, accounts, messages,
 * calls, notes, kanban, files, QR codes, schedules) and split into a V2 region and a V4 region.
 * Next to them sit shared static state: an int-to-int dictionary, an instance reference that
 * starts null, a lock object and a counter that starts at 1. All of these are static, so every
 * AccountManager shares them, and each URL is computed once, when the type's static fields are
 * initialized.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Biz;
using LorraRex.Chat;
using LorraRex.Resource;
using log4net;
using Org.BouncyCastle.Asn1;
using System.Collections.Generic;
using System.Windows;

namespace LorraRex.Api.Account
{
    /// <summary>
    /// Not static and not sealed, yet every member declared here is static. The static instance
    /// field below starts null and holds an AccountManager only once something assigns it.
    /// </summary>
    public class AccountManager
    {
        /// <summary>
        /// Static, so one map is shared across the whole process. Dictionary&lt;int, int&gt; is not
        /// synchronized, so writes from more than one thread need outside locking. Add with an
        /// existing key throws ArgumentException, while the indexer silently overwrites the old
        /// value.
        /// </summary>
        private static Dictionary<int, int> requestIDs = new Dictionary<int, int>();

        #region V2 API

        /// <summary>
        /// Each address is a plain string concatenation. With DOMAIN equal to X, this field becomes
        /// X/api/groups/get_group_announce. If DOMAIN ended in a slash, the result would contain a
        /// double slash.
        /// </summary>
        private static string URL_GET_GROUP_ANNOUNCE = UI.Login.LoginView.DOMAIN + "/api/groups/get_group_announce";
        /// <summary>
        /// Static initializers run once, in declaration order, when the type is initialized, and
        /// they copy DOMAIN's value at that moment. If DOMAIN is a field that changes afterwards,
        /// these strings keep the earlier base. Because they are not readonly, code inside the
        /// class can still reassign them.
        /// </summary>
        private static string URL_SET_PUBLIC_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/set_public_key";
        /// <summary>
        /// This set/get pair differs only in the last path segment. The V4 region declares separate
        /// _v4 variants of both, with different paths, so pick the field that matches the protocol
        /// version in use.
        /// </summary>
        private static string URL_GET_PUBLIC_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/get_public_key";
        /// <summary>
        /// The chat key endpoints follow the same set/get pattern as the public key pair above,
        /// under the /api/accounts prefix.
        /// </summary>
        private static string URL_SET_CHAT_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/set_chat_key";
        private static string URL_GET_CHAT_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/get_chat_key";
        /// <summary>
        /// This is a bare collection path with no action segment. The other contact endpoints, such
        /// as block and add_friend, extend the same /api/contacts prefix.
        /// </summary>
        private static string URL_GET_CONTACTS_V2 = UI.Login.LoginView.DOMAIN + "/api/contacts";
        /// <summary>
        /// The field names say chatroom, but the server paths use the groups prefix and group
        /// wording (change_group_name, add_group_member, del_group_member). Match logs and server
        /// routes by the path, not by the field name.
        /// </summary>
        private static string URL_CHANGE_CHATROOM_TITLE = UI.Login.LoginView.DOMAIN + "/api/groups/change_group_name";
        private static string URL_INVITE_TO_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/groups/add_group_member";
        private static string URL_KICK_FROM_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/groups/del_group_member";
        /// <summary>
        /// Adding and removing bots uses its own pair of group paths, separate from the member
        /// add/del pair, so bots and people are invited through different endpoints.
        /// </summary>
        private static string URL_INVITE_BOT_TO_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/groups/add_bot";
        private static string URL_KICK_BOT_FROM_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/groups/del_bot";

        /// <summary>
        /// This group of account endpoints (remote delete, key retrieval, logout, enterprise
        /// actions) all share the /api/accounts prefix.
        /// </summary>
        private static string URL_REMOTE_DELETE = UI.Login.LoginView.DOMAIN + "/api/accounts/remote_delete";
        private static string URL_GET_PRIVATE_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/get_private_key";
        private static string URL_GET_SYNC_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/get_sync_key";
        private static string URL_DESKTOP_LOGOUT = UI.Login.LoginView.DOMAIN + "/api/accounts/desktop_logout";
        /// <summary>
        /// The display-name, login, password-change and appsetting endpoints sit one level deeper,
        /// under /api/accounts/enterprise/. Changing that prefix means editing each of those four
        /// fields.
        /// </summary>
        private static string URL_SET_DISPLAYNAME = UI.Login.LoginView.DOMAIN + "/api/accounts/enterprise/set_displayname";
        private static string URL_OP_LOGIN = UI.Login.LoginView.DOMAIN + "/api/accounts/enterprise/enterprise_account_login";
        private static string URL_OP_CHANGE_PASSWORD = UI.Login.LoginView.DOMAIN + "/api/accounts/enterprise/change_eln_password";
        private static string URL_SAVE_PRIVATE_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/save_private_key";
        private static string URL_GET_ENTERPRISE_LIST = UI.Login.LoginView.DOMAIN + "/api/accounts/enterprise/appsetting";
        /// <summary>
        /// Although named as a read setting, this lives under /api/contacts, not /api/messages.
        /// </summary>
        private static string URL_GET_READED_SETTING = UI.Login.LoginView.DOMAIN + "/api/contacts/get_readed_setting";
        private static string URL_BLOCK_CONTACT = UI.Login.LoginView.DOMAIN + "/api/contacts/block";
        private static string URL_UPDATE_PROFILE = UI.Login.LoginView.DOMAIN + "/api/accounts/update_profile";

        /// <summary>
        /// The message endpoints share the /api/messages prefix. The V4 region adds get_state_v4
        /// and get_message_v4 as separate paths rather than replacing these.
        /// </summary>
        private static string URL_SEND_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/messages/send_message";
        private static string URL_GET_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/messages/get_message";
        private static string URL_HAVE_NEW_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/messages/have_new_messages";
        private static string URL_SET_READ = UI.Login.LoginView.DOMAIN + "/api/messages/set_read";
        /// <summary>
        /// Personal and chatroom read status use two distinct paths, and synced read state uses a
        /// third, get_read.
        /// </summary>
        private static string URL_GET_PERSONAL_READ = UI.Login.LoginView.DOMAIN + "/api/messages/personal_read";
        private static string URL_GET_CHATROOM_READ = UI.Login.LoginView.DOMAIN + "/api/messages/chatroom_read";
        private static string URL_GET_SYNC_READ = UI.Login.LoginView.DOMAIN + "/api/messages/get_read";
        /// <summary>
        /// The three sticker fields sit under /api/accounts/declaration/, unlike the custom sticker
        /// endpoints further down, which use /api/sticker/v2/.
        /// </summary>
        private static string URL_STICKER_SHOP = UI.Login.LoginView.DOMAIN + "/api/accounts/declaration/sticker_shop";
        private static string URL_STICKER_KEYWORD = UI.Login.LoginView.DOMAIN + "/api/accounts/declaration/sticker_keyword";
        private static string URL_STICKER_MINE = UI.Login.LoginView.DOMAIN + "/api/accounts/declaration/mine";
        /// <summary>
        /// The device-id, login-ticket, check-login and password-login endpoints are declared
        /// together under /api/accounts. This class only stores their addresses and imposes no
        /// calling order.
        /// </summary>
        private static string URL_GET_DEVICE_ID = UI.Login.LoginView.DOMAIN + "/api/accounts/device_id";
        private static string URL_GET_LOGIN_TICKET = UI.Login.LoginView.DOMAIN + "/api/accounts/login_ticket";
        private static string URL_CHECK_LOGIN = UI.Login.LoginView.DOMAIN + "/api/accounts/check_login";
        private static string URL_LOGIN_PASSWORD = UI.Login.LoginView.DOMAIN + "/api/accounts/login_password";
        /// <summary>
        /// The V1 in the field name is not part of the path, which is simply
        /// /api/accounts/device_logout.
        /// </summary>
        private static string URL_DEVICE_LOGOUT_V1 = UI.Login.LoginView.DOMAIN + "/api/accounts/device_logout";
        /// <summary>
        /// This endpoint carries v4 in its path but is declared in the V2 region. Region placement
        /// therefore does not mark the protocol version.
        /// </summary>
        private static string URL_CHECK_VERSION_V4 = UI.Login.LoginView.DOMAIN + "/api/accounts/check_version_v4";

        /// <summary>
        /// The strings here hold the same paths as URL_INVITE_CALL and URL_INCOMING_CALL in the V4
        /// region. Editing one does not update its twin.
        /// </summary>
        private static string URL_CALL_INVITE = UI.Login.LoginView.DOMAIN + "/api/call/invite";
        private static string URL_INCOMING_CALL_QUERY = UI.Login.LoginView.DOMAIN + "/api/call/incoming_call_query";
        private static string URL_CONNECT = UI.Login.LoginView.DOMAIN + "/api/call/connect";

        /// <summary>
        /// The note endpoints share the /api/notes prefix. Creating notes and adding files to them
        /// (create_note, add_note_files) are declared further down.
        /// </summary>
        private static string URL_GET_ROOM_NOTE_LIST = UI.Login.LoginView.DOMAIN + "/api/notes/get_room_note_list";
        private static string URL_GET_PUBLIC_NOTES = UI.Login.LoginView.DOMAIN + "/api/notes/get_public_notes";
        private static string URL_GET_PERSONAL_NOTES = UI.Login.LoginView.DOMAIN + "/api/notes/get_personal_notes";
        private static string URL_GET_NOTE = UI.Login.LoginView.DOMAIN + "/api/notes/get_note";
        private static string URL_DELETE_NOTE = UI.Login.LoginView.DOMAIN + "/api/notes/delete_note";
        /// <summary>
        /// This is a separate path from delete_note. Which one applies depends on the caller's
        /// role, which this class does not check.
        /// </summary>
        private static string URL_DELETE_NOTE_BY_ADMIN = UI.Login.LoginView.DOMAIN + "/api/notes/delete_note_by_admin";
        private static string URL_POST_LIKE = UI.Login.LoginView.DOMAIN + "/api/notes/post_like";
        private static string URL_DELETE_LIKE = UI.Login.LoginView.DOMAIN + "/api/notes/delete_like";
        private static string URL_DELETE_REPLY = UI.Login.LoginView.DOMAIN + "/api/notes/delete_reply";
        private static string URL_DELETE_NOTE_FILES = UI.Login.LoginView.DOMAIN + "/api/notes/delete_note_files";
        private static string URL_UPDATE_NOTE_CONTENT = UI.Login.LoginView.DOMAIN + "/api/notes/update_note_content";
        private static string URL_GET_LIKE_LIST = UI.Login.LoginView.DOMAIN + "/api/notes/get_like_list";
        private static string URL_GET_REPLY_LIST = UI.Login.LoginView.DOMAIN + "/api/notes/get_reply_list";
        /// <summary>
        /// The mid-reply and refer-reply paths are distinct from get_reply_list. Each needs its own
        /// request.
        /// </summary>
        private static string URL_GET_MID_REPLY = UI.Login.LoginView.DOMAIN + "/api/notes/get_mid_reply";
        private static string URL_GET_REFER_REPLY = UI.Login.LoginView.DOMAIN + "/api/notes/get_refer_reply";
        /// <summary>
        /// The bot info, info-by-id and chat-key endpoints sit under /api/accounts/bots/, not under
        /// /api/groups where bots are added to rooms.
        /// </summary>
        private static string URL_GET_BOT_INFO = UI.Login.LoginView.DOMAIN + "/api/accounts/bots/info";
        private static string URL_GET_BOT_INFO_BY_ID = UI.Login.LoginView.DOMAIN + "/api/accounts/bots/info_by_id";
        private static string URL_GET_BOT_CHAT_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/bots/chat_key";

        /// <summary>
        /// Ordering for group members and for group bots is stored through two distinct paths.
        /// </summary>
        private static string URL_SET_GROUP_POSITION = UI.Login.LoginView.DOMAIN + "/api/groups/set_group_position";
        private static string URL_SET_GROUP_BOT_POSITION = UI.Login.LoginView.DOMAIN + "/api/groups/set_group_bot_position";
        /// <summary>
        /// URL_GET_TAG, URL_SET_TAG and URL_DELETE_TAG hold the identical path /api/accounts/tag.
        /// The fields cannot be told apart by value, so the request built around each one must
        /// supply the difference.
        /// </summary>
        private static string URL_GET_TAG = UI.Login.LoginView.DOMAIN + "/api/accounts/tag";
        private static string URL_SET_TAG = UI.Login.LoginView.DOMAIN + "/api/accounts/tag";
        private static string URL_DELETE_TAG = UI.Login.LoginView.DOMAIN + "/api/accounts/tag";
        /// <summary>
        /// As with the tag trio above, the add and delete tag-contact fields hold the same string,
        /// /api/accounts/tag/contact.
        /// </summary>
        private static string URL_ADD_TAG_CONTACT = UI.Login.LoginView.DOMAIN + "/api/accounts/tag/contact";
        private static string URL_DELETE_TAG_CONTACT = UI.Login.LoginView.DOMAIN + "/api/accounts/tag/contact";
        /// <summary>
        /// This is the only path here under /api/accounts/admin/.
        /// </summary>
        private static string URL_BROADCAST = UI.Login.LoginView.DOMAIN + "/api/accounts/admin/broadcast";

        /// <summary>
        /// The path itself is spelled get_through_profile_by_name_post, with post as part of the
        /// route name.
        /// </summary>
        private static string URL_POST_PROFILE_GET_BY_NAME = UI.Login.LoginView.DOMAIN + "/api/accounts/get_through_profile_by_name_post";

        /// <summary>
        /// The keep endpoints live under /api/accounts. The batch variant, batch_delete_keep_file,
        /// is declared further down as URL_BATCH_DELETE_KEEP.
        /// </summary>
        private static string URL_GET_KEEP_BACKUP_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/get_keep_backup_key";
        private static string URL_GET_KEEP_LIST_AFTER_KEEPID = UI.Login.LoginView.DOMAIN + "/api/accounts/get_keep_list_after_keepid";
        private static string URL_DELETE_KEEP_FILE = UI.Login.LoginView.DOMAIN + "/api/accounts/delete_keep_file";

        /// <summary>
        /// This is the first /api/files entry. The presigned-link and rename endpoints below share
        /// the same prefix.
        /// </summary>
        private static string URL_CHECK_FILE_EXPIRE = UI.Login.LoginView.DOMAIN + "/api/files/file_time_check";


        /// <summary>
        /// The sync_delete group has three write endpoints (message, chatroom, multi chatroom)
        /// followed by two get_ endpoints that read back deletions.
        /// </summary>
        private static string URL_SYNC_DELETE_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/sync_delete/delete_message";
        private static string URL_SYNC_DELETE_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/sync_delete/delete_chatroom";
        private static string URL_SYNC_DELETE_MULTI_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/sync_delete/delete_multi_chatroom";
        private static string URL_GET_SYNC_DELETE_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/sync_delete/get_delete_msg";
        private static string URL_GET_SYNC_DELETE_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/sync_delete/get_delete_chatroom";

        /// <summary>
        /// Adding and deleting friends, and reporting, use separate paths. The report path is under
        /// /api/accounts, not /api/contacts.
        /// </summary>
        private static string URL_ADD_FRIEND = UI.Login.LoginView.DOMAIN + "/api/contacts/add_friend";
        private static string URL_DELETE_FRIEND = UI.Login.LoginView.DOMAIN + "/api/contacts/delete_friend";
        private static string URL_ILLEGAL_REPORT = UI.Login.LoginView.DOMAIN + "/api/accounts/illegal_report";

        /// <summary>
        /// These four use CENTER_DOMAIN instead of DOMAIN and have no /api prefix. With
        /// CENTER_DOMAIN equal to Y, this field becomes Y/account/usersetting, so the two bases can
        /// point at different servers.
        /// </summary>
        private static string URL_USER_SETTING = UI.Login.LoginView.CENTER_DOMAIN + "/account/usersetting";
        private static string URL_REMOTE_SETTING = UI.Login.LoginView.CENTER_DOMAIN + "/account/remotesetting";
        private static string URL_GET_REMOTE_CONTROL = UI.Login.LoginView.CENTER_DOMAIN + "/account/getRemoteControl";
        private static string URL_PHONE_VALID = UI.Login.LoginView.CENTER_DOMAIN + "/account/phone_valid";

        /// <summary>
        /// Every kanban path embeds v2.2 literally. Moving to another kanban version means editing
        /// each field, including the checklist and search entries declared after this block.
        /// </summary>
        private static string URL_KANBAN_POST_BOARD = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/post_board";
        private static string URL_KANBAN_POST_CARD = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/post_card";
        private static string URL_KANBAN_POST_REPLY = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/post_reply";
        private static string URL_KANBAN_POST_DEFAULT_TITLE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/post_default_title";
        private static string URL_KANBAN_GET_ALL = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/get_all";
        private static string URL_KANBAN_GET_INFO = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/get_kanban_info";
        private static string URL_KANBAN_GET_CARD_DETAIL = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/get_card_detail";
        private static string URL_KANBAN_GET_LOG = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/get_log";
        private static string URL_KANBAN_GET_CARD_LOG = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/get_card_log";
        private static string URL_KANBAN_LOADMORE_ARCHIVE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/loadmore_archive";
        /// <summary>
        /// The put_* endpoints cover edits to board info, titles, positions, archive state, card
        /// content and sharing. Archiving one card and archiving all cards are separate paths.
        /// </summary>
        private static string URL_KANBAN_PUT_INFO = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_info";
        private static string URL_KANBAN_PUT_BOARD_TITLE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_title";
        private static string URL_KANBAN_PUT_BOARD_POSITION = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_board_position";
        private static string URL_KANBAN_PUT_CARD_POSITION = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_card_position";
        private static string URL_KANBAN_PUT_CARD_ARCHIVE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_card_archive";
        private static string URL_KANBAN_PUT_ALL_CARD_ARCHIVE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_all_card_archive";
        private static string URL_KANBAN_PUT_CARD_UNARCHIVE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_card_unarchive";
        private static string URL_KANBAN_PUT_CARD_EDIT = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_card_edit";
        private static string URL_KANBAN_PUT_SHARE_INVITE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_share_invite";
        private static string URL_KANBAN_PUT_SHARE_KICK = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/put_share_kick";
        private static string URL_KANBAN_DELETE_BOARD = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/delete_board";
        private static string URL_KANBAN_DELETE_CARD = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/delete_card";
        private static string URL_KANBAN_DELETE_REPLY = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/delete_reply";
        /// <summary>
        /// Kanban file upload and delete have their own paths, separate from the generic /api/files
        /// presigned-link endpoints.
        /// </summary>
        private static string URL_KANBAN_POST_FILE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/post_file";
        private static string URL_KANBAN_DELETE_FILE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/delete_file";
        private static string URL_KANBAN_POST_READ = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/post_read";
        private static string URL_KANBAN_TAG_INFO = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/tag_info";
        private static string URL_KANBAN_DELETE_TAG = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/delete_tag";
        private static string URL_KANBAN_CREATE_OR_EDIT_TAG = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/create_or_edit_tag";
        /// <summary>
        /// The sort and get_all_simple paths are distinct from get_all and get_kanban_info above.
        /// </summary>
        private static string URL_KANBAN_SORT = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/sort";
        private static string URL_KANBAN_GET_ALL_SIMPLE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/get_all_simple";
        private static string URL_KANBAN_CARD_COPY = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/card_copy";
        private static string URL_KANBAN_CARD_SHARE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/card_share";
        private static string URL_KANBAN_CARD_CHECK_LIST = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/card_check_list";
        private static string URL_KANBAN_FAVORITE = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/favorite";
        /// <summary>
        /// Bulk deletion comes in two forms: deleting all archived cards, and deleting a given set
        /// of cards.
        /// </summary>
        private static string URL_KANBAN_DELETE_ALL_ARCHIVED_CARDS = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/delete_all_archived_cards";
        private static string URL_KANBAN_DELETE_CARDS = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/delete_cards";
        private static string URL_KANBAN_PUT_MOVE_ALL_CARDS_TO = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/move_all_cards_to";

        /// <summary>
        /// Presigned upload links come in four variants: this general one plus anonymous, schedule
        /// and note versions declared further down. Each variant uses its own path.
        /// </summary>
        private static string URL_GET_UPLOAD_PRESIGNED_LINK = UI.Login.LoginView.DOMAIN + "/api/files/get_upload_presigned_link";

        /// <summary>
        /// Password reset is a separate path from the enterprise change_eln_password endpoint.
        /// </summary>
        private static string URL_RESET_PASSWORD = UI.Login.LoginView.DOMAIN + "/api/accounts/reset_password";

        private static string URL_GET_RECOMMEND_FRIEND = UI.Login.LoginView.DOMAIN + "/api/contacts/get_recommend_friend_list";

        /// <summary>
        /// This holds the same path as URL_HANGUP_V4 in the V4 region.
        /// </summary>
        private static string URL_HANGUP = UI.Login.LoginView.DOMAIN + "/api/call/hangup";

        /// <summary>
        /// Member, blocked-room and room listings each have their own path under /api/groups.
        /// </summary>
        private static string URL_GET_CHATROOMS_MEMBER = UI.Login.LoginView.DOMAIN + "/api/groups/get_chatrooms_member";
        private static string URL_GET_BLOCK_CHATROOMS = UI.Login.LoginView.DOMAIN + "/api/groups/get_block_chatrooms";
        private static string URL_GET_CHATROOMS = UI.Login.LoginView.DOMAIN + "/api/groups/get_chatrooms";

        /// <summary>
        /// The anonymous room endpoints share the /api/anonymous_chatroom prefix. The QR code and
        /// message-lifetime endpoints for these rooms are declared separately below.
        /// </summary>
        private static string URL_POST_ANONYMOUS_ROOM_CREATE = UI.Login.LoginView.DOMAIN + "/api/anonymous_chatroom/create";
        private static string URL_POST_ANONYMOUS_ROOM_KICK_MEMBER = UI.Login.LoginView.DOMAIN + "/api/anonymous_chatroom/block_member";
        private static string URL_POST_ANONYMOUS_ROOM_LEAVE = UI.Login.LoginView.DOMAIN + "/api/anonymous_chatroom/leave";
        private static string URL_POST_ANONYMOUS_ROOM_EDIT_MY_SETTING = UI.Login.LoginView.DOMAIN + "/api/anonymous_chatroom/edit_my_setting";
        private static string URL_POST_ANONYMOUS_ROOM_EDIT_ROOM_SETTING = UI.Login.LoginView.DOMAIN + "/api/anonymous_chatroom/edit_room_setting";
        private static string URL_GET_ANONYMOUS_UPLOAD_PRESIGNED_LINK = UI.Login.LoginView.DOMAIN + "/api/files/get_anonymous_upload_presigned_link";
        private static string URL_GET_SCHEDULE_UPLOAD_PRESIGNED_LINK = UI.Login.LoginView.DOMAIN + "/api/files/get_schedule_upload_presigned_link";
        private static string URL_GET_NOTE_UPLOAD_PRESIGNED_LINK = UI.Login.LoginView.DOMAIN + "/api/files/get_note_upload_presigned_link";

        /// <summary>
        /// The QR lookup here uses contact_info_by_qrcode. The V4 region adds a _v2 variant, and
        /// URL_POST_QRCODE_FRIEND there repeats the qr_code_action path of the next field.
        /// </summary>
        private static string URL_GET_QRCODE_INFO = UI.Login.LoginView.DOMAIN + "/api/qr_code/contact_info_by_qrcode";
        private static string URL_POST_QRCODE_ACTION = UI.Login.LoginView.DOMAIN + "/api/qr_code/qr_code_action";
        private static string URL_POST_QRCODE_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/qr_code/chatroom";
        private static string URL_POST_ANONYMOUS_QRCODE = UI.Login.LoginView.DOMAIN + "/api/qr_code/anonymouse_chatroom";
        /// <summary>
        /// This is declared among the QR code entries but lives under /api/anonymous_chatroom.
        /// </summary>
        private static string URL_PUT_ANONYMOUS_MESSAGESURVIVALLIMIT = UI.Login.LoginView.DOMAIN + "/api/anonymous_chatroom/edit_message_survival_limit";

        /// <summary>
        /// Admin level, member settings and key requests each sit under a different prefix (groups,
        /// contacts, accounts).
        /// </summary>
        private static string URL_SET_ADMIN_LEVEL = UI.Login.LoginView.DOMAIN + "/api/groups/set_admin_level";

        private static string URL_PUT_EDIT_CONTACT_PERSON_SETTING = UI.Login.LoginView.DOMAIN + "/api/contacts/edit_contact_person_setting";

        private static string URL_ASK_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/ask_key";

        /// <summary>
        /// The reminder write endpoints are declared here, and the overview and message reads
        /// appear after the schedule block.
        /// </summary>
        private static string URL_POST_REMINDER = UI.Login.LoginView.DOMAIN + "/api/reminder/post_reminder";
        private static string URL_DELETE_REMINDER = UI.Login.LoginView.DOMAIN + "/api/reminder/delete_reminder";
        private static string URL_DELETE_ALL_REMINDER = UI.Login.LoginView.DOMAIN + "/api/reminder/delete_all_reminder";

        /// <summary>
        /// This is a bare path, /api/draft, with no action segment.
        /// </summary>
        private static string URL_MESSAGE_DRAFT = UI.Login.LoginView.DOMAIN + "/api/draft";

        /// <summary>
        /// Official account recommendations and official chatroom recommendations use two different
        /// prefixes.
        /// </summary>
        private static string URL_GET_OFFICAL_ACCOUNT = UI.Login.LoginView.DOMAIN + "/api/official_accounts/recommend_list";
        private static string URL_GET_RECOMMEND_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/official_chatroom/recommend_room";

        /// <summary>
        /// The scheduled-message endpoints use the time_draft prefix even though the field names
        /// say schedule.
        /// </summary>
        private static string URL_GET_SCHEDULE_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/time_draft/get_scheduled_message";
        private static string URL_POST_SCHEDULE_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/time_draft/post_schedule_message";
        private static string URL_GET_SCHEDULE_OVERVIEW = UI.Login.LoginView.DOMAIN + "/api/time_draft/get_schedule_overview";
        private static string URL_DELETE_SCHEDULE = UI.Login.LoginView.DOMAIN + "/api/time_draft/delete_schedule";
        private static string URL_DELETE_SCHEDULE_HISTORY = UI.Login.LoginView.DOMAIN + "/api/time_draft/delete_schedule_history";
        private static string URL_GET_ROOM_SCHEDULE_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/time_draft/get_room_schedule_message";

        private static string URL_GET_REMINDER_OVERVIEW = UI.Login.LoginView.DOMAIN + "/api/reminder/get_reminder_overview";
        private static string URL_GET_REMINDER_MESSAGE = UI.Login.LoginView.DOMAIN + "/api/reminder/get_reminder_message";

        /// <summary>
        /// Favorite marking for contacts is separate from the kanban favorite path above.
        /// </summary>
        private static string URL_PUT_CONTACT_FAVORITE = UI.Login.LoginView.DOMAIN + "/api/contacts/edit_contact_favorite";

        private static string URL_DEL_GROUP_BACKGROUND = UI.Login.LoginView.DOMAIN + "/api/accounts/del_group_background_setting";

        /// <summary>
        /// The call report shares the /api/call prefix with invite, connect and hangup.
        /// </summary>
        private static string URL_CALL_REPORT = UI.Login.LoginView.DOMAIN + "/api/call/call_report";

        /// <summary>
        /// The speaking-frequency, mute-member and approve-member endpoints are declared together
        /// with mute_all_members further down. Field names say ban while paths say mute.
        /// </summary>
        private static string URL_SET_SPEAKING_FREQUENCY = UI.Login.LoginView.DOMAIN + "/api/groups/set_speaking_frequency";
        private static string URL_BAN_MEMBER_TO_SPEAK = UI.Login.LoginView.DOMAIN + "/api/groups/mute_member";
        private static string URL_APPROVE_MEMBER_TO_SPEAK = UI.Login.LoginView.DOMAIN + "/api/groups/approve_member";

        /// <summary>
        /// Posting and reading detect info use two paths that differ only in the post_/get_ prefix.
        /// </summary>
        private static string URL_POST_DETECT_INFO = UI.Login.LoginView.DOMAIN + "/api/accounts/post_detect_info"; 
        private static string URL_GET_DETECT_INFO = UI.Login.LoginView.DOMAIN + "/api/accounts/get_detect_info";

        private static string URL_CREATE_NOTE = UI.Login.LoginView.DOMAIN + "/api/notes/create_note";
        private static string URL_ADD_NOTE_FILES = UI.Login.LoginView.DOMAIN + "/api/notes/add_note_files";

        /// <summary>
        /// The custom sticker endpoints use /api/sticker/v2/. The V4 personal sticker path below
        /// shares that prefix.
        /// </summary>
        private static string URL_GET_MINE_CUSTOM_STICKER = UI.Login.LoginView.DOMAIN + "/api/sticker/v2/get_mine";
        private static string URL_POST_COPY_CUSTOM_STICKER = UI.Login.LoginView.DOMAIN + "/api/sticker/v2/copy";
        private static string URL_DEL_CUSTOM_STICKER = UI.Login.LoginView.DOMAIN + "/api/sticker/v2/del";

        /// <summary>
        /// The owner-assignment and owner-leave paths are separate from the plain member delete
        /// path used for kicks.
        /// </summary>
        private static string URL_PUT_BAN_ALL_MEMBERS = UI.Login.LoginView.DOMAIN + "/api/groups/mute_all_members";
        private static string URL_PUT_ASSIGN_CHATROOM_OWNER = UI.Login.LoginView.DOMAIN + "/api/groups/assign_chatroom_owner";
        private static string URL_CHATROOM_OWNER_LEAVE = UI.Login.LoginView.DOMAIN + "/api/groups/chatroom_owner_leave";

        /// <summary>
        /// This is a bare path, /api/captcha, with no action segment.
        /// </summary>
        private static string URL_GET_CAPTCHA = UI.Login.LoginView.DOMAIN + "/api/captcha";

        private static string URL_GET_SEARCH_CONTACT = UI.Login.LoginView.DOMAIN + "/api/contacts/search_contact";

        private static string URL_DELETE_CONTACTV4 = "";
        private static string URL_POST_INVITE_CONTACTV4 = "";
        private static string URL_POST_ROOM_INFO = "";
        private static string URL_POST_ANONYMOUS_ROOM_INFO = "";
        private static string URL_POST_CREATE_CHATROOM_V4 = "";

        /// <summary>
        /// Note state has its own path, distinct from get_note and the note list endpoints.
        /// </summary>
        private static string URL_GET_NOTE_STATE = UI.Login.LoginView.DOMAIN + "/api/notes/get_state";

        /// <summary>
        /// The path segment is get_join_group, not the joint spelling in the field name.
        /// </summary>
        private static string URL_GET_JOINT_GROUP = UI.Login.LoginView.DOMAIN + "/api/groups/get_join_group";

        /// <summary>
        /// Removing a bot from contacts uses a contacts path, separate from the del_bot group path.
        /// </summary>
        private static string URL_DEL_CONTACT_BOT = UI.Login.LoginView.DOMAIN + "/api/contacts/del_contact_bot";

        private static string URL_ANONYMOUS_SWITCHCHAT = UI.Login.LoginView.DOMAIN + "/api/anonymous_chatroom/switchchat";

        private static string URL_GET_PROFILE = UI.Login.LoginView.DOMAIN + "/api/accounts/get_profile";

        /// <summary>
        /// Temporary chatrooms have their own prefix, /api/temp_chatroom.
        /// </summary>
        private static string URL_TEMP_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/temp_chatroom/create";

        private static string URL_PUT_RENAME_FILE = UI.Login.LoginView.DOMAIN + "/api/files/rename_file";

        /// <summary>
        /// This kanban path sits outside the main kanban block but shares its v2.2 prefix.
        /// </summary>
        private static string URL_POST_CHECKLIST_ITEMS = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/post_check_list_items";

        /// <summary>
        /// The batch keep delete is a separate path from delete_keep_file above.
        /// </summary>
        private static string URL_BATCH_DELETE_KEEP = UI.Login.LoginView.DOMAIN + "/api/accounts/batch_delete_keep_file";

        /// <summary>
        /// The kanban card search is another v2.2 kanban path declared outside the main kanban
        /// block.
        /// </summary>
        private static string URL_POST_SEARCH_KANBAN_CARD = UI.Login.LoginView.DOMAIN + "/api/kanban/v2.2/search_card";
        #endregion

        #region V4 API
        // v4: 取得伺服器公鑰
        private static string URL_GET_SERVER_PUBLIC_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/get_server_public_key";

        // v4: 更新金鑰
        private static string URL_LOCK_UPDATE_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/lock_update_key";

        // v4: 上傳 Sender key
        private static string URL_UPLOAD_GROUP_KEY = UI.Login.LoginView.DOMAIN + "/api/groups/upload_key";

        // v4: 清除 Sender Key 狀態為需要重新取得 Sender Key
        private static string URL_CLEAR_GROUP_KEY = UI.Login.LoginView.DOMAIN + "/api/groups/clear_key";

        #region 語音通話
        // v4: 取得語音通話所需要透過的 STUN and TURN Server
        private static string URL_TURN_LIST = UI.Login.LoginView.DOMAIN + "/api/call/turn_list";

        // v4: 發送 VOIP 推播給對方
        private static string URL_INVITE_CALL = UI.Login.LoginView.DOMAIN + "/api/call/invite";

        // v4: 來電查詢
        private static string URL_INCOMING_CALL = UI.Login.LoginView.DOMAIN + "/api/call/incoming_call_query";

        // v4: 接受來電
        private static string URL_ACCEPT = UI.Login.LoginView.DOMAIN + "/api/call/accept";

        // v4: 上傳候選人資訊，參閱資訊 https://zh.wikipedia.org/wiki/WebRTC#RTCP
        private static string URL_UPLOAD_CANDIDATE = UI.Login.LoginView.DOMAIN + "/api/call/upload_candidate";

        // v4: 使用 webSocket 交換信令或媒體訊息
        private static string URL_SIGNALING_CONNECTION = UI.Login.LoginView.DOMAIN + "/api/call/ws/audioCall";

        // v4: 掛斷或取消已發起通話
        private static string URL_HANGUP_V4 = UI.Login.LoginView.DOMAIN + "/api/call/hangup";

        // v4: 語音會議 : JOIN GROUP CALL
        private static string URL_GROUP_CALL_JOIN = UI.Login.LoginView.DOMAIN + "/api/call/ws/groupCallJoin";

        // v4: 語音會議 : LEAVE GROUP CALL
        private static string URL_GROUP_CALL_LEAVE = UI.Login.LoginView.DOMAIN + "/api/call/ws/groupCallLeave";
        #endregion

        // v4: 刷新訂閱聊天室的 session token
        private static string URL_REFRESH_SUB_TOKEN = UI.Login.LoginView.DOMAIN + "/api/rooms/refresh_sub_token";


        // v4: 設置訊息存留時間
        private static string URL_SET_MESSAGE_TTL = UI.Login.LoginView.DOMAIN + "/api/accounts/message_survival";
        // v4: 取得訊息變化列表
        private static string URL_GET_MESSAGE_STATE_V4 = UI.Login.LoginView.DOMAIN + "/api/messages/get_state_v4";

        // v4: 取得訊息
        private static string URL_GET_MESSAGE_V4 = UI.Login.LoginView.DOMAIN + "/api/messages/get_message_v4";

        // v4: 取得公鑰 By 驗證身分
        private static string URL_GET_PUBLIC_KEY_V4 = UI.Login.LoginView.DOMAIN + "/api/accounts/get_public_key_v4";

        // v4: 上傳公鑰
        private static string URL_SET_PUBLIC_KEY_V4 = UI.Login.LoginView.DOMAIN + "/api/accounts/set_public_key_v4";

        // v4: 取得針對特定對象透過 public key 保護過的 private key
        private static string URL_GET_ENCAPED_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/get_encaped_key";

        // v4: 設為能取得特定對象的 private key commit
        private static string URL_SET_ENCAPED_KEY = UI.Login.LoginView.DOMAIN + "/api/accounts/set_encaped_key";

        // v4: 在一個聊天室裡面再額外製造出一個聊天室，帳號你必須已經在聊天室裡面
        private static string URL_CREATE_SUB_CHATROOM = UI.Login.LoginView.DOMAIN + "/api/rooms/create_sub_room";

        // v4: 解散次聊天室
        private static string URL_POST_SUB_CHATROOM_DISBAND = UI.Login.LoginView.DOMAIN + "/api/rooms/disband_sub_room";

        // v4: 踢除次聊天室內成員
        private static string URL_POST_SUB_CHATROOM_KICK = UI.Login.LoginView.DOMAIN + "/api/rooms/kick_sub_room";

        // v4: 退出次聊天室
        private static string URL_POST_SUB_CHATROOM_LEAVE = UI.Login.LoginView.DOMAIN + "/api/rooms/sub_room_leave";

        // v4: 邀請成員加入次聊天室
        private static string URL_POST_SUB_CHATROOM_INVITE = UI.Login.LoginView.DOMAIN + "/api/rooms/invite_sub_room";

        // v4: 加入次聊天室
        private static string URL_POST_SUB_CHATROOM_JOIN = UI.Login.LoginView.DOMAIN + "/api/rooms/join_sub_room";

        // v4: 刷新次聊天室的 qrcode，生成新的 qrcodeID
        private static string URL_POST_REFRESH_SUB_CHATROOM_QRCODE = UI.Login.LoginView.DOMAIN + "/api/rooms/refresh_sub_room_qrcode";

        // v4: 取得個人貼圖
        private static string URL_GET_PERSONAL_STICKER = UI.Login.LoginView.DOMAIN + "/api/sticker/v2/get_sticker_contact_keeps";

        // v4: 好友的 qrcode signature (根據 zbar 的格式，長得像好友 QRCode 的文字時, 要呼叫此 API 取得真正要進行解析 QRCode 文字後續處理的資訊)
        private static string URL_GET_QRCODE_FRIEND = UI.Login.LoginView.DOMAIN + "/api/qr_code/contact_info_by_qrcode_v2";

        // v4: 解碼好友 QRCode
        private static string URL_POST_QRCODE_FRIEND = UI.Login.LoginView.DOMAIN + "/api/qr_code/qr_code_action";
        #endregion

        /// <summary>
        /// Static and initially null. Any shared AccountManager is only available after something
        /// assigns this field.
        /// </summary>
        private static AccountManager instance = null;
        /// <summary>
        /// It is readonly, so the reference never changes, and private, so only this class can lock
        /// on it. That keeps locking on it from clashing with outside code that locks on other
        /// objects.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// Static, shared by all callers, and starting at 1. A plain ++ on it is not atomic, so
        /// concurrent updates need lockObj or Interlocked. In the default unchecked context it
        /// wraps to int.MinValue after int.MaxValue.
        /// </summary>
        private static int currentID = 1;
    }
}
