using LorraRex.Data;
using LorraRex.Util;
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// One room of the chat list: a chat with a contact (ChatRoom) or a group (GroupInfo).
    /// </summary>
    public class CompoundChatRoom : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// ChatType and CompoundType repeat these two values, so any of the three compares equal
        /// against Type.
        /// </summary>
        public const int CHATROOM_SINGLE = 0;
        public const int CHATROOM_GROUP = 1;

        public static class ChatType
        {
            public const int Contact = CHATROOM_SINGLE;
            public const int Group = CHATROOM_GROUP;
        }

        public static class CompoundType
        {
            public const int Friend = CHATROOM_SINGLE;
            public const int Group = CHATROOM_GROUP;
        }

        private ChatRoom chatRoom;
        private GroupInfo groupInfo;

        /// <param name="highlightId">the global ID of the message to scroll to when the room opens (ScrollToMessage)</param>
        public CompoundChatRoom(int type, ChatRoom chatRoom, GroupInfo groupInfo, long highlightId) : this(type, chatRoom, groupInfo)
        {
            ScrollToMessage = highlightId;
        }

        public CompoundChatRoom(int type, ChatRoom chatRoom, GroupInfo groupInfo = null)
        {
            Type = type;
            this.chatRoom = chatRoom;
            this.groupInfo = groupInfo;
            // A group room without a GroupInfo falls through to the contact branch. If it has no
            // contact either, the title stays "" and both flags stay false.
            if (type == CHATROOM_GROUP && groupInfo != null)
            {
                roomTitle = groupInfo.DisplayGroupTitle;
                favorite = groupInfo.Favorite;
                isMute = groupInfo.Mute;
            }
            else if (chatRoom != null && chatRoom.Contact != null)
            {
                roomTitle = chatRoom.Contact.GetDisplayName();
                favorite = chatRoom.Contact.Favorite;
                isMute = chatRoom.Contact.Mute;
                IsTalleraOfficial = chatRoom.Contact.IsTalleraOfficial;
                IdentifyID = "@" + chatRoom.Contact.AccountName;
            }
            // Each construction runs an unread-count query against DBManager.
            RefreshUnreadCount();
        }

        public int Type { get; set; }

        /// <summary>
        /// The room's type as callers compare it: CHATROOM_SINGLE (0), CHATROOM_GROUP (1), official account's room (3, Types.ChatRoomType.OFFICIAL).
        /// </summary>
        public int IsGroup
        {
            get { return Type; }
        }

        public ChatRoom ChatRoom
        {
            get { return chatRoom; }
        }

        public GroupInfo GroupInfo
        {
            get
            {
                if (groupInfo == null)
                {
                    return null;
                }
                // The cached instance with the same ID is preferred, so the room shows later
                // updates to the group. Every read goes through DataManager, and the instance
                // passed in is only a fallback.
                GroupInfo cached = DataManager.GetInstance().GetGroupInfo(groupInfo.ID);
                return cached ?? groupInfo;
            }
        }

        // the group's type (GroupInfo.GroupType), 0 for a chat with a contact
        public int GroupType
        {
            get { return GroupInfo?.GroupType ?? 0; }
        }

        public long ScrollToMessage { get; set; }
        public string MessageTime { get; set; } = "";
        public string SearchTitle { get; set; } = "";
        public string SearchedMessage_1 { get; set; } = "";
        public string SearchedMessage_2 { get; set; } = "";
        public string SearchedMessage_3 { get; set; } = "";
        public string IdentifyID { get; set; } = "";
        public ConstantUtil.IDENTITY_ICON IsTalleraOfficial { get; set; } = ConstantUtil.IDENTITY_ICON.None;
        public bool Block { get; set; }

        private string lastMessage = "";
        public string LastMessage
        {
            get { return lastMessage; }
            set
            {
                // Like the other setters here, this raises PropertyChanged only when the value
                // actually changes.
                if (lastMessage != value)
                {
                    lastMessage = value;
                    NotifyPropertyChanged(nameof(LastMessage));
                }
            }
        }

        private string roomTitle = "";
        public string RoomTitle
        {
            get { return roomTitle; }
            set
            {
                if (roomTitle != value)
                {
                    roomTitle = value;
                    NotifyPropertyChanged(nameof(RoomTitle));
                }
            }
        }

        private string thumbPath;
        public string ThumbPath
        {
            get
            {
                // Null means not yet computed. The refresh assigns through the setter, so this
                // first read can raise PropertyChanged from inside a getter.
                if (thumbPath == null)
                {
                    RefreshThumb();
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

        private bool favorite;
        public bool Favorite
        {
            get { return favorite; }
            set
            {
                if (favorite != value)
                {
                    favorite = value;
                    NotifyPropertyChanged(nameof(Favorite));
                }
            }
        }

        private bool isMute;
        public bool IsMute
        {
            get { return isMute; }
            set
            {
                if (isMute != value)
                {
                    isMute = value;
                    NotifyPropertyChanged(nameof(IsMute));
                }
            }
        }

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }
        }

        private int unreadCount;
        public int UnreadCount
        {
            get { return unreadCount; }
            set
            {
                if (unreadCount != value)
                {
                    unreadCount = value;
                    NotifyPropertyChanged(nameof(UnreadCount));
                }
            }
        }

        public void RefreshThumb()
        {
            // Only CHATROOM_GROUP reads the group. Any other Type, including an official room (3),
            // takes the contact's thumbnail, or "" when there is no contact.
            if (Type == CHATROOM_GROUP)
            {
                ThumbPath = GroupInfo == null ? "" : GroupInfo.ThumbPath;
            }
            else
            {
                ThumbPath = ChatRoom == null || ChatRoom.Contact == null ? "" : ChatRoom.Contact.ThumbPath;
            }
        }

        public void RefreshUnreadCount()
        {
            // A group room without GroupInfo, or a contact room without ChatRoom, keeps its
            // previous count.
            if (Type == CHATROOM_GROUP)
            {
                if (GroupInfo != null)
                {
                    // The count is taken against the user's own name as resolved for this group.
                    UnreadCount = DBManager.GetInstance().GetUnreadMessageCount(GroupInfo.ID, CommonUtil.GetMyUserName(GroupInfo.ID));
                }
            }
            else if (ChatRoom != null)
            {
                UnreadCount = DBManager.GetInstance().GetUnreadMessageCount(ChatRoom);
            }
        }
    }
}
