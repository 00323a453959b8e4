/*
 * Static helpers that build the JSON payload strings for outgoing chat content: plain, quoted and
 * mentioned text, pins, stickers, GIFs, contact cards, postbacks, forwards, images, albums, video,
 * voice, files and feedback. They also build the outer message box that wraps an already encoded
 * payload with sender, receiver, timing and hash fields. Each builder fills a System.Text.Json
 * JsonObject from its arguments, adds optional fields only when their inputs are non-empty or
 * positive, and serializes the object, mostly through ToRelaxedJson. Several builders read the
 * local account, the nickname setting or a contact through DataManager.GetInstance() to fill
 * display names, and AddForwardDisplayName is the shared step for forwarded content. The text
 * builders first try to parse their input, so content that is already a JSON object with a message
 * field is passed through or extended rather than wrapped again.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using static LorraRex.Mqtt.MqttMessage;

namespace LorraRex.Mqtt
{
    public class MqttMessage
    {
        /// <summary>
        /// Codes for remote control events. Every member has an explicit value, so the numbers have
        /// gaps (for example nothing between 17 and 31) and adding a member never renumbers the
        /// others. The -1 member is spelled UNKOWN, and any code that parses these names as text
        /// must use that spelling.
        /// </summary>
        public enum RemoteControlType
        {
            UNKOWN = -1,
            DEBUG = 0,
            NORMAL = 1,
            LOCK = 2,
            COMPETENCE_CHANGE = 3,
            NICKNAME_CHANGE = 4,
            CONTACT_CHANGE = 5,
            CONTACT_CONFIRM = 6,
            PHOTO_CHANGE = 7,
            DISPLAYNAME_CHANGE = 8,
            CHATROOM_CREATE = 10,
            CHATROOM_INVITE = 11,
            CHATROOM_KICK = 12,
            CHATROOM_CHANGE_TITLE = 13,
            CHATROOM_SAVE_PRIVATE_KEY = 14,
            CHATROOM_GET_PRIVATE_KEY = 15,
            CHATROOM_ASK_PRIVATE_KEY = 16,
            CHATROOM_DECLINE = 17,
            CONTACT_INVITE = 31,
            CONTACT_SUBMIT = 32,
            CONTACT_REJECT = 33,
            CONTACT_DELETE = 34,
            BOOKMARK_CHANGE = 40,
            MESSAGE_PARSE_ERROR = 43,
            CHANGE_EMAIL = 44,
            CHANGE_PASSWORD = 45,
            CHANGE_CHATROOM_STATUS = 46,
            CHANGE_CHATROOM_PRIVATE_MESSAGE = 47,
            CHANGE_PHONE = 48,
            CHATROOM_FOCUS_CHANGE = 49,
            GROUP_INVITE_ACCEPT = 51,
            NEW_FRIEND = 80,
            CHANGE_FRIEND_REMARK = 81,
            ANONYMOUS_ROOM_CREATE = 90,
            ANONYMOUS_ROOM_JOIN = 91,
            ANONYMOUS_ROOM_KICK = 92,
            ANONYMOUS_ROOM_LEAVE = 93,
            READED_CHANGE = 101,
            ACCOUNT_LOGOUT = 106,
            DEVICE_LOGOUT = 107,
            DEVICE_CLEAN_DATA = 108,
            DEVICE_PERMISSION_CHANGE = 109,
            REMOVE_MESSAGE = 120,
            REMOVE_CHATROOM = 121,
            CUSTOM_STICKER_FAVORITE = 131,
            MISS_CALL = 200,
            NON_FRIEND_MISS_CALL = 201,
            TYPE_CARD_ARCHIVE = 400,
            TYPE_DELETE_KANBAN_VIEWER = 401,
            TYPE_BROAD_TITLE = 402,
            TYPE_CREATE_REPLY = 403,
            TYPE_CARD_UNARCHIVE = 404,
            TYPE_TAG_CHANGE = 405,
            TYPE_KANBAN_UPDATE = 406,
            TYPE_BOARD_POSITION_CHANGE = 407,
            TYPE_SET_ALL_CARD_ARCHIEVE = 408,
            TYPE_SET_CHECKLIST_ITEM = 409,
            TYPE_DELETE_BOARD = 410,
            TYPE_DELETE_CARD = 411,
            TYPE_DELETE_CARD_REPLY = 412,
            TYPE_DELETE_CARD_FILE = 413,
            TYPE_DELETE_TAG = 414,
            TYPE_CARD_TAG_CHANGE = 415,
            TYPE_DELETE_CARD_CHECKLIST_ITEM = 416,
            TYPE_ADD_CARD_FILE = 417,
            TYPE_CREATE_CARD_TAG = 418,
            TYPE_CREATE_TAG = 419,
            TYPE_SORT_BOARD = 420,
            TYPE_CREATE_CHECKLIST_ITEM = 421,
            TYPE_CREATE_BOARD = 422,
            TYPE_ADD_KANBAN_VIEWER = 423,
            TYPE_SET_CARD = 424,
            TYPE_CREATE_CARD = 425,
            TYPE_COPY_CARD = 426,
            TYPE_SET_CARD_POSITION = 427,
            TYPE_SET_CARD_DELEGATE = 428,
            TYPE_MULTI_CARDS_UNARCHIVE = 429,
            RESET_ID = 999,
            TYPE_PERSONAL_STICKER = 1012
        }

        /// <summary>
        /// A separate enum type that reuses the DEBUG, NORMAL and LOCK numbers of
        /// RemoteControlType. Moving a value between the two types needs an explicit cast through
        /// int.
        /// </summary>
        public enum PersonalAnnounceType
        {
            UNKOWN = -1,
            DEBUG = 0,
            NORMAL = 1,
            LOCK = 2,
            ENCRYPTED = 5
        }

        /// <summary>
        /// Some members repeat RemoteControlType numbers for the same names (11 to 17, 90 to 93),
        /// but others do not. GROUP_INVITE_ACCEPT is 37 here and 51 in RemoteControlType, so a
        /// value must not be cast between the two enums on the assumption that same-named members
        /// share a number.
        /// </summary>
        public enum AnnounceType
        {
            CHATROOM_INVITE = 11,
            CHATROOM_KICK = 12,
            CHATROOM_CHANGE_TITLE = 13,
            CHATROOM_SAVE_PRIVATE_KEY = 14,
            CHATROOM_GET_PRIVATE_KEY = 15,
            CHATROOM_ASK_PRIVATE_KEY = 16,
            CHATROOM_DECLINE = 17,
            CHATROOM_CHANGE_PHOTO = 18,
            CHATROOM_CHANGE_KEY_START = 19,
            CHATROOM_CHANGE_KEY_END_SUCCESS = 20,
            CHATROOM_CHANGE_KEY_END_FAIL = 21,
            CHATROOM_SUSPEND = 23,
            CHATROOM_UNSUSPEND = 24,
            CHATROOM_SET_ADMIN = 26,
            CHATROOM_CANCEL_ADMIN = 27,
            CHATROOM_QRCODE_STATE_CHANGED = 28,
            CHATROOM_SURVIVALTIME_CHANGED = 29,
            GROUP_INVITE_ACCEPT = 37,
            CHATROOM_BAN_CHANGE = 54,
            GROUP_SWITCH_CHAT_OPEN = 55,
            GROUP_SWITCH_CHAT_CLOSE = 56,
            CHATROOM_DISBAND_CHANGE = 57,
            CHATROOM_DISBAND_WARNING = 58,
            CHATROOM_KEY_UPLOADED = 59,
            CHATROOM_INVITE_BY_QRCODE = 70,
            ANONYMOUS_ROOM_CREATE = 90,
            ANONYMOUS_ROOM_JOIN = 91,
            ANONYMOUS_ROOM_KICK = 92,
            ANONYMOUS_ROOM_LEAVE = 93,
            ANONYMOUS_ROOM_SET_TITLE = 94,
            ANONYMOUS_ROOM_SET_INTRODUCTION = 95,
            ANONYMOUS_ROOM_CHANGE_PHOTO = 96,
            ANONYMOUS_USER_SETTING = 97,
            DELETE_KANBAN_VIEWER = 401,
            ADD_KANBAN_VIEWER = 423,
            CHATROOM_READ_DELETE_CHANGE = 500,
            SUB_GROUP_DISBAND = 600
        }

        /// <summary>
        /// Message type codes. Declaration order carries no meaning (FILE = 8 is listed before GIF
        /// = 7); only the explicit numbers matter.
        /// </summary>
        public enum MessageType
        {
            MSG = 0,
            ACK = 1,
            DECODE_FAIL = 2,
            READ = 3,
            IMAGE = 4,
            VOICE = 5,
            VIDEO = 6,
            FILE = 8,
            GIF = 7,
            CONTACT = 9,
            READ_TIME = 11,
            BURN_READ_TIME = 12,
            PIN = 30,
            STICKER = 33,
            CONTACT_INFO = 34,
            CALL_RECORD = 35,
            BOT_MSG = 60,
            BOT_IMAGE = 61,
            BOT_DELETE = 63,
            DELETE = 70,
            EDIT = 71,
            SYNC_DELETE_MESSAGES = 72,
            SYNC_DELETE_CHATROOM = 73,
            SYNC_DRAFT = 74,
            SYNC_DELETED_MULTI_CHATROOM = 75,
            NO_KEY = 80,
            NO_MSG = 81,
            SAVE_KEY = 90,
            GET_KEY = 91,
            ASK_KEY = 92,
            JOIN_GROUP = 100,
            GROUP_CALL = 130,
            KEY_ANNOUNCEMENT = 190,
            FEEDBACK_MSG = 200,
            REMINDER_MSG = 400,
            REMINDER_DUE_DATE = 401,
            REMINDER_ME_MSG = 402,
            GROUP_ANNOUNCE = 412,
            SCHEDULE_MSG = 600,
            SCHEDULE_IMAGE = 604,
            SCHEDULE_VOICE = 605,
            SCHEDULE_VIDEO = 606,
            SCHEDULE_FILE = 608,
            NEW_POST = 700,
            SHARE_POST = 701,
            NEW_COMMENT = 702,
            LIKE_POST = 703,
            CREATE_POST = 704,
            POST_MENTION = 705,
            REPLY_USERPOST = 706,
            CONTACT_CREATE_POST = 707,
            REPLY_POST_REPLY = 708,
            CREATE_NOTE = 710,
            ADD_ALBUM_PHOTO = 711,
            DELETE_ALBUM_PHOTO = 712,
            DELETE_ALBUM = 713,
            CHANGE_ALBUM_NAME = 714,
            CHANGE_ALBUM_COVER = 715,
            TRANSFER_POINT = 800,
            PAY_TRANSACTION = 810,
            KANBAN_NEW_CARD = 900,
            KANBAN_MOVE_BOARD = 901,
            KANBAN_NEW_COMMENT = 902,
            KANBAN_EXPIRE_SOON = 903,
            KANBAN_EXPIRED = 904,
            KANBAN_DELEGATE = 905,
            KANBAN_SHARE_CARD = 906,
            KANBAN_MOVE_ALL_CARDS = 907,
            KANBAN_SHARE = 908,
            KANBAN_EDIT_EXPIRE_DATE = 909,
            SEND_LOG = 1000,
            NEW_INBOX = 1001,
            NEW_MAIL = 1002,
            NEW_ANNOUNCE = 1003,
            /// <summary>
            /// From here on, several members are aliases that reuse an earlier value. For example,
            /// TEXT equals MSG (0), CARD equals CONTACT_INFO (34) and MAP equals LOCATION (40). A
            /// switch cannot list both names of one value, and Enum.ToString on a shared value may
            /// return either name.
            /// </summary>
            TEXT = MSG,
            GIFIMAGE = GIF,
            CARD = CONTACT_INFO,
            EMOTICON = STICKER,
            INVITE = JOIN_GROUP,
            NOTICE = GROUP_ANNOUNCE,
            MESSAGE_DELETE = DELETE,
            ALBUM = 10,
            LOCATION = 40,
            MAP = LOCATION,
            QUOTE = 41,
            KEY = 42,
            KICK = 43,
            WRAP = 44,
            EXTERNAL = 45,
            ATTENDANCE = 46,
            APPROVE = 47,
            AI = 48,
            VOICE_CALL_REQ = 50,
            VIDEO_CALL_REQ = 51,
            COUNT_DOWN_TIME = 52,
            UPLOAD_BURN_AFTER_READING_IMAGE = 57,
            UPLOAD_BURN_AFTER_READING_VOICE = 58,
            UPLOAD_BURN_AFTER_READING_VIDEO = 59,
            /// <summary>
            /// The unknown marker here is -88, not the -1 that the other enums in this class use
            /// for UNKOWN.
            /// </summary>
            UNKOWN = -88
        }

        /// <summary>
        /// The box builders below take hash_type as a plain int, so nothing in this class checks a
        /// value against this enum before it is written.
        /// </summary>
        public enum HashType
        {
            UNKOWN = -1,
            RSA = 0,
            NONE = 1,
            AES = 2,
            OTR = 3,
            DECODE_FAIL = 4,
            BOT_AES = 5,
            GROUP_AES = 6,
            BASE64 = 7,
            SENDER_AES = 8,
            GROUP_ENCRYPT = 9,
            TALLERA_PQ = 10,
        }

        /// <summary>
        /// These codes start at 101, so they cannot collide with the small MessageType numbers if
        /// both are stored in one int field.
        /// </summary>
        public enum AnnounceMsgType
        {
            TEXT = 101,
            IMAGE = 102,
            UNKOWN = 103,
            LOADING = 104,
            FILE = 105
        }

        public enum MqttMessageStatus
        {
            STATUS_SUCCESS = 1,
            STATUS_CHATROOM_GETCHATROOM_ERR = 301,
            STATUS_CHATROOM_JOINCHATROOM_ERR = 302
        }

        public enum RoomType
        {
            Normal = 0
        }

        public enum MsgType
        {
            Text = 0,
            SystemText = 300
        }

        public enum MessageStatusType
        {
            SENDING = 1,
            SENT = 11,
            SENT_FAIL = 404
        }

        public enum FileStatus
        {
            Download = 0,
            Uploaded = 11
        }

        public enum GroupMessageStatus
        {
            Send = 11
        }

        // a new message is saved not read yet (its read_count)
        public const int IS_NEW_YES = (int)MessageReadStatus.UNREAD;
        /// <summary>
        /// A plain integer constant; nothing in this class reads it.
        /// </summary>
        public const int CURRENT_VERSION = 2;
        public const string RECALL_DELETE_KEY = "recall_delete";
        public const string DOWNLOAD_TEMP_THUMB_TAG = "download_temp_thumb";

        // keys of a received message box
        public const string KEY_MESSAGE_ID = "msg_id";
        /// <summary>
        /// These aliases are const, so they resolve at compile time to the same strings as the
        /// MessageKeyConstant members. A key changed there changes here too, but other assemblies
        /// keep the old string until they are recompiled.
        /// </summary>
        public const string KEY_DATA = MessageKeyConstant.HASH_CONTENT;
        public const string KEY_HASH_TYPE = MessageKeyConstant.HASH_TYPE;
        public const string KEY_HASH_ID = MessageKeyConstant.HASH_ID;
        public const string KEY_SERVER_TIMESTAMP = "server_time";
        public const string KEY_CLIENT_TIMESTAMP = MessageKeyConstant.SEND_TIME;
        public const string KEY_READ_TIME_TO_DELETE = MessageKeyConstant.READ_TO_DELETE_MILLISEC;
        public const string KEY_IV = MessageKeyConstant.HASH_CONTENT_KEY;
        public const string KEY_PUBLIC_KEY = "public_key";
        public const string KEY_SEND_TYPE = "send_type";
        public const string KEY_BURN_READ_TIME = "burn_read_time";
        public const string KEY_PQ_DISCARD_KEY_IDX = "pq_discard_key_idx";
        public const string KEY_ATTACH_NAME = "attach_name";
        public const string KEY_ATTACH_FILENAME = "attach_filename";

        // keys of a delete message
        public const string PROP_MSG_TYPE = MessageKeyConstant.TYPE;
        /// <summary>
        /// PROP_ID equals KEY_MESSAGE_ID and PROP_HASH_ID equals KEY_HASH_ID, so delete messages
        /// and message boxes use identical key strings for these fields.
        /// </summary>
        public const string PROP_ID = KEY_MESSAGE_ID;
        public const string PROP_TID = "tid";
        public const string PROP_HASH_ID = MessageKeyConstant.HASH_ID;
        public const string PROP_DATA_ID = "data_id";
        public const string PROP_FROM_DEVICE = MessageKeyConstant.FROM;
        public const string PROP_FROM_UUID = MessageKeyConstant.USER_CODE;
        public const string PROP_FROM_USER_NICK_NAME = MessageKeyConstant.DISPLAY_NAME;
        public const string PROP_TO_USER_NAME = MessageKeyConstant.RECEIVER;
        public const string PROP_SERVER_TIME = MessageKeyConstant.TIME;
        public const string PROP_MSGS = "del_ids";
        public const string PROP_RES_CODE = "code";
        public const string PROP_VERSION = "version";
        public const string PROP_CREATE_DATE = MessageKeyConstant.KEY_CREATE_DATE;
        public const string PROP_KEY_DELETE = "key_delete";

        /// <summary>
        /// Produces a pin payload that carries the message plus its global id. When checkContent is
        /// true and the input already parses as a JSON object with a message field, the id is added
        /// to that object. Otherwise the whole input string becomes the message value.
        /// </summary>
        public static string CreatePinJsonMessage(string messageToSend, long globalId, bool checkContent = true)
        {
            // check content has json format
            if (checkContent)
            {
                // Every failure here falls through to the wrapping path below. This covers input
                // that is not JSON (the parser throws), JSON that is not an object (the cast
                // yields null and the indexer throws), and an object that already has a global id
                // (Add throws on a duplicate key).
                try
                {
                    var root = JsonNode.Parse(messageToSend) as JsonObject;
                    if (root[MessageKeyConstant.MESSAGE] != null)
                    {
                        // The existing object keeps all its other fields. Only the global id is
                        // appended before re-serializing.
                        root.Add(MessageKeyConstant.GLOBAL_ID, globalId);
                        return root.ToRelaxedJson();
                    }
                }
                catch (Exception)
                { }
            }

            // For example, input "hello" with globalId 42 fails to parse and becomes an object
            // whose message is "hello" and whose global id is 42.
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.MESSAGE, messageToSend },
                { MessageKeyConstant.GLOBAL_ID, globalId }
            };

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Builds a sticker payload and, when a quote title is given, a nested quote object. Unlike
        /// CreateJsonMessage, this method resolves the quoted account's display name.
        /// </summary>
        public static string CreateJsonSticker(string productId, string stickerId, string name, string quoteTitle = "", string quoteContent = "",
            long quoteGlobalId = -1)
        {
            // int.Parse throws on an empty or non-numeric productId, and nothing here catches it,
            // so the caller must pass a numeric product id.
            JsonObject obj = new JsonObject()
            {
                { MessageKeyConstant.STICKER_PRODUCT_ID, int.Parse(productId) },
                { MessageKeyConstant.STICKER_ID, stickerId },
                { MessageKeyConstant.STICKER_NAME, name }
            };

            // Only the exact empty string skips the quote. Any other title, including whitespace,
            // produces a quote object.
            if (quoteTitle != "")
            {
                var quoteAccount = quoteTitle;
                // The display name is resolved in order: the local account maps to the Nickname
                // setting, a known contact maps to its DisplayName, and otherwise the raw title is
                // kept.
                if (quoteTitle.Equals(DataManager.GetInstance().GetAccount()))
                {
                    quoteAccount = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                }
                else
                {
                    var c = DataManager.GetInstance().GetContact(quoteTitle);
                    if (c != null)
                        quoteAccount = c.DisplayName;
                }

                // The quote account keeps the raw title while the display name holds the resolved
                // name. The default quoteGlobalId of -1 is written as given.
                JsonObject quoteObj = new JsonObject
                {
                    { MessageKeyConstant.QUOTE_ACCOUNT, quoteTitle },
                    { MessageKeyConstant.QUOTE_DISPLAY_NAME, quoteAccount },
                    { MessageKeyConstant.QUOTE_CONTENT, quoteContent },
                    { MessageKeyConstant.QUOTE_GLOBAL_ID, quoteGlobalId }
                };

                obj.Add(MessageKeyConstant.QUOTE, quoteObj);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Builds a Giphy payload with width and height stored as JSON numbers.
        /// CreateLocalGifMessage stores its sizes as strings under different keys.
        /// </summary>
        public static string CreateJsonGiphy(string gifKey, string gifUrl, double gifWidth, double gifHeight)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.GIPHY_KEY, gifKey },
                { MessageKeyConstant.GIPHY_URL, gifUrl },
                {MessageKeyConstant.GIPHY_WIDTH, gifWidth },
                {MessageKeyConstant.GIPHY_HEIGHT, gifHeight }
            };

            // Unlike most builders here, this uses JsonSerializer.Serialize with default options
            // rather than ToRelaxedJson, so its character escaping can differ from the other
            // payloads.
            return JsonSerializer.Serialize(obj);
        }

        /// <summary>
        /// Builds a contact card for an account name. If DataManager has no contact for it, the
        /// card falls back to the name itself as display name, user id 0 and an empty photo key.
        /// </summary>
        public static string CreateJsonContact(string name)
        {
            Contact contact = DataManager.GetInstance().GetContact(name);
            string displayName = contact == null ? name : contact.DisplayName;
            long userId = contact == null ? 0 : contact.UserId;
            string photoKey = contact == null ? "" : contact.PhotoKey;

            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.CONTACT_ACCOUNT, name},
                { MessageKeyConstant.CONTACT_DISPLAY_NAME, displayName},
                { MessageKeyConstant.CONTACT_USERID, userId },
                { MessageKeyConstant.CONTACT_PHOTO_KEY, photoKey}
            };

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// A payload holding only the call type integer, serialized with default System.Text.Json
        /// options like CreateJsonGiphy.
        /// </summary>
        public static string CreateJsonGroupCall(int callType)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.GROUP_CALL_TYPE, callType}
            };

            return JsonSerializer.Serialize(obj);
        }

        /// <summary>
        /// Wraps the text with an attachment object whose single action field holds the postback
        /// string.
        /// </summary>
        public static string CreatePostbackJsonMessage(string messageToSend, string postback)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.MESSAGE, messageToSend},
                { MessageKeyConstant.ATTACHMENT, new JsonObject
                    {
                        { MessageKeyConstant.ACTION, postback }
                    }
                }
            };

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Text builder that adds a mention list, an HTML format flag, a quote and a custom font
        /// size. Each optional part is added only when its input asks for it.
        /// </summary>
        public static string CreateJsonMessageWithMention(string messageToSend, JsonArray mentionArray, string quoteTitle = "", string quoteContent = "",
            long quoteGlobalId = -1, bool checkContent = true, int customFontSize = 0, bool isHtml = false)
        {
            // check content has json format
            if (checkContent)
            {
                try
                {
                    var root = JsonNode.Parse(messageToSend) as JsonObject;
                    if (root[MessageKeyConstant.MESSAGE] != null)
                    {
                        // Input that is already a message object is returned unchanged. In that
                        // case mentionArray, the quote, isHtml and customFontSize are all ignored.
                        return messageToSend;
                    }
                }
                catch (Exception)
                { }
            }

            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.MESSAGE, messageToSend }
            };

            // An empty array adds no mention field. mentionArray itself must not be null, because
            // Count is read directly.
            if(mentionArray.Count > 0)
            {
                // A JsonNode can have only one parent, so the array is cloned. Adding the caller's
                // own array would throw if it already belongs to another object, and the clone
                // leaves the caller's array reusable.
                obj.Add(MessageKeyConstant.MENTION, mentionArray.DeepClone());
            }

            if (isHtml)
            {
                obj.Add(MessageKeyConstant.FORMAT, MessageKeyConstant.FORMAT_HTML);
            }

            if (quoteTitle != "")
            {
                // The display name is set to the raw title with no contact lookup.
                // CreateJsonSticker resolves it instead.
                JsonObject quoteObj = new JsonObject
                {
                    { MessageKeyConstant.QUOTE_ACCOUNT, quoteTitle },
                    { MessageKeyConstant.QUOTE_DISPLAY_NAME, quoteTitle },
                    { MessageKeyConstant.QUOTE_CONTENT, quoteContent },
                    { MessageKeyConstant.QUOTE_GLOBAL_ID, quoteGlobalId }
                };

                obj.Add(MessageKeyConstant.QUOTE, quoteObj);
            }

            // A size of 14 and any non-positive size leave out the size field. For example, 18
            // adds a font size of 18 and also marks the message as HTML.
            if (customFontSize > 0 && customFontSize != 14)
            {
                obj.Add(MessageKeyConstant.MESSAGE_FONT_SIZE, customFontSize);
                obj.Add(MessageKeyConstant.FORMAT, MessageKeyConstant.FORMAT_HTML);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Same flow as CreateJsonMessageWithMention, without the mention list. Already-formed
        /// message JSON is returned unchanged when checkContent is true.
        /// </summary>
        public static string CreateJsonMessage(string messageToSend, string quoteTitle = "", string quoteContent = "",
            long quoteGlobalId = -1, bool checkContent = true, int customFontSize = 0, bool isHtml = false)
        {
            // check content has json format
            if (checkContent)
            {
                try
                {
                    var root = JsonNode.Parse(messageToSend) as JsonObject;
                    if (root[MessageKeyConstant.MESSAGE] != null)
                    {
                        return messageToSend;
                    }
                }
                catch (Exception)
                { }
            }

            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.MESSAGE, messageToSend }
            };

            if(isHtml)
            {
                obj.Add(MessageKeyConstant.FORMAT, MessageKeyConstant.FORMAT_HTML);
            }

            if (quoteTitle != "")
            {
                JsonObject quoteObj = new JsonObject
                {
                    { MessageKeyConstant.QUOTE_ACCOUNT, quoteTitle },
                    { MessageKeyConstant.QUOTE_DISPLAY_NAME, quoteTitle },
                    { MessageKeyConstant.QUOTE_CONTENT, quoteContent },
                    { MessageKeyConstant.QUOTE_GLOBAL_ID, quoteGlobalId }
                };

                obj.Add(MessageKeyConstant.QUOTE, quoteObj);
            }

            if (customFontSize > 0 && customFontSize != 14)
            {
                obj.Add(MessageKeyConstant.MESSAGE_FONT_SIZE, customFontSize);
                obj.Add(MessageKeyConstant.FORMAT, MessageKeyConstant.FORMAT_HTML);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Re-wraps content for forwarding. The inner text is extracted from an existing message
        /// object, and the HTML format flag is carried over only when it was set. forwardFrom is
        /// recorded together with a display name looked up by AddForwardDisplayName.
        /// </summary>
        public static string CreateJsonForwardMessage(string messageToSend, string forwardFrom)
        {
            string format = "";

            // check content has json format
            try
            {
                // If the input is not a JSON object, the catch leaves messageToSend as the
                // original string and format empty. An object without a message field keeps its
                // full JSON text as the message.
                var root = JsonNode.Parse(messageToSend) as JsonObject;
                if (root[MessageKeyConstant.MESSAGE] != null)
                {
                    messageToSend = CommonUtil.GetStringFromJson(root, MessageKeyConstant.MESSAGE, "");
                }

                // Format values other than the HTML constant are dropped, so a forwarded non-HTML
                // message loses its format field.
                if (root[MessageKeyConstant.FORMAT] != null && root[MessageKeyConstant.FORMAT].ToString().Equals(MessageKeyConstant.FORMAT_HTML))
                {
                    format = root[MessageKeyConstant.FORMAT].ToString();
                }
            }
            catch (Exception)
            {

            }

            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.MESSAGE, messageToSend },
                { MessageKeyConstant.FORWARD_FROM, forwardFrom }
            };
            // format only acts as a flag. It is non-empty only when the HTML value was found, so
            // the HTML constant is written directly.
            if(format.Length > 0)
            {
                obj.Add(MessageKeyConstant.FORMAT, MessageKeyConstant.FORMAT_HTML);
            }

            // An empty display name is passed on purpose, so AddForwardDisplayName always looks
            // the name up from the account or contacts.
            AddForwardDisplayName(forwardFrom, "", obj);

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Builds the outer envelope for a one-to-one message around an already encoded
        /// hash_content. It adds the local UUID setting as the user code and DataManager's default
        /// key create date, both read at the time of the call.
        /// </summary>
        public static string CreateMessageBox(string account, string display_name, long id, long time,
            int type, int hash_type, string hash_content, string hashContentKey, long hash_id, int from, string receiver, long send_time,
            long readToDeleteMillisecond, int duplicateCheckMode)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.ACCOUNT, account },
                { MessageKeyConstant.DISPLAY_NAME, display_name },
                { MessageKeyConstant.ID, id },
                { MessageKeyConstant.TIME, time },
                { MessageKeyConstant.TYPE, type },
                { MessageKeyConstant.HASH_TYPE, hash_type },
                { MessageKeyConstant.HASH_CONTENT, hash_content },
                { MessageKeyConstant.HASH_CONTENT_KEY, hashContentKey },
                { MessageKeyConstant.HASH_ID, hash_id },
                { MessageKeyConstant.FROM, from },
                { MessageKeyConstant.RECEIVER, receiver },
                { MessageKeyConstant.SEND_TIME, send_time },
                { MessageKeyConstant.USER_CODE, DataManager.GetInstance().GetSetting(SettingKeys.UUID) },
                { MessageKeyConstant.READ_TO_DELETE_MILLISEC, readToDeleteMillisecond },
                { MessageKeyConstant.DUPLICATE_CHECK_MODE, duplicateCheckMode },
                { MessageKeyConstant.KEY_CREATE_DATE, DataManager.GetInstance().GetDefaultKeyCreateDate() }
            };

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Writes the same set of keys as CreateMessageBox, but the parameters are in a different
        /// order (receiver comes early, and hash_id comes before hash_content). Positional callers
        /// must follow this signature rather than the one-to-one version.
        /// </summary>
        public static string CreateGroupMessageBox(string account, string display_name, long id, long time, int type, string receiver,
            int hash_type, long hash_id, string hash_content, string hash_content_key, int from, long send_time,
            long readToDeleteMillisecond, int duplicateCheckMode)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.ACCOUNT, account },
                { MessageKeyConstant.DISPLAY_NAME, display_name },
                { MessageKeyConstant.ID, id },
                { MessageKeyConstant.TIME, time },
                { MessageKeyConstant.TYPE, type },
                { MessageKeyConstant.RECEIVER, receiver },
                { MessageKeyConstant.HASH_TYPE, hash_type },
                { MessageKeyConstant.HASH_ID, hash_id },
                { MessageKeyConstant.HASH_CONTENT, hash_content },
                { MessageKeyConstant.HASH_CONTENT_KEY, hash_content_key },
                { MessageKeyConstant.FROM, from },
                { MessageKeyConstant.SEND_TIME, send_time },
                { MessageKeyConstant.USER_CODE, DataManager.GetInstance().GetSetting(SettingKeys.UUID) },
                { MessageKeyConstant.READ_TO_DELETE_MILLISEC, readToDeleteMillisecond },
                { MessageKeyConstant.DUPLICATE_CHECK_MODE, duplicateCheckMode },
                { MessageKeyConstant.KEY_CREATE_DATE, DataManager.GetInstance().GetDefaultKeyCreateDate() }
            };

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Returns the JsonObject itself rather than a string, so CreateLocalAlbumMessage can add
        /// it to an array. The zip password is stored under the video zip-password key here too.
        /// </summary>
        public static JsonObject CreateImageJson(string zipPassword, string thumbKey, string thumbPath, string imageKey, string imagePath
            , string gifKey, string gifPath)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.IMAGE_THUMB_KEY, thumbKey },
                { MessageKeyConstant.IMAGE_THUMB_PATH, thumbPath },
                { MessageKeyConstant.IMAGE_KEY, imageKey },
                { MessageKeyConstant.IMAGE_PATH, imagePath },
                {MessageKeyConstant.VIDEO_ZIP_PASSWORD, zipPassword}
            };

            // The GIF key and path are added together when either one is non-empty, so a GIF entry
            // always has both fields.
            if (gifKey.Length > 0 || gifPath.Length > 0)
            {
                obj.Add(MessageKeyConstant.GIF_KEY, gifKey);
                obj.Add(MessageKeyConstant.GIF_PATH, gifPath);
            }

            return obj;
        }

        /// <summary>
        /// Builds an album whose children come from CreateImageJson, one per tuple, and whose top
        /// level repeats the zip password. Forward fields are added only when forwardFrom is
        /// non-empty.
        /// </summary>
        public static string CreateLocalAlbumMessage(string zipPassword, List<Tuple<string, string, string>> albumFiles, string forwardFrom, string forwardDisplayName)
        {
            JsonArray child_list = new JsonArray();
            for (int i = 0; i < albumFiles.Count; i++)
            {
                // Each tuple supplies paths only: Item1 is the thumbnail path, Item2 the image
                // path and Item3 the GIF path. All keys are left empty, so a child gets GIF fields
                // only when Item3 is non-empty.
                child_list.Add(CreateImageJson(zipPassword, "", albumFiles[i].Item1, "", albumFiles[i].Item2, "", albumFiles[i].Item3));
            }

            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.ALBUM_CHILD_LIST, child_list},
                { MessageKeyConstant.VIDEO_ZIP_PASSWORD, zipPassword}
            };

            if (forwardFrom != null && forwardFrom != string.Empty)
            {
                obj.Add(MessageKeyConstant.FORWARD_FROM, forwardFrom);
                AddForwardDisplayName(forwardFrom, forwardDisplayName, obj);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Builds a local image payload from explicit parts. The expire value is always written,
        /// while the GIF, size, zip password, caption and forward fields are each optional.
        /// </summary>
        public static string CreateLocalImageMessage(string thumbKey, string thumbPath, string imageKey, string imagePath,
            string gifKey, string gifPath, string zipPassword, int expired, string msg, string forwardFrom, string forwardDisplayName
            , int imgWidth = 0, int imgHeight = 0)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.IMAGE_THUMB_KEY, thumbKey },
                { MessageKeyConstant.IMAGE_THUMB_PATH, thumbPath },
                { MessageKeyConstant.IMAGE_KEY, imageKey },
                { MessageKeyConstant.IMAGE_PATH, imagePath },
                { MessageKeyConstant.EXPIRE, expired }
            };

            if (gifKey.Length > 0 || gifPath.Length > 0)
            {
                obj.Add(MessageKeyConstant.GIF_KEY, gifKey);
                obj.Add(MessageKeyConstant.GIF_PATH, gifPath);
            }

            // Width and height are written only as a pair and only when both are positive. For
            // example, 640 by 0 writes neither.
            if (imgWidth > 0 && imgHeight > 0)
            {
                obj.Add(MessageKeyConstant.IMAGE_WIDTH, imgWidth);
                obj.Add(MessageKeyConstant.IMAGE_HEIGHT, imgHeight);
            }

            // A null zipPassword omits the field, but an empty string is still written.
            if (zipPassword != null)
            {
                obj.Add(MessageKeyConstant.VIDEO_ZIP_PASSWORD, zipPassword);
            }

            if (msg != null && msg != string.Empty)
            {
                obj.Add(MessageKeyConstant.MESSAGE, msg);
            }

            if (forwardFrom != null && forwardFrom != string.Empty)
            {
                obj.Add(MessageKeyConstant.FORWARD_FROM, forwardFrom);
                AddForwardDisplayName(forwardFrom, forwardDisplayName, obj);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Rebuilds an image payload from an existing message object. For the thumbnail and the
        /// full image it keeps the key when one exists and otherwise the path, and it resets expire
        /// to 0. Caption, forward data, font size, format, zip passwords and dimensions are copied
        /// across when present.
        /// </summary>
        public static string CreateLocalImageMessage(JsonObject messageObj)
        {
            string msg = messageObj[MessageKeyConstant.MESSAGE] != null ?
                CommonUtil.GetStringFromJson(messageObj, MessageKeyConstant.MESSAGE) : "";
            string forward_from = messageObj[MessageKeyConstant.FORWARD_FROM] != null ?
                CommonUtil.GetStringFromJson(messageObj, MessageKeyConstant.FORWARD_FROM) : "";
            string forward_display_name = messageObj[MessageKeyConstant.FORWARD_DISPLAY_NAME] != null ?
                CommonUtil.GetStringFromJson(messageObj, MessageKeyConstant.FORWARD_DISPLAY_NAME) : "";

            var thumbKey = messageObj[MessageKeyConstant.IMAGE_THUMB_KEY] == null ?
                    "" : messageObj[MessageKeyConstant.IMAGE_THUMB_KEY].ToString();
            var thumbPath = messageObj[MessageKeyConstant.IMAGE_THUMB_PATH] == null ?
                    "" : messageObj[MessageKeyConstant.IMAGE_THUMB_PATH].ToString();
            var imageKey = messageObj[MessageKeyConstant.IMAGE_KEY] == null ?
                                "" : messageObj[MessageKeyConstant.IMAGE_KEY].ToString();
            var imagePath = messageObj[MessageKeyConstant.IMAGE_PATH] == null ?
                                "" : messageObj[MessageKeyConstant.IMAGE_PATH].ToString();
            var zipPassword = messageObj[MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null ?
                                messageObj[MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString() : null;
            var gifKey = messageObj[MessageKeyConstant.GIF_KEY] != null ?
                                messageObj[MessageKeyConstant.GIF_KEY].ToString() : "";
            var imgWidth = CommonUtil.GetIntFromJson(messageObj, MessageKeyConstant.IMAGE_WIDTH, 0);
            var imgHeight = CommonUtil.GetIntFromJson(messageObj, MessageKeyConstant.IMAGE_HEIGHT, 0);

            JsonObject obj = new JsonObject();
            // When a key exists, the path field is then filled with an empty string. For example,
            // thumbnail key "k1" with path "/a.jpg" becomes key "k1" and path "", while an empty
            // key keeps "/a.jpg" and adds no key field.
            if (thumbKey != string.Empty)
                obj.Add(MessageKeyConstant.IMAGE_THUMB_KEY, thumbKey);
            else
                obj.Add(MessageKeyConstant.IMAGE_THUMB_PATH, thumbPath);
            obj[MessageKeyConstant.IMAGE_THUMB_PATH] ??= "";
            if (imageKey != string.Empty)
                obj.Add(MessageKeyConstant.IMAGE_KEY, imageKey);
            else
                obj.Add(MessageKeyConstant.IMAGE_PATH, imagePath);
            // As with the thumbnail, the image path field is always present, and it is empty
            // whenever an image key was kept.
            obj[MessageKeyConstant.IMAGE_PATH] ??= "";
            // Only the GIF key carries over. The GIF path is always blanked, and without a key no
            // GIF fields are written.
            if (gifKey != string.Empty)
            {
                obj.Add(MessageKeyConstant.GIF_KEY, gifKey);
                obj.Add(MessageKeyConstant.GIF_PATH, "");
            }
            if(imgWidth > 0 && imgHeight > 0)
            {
                obj.Add(MessageKeyConstant.IMAGE_WIDTH, imgWidth);
                obj.Add(MessageKeyConstant.IMAGE_HEIGHT, imgHeight);
            }
            if (zipPassword != null)
            {
                obj.Add(MessageKeyConstant.VIDEO_ZIP_PASSWORD, zipPassword);
            }
            // The rebuilt payload always has expire 0, whatever value the source held.
            obj.Add(MessageKeyConstant.EXPIRE, 0);
            if (msg != null && msg != string.Empty)
            {
                obj.Add(MessageKeyConstant.MESSAGE, msg);
            }
            if (forward_from != null && forward_from != string.Empty)
            {
                obj.Add(MessageKeyConstant.FORWARD_FROM, forward_from);
                AddForwardDisplayName(forward_from, forward_display_name, obj);
            }
            // The font size is copied only when it equals 1. Any other stored size is dropped.
            if (messageObj[MessageKeyConstant.MESSAGE_FONT_SIZE] != null && (int)messageObj[MessageKeyConstant.MESSAGE_FONT_SIZE] == 1)
            {
                obj.Add(MessageKeyConstant.MESSAGE_FONT_SIZE, 1);
            }
            if (messageObj[MessageKeyConstant.FORMAT] != null)
            {
                obj.Add(MessageKeyConstant.FORMAT, CommonUtil.GetJsonObjectFromJson(messageObj, MessageKeyConstant.FORMAT));
            }
            // This second password key is copied separately from the video zip-password key above,
            // so a source that has both keeps both.
            if (messageObj[MessageKeyConstant.ZIP_PASSWORD] != null)
            {
                obj.Add(MessageKeyConstant.ZIP_PASSWORD, messageObj[MessageKeyConstant.ZIP_PASSWORD].ToString());
            }
            // This catches a width that the pair check skipped. For example, width 300 with no
            // height copies width 300 alone.
            if (messageObj[MessageKeyConstant.IMAGE_WIDTH] != null && obj[MessageKeyConstant.IMAGE_WIDTH] == null)
            {
                obj.Add(MessageKeyConstant.IMAGE_WIDTH, (int)messageObj[MessageKeyConstant.IMAGE_WIDTH]);
            }
            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Builds a local video payload. Size, duration and expire are always written, while the
        /// zip password and forward fields are optional under the same null and empty rules as the
        /// image builder.
        /// </summary>
        public static string CreateLocalVideoMessage(string thumbKey, string thumbPath, string videoKey, string videoPath,
            long videoSize, long videoDuration, string zipPassword, int expired, string forwardFrom, string forwardDisplayName)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.VIDEO_THUMB_KEY, thumbKey },
                { MessageKeyConstant.VIDEO_THUMB_PATH, thumbPath },
                { MessageKeyConstant.VIDEO_KEY, videoKey },
                { MessageKeyConstant.VIDEO_PATH, videoPath },
                { MessageKeyConstant.VIDEO_SIZE, videoSize },
                {MessageKeyConstant.VIDEO_DURATION, videoDuration},
                { MessageKeyConstant.EXPIRE, expired }
            };

            if (zipPassword != null)
            {
                obj.Add(MessageKeyConstant.VIDEO_ZIP_PASSWORD, zipPassword);
            }

            if (forwardFrom != null && forwardFrom != string.Empty)
            {
                obj.Add(MessageKeyConstant.FORWARD_FROM, forwardFrom);
                AddForwardDisplayName(forwardFrom, forwardDisplayName, obj);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Builds a local file payload with both the original path and the stored path. The zip
        /// password goes under the video zip-password key, as in the other media builders.
        /// </summary>
        public static string CreateLocalFileMessage(string fileName, string filePath, string oriPath, string fileKey, long fileSize,
    string zipPassword, int expired, string forwardFrom, string forwardDisplayName)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.FILE_NAME, fileName },
                {MessageKeyConstant.FILE_ORI_PATH, oriPath },
                { MessageKeyConstant.FILE_PATH, filePath },
                { MessageKeyConstant.FILE_KEY, fileKey },
                { MessageKeyConstant.FILE_SIZE, fileSize },
                { MessageKeyConstant.EXPIRE, expired }
            };

            if (zipPassword != null)
            {
                obj.Add(MessageKeyConstant.VIDEO_ZIP_PASSWORD, zipPassword);
            }

            if (forwardFrom != null && forwardFrom != string.Empty)
            {
                obj.Add(MessageKeyConstant.FORWARD_FROM, forwardFrom);
                AddForwardDisplayName(forwardFrom, forwardDisplayName, obj);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Adds or overwrites the forward display name on obj, unless forwardFrom is the server
        /// code constant, in which case obj is left untouched. forwardFrom must be non-null,
        /// because Equals is called on it directly.
        /// </summary>
        public static void AddForwardDisplayName(string forwardFrom, string forward_display_name, JsonObject obj)
        {
            if (!forwardFrom.Equals(MessageKeyConstant.MCLOUD_SERVERCODE))
            {
                // A lookup happens only when the given name is empty or is itself the server code.
                // A non-empty caller-supplied name is kept as given.
                if (forward_display_name.Length == 0 || forward_display_name.Equals(MessageKeyConstant.MCLOUD_SERVERCODE))
                {
                    // The local account resolves to the Nickname setting, and a known contact
                    // resolves to its DisplayName. An unknown account leaves the name unchanged,
                    // which may still be empty.
                    if (forwardFrom.Equals(DataManager.GetInstance().GetAccount()))
                    {
                        forward_display_name = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                    }
                    else
                    {
                        var c = DataManager.GetInstance().GetContact(forwardFrom);
                        if (c != null)
                            forward_display_name = c.DisplayName;
                    }
                }

                // With an empty final name nothing is written. For example, an unknown sender with
                // no supplied name gets no display-name field at all.
                if (forward_display_name.Length > 0)
                {
                    if (obj[MessageKeyConstant.FORWARD_DISPLAY_NAME] == null)
                        obj.Add(MessageKeyConstant.FORWARD_DISPLAY_NAME, forward_display_name);
                    else
                        obj[MessageKeyConstant.FORWARD_DISPLAY_NAME] = forward_display_name;
                }
            }
        }

        /// <summary>
        /// Builds a local voice payload. The forward parameters default to empty, so forward fields
        /// are added only when a sender is passed.
        /// </summary>
        public static string CreateLocalVoiceMessage(string voiceKey, string voicePath, long duration,
            string zipPassword, int expired, string forwardFrom = "", string forwardDisplayName = "")
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.VOICE_KEY, voiceKey },
                { MessageKeyConstant.VOICE_PATH, voicePath },
                { MessageKeyConstant.DURATION, duration },
                { MessageKeyConstant.EXPIRE, expired }
            };

            if (zipPassword != null)
            {
                obj.Add(MessageKeyConstant.VIDEO_ZIP_PASSWORD, zipPassword);
            }

            if (forwardFrom != null && forwardFrom != string.Empty)
            {
                obj.Add(MessageKeyConstant.FORWARD_FROM, forwardFrom);
                AddForwardDisplayName(forwardFrom, forwardDisplayName, obj);
            }

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Builds a GIF payload with width and height as strings, defaulting to empty strings.
        /// CreateJsonGiphy stores them as numbers under its own keys instead.
        /// </summary>
        public static string CreateLocalGifMessage(string gif_key, string gif_url = "", string gif_width = "",
            string gif_height = "")
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.GIF_KEY, gif_key },
                { MessageKeyConstant.GIF_URL, gif_url },
                { MessageKeyConstant.GIF_WIDTH, gif_width },
                { MessageKeyConstant.GIF_HEIGHT, gif_height }
            };

            return obj.ToRelaxedJson();
        }

        /// <summary>
        /// Writes all four feedback fields unconditionally, including a null or empty comment.
        /// </summary>
        public static string CreateLocalFeedbackMessage(long feedback_global_id, int feedback_type, int feedback_value,
            string feedback_comment)
        {
            JsonObject obj = new JsonObject
            {
                { MessageKeyConstant.FEEDBACK_GLOBAL_ID, feedback_global_id },
                { MessageKeyConstant.FEEDBACK_TYPE, feedback_type },
                { MessageKeyConstant.FEEDBACK_VALUE, feedback_value },
                { MessageKeyConstant.FEEDBACK_COMMENT, feedback_comment }
            };

            return obj.ToRelaxedJson();
        }
    }
}
