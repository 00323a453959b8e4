/*
 * Holds one group's row: its settings, its member and bot lists kept as JSON strings, and two bit
 * masks for member rights and chatroom restrictions. GroupName, Favorite and ThumbPath raise
 * PropertyChanged only when their value really changes. The member and bot helpers parse their
 * JSON string on every call and look up one entry by account or user ID. The setters edit that
 * parsed copy and then write the whole array back into the string property. The rights checks each
 * read a single bit of AdminLevel or ChatroomFunctionControl.
 */
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    public class GroupInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public enum GroupTypes
        {
            NORMAL = 0,
            ANONYMOUS = 1,
            GROUP_WITH_TIME_LIMIT = 5,
        }

        public const string ENCRYPT_MODE_GROUP_KEY_ONLY = ConstantUtil.ENCRYPT_MODE_GROUP_ENCRYPT;

        // keys of one member in MemberList, as the member list JSON carries them
        public const string JSON_KEY_MEMBER_LIST_POSITION = "P";
        public const string JSON_KEY_MEMBER_LIST_USER_ID = "U";
        public const string JSON_KEY_MEMBER_LIST_ACCOUNT = "N";
        public const string JSON_KEY_MEMBER_LIST_NAME = "I";
        public const string JSON_KEY_MEMBER_LIST_PROFILE = "H";
        /// <summary>
        /// SetBanExpiredTime writes long.MaxValue under this key for a ban and 0 to lift it.
        /// </summary>
        public const string JSON_KEY_MEMBER_LIST_BAN_EXPIRED_TIME = "B";

        /// <summary>
        /// Each null string argument is stored as "", so the string properties start out non-null.
        /// </summary>
        public GroupInfo(long id, string memberList, string groupName, string photoKey, long lastUpdateTime, string inputText,
            long lastMsgID, bool favorite, long lastAnnounceID, bool mute, int status, string inviter, long hashID, bool noRead,
            long receiveInviteTime, long subTopicTime, int newInvite, bool checkInstantMessage, long confirmDate, long sendDueDate,
            string botIds, long adminLevel, string backgroundKey, long chatroomFunctionControl, long memberModifyTime, int memberCount,
            int relation, int groupType, string anonymousName, string introduction, int classification, string backgroundFileName,
            long draftTime, int isOfficial, long msgDeleteSec, long speakingFrequency, long banExpiredTime, long lastSendTime,
            long readToDeleteMillisecond, bool switchChat, bool showInChatList, long disbandTimestamp, string encryptMode,
            int illegalAlert, long mainChatroomId, bool isPrivate, bool isMentioned, string me)
        {
            ID = id;
            MemberList = memberList ?? "";
            // The backing fields are set directly, so building the object raises no
            // PropertyChanged.
            groupName_ = groupName ?? "";
            PhotoKey = photoKey ?? "";
            LastUpdateTime = lastUpdateTime;
            InputText = inputText ?? "";
            LastMsgID = lastMsgID;
            favorite_ = favorite;
            LastAnnounceID = lastAnnounceID;
            Mute = mute;
            Status = status;
            Inviter = inviter ?? "";
            HashID = hashID;
            NoRead = noRead;
            ReceiveInviteTime = receiveInviteTime;
            SubTopicTime = subTopicTime;
            // Only the value 1 counts as a new invite; 0, 2 or any other value gives false.
            NewInvite = newInvite == 1;
            CheckInstantMessage = checkInstantMessage;
            ConfirmDate = confirmDate;
            SendDueDate = sendDueDate;
            BotIds = botIds ?? "";
            AdminLevel = adminLevel;
            BackgroundKey = backgroundKey ?? "";
            ChatroomFunctionControl = chatroomFunctionControl;
            MemberModifyTime = memberModifyTime;
            MemberCount = memberCount;
            Relation = relation;
            GroupType = groupType;
            AnonymousName = anonymousName ?? "";
            Introduction = introduction ?? "";
            Classification = classification;
            BackgroundFileName = backgroundFileName ?? "";
            DraftTime = draftTime;
            IsOfficial = isOfficial;
            MsgDeleteSec = msgDeleteSec;
            SpeakingFrequency = speakingFrequency;
            BanExpiredTime = banExpiredTime;
            LastSendTime = lastSendTime;
            ReadToDeleteMillisecond = readToDeleteMillisecond;
            SwitchChat = switchChat;
            ShowInChatList = showInChatList;
            DisbandTimestamp = disbandTimestamp;
            EncryptMode = encryptMode ?? "";
            IllegalAlert = illegalAlert;
            MainChatroomId = mainChatroomId;
            IsPrivate = isPrivate;
            IsMentioned = isMentioned;
            Me = me ?? "";
        }

        public long ID { get; set; }
        public string MemberList { get; set; }
        public string PhotoKey { get; set; }
        public long LastUpdateTime { get; set; }
        public string InputText { get; set; }
        public long LastMsgID { get; set; }
        public long LastAnnounceID { get; set; }
        public bool Mute { get; set; }
        public int Status { get; set; }
        public string Inviter { get; set; }
        public long HashID { get; set; }
        public bool NoRead { get; set; }
        public long ReceiveInviteTime { get; set; }
        public long SubTopicTime { get; set; }
        public bool NewInvite { get; set; }
        public bool CheckInstantMessage { get; set; }
        public long ConfirmDate { get; set; }
        public long SendDueDate { get; set; }
        public string BotIds { get; set; }
        public long AdminLevel { get; set; }
        public string BackgroundKey { get; set; }
        public long ChatroomFunctionControl { get; set; }
        public long MemberModifyTime { get; set; }
        public int MemberCount { get; set; }
        public int Relation { get; set; }
        public int GroupType { get; set; }
        public string AnonymousName { get; set; }
        public string Introduction { get; set; }
        public int Classification { get; set; }
        public string BackgroundFileName { get; set; }
        public long DraftTime { get; set; }
        public int IsOfficial { get; set; }
        public long MsgDeleteSec { get; set; }
        public long SpeakingFrequency { get; set; }
        public long BanExpiredTime { get; set; }
        public long LastSendTime { get; set; }
        public long ReadToDeleteMillisecond { get; set; }
        public bool SwitchChat { get; set; }
        public bool ShowInChatList { get; set; }
        public long DisbandTimestamp { get; set; }
        public string EncryptMode { get; set; }
        public int IllegalAlert { get; set; }
        public long MainChatroomId { get; set; }
        public bool IsPrivate { get; set; }
        public bool IsMentioned { get; set; }
        // this user's own member data in an anonymous group (JSON)
        public string Me { get; set; }
        /// <summary>
        /// The constructor does not set this, so it starts at -1.
        /// </summary>
        public int HaveReminderMsg { get; set; } = -1;
        public string MainGroupName { get; set; } = "";
        public long AnonymousId { get; set; }

        public string AnonymousDisplayName
        {
            get
            {
                // Reads the name key of the Me JSON and falls back to AnonymousName when that
                // yields an empty name.
                string name = CommonUtil.GetStringFromJson(CommonUtil.GetJsonObjectFromString(Me), JSON_KEY_MEMBER_LIST_NAME, "");
                return name == "" ? AnonymousName : name;
            }
        }

        private string groupName_;
        public string GroupName
        {
            get { return groupName_; }
            set
            {
                if (groupName_ != value)
                {
                    groupName_ = value;
                    NotifyPropertyChanged(nameof(GroupName));
                    // DisplayGroupTitle only returns GroupName, so it is notified together with
                    // it.
                    NotifyPropertyChanged(nameof(DisplayGroupTitle));
                }
            }
        }

        public string DisplayGroupTitle
        {
            get { return GroupName; }
        }

        private bool favorite_;
        public bool Favorite
        {
            get { return favorite_; }
            set
            {
                if (favorite_ != value)
                {
                    favorite_ = value;
                    NotifyPropertyChanged(nameof(Favorite));
                }
            }
        }

        private string thumbPath;
        public string ThumbPath
        {
            get
            {
                // The path is worked out once, from ID and PhotoKey, and then cached. An empty
                // PhotoKey returns "" without caching, so a photo key added later is still picked
                // up. Once the path is cached, a later change of PhotoKey is not seen until
                // ThumbPath is set; setting it to null makes the next read work the path out
                // again.
                if (thumbPath == null)
                {
                    if (string.IsNullOrEmpty(PhotoKey))
                    {
                        return "";
                    }
                    thumbPath = HeadPortraitUtil.GetThumbPath(ID.ToString(), PhotoKey);
                }
                return thumbPath;
            }
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    NotifyPropertyChanged(nameof(ThumbPath));
                }
            }
        }

        // member rights, one bit each of AdminLevel (ConstantUtil.ADMIN_LEVEL_*): set means allowed
        private bool HasAdminLevel(int bit)
        {
            // For example, AdminLevel 5 (binary 101) with bit 2 gives (5 >> 2) & 1 = 1, so the
            // right is allowed. With bit 1 it gives (5 >> 1) & 1 = 0.
            return ((AdminLevel >> bit) & 1) == 1;
        }

        // chatroom restrictions, one bit each of ChatroomFunctionControl (ConstantUtil.CHATROOM_FUNCTION_CONTROL_*): set means restricted
        private bool HasFunctionControl(int bit)
        {
            // Same shift-and-mask read, over ChatroomFunctionControl.
            return ((ChatroomFunctionControl >> bit) & 1) == 1;
        }

        public bool CanEditProfilePhoto() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_EDIT_PROFILE_PHOTO);
        public bool CanEditGroupName() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_EDIT_GROUP_NAME);
        public bool CanAddMembers() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_ADD_MEMBERS);
        public bool CanRemoveMembers() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_REMOVE_MEMBERS);
        public bool CanQr() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_INVITE_BY_LINK_OR_QRCODE);
        /// <summary>
        /// These three rights are inverted. A set private-message-permission bit means private chat
        /// is not blocked, and a set block-post or block-call bit means that action is refused, so
        /// each returns the negated bit.
        /// </summary>
        public bool BlockPrivateChat() => !HasAdminLevel(ConstantUtil.ADMIN_LEVEL_PRIVATE_MESSAGE_PERMISSION);
        public bool CanCreateEditPosts() => !HasAdminLevel(ConstantUtil.ADMIN_LEVEL_BLOCK_POST);
        /// <summary>
        /// CanCreatePost and CanPost make the same check as CanCreateEditPosts.
        /// </summary>
        public bool CanCreatePost() => CanCreateEditPosts();
        public bool CanPost() => CanCreateEditPosts();
        public bool CanRemindOthers() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_ALLOW_REMINDER);
        public bool CanGroupCall() => !HasAdminLevel(ConstantUtil.ADMIN_LEVEL_BLOCK_CALL);
        public bool CanCreateSubGroup() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_CREATE_SUB_GROUP);
        public bool CanCreatePrivateSubGroup() => HasAdminLevel(ConstantUtil.ADMIN_LEVEL_CREATE_PRIVATE_SUB_GROUP);
        /// <summary>
        /// A set function-control bit means restricted, so CanCall and CanKanban negate it, while
        /// IsSuspend returns the bit as it is.
        /// </summary>
        public bool CanCall() => !HasFunctionControl(ConstantUtil.CHATROOM_FUNCTION_CONTROL_CALL);
        public bool CanKanban() => !HasFunctionControl(ConstantUtil.CHATROOM_FUNCTION_CONTROL_KANBAN);
        public bool IsSuspend() => HasFunctionControl(ConstantUtil.CHATROOM_FUNCTION_CONTROL_SUSPEND);

        /// <summary>
        /// Returns the first member object whose account key equals accountName exactly, or null.
        /// Array entries that are not objects are skipped.
        /// </summary>
        private JsonObject FindMember(JsonArray members, string accountName)
        {
            foreach (JsonObject member in members.OfType<JsonObject>())
            {
                if (CommonUtil.GetStringFromJson(member, JSON_KEY_MEMBER_LIST_ACCOUNT, "") == accountName)
                {
                    return member;
                }
            }
            return null;
        }

        public long GetBanExpiredTime(string accountName)
        {
            JsonObject member = FindMember(CommonUtil.GetJArray(MemberList), accountName);
            // An account that is not in the list gives 0, the same as a member with no ban key.
            return member == null ? 0 : CommonUtil.GetLongFromJson(member, JSON_KEY_MEMBER_LIST_BAN_EXPIRED_TIME, 0);
        }

        public void SetBanExpiredTime(string accountName, bool ban)
        {
            // The array is a parsed copy of MemberList, so the edit counts only because the whole
            // array is serialized back afterwards. An unknown account leaves MemberList untouched.
            JsonArray members = CommonUtil.GetJArray(MemberList);
            JsonObject member = FindMember(members, accountName);
            if (member != null)
            {
                member[JSON_KEY_MEMBER_LIST_BAN_EXPIRED_TIME] = ban ? long.MaxValue : 0L;
                MemberList = members.ToJsonString();
            }
        }

        /// <summary>
        /// Applies the ban to each contact in contactList and then to accountName. Each call parses
        /// and rewrites MemberList again, so N contacts mean N rounds. A null or empty accountName
        /// is skipped, so a call with only a list still works.
        /// </summary>
        public void SetIsBanned(string accountName, bool ban, List<Contact> contactList = null)
        {
            if (contactList != null)
            {
                foreach (Contact contact in contactList)
                {
                    SetBanExpiredTime(contact.AccountName, ban);
                }
            }
            if (!string.IsNullOrEmpty(accountName))
            {
                SetBanExpiredTime(accountName, ban);
            }
        }

        public List<long> GetBotIds()
        {
            List<long> ids = new List<long>();
            // An entry is either an object holding the user ID under "U" or a bare value. An
            // object without "U" adds 0, a null entry is skipped, and a bare value goes through
            // long.Parse, which throws on non-numeric text. For example, [{"U":7,"P":2},9] gives
            // [7, 9].
            foreach (JsonNode node in CommonUtil.GetJArray(BotIds))
            {
                if (node is JsonObject bot)
                {
                    ids.Add(CommonUtil.GetLongFromJson(bot, JSON_KEY_MEMBER_LIST_USER_ID, 0));
                }
                else if (node != null)
                {
                    ids.Add(long.Parse(node.ToString()));
                }
            }
            return ids;
        }

        public int GetBotPosition(long botId)
        {
            // Only object entries are searched. A bot that is absent or listed as a bare ID gives
            // 0, the same as a bot whose position is 0 or missing.
            foreach (JsonObject bot in CommonUtil.GetJArray(BotIds).OfType<JsonObject>())
            {
                if (CommonUtil.GetLongFromJson(bot, JSON_KEY_MEMBER_LIST_USER_ID, 0) == botId)
                {
                    return CommonUtil.GetIntFromJson(bot, JSON_KEY_MEMBER_LIST_POSITION, 0);
                }
            }
            return 0;
        }

        public void SetBotPosition(long botId, int position)
        {
            // Sets the position on the first matching object and writes BotIds back as a new
            // string. A bot that is absent or listed only as a bare ID leaves BotIds unchanged.
            JsonArray bots = CommonUtil.GetJArray(BotIds);
            foreach (JsonObject bot in bots.OfType<JsonObject>())
            {
                if (CommonUtil.GetLongFromJson(bot, JSON_KEY_MEMBER_LIST_USER_ID, 0) == botId)
                {
                    bot[JSON_KEY_MEMBER_LIST_POSITION] = position;
                    BotIds = bots.ToJsonString();
                    return;
                }
            }
        }
    }
}
