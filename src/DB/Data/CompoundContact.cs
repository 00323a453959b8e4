/*
 * Wraps a contact, a group, a chat tag or a public search result into one bindable list item,
 * copying display text, thumbnail, status label and sort key out of the source at construction.
 * Which branch of initCompoundContact runs depends on the type code and on whether the matching
 * source object is non-null; a combination that matches no branch leaves nearly every property at
 * its default. Contact and GroupInfo are read back through DataManager on access rather than
 * returned as stored, so they follow its current data. Observable setters raise PropertyChanged
 * only when the value changes, and SetNew and SetThumbBmp adjust an item after it is built.
 */
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Linq;
using System.Management;
using System.Text.Json.Serialization;
using System.Windows;
using Color = System.Windows.Media.Color;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// None of the setters writes back to the contact, group or tag the item was built from; every
    /// value is a copy taken when the item is built or assigned later by callers.
    /// </summary>
    public class CompoundContact : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers pass the property name as a string literal, so it must match the bound
        /// property's name exactly for a binding to refresh.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }



        /// <summary>
        /// Stays -1 unless the item is built from a group, which copies the group's type;
        /// DisbandTimestamp likewise stays 0 for every other kind of item.
        /// </summary>
        public int GroupType { get; set; } = -1;
        public long DisbandTimestamp{ get; set; } = 0;

        bool isMmute = false;
        public bool IsMute
        {
            get { return isMmute; }
            set
            {
                // Comparing first means that assigning the value already held raises no event; the
                // other observable properties below follow the same pattern.
                if (isMmute != value)
                {
                    isMmute = value;
                    NotifyPropertyChanged("IsMute");
                }
            }
        }

        bool newInvite = false;
        public bool NewInvite
        {
            get { return newInvite; }
            set
            {
                if (newInvite != value)
                {
                    newInvite = value;
                    NotifyPropertyChanged("NewInvite");
                }
            }
        }
        /// <summary>
        /// Sort keys assigned from the item's kind and state; SortNum2 is never assigned in this
        /// class, so it stays 0 unless a caller sets it.
        /// </summary>
        int sortNum = 0;
        int sortNum2 = 0;

        public int Type { get; set; } = 0; // 0 is contact, and 1 is groupchat..
        Contact contact = null;
        GroupInfo groupInfo = null;
        TagData tagData = null;

        string displayName;
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }
        string statusMessage;

        public string StatusMessage
        {
            get
            {
                return statusMessage;
            }

            set
            {
                if (statusMessage != value)
                {
                    statusMessage = value;
                    NotifyPropertyChanged("StatusMessage");
                }
            }
        }
        bool showRemark; //for same display Name in contact search result
        public bool ShowRemark
        {
            get
            {
                return showRemark;
            }

            set
            {
                if (showRemark != value)
                {
                    showRemark = value;
                    NotifyPropertyChanged("ShowRemark");
                }
            }
        }
        public string UserName { get; set; }
        public string ActiveStatus { get; set; }
        public long UserId { get; set; }

        /// <summary>
        /// For Type 0, each read looks the contact up again in DataManager, through the secret-base
        /// getter or by account name, and keeps the fresh object when the lookup succeeds; a null
        /// lookup leaves the earlier object in place. Other types return the stored reference
        /// unchanged, which is null for items built by the public search constructor.
        /// </summary>
        public Contact Contact
        {
            get
            {
                if (Type == 0 )
                {
                    if(contact == null)
                    {
                        return null;
                    }
                    else
                    {
                        Contact temp = contact.IsSecretBase() ? DataManager.GetInstance().GetSecretBaseContact() : DataManager.GetInstance().GetContact(contact.AccountName);
                        if (temp != null)
                        {
                            contact = temp;
                        }
                    }
                }
                return contact;
            }
        }

        /// <summary>
        /// Looks the group up by ID on every read instead of returning the stored object, so the
        /// result can be null if DataManager returns nothing for that ID even though a group was
        /// passed in.
        /// </summary>
        public GroupInfo GroupInfo
        {
            get
            {
                if(groupInfo == null)
                {
                    return null;
                }
                else
                {
                    return DataManager.GetInstance().GetGroupInfo(groupInfo.ID);
                }
            }
        }

        /// <summary>
        /// Only the chat-suggestion branch stores tag data, so this is null for every other kind of
        /// item.
        /// </summary>
        public TagData TagData
        {
            get
            {
                if(tagData == null)
                {
                    return null;
                }
                else
                {
                    return tagData;
                }
            }
        }

        /// <summary>
        /// These auto-properties raise no change notification, so a binding to them does not
        /// refresh if they are reassigned after the item is shown.
        /// </summary>
        public string DisplayStatus { get; set; }
        public string SearchTitle { get; set; }
        public string SearchMember { get; set; }
        public string SearchMemberList { get; set; }
        public bool IsInvolvedMember { get; set; } = false;

        string thumbPath;
        public string ThumbPath
        {
            get
            {
                return thumbPath;
            }
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    NotifyPropertyChanged("NewInvite");
                }
            }
        }
        public string IsGroup { get; set; }
        public string SeedText { get; set; }
        public string DisplayText { get; set; }
        public string DefaultThumbText { get; set; }

        /// <summary>
        /// Built from the System.Drawing colour that ImageUtil returns, copying alpha, red, green
        /// and blue unchanged into the WPF colour type.
        /// </summary>
        public Color DefaultThumbColor { get; set; }

        public int SortNum {
            get
            {
                return sortNum;
            }
            set
            {
                if(sortNum != value)
                {
                    sortNum = value;
                    NotifyPropertyChanged("SortNum");
                }
               
            }
        }

        public int SortNum2
        {
            get
            {
                return sortNum2;
            }
            set
            {
                if (sortNum2 != value)
                {
                    sortNum2 = value;
                    NotifyPropertyChanged("SortNum2");
                }

            }
        }

        string thumbBmp="";
        public string ThumbBmp
        {
            get
            {
                return thumbBmp;
            }
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    NotifyPropertyChanged("ThumbBmp");
                }
            }
        }
        bool favorite = false;

        public bool Favorite
        {
            get { return favorite; }
            set
            {
                if (favorite != value)
                {
                    favorite = value;
                    NotifyPropertyChanged("Favorite");
                }
            }
        }

        bool isOfficial = false;

        public bool IsOfficial
        {
            get { return isOfficial; }
            set
            {
                if (isOfficial != value)
                {                    
                    isOfficial = value;
                    NotifyPropertyChanged("IsOfficial");
                }
            }
        }

        ConstantUtil.IDENTITY_ICON isTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;
        public ConstantUtil.IDENTITY_ICON IsTalleraOfficial
        {
            get { return isTalleraOfficial; }
            set
            {
                if (isTalleraOfficial != value)
                {
                    isTalleraOfficial = value;
                    NotifyPropertyChanged("IsTalleraOfficial");
                }
            }
        }

        string identifyID = "";
        public string IdentifyID
        {
            get { return identifyID; }
            set
            {
                if (identifyID != value)
                {
                    identifyID = value;
                    NotifyPropertyChanged("IsOfficial");
                }
            }
        }

        /// <summary>
        /// Like the two constructors below, this delegates to initCompoundContact; the overloads
        /// differ only in which of group, tag and favorite they pass as null or false.
        /// </summary>
        public CompoundContact(int type, Contact contact, GroupInfo groupInfo, TagData tagData, bool favorite = false)
        {
            initCompoundContact(type, contact, groupInfo, tagData, favorite, false);
        }

        public CompoundContact(int type, Contact contact, GroupInfo groupInfo, bool favorite = false)
        {
            initCompoundContact(type, contact, groupInfo, null, favorite, false);
        }

        /// <summary>
        /// Group and tag are passed as null and favorite as false, so with a group or tag type no
        /// branch matches and only Type and the contact are filled in.
        /// </summary>
        public CompoundContact(int type, Contact contact, bool isSubGroup)
        {
            initCompoundContact(type, contact, null, null, false, isSubGroup);
        }

        /// <summary>
        /// Stores the contact and group before branching, so the this.Contact checks below already
        /// go through the DataManager lookup. When the type's source is null, for example a friend
        /// type without a contact, nothing past these assignments runs.
        /// </summary>
        private void initCompoundContact(int type, Contact contact, GroupInfo groupInfo, TagData tagData, bool favorite, bool isSubGroup)
        {
            Type = type;
            this.contact = contact;
            this.groupInfo = groupInfo;
            // The condition reads the Contact property, but the branch body reads the contact
            // parameter, so the two can be different objects after the lookup.
            if (type == (int)ConstantUtil.SearchType.FRIEND && this.Contact != null)
            {
                IsGroup = "N";
                SeedText = contact.AccountName;
                DisplayText = contact.GetDisplayName();
                SearchTitle = contact.GetDisplayName();
                ThumbPath = contact.ThumbPath;
                // Initial for the default avatar: the first character of the name, so "Alice"
                // gives "A". An empty name gives an empty string, because Math.Min caps the length
                // at the name's length.
                DefaultThumbText = DisplayText.Substring(0, Math.Min(DisplayText.Length, 1));
                // The avatar background comes from a number derived from the account name, so
                // renaming or adding a remark does not change it.
                System.Drawing.Color temp = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
                DefaultThumbColor = Color.FromArgb(temp.A, temp.R, temp.G, temp.B);
              
                // Copied once at construction; later changes to the contact's selection are not
                // carried over.
                IsSelected = contact.IsSelected;
                // Thumbnail precedence: a deleted contact gets the unknown icon, then the secret
                // base gets its resource image, and only after both is ThumbPath considered.
                if (this.Contact != null && this.Contact.IsDelete)
                {
                    ThumbBmp = "ListIconUnknown.png";
                }
                else if (this.Contact != null && this.Contact.IsSecretBase())
                {
                    ThumbBmp = Application.Current.Resources["SecretBaseThumbBmp"].ToString();
                }
                else
                {
                    // && binds tighter than ||, so the fallback is taken when the path is null, or
                    // when it starts with neither https: nor data:image and no file exists there.
                    // A string starting with either prefix is used as is with no disk check; a
                    // local path is used only if the file exists.
                    if (ThumbPath == null || (!ThumbPath.StartsWith("https:") && !ThumbPath.StartsWith("data:image")) && !System.IO.File.Exists(ThumbPath))
                    {
                        // A bot without a usable picture gets a fixed icon from the resources; any
                        // other contact gets an empty string.
                        if (this.Contact != null && this.Contact.IsBotAccount())
                        {
                            ThumbBmp = Application.Current.Resources["TalleraIconBmp1"].ToString();
                        }
                        else
                        {
                            ThumbBmp = ""; ;
                        }
                    }
                    else
                    {
                        ThumbBmp = ThumbPath;
                    }
                }
                DisplayName = contact.GetDisplayName();
                UserName = contact.AccountName;
                ActiveStatus = "";
                ItemBackground = "Transparent";

                if (contact.IsBotAccount())
                {
                    // The label follows the favorite argument, while the Favorite property a few
                    // lines below copies contact.Favorite, so the two reflect different inputs.
                    DisplayStatus = favorite ? Application.Current.Resources["Bookmared"].ToString() : Application.Current.Resources["TalleraService"].ToString();
                    // Favorites take the Favorite sort value; non-favorite bots use 7 and
                    // non-favorite friends use the Friends value.
                    SortNum = favorite ? (int)ConstantUtil.TalkSortNum.Favorite : 7;
                }
                else
                {
                    DisplayStatus = favorite ? Application.Current.Resources["Bookmared"].ToString() : Application.Current.Resources["Friend"].ToString();
                    SortNum = favorite ? (int)ConstantUtil.TalkSortNum.Favorite : (int)ConstantUtil.TalkSortNum.Friends;
                }

                Favorite = contact.Favorite;
                // A non-empty remark replaces the status message as the secondary text and sets
                // ShowRemark. Remark must be non-null here because its Length is read directly.
                ShowRemark = contact.Remark.Length > 0;
                StatusMessage = ShowRemark ? contact.Remark : contact.StatusMessage;
                SearchMemberList = "";
                // Runs after the label and sort key are chosen, so it overrides them: the secret
                // base gets no status text and sort value 1, and its thumbnail is assigned again.
                if (this.Contact.IsSecretBase())
                {
                    DisplayStatus = "";
                    SortNum = 1;
                    ThumbBmp = Application.Current.Resources["SecretBaseThumbBmp"].ToString();
                }

                IsTalleraOfficial = contact.IsTalleraOfficial;
                // Either of the two official identity kinds counts as official; None or any other
                // icon leaves IsOfficial false.
                IsOfficial = IsTalleraOfficial == ConstantUtil.IDENTITY_ICON.TalleraOfficial || IsTalleraOfficial == ConstantUtil.IDENTITY_ICON.CommonOfficial;
                // The account name prefixed with @, so account bob gives @bob.
                IdentifyID = "@" + contact.AccountName;
            }
            else if (type == (int)ConstantUtil.SearchType.GROUP && groupInfo != null)
            {
                IsGroup = "Y";
                GroupType = groupInfo.GroupType;
                DisbandTimestamp = groupInfo.DisbandTimestamp;
                // Groups are keyed by their numeric ID as text, and the avatar colour is taken
                // from the ID directly rather than from the name.
                SeedText = groupInfo.ID.ToString();
                DisplayText = groupInfo.GroupName;
                SearchTitle = groupInfo.GroupName;
                ThumbPath = groupInfo.ThumbPath;
                // Groups show up to two leading characters, so "Design" gives "De" and a
                // one-letter name gives just that letter.
                DefaultThumbText = DisplayText.Substring(0, Math.Min(DisplayText.Length, 2));
                System.Drawing.Color temp = ImageUtil.getAvatarBGColor(groupInfo.ID);
                DefaultThumbColor = Color.FromArgb(temp.A, temp.R, temp.G, temp.B);
                
                // Same path test as for friends, but groups have no deleted, secret base or bot
                // handling and fall back to an empty string.
                if (ThumbPath == null || (!ThumbPath.StartsWith("https:") && !ThumbPath.StartsWith("data:image")) && !System.IO.File.Exists(ThumbPath))
                {              
                    ThumbBmp = "";
                }
                else
                {
                    ThumbBmp = ThumbPath;
                }

                // The shown title comes from DisplayGroupTitle, while UserName and the search
                // fields hold the raw GroupName.
                DisplayName = groupInfo.DisplayGroupTitle;
                UserName = groupInfo.GroupName;
                ActiveStatus = "";
                // Label and sort key are chosen in priority order: owned groups (3), then
                // favorites (5), then official groups (8), then ordinary entries, split by group
                // type into 10 or 9. A favorite group the user owns therefore still gets 3 and the
                // owner label.
                if (groupInfo.Relation == (int)ConstantUtil.GroupRelation.Owner)
                {
                    SortNum = 3;
                    ItemBackground = "Transparent";
                    DisplayStatus = Application.Current.Resources["GroupOwner"].ToString();
                }
                else if (favorite)
                {
                    DisplayStatus = Application.Current.Resources["Bookmared"].ToString();
                    ItemBackground = "Transparent";
                    SortNum = 5;
                }
                else if (groupInfo.IsOfficial == (int)ConstantUtil.SETTING_ON_OFF.On)
                {
                    DisplayStatus = Application.Current.Resources["TalleraService"].ToString();
                    ItemBackground = "Transparent";
                    SortNum = 8;
                }
                else
                {
                    DisplayStatus = groupInfo.GroupType == (int)ConstantUtil.GroupType.GROUP ? Application.Current.Resources["Groups"].ToString() : Application.Current.Resources["GroupChat"].ToString();
                    ItemBackground = "Transparent";
                    SortNum = groupInfo.GroupType == (int)ConstantUtil.GroupType.GROUP ? 10 : 9;
                }

                // Unlike the label chosen above, Favorite copies the group's own flag rather than
                // the favorite argument.
                Favorite = groupInfo.Favorite;
                StatusMessage = "";

                // Official groups show the common official icon; any other group is set to None.
                IsOfficial = groupInfo.IsOfficial == (int)ConstantUtil.SETTING_ON_OFF.On;
                if (IsOfficial)
                {
                    IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.CommonOfficial;
                }
                else
                {
                    IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;
                }

                // Reads the ID through the GroupInfo property, which goes back to DataManager
                // instead of using the stored object.
                IdentifyID = "@" + this.GroupInfo.ID.ToString();
            }
            else if (type == (int)ConstantUtil.SearchType.CHAT_SUGGEST && tagData != null)
            {
                // Tags are marked as groups, use the tag ID as seed text and always show the
                // bundled tag_flag.png. No sort key, colour or initial is assigned, so SortNum
                // stays 0 and DefaultThumbText stays null.
                DisplayStatus = Application.Current.Resources["ChatTag"].ToString();
                this.tagData = tagData;
                IsGroup = "Y";
                SeedText = tagData.TagId.ToString();
                ThumbPath = "tag_flag.png";
                DisplayName = tagData.TagName;
                DisplayText = tagData.TagName;
                ThumbBmp = ThumbPath;
            }
            else if (type == (int)ConstantUtil.SearchType.MINIMIZED_FRIEND && this.Contact != null) {
                // A reduced friend entry with a fixed Friend label, sort value 12 and no status
                // message. It has no deleted, secret base, remark, favorite or official handling;
                // only the bot icon fallback remains.
                IsGroup = "N";
                SeedText = contact.AccountName;
                DisplayText = contact.GetDisplayName();
                SearchTitle = contact.GetDisplayName();
                ThumbPath = contact.ThumbPath;
                DisplayName = contact.GetDisplayName();
                UserName = contact.AccountName;
                ActiveStatus = "";
                DisplayStatus = Application.Current.Resources["Friend"].ToString();
                ItemBackground = "Transparent";
                SortNum = 12;
                StatusMessage = "";
                SearchMemberList = "";

                DefaultThumbText = DisplayText.Substring(0, Math.Min(DisplayText.Length, 1));
                System.Drawing.Color temp = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(contact.AccountName));
                DefaultThumbColor = Color.FromArgb(temp.A, temp.R, temp.G, temp.B);
                if (ThumbPath == null || (!ThumbPath.StartsWith("https:") && !ThumbPath.StartsWith("data:image")) && !System.IO.File.Exists(ThumbPath))
                {
                    if (this.Contact != null && this.Contact.IsBotAccount())
                    {
                        ThumbBmp = Application.Current.Resources["TalleraIconBmp1"].ToString();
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
                IdentifyID = "@" + contact.AccountName;
            }
        }

        /// <summary>
        /// Builds an item for a user from a public search, with no contact or group behind it, so
        /// Contact and GroupInfo return null. Only the two public search types get a label and sort
        /// key; any other type leaves DisplayStatus null and SortNum 0.
        /// </summary>
        public CompoundContact(string fUserName, string fDisplayName, string fPhoto, string bio, long userId, int type)
        {
            Type = type;
            groupInfo = null;
            SearchTitle = fDisplayName;
            DisplayName = fDisplayName;
            UserName = fUserName;
            ActiveStatus = "";
            StatusMessage = bio;
            UserId = userId;
            IdentifyID = "@" + fUserName;
            if (type == (int)ConstantUtil.SearchType.PUBLIC_FRIEND)
            {
                DisplayStatus = Application.Current.Resources["PublicFriends"].ToString();
                SortNum = (int)ConstantUtil.TalkSortNum.PublicFriend;
            }
            if (type == (int)ConstantUtil.SearchType.PUBLIC_USER)
            {
                DisplayStatus = Application.Current.Resources["Others"].ToString();
                SortNum = (int)ConstantUtil.TalkSortNum.PublicUser;
            }
            // A null or empty photo becomes an empty ThumbPath. That string has neither prefix and
            // no file exists for it, so ThumbBmp ends up empty too.
            if (fPhoto == null || fPhoto == "")
            {
                ThumbPath = "";
            }
            else
            {
                ThumbPath = fPhoto;
            }


            SeedText = fUserName;
            DisplayText = fDisplayName;
            DefaultThumbText = DisplayText.Substring(0, Math.Min(DisplayText.Length, 1));
            // The colour is seeded from the user name through SeedText, the same input friend
            // items pass to GetTxtNum.
            System.Drawing.Color temp = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(SeedText));
            DefaultThumbColor = Color.FromArgb(temp.A, temp.R, temp.G, temp.B);
            if (ThumbPath == null || (!ThumbPath.StartsWith("https:") && !ThumbPath.StartsWith("data:image")) && !System.IO.File.Exists(ThumbPath))
            {
                ThumbBmp = "";
            }
            else
            {
                ThumbBmp = ThumbPath;
            }
            SearchMemberList = "";
        }

        /// <summary>
        /// Marks the item as a new invitation: sets NewInvite, switches to the New label and the
        /// highlight brush from the resources, and uses sort value 2. It replaces the label,
        /// background and sort key the constructor chose, and no method here reverts them.
        /// </summary>
        public void SetNew()
        {
            NewInvite = true;
            DisplayStatus = Application.Current.Resources["New"].ToString();
            ItemBackground = Application.Current.Resources["NewInviteBrush"].ToString();
            SortNum = 2;
        }

        string itemBackground;

        /// <summary>
        /// Holds a string, either "Transparent" set during construction or the text of the
        /// NewInviteBrush resource set by SetNew.
        /// </summary>
        public string ItemBackground
        {
            get
            {
                return itemBackground;
            }
            set
            {
                if (itemBackground != value)
                {
                    itemBackground = value;
                    NotifyPropertyChanged("ItemBackground");
                }
            }
        }
        bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }
        /// <summary>
        /// Recomputes ThumbBmp with the same precedence as the friend branch, using the current
        /// ThumbPath and the Contact property's lookup. Call it after ThumbPath or the contact
        /// changes, since assigning ThumbPath alone leaves ThumbBmp as it was. When Contact is
        /// null, as for public search items, only the path test applies and the fallback is an
        /// empty string.
        /// </summary>
        public void SetThumbBmp()
        {
            if (this.Contact != null && this.Contact.IsDelete)
            {
                ThumbBmp = "ListIconUnknown.png";
            }
            else if (this.Contact != null && this.Contact.IsSecretBase())
            {
                ThumbBmp = Application.Current.Resources["SecretBaseThumbBmp"].ToString();
            }
            else
            {
                if (ThumbPath == null || (!ThumbPath.StartsWith("https:") && !ThumbPath.StartsWith("data:image")) && !System.IO.File.Exists(ThumbPath))
                {
                    if (this.Contact != null && this.Contact.IsBotAccount())
                    {
                        ThumbBmp = Application.Current.Resources["TalleraIconBmp1"].ToString();
                    }
                    else
                    {
                        ThumbBmp = ""; ;
                    }
                }
                else
                {
                    ThumbBmp = ThumbPath;
                }
            }
        }
    }

}
