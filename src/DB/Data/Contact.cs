using LorraRex.Data;
using LorraRex.Util;
using System;
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    // a BindableBase, as the member lists put contacts and section headers in one list
    public class Contact : BindableBase
    {
        public void NotifyPropertyChanged(string propName)
        {
            OnPropertyChanged(propName);
        }

        // member position in a group
        public enum LevelTypeDefine
        {
            MEMBER = 0,
            ADMIN = 9,
            OWNER = 10,
        }

        // kind of a tag member
        public enum Type
        {
            contact = 0,
            group = 1,
        }

        public const string account_name = DBSchema.CONTACT_ACCOUNT_NAME;
        public const string IS_NAME_CONTACT_FORMAT = "{0}";
        /// <summary>
        /// The backslash is part of the value so that these can be appended straight onto a folder
        /// path.
        /// </summary>
        public const string IMAGE_FOLDER = @"\Image";
        public const string STICKER_FOLDER = @"\Sticker";

        /// <summary>
        /// Null strings become "", and fields are set directly, so construction raises no
        /// PropertyChanged. Later assignments through the setters are not coalesced, except Remark.
        /// </summary>
        public Contact(long id, string accountName, string customId, string displayName, string email = "", bool favorite = false,
            bool friend = false, string pubKey = "", string priKey = "", bool mute = false, string keySerial = "", string editDisplayName = "",
            string photoKey = "", long encodeHashID = 0, bool noRead = false, bool newFriend = false, bool haveKey = false, long confirmDate = 0,
            int status = 0, bool block = false, string statusMessage = "", long readToDeleteMillisecond = 0, long userId = 0,
            int textBubbleColor = 0, bool isDelete = false, string remark = "", int official = 0, long msgDeleteSec = -1,
            long defaultKeyCreateDate = 0, int illegalAlert = 0, long pqVersion = 0, long pqKeyVersion = 0)
        {
            ID = id;
            AccountName = accountName ?? "";
            CustomId = customId ?? "";
            displayName_ = displayName ?? "";
            Email = email ?? "";
            favorite_ = favorite;
            Friend = friend;
            PubKey = pubKey ?? "";
            PriKey = priKey ?? "";
            mute_ = mute;
            KeySerial = keySerial ?? "";
            editDisplayName_ = editDisplayName ?? "";
            photoKey_ = photoKey ?? "";
            EncodeHashID = encodeHashID;
            NoRead = noRead;
            NewFriend = newFriend;
            HaveKey = haveKey;
            ConfirmDate = confirmDate;
            Status = status;
            block_ = block;
            statusMessage_ = statusMessage ?? "";
            ReadToDeleteMillisecond = readToDeleteMillisecond;
            UserId = userId;
            TextBubbleColor = textBubbleColor;
            IsDelete = isDelete;
            remark_ = remark ?? "";
            Official = official;
            MsgDeleteSec = msgDeleteSec;
            DefaultKeyCreateDate = defaultKeyCreateDate;
            IllegalAlert = illegalAlert;
            PQVersion = pqVersion;
            PQKeyVersion = pqKeyVersion;
            // This must follow the assignments of displayName_ and editDisplayName_, which
            // GetDisplayName reads. It is computed once here, and later changes to DisplayName or
            // EditDisplayName do not update it.
            nameForDisplay = GetDisplayName();

            // The first match wins: an illegal alert outranks both official marks, and the Tallera
            // check by account name comes before the generic official flag. For example,
            // illegalAlert 1 with official 1 gives IllegalAlert.
            if (illegalAlert != 0)
            {
                isTalleraOfficial = ConstantUtil.IDENTITY_ICON.IllegalAlert;
            }
            else if (CommonUtil.IsTalleraOfficial(AccountName))
            {
                isTalleraOfficial = ConstantUtil.IDENTITY_ICON.TalleraOfficial;
            }
            else if (official != 0)
            {
                isTalleraOfficial = ConstantUtil.IDENTITY_ICON.CommonOfficial;
            }
        }

        public long ID { get; set; }
        public string AccountName { get; set; }
        public string CustomId { get; set; }
        public string Email { get; set; }
        public bool Friend { get; set; }
        public string PubKey { get; set; }
        public string PriKey { get; set; }
        public string KeySerial { get; set; }
        public long EncodeHashID { get; set; }
        public bool NoRead { get; set; }
        public bool NewFriend { get; set; }
        public bool HaveKey { get; set; }
        public long ConfirmDate { get; set; }
        public int Status { get; set; }
        public long ReadToDeleteMillisecond { get; set; }
        public long UserId { get; set; }
        public int TextBubbleColor { get; set; }
        public bool IsDelete { get; set; }
        public int Official { get; set; }
        public long MsgDeleteSec { get; set; }
        public long DefaultKeyCreateDate { get; set; }
        public int IllegalAlert { get; set; }
        public long PQVersion { get; set; }
        public long PQKeyVersion { get; set; }

        // group member data, filled from a member list
        public bool Self { get; set; }
        public bool EditAuth { get; set; }
        public string DefaultThumbText { get; set; } = "";

        // kept boxed so that loading a Contact loads no WPF type
        private object defaultThumbColor;
        public System.Windows.Media.Color DefaultThumbColor
        {
            // When never set, this reads as default(Color), with all four channels 0.
            get { return defaultThumbColor == null ? default : (System.Windows.Media.Color)defaultThumbColor; }
            set { defaultThumbColor = value; }
        }

        private string displayName_;
        public string DisplayName
        {
            get { return displayName_; }
            set
            {
                if (displayName_ != value)
                {
                    displayName_ = value;
                    NotifyPropertyChanged(nameof(DisplayName));
                }
            }
        }

        private string editDisplayName_;
        public string EditDisplayName
        {
            get { return editDisplayName_; }
            set
            {
                if (editDisplayName_ != value)
                {
                    editDisplayName_ = value;
                    NotifyPropertyChanged(nameof(EditDisplayName));
                }
            }
        }

        private string nameForDisplay;
        public string NameForDisplay
        {
            get { return nameForDisplay; }
            set
            {
                if (nameForDisplay != value)
                {
                    nameForDisplay = value;
                    NotifyPropertyChanged(nameof(NameForDisplay));
                }
            }
        }

        private string photoKey_;
        public string PhotoKey
        {
            get { return photoKey_; }
            set
            {
                if (photoKey_ != value)
                {
                    photoKey_ = value;
                    NotifyPropertyChanged(nameof(PhotoKey));
                }
            }
        }

        private string thumbPath;
        public string ThumbPath
        {
            get
            {
                // The path is computed on first read. SetThumbPath assigns through the setter, so
                // that first read can raise PropertyChanged.
                if (thumbPath == null)
                {
                    SetThumbPath();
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

        private string thumbBmp = "";
        public string ThumbBmp
        {
            get { return thumbBmp; }
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    NotifyPropertyChanged(nameof(ThumbBmp));
                }
            }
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

        private bool mute_;
        public bool Mute
        {
            get { return mute_; }
            set
            {
                if (mute_ != value)
                {
                    mute_ = value;
                    NotifyPropertyChanged(nameof(Mute));
                }
            }
        }

        private bool block_;
        public bool Block
        {
            get { return block_; }
            set
            {
                if (block_ != value)
                {
                    block_ = value;
                    NotifyPropertyChanged(nameof(Block));
                }
            }
        }

        private string remark_;
        public string Remark
        {
            get { return remark_; }
            set
            {
                if (remark_ != value)
                {
                    // The null check runs after the comparison, so assigning null stores "" and
                    // still raises a change even when the remark was already "".
                    remark_ = value ?? "";
                    NotifyPropertyChanged(nameof(Remark));
                }
            }
        }

        private string statusMessage_;
        public string StatusMessage
        {
            get { return statusMessage_; }
            set
            {
                if (statusMessage_ != value)
                {
                    statusMessage_ = value;
                    NotifyPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        private bool isSelected = false;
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

        private int position = (int)LevelTypeDefine.MEMBER;
        public int Position
        {
            get { return position; }
            set
            {
                if (position != value)
                {
                    position = value;
                    NotifyPropertyChanged(nameof(Position));
                }
            }
        }

        private ConstantUtil.IDENTITY_ICON isTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;
        public ConstantUtil.IDENTITY_ICON IsTalleraOfficial
        {
            get { return isTalleraOfficial; }
            set
            {
                if (isTalleraOfficial != value)
                {
                    isTalleraOfficial = value;
                    NotifyPropertyChanged(nameof(IsTalleraOfficial));
                }
            }
        }

        // the same icon, under the name the profile handler sets
        public ConstantUtil.IDENTITY_ICON IsLetstalkOfficial
        {
            get { return IsTalleraOfficial; }
            set { IsTalleraOfficial = value; }
        }

        public string GetDisplayName()
        {
            // The precedence is own edit, then the contact's name, then the account name; null and
            // "" both count as missing. For example, edit "" with display "B" gives "B".
            if (!string.IsNullOrEmpty(EditDisplayName))
            {
                return EditDisplayName;
            }
            if (!string.IsNullOrEmpty(DisplayName))
            {
                return DisplayName;
            }
            return AccountName;
        }

        // the name other members see, without this user's own edit
        public string GetDisplayNameForOther()
        {
            return string.IsNullOrEmpty(DisplayName) ? AccountName : DisplayName;
        }

        public string GetCustomID()
        {
            // The account name stands in when no custom ID is set, whether null or "".
            return string.IsNullOrEmpty(CustomId) ? AccountName : CustomId;
        }

        public void SetThumbPath()
        {
            // An empty key gives "" rather than null, so the lookup on read is not repeated.
            if (string.IsNullOrEmpty(PhotoKey))
            {
                ThumbPath = "";
            }
            else if (IsBotAccount())
            {
                // The bot domain is a format string whose {0} receives the photo key.
                ThumbPath = string.Format(ServerConstant.GetBotS3Domain(), PhotoKey);
            }
            else
            {
                ThumbPath = HeadPortraitUtil.GetThumbPath(AccountName, PhotoKey);
            }
        }

        public bool IsBotAccount()
        {
            // Bot accounts are recognised only by the case-sensitive "um" prefix on the account
            // name.
            return AccountName.StartsWith("um");
        }

        public bool IsSecretBase()
        {
            // The secret base account's name is SECRET_BASE_ACCOUNT formatted with the user's own
            // account.
            return AccountName == string.Format(ConstantUtil.SECRET_BASE_ACCOUNT, DataManager.GetInstance().GetAccount());
        }

        public bool IsDeviceLinkAccount()
        {
            // A contact counts as the device-link account when its name equals the user's own
            // account.
            return AccountName == DataManager.GetInstance().GetAccount();
        }

        public bool IsContact()
        {
            // Being a contact depends only on the Friend flag.
            return Friend;
        }
    }
}
