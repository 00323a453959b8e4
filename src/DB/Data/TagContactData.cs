/*
 * Represents one contact or group entry tied to a TagId, with its identity key, official badge,
 * group status and avatar fields. The constructor derives IdentifyID and the badge from the
 * contact type and name, and for groups (type 2) copies the disband time and main chatroom id from
 * DataManager. SetThumbBmp is not called by the constructor; it reads ThumbPath and picks the
 * value of ThumbBmp. Properties backed by private fields raise PropertyChanged only on a real
 * change, while auto-properties such as TagId, Status, MainChatroomId, SortNum and
 * DefaultThumbColor never notify.
 */
using System;
using System.Runtime.CompilerServices;

namespace LorraRex.DB.Data
{
    public class TagContactData : System.ComponentModel.INotifyPropertyChanged
    {
        public long TagId { get; set; }
        public string UserName { get; set; }
        public long UserId { get; set; }
        public int ContactType { get; set; }
        /// <summary>
        /// Only filled for groups; stays 0 for other types or when no group info is found, and
        /// setting it raises no notification.
        /// </summary>
        public long MainChatroomId { get; set; } = 0;
        public string IsGroup { get; set; }
        public int GroupType { get; set; }
        public int Status { get; set; }
        private string thumbPath;
        private string statusMessage;
        private string itemBackground;

        private string displayName;
        /// <summary>
        /// Notifies on change but is not set by the constructor, so it stays null until a caller
        /// assigns it.
        /// </summary>
        public string DisplayName { get => displayName; set { if (displayName != value) { displayName = value; NotifyPropertyChanged(nameof(DisplayName)); } } }
        public string DisplayStatus { get; set; }
        public int SortNum { get; set; }
        public string SeedText { get; set; }
        public string DisplayText { get; set; }
        public string DefaultThumbText { get; set; }
        public System.Windows.Media.Color DefaultThumbColor { get; set; }
        private string thumbBmp = "";
        public string ThumbBmp { get => thumbBmp; set { if (thumbBmp != value) { thumbBmp = value; NotifyPropertyChanged(nameof(ThumbBmp)); } } }
        public string ThumbPath { get => thumbPath; set { if (thumbPath != value) { thumbPath = value; NotifyPropertyChanged(nameof(ThumbPath)); } } }
        public string StatusMessage { get => statusMessage; set { if (statusMessage != value) { statusMessage = value; NotifyPropertyChanged(nameof(StatusMessage)); } } }

        private bool showRemark;
        private string identifyID = "";
        private bool isOfficial = false;
        /// <summary>
        /// Holds the IDENTITY_ICON value chosen in the constructor; IsOfficial is true when it is
        /// TalleraOfficial or CommonOfficial.
        /// </summary>
        private Util.ConstantUtil.IDENTITY_ICON isTalleraOfficial = Util.ConstantUtil.IDENTITY_ICON.None;
        private bool relation = false;
        private bool isSelected = false;
        private long disbandTimestamp = 0;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool ShowRemark { get => showRemark; set { if (showRemark != value) { showRemark = value; NotifyPropertyChanged(nameof(ShowRemark)); } } }

        public string ItemBackground
        {
            get => itemBackground;
            set
            {
                if (itemBackground != value)
                {
                    itemBackground = value;
                    NotifyPropertyChanged(nameof(ItemBackground));
                }
            }
        }

        public string IdentifyID { get => identifyID; set { if (identifyID != value) { identifyID = value; NotifyPropertyChanged(nameof(IdentifyID)); } } }
        public bool IsOfficial { 
            get => isOfficial; 
            set 
            {
                if (isOfficial != value)
                {
                    isOfficial = value;
                    NotifyPropertyChanged(nameof(IsOfficial));
                }
            } 
        }
        public Util.ConstantUtil.IDENTITY_ICON IsTalleraOfficial
        {
            get => isTalleraOfficial;
            set
            {
                if ( isTalleraOfficial != value)
                {
                    isTalleraOfficial = value;
                    NotifyPropertyChanged(nameof(IsTalleraOfficial));
                }
            }
        }
        public bool Relation 
        { 
            get => relation; 
            set 
            { 
                if(relation != value) 
                { 
                    relation = value;
                    NotifyPropertyChanged(nameof(Relation));
                }
            } 
        }


