using System.Collections.Generic;
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// One row of the global search list: a contact, a group, or a room with the messages that hold the searched text (AllMsgList).
    /// </summary>
    public class GlobalSearchData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <param name="sort">place in the list (contact -1, bot 7, official group 8, group 9, room with messages 0)</param>
        /// <param name="identifyID">the group's ID, or the contact's room ID / account</param>
        /// <param name="accountName">the contact's account (the group's name for a group)</param>
        public GlobalSearchData(int sort, bool isGroup, int groupType, bool favorite, long contactId, long globalId, string identifyID, string displayName,
            string accountName, bool isOfficial, bool isMute, long disbandTimestamp, long mainChatroomId)
        {
            Sort = sort;
            IsGroup = isGroup;
            GroupType = groupType;
            this.favorite = favorite;
            ContactId = contactId;
            GlobalId = globalId;
            IdentifyID = identifyID;
            DisplayName = displayName;
            AccountName = accountName;
            IsOfficial = isOfficial;
            IsMute = isMute;
            DisbandTimestamp = disbandTimestamp;
            MainChatroomId = mainChatroomId;
            if (isGroup)
            {
                long.TryParse(identifyID, out long groupId);
                GroupId = groupId;
            }
        }

        public int Sort { get; set; }
        public bool IsGroup { get; set; }
        public int GroupType { get; set; }
        public long ContactId { get; set; }
        public long GroupId { get; set; }
        public long GlobalId { get; set; }
        public string IdentifyID { get; set; }
        public string DisplayName { get; set; }
        public string AccountName { get; set; }
        public bool IsOfficial { get; set; }
        public bool IsMute { get; set; }
        public long DisbandTimestamp { get; set; }
        public long MainChatroomId { get; set; }
        public string SearchText { get; set; } = "";
        public string MessageTime { get; set; } = "";
        public string Extra { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string SessionId { get; set; } = "";

        /// <summary>
        /// The found messages of this room (null for a contact or group found by name).
        /// </summary>
        public List<GlobalSearchData> AllMsgList { get; set; }

        /// <summary>
        /// True once the items of AllMsgList carry this room's data (SetRestData).
        /// </summary>
        public bool DataReady { get; set; }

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

        private string msg = "";
        public string Msg
        {
            get { return msg; }
            set
            {
                if (msg != value)
                {
                    msg = value;
                    NotifyPropertyChanged(nameof(Msg));
                }
            }
        }

        /// <summary>
        /// Adds a found message of this room.
        /// </summary>
        public void AppendMsgList(string searchText, long globalId, string message, string messageTime, string extra, string senderName, string sessionId)
        {
            if (AllMsgList == null)
            {
                AllMsgList = new List<GlobalSearchData>();
            }
            GlobalSearchData item = new GlobalSearchData(Sort, IsGroup, GroupType, Favorite, ContactId, globalId, IdentifyID, DisplayName, AccountName,
                IsOfficial, IsMute, DisbandTimestamp, MainChatroomId)
            {
                GroupId = GroupId,
                SearchText = searchText,
                MessageTime = messageTime,
                Extra = extra,
                SenderName = senderName,
                SessionId = sessionId
            };
            item.msg = message ?? "";
            AllMsgList.Add(item);
            DataReady = false;
        }

        /// <summary>
        /// Shows the last found message (the only one, or the count of them) as this row's text.
        /// </summary>
        public void SetLastMessage()
        {
            if (AllMsgList == null || AllMsgList.Count == 0)
            {
                return;
            }
            GlobalSearchData last = AllMsgList[AllMsgList.Count - 1];
            GlobalId = AllMsgList.Count == 1 ? last.GlobalId : 0;
            Msg = AllMsgList.Count == 1 ? last.Msg : AllMsgList.Count.ToString();
            MessageTime = last.MessageTime;
        }

        /// <summary>
        /// Gives the items of AllMsgList this room's current data (name, favorite, mute).
        /// </summary>
        public void SetRestData()
        {
            if (AllMsgList != null)
            {
                foreach (GlobalSearchData item in AllMsgList)
                {
                    item.DisplayName = DisplayName;
                    item.AccountName = AccountName;
                    item.IdentifyID = IdentifyID;
                    item.GroupId = GroupId;
                    item.ContactId = ContactId;
                    item.Favorite = Favorite;
                    item.IsMute = IsMute;
                }
            }
            DataReady = true;
        }
    }
}