        /// <summary>
        /// Public, unlike the protected versions in the sticker classes, so other code can raise
        /// PropertyChanged for a property name of its choosing.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }

        public TagContactData(long tagId, string userName, long userId, int contactType, int status, int isOfficial = 0, bool relation = true)
        {
            this.TagId = tagId;
            this.UserName = userName;
            this.UserId = userId;
            this.ContactType = contactType;
            this.Status = status;

            // IdentifyID prefixes a key with the type: a contact named "bob" gives "Cbob", a group
            // with userId 42 gives "G42"; any other type keeps the empty default.
            if(contactType == 1)
            {
                IdentifyID = "C" + UserName;
            }else if (contactType == 2)
            {
                IdentifyID = "G" + userId.ToString();
            }

            // The Tallera check applies only to contacts of type 1 and wins over the isOfficial
            // argument; a group passed isOfficial 1 gets CommonOfficial.
            if (contactType == 1 && Util.CommonUtil.IsTalleraOfficial(UserName))
            {
                IsTalleraOfficial = Util.ConstantUtil.IDENTITY_ICON.TalleraOfficial;
            }
            else if (isOfficial == 1)
            {
                IsTalleraOfficial = Util.ConstantUtil.IDENTITY_ICON.CommonOfficial;
            }
            else
            {
                IsTalleraOfficial = Util.ConstantUtil.IDENTITY_ICON.None;
            }

            // Must follow the badge assignment above, since it reads IsTalleraOfficial.
            IsOfficial = IsTalleraOfficial == Util.ConstantUtil.IDENTITY_ICON.TalleraOfficial || IsTalleraOfficial == Util.ConstantUtil.IDENTITY_ICON.CommonOfficial;

            if (ContactType == 2)
            {
                var groupInfo = LorraRex.Data.DataManager.GetInstance().GetGroupInfo(userId);
                // A group not known to DataManager gets 0 for both values.
                if(groupInfo == null)
                {
                    DisbandTimestamp = 0;
                    MainChatroomId = 0;
                }
                else
                {
                    DisbandTimestamp = groupInfo.DisbandTimestamp;
                    MainChatroomId = groupInfo.MainChatroomId;
                }
            }

            // Relation defaults to true when the caller omits it.
            Relation = relation;
            
        }

        public void SetThumbBmp()
        {
            // ThumbPath is used as is when it starts with "http" or "assets" or names an existing
            // file; a null path, or a local path that does not exist, falls back below. For
            // example "assets/a.png" is kept, while a missing local file path is replaced.
            if (ThumbPath == null || (ThumbPath.StartsWith("http") == false && ThumbPath.StartsWith("assets") == false && System.IO.File.Exists(ThumbPath) == false))
            {
                // The fallback depends on UserName: names starting with "C" get the string form of
                // the img_avatar_notice application resource, others get ""; a null UserName
                // throws here.
                if (UserName.StartsWith("C"))
                {
                    ThumbBmp = System.Windows.Application.Current.Resources["img_avatar_notice"].ToString();
                }
                else
                {
                    ThumbBmp = "";
                }
            }
            else
            {
                ThumbBmp = ThumbPath;
            }
        }

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// Set in the constructor from group info for groups; for contacts it keeps its initial 0.
        /// </summary>
        public long DisbandTimestamp
        {
            get => disbandTimestamp;
            set
            {
                if (disbandTimestamp != value)
                {
                    disbandTimestamp = value;
                    NotifyPropertyChanged(nameof(DisbandTimestamp));
                }
            }
        }

        public void NotifyPropertyChanged(string propName, int reserved)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
        }
    }
}
