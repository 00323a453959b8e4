/*
 * Models one group entry for a list: its name, member count, avatar, flags and sort bucket.
 * Setting DisplayName or MemberCount rebuilds DisplayGroupTitle. Setting PhotoKey calls
 * SetThumbPath, which derives fallback initials, a color and a local image path, and queues a
 * download when the file is absent. The constructor sets ID and DisplayName before PhotoKey
 * because SetThumbPath reads both. It then maps SortNum to a resource label and calls SetThumbPath
 * once more.
 */
using System;
using System.Linq;
using Microsoft.VisualBasic.CompilerServices;
using LorraRex.Util;
using System.ComponentModel;
using LorraRex.Data;

namespace LorraRex.DB.Data
{
    public class SimpleSubGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public void NotifyPropertyChanged(string propName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        public Int64 ID { get; set; }
        private string photoKey = "";
        public string PhotoKey
        {
            get { return photoKey; }
            set
            {
                if (photoKey != value)
                {
                    photoKey = value;
                    SetThumbPath();
                }
            }
        }
        /// <summary>
        /// The placeholder text takes up to two leading characters of DisplayName ("Team" gives
        /// "Te", "A" gives "A"), and the color comes from the ID; DisplayName must not be null here
        /// because its Length is read.
        /// </summary>
        public void SetThumbPath()
        {
            DefaultThumbText = DisplayName.Substring(0, Math.Min(DisplayName.Length, 2));
            var col = LorraRex.Util.ImageUtil.getAvatarBGColor(ID);
            DefaultThumbColor = System.Windows.Media.Color.FromArgb(col.A,col.R,col.G,col.B);
            // A photo key counted as empty clears ThumbBmp; otherwise the path is the data folder,
            // then the ID, then PhotoKey plus ".png".
            if (LorraRex.Mqtt.Handler.ProfileHandler.IsEmptyPhotoKey(PhotoKey))
            {
                ThumbBmp = "";
            }
            else
            {
                string dataFolder = LorraRex.Data.DataManager.GetInstance().GetFolder() + "\\" + ID.ToString();
                ThumbBmp = System.IO.Path.Combine(dataFolder, PhotoKey + ".png");
                if (!LorraRex.Mqtt.Handler.ProfileHandler.IsEmptyPhotoKey(PhotoKey))
                {
                    // If the image is not on disk yet, a download is queued for this ID and key,
                    // and ThumbBmp already points at the place where the file is expected.
                    if (!System.IO.File.Exists(ThumbBmp))
                    {
                        LorraRex.Util.HeadPortraitUtil.GetInstance().AddDownloadTask(ID.ToString(), PhotoKey, true, false);
                    }
                }
            }
        }
        private string displayGroupTitle = "";
        public string DisplayGroupTitle
        {
            get { return displayGroupTitle; }
            set
            {
                if (displayGroupTitle != value)
                {
                    displayGroupTitle = value;
                    NotifyPropertyChanged(nameof(DisplayGroupTitle));
                }
            }
        }

        private int memberCount = 0;
        public int MemberCount
        {
            get { return memberCount; }
            set
            {
                if (memberCount != value)
                {
                    memberCount = value;
                    // A count of 0 or less shows just the name; for example, "Dev" with 5 members
                    // gives "Dev(5)".
                    DisplayGroupTitle = DisplayName + (MemberCount > 0 ? "(" + MemberCount.ToString() + ")" : "");
                }
            }
        }

        private string displayName = "";
        public string DisplayName
        {
            get { return displayName; }
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    // The title is rebuilt here as well, so whichever of name or count changes
                    // last, the title stays consistent.
                    DisplayGroupTitle = DisplayName + (MemberCount > 0 ? "(" + MemberCount.ToString() + ")" : "");
                }
            }
        }

        private bool isSelect = false;
        public bool IsSelect
        {
            get { return isSelect; }
            set
            {
                if (isSelect != value)
                {
                    isSelect = value;
                    NotifyPropertyChanged(nameof(IsSelect));
                }
            }
        }

        private bool isAdmin = false;
        public bool IsAdmin
        {
            get
            {
                return isAdmin;
            }
            set
            {
                if (isAdmin != value)
                {
                    isAdmin = value;
                    NotifyPropertyChanged(nameof(IsAdmin));
                }
            }
        }

        public System.Windows.Media.Color DefaultThumbColor { get; set; }

        private string thumbBmp = "";
        public string ThumbBmp
        {
            get { return thumbBmp; }
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    NotifyPropertyChanged(nameof(IsSelect));
                }
            }
        }

        /// <summary>
        /// This private auto-property serves as the backing storage for IsFavorite.
        /// </summary>
        private bool isFavorite { get; set; }
        public bool IsFavorite
        {
            get { return isFavorite; }
            set
            {
                if (isFavorite != value)
                {
                    isFavorite = value;
                    NotifyPropertyChanged(nameof(IsFavorite));
                }
            }
        }

        private bool isOfficial = false;
        public bool IsOfficial
        {
            get { return isOfficial; }
            set
            {
                if (isOfficial != value)
                {
                    isOfficial = value;
                    NotifyPropertyChanged(nameof(IsFavorite));
                }
            }
        }
        public string DisplayStatus { get; set; }
        public int SortNum { get; set; }
        public string SortName { get; set; }

        public bool Join { get; set; }
        public bool IsPrivate { get; set; }

        public string DefaultThumbText { get; set; }

        public SimpleSubGroup(Int64 id, int memberCount, string displayName, string photoKey, bool isAdmin, bool join, bool isPrivate, bool isFavorite, int sortNum,bool isOfficial)
        {
            ID = id;
            // MemberCount comes first, so the title is built once with an empty name and then
            // rebuilt when DisplayName arrives.
            MemberCount = memberCount;
            DisplayName = displayName;
            // If photoKey equals the current value, the setter does nothing, which is why
            // SetThumbPath runs again at the end.
            PhotoKey = photoKey;
            IsAdmin = isAdmin;
            Join = join;
            IsPrivate = isPrivate;
            IsFavorite = isFavorite;
            // A sortNum of 0 picks a bucket from the flags: joined gives 1, else private gives 3,
            // else 2; any other value is kept, so SortNum is never 0 after this.
            if (sortNum == 0)
            {
                if (Join) SortNum = 1; else if (IsPrivate) SortNum = 3; else SortNum = 2;
            }
            else
            {
                SortNum = sortNum;
            }
            IsOfficial = isOfficial;
            // Buckets 1 and 2 share the same label, and values outside 0 to 3 leave SortName null.
            switch (SortNum)
            {
                case 0:
                    SortName = App.Current.Resources["STR_ALL"].ToString();//所有群组
                    break;
                case 1:
                    SortName = App.Current.Resources["STR_OFFICIAL_GROUP"].ToString();//公開群組                    
                    break;
                case 2:
                    SortName = App.Current.Resources["STR_OFFICIAL_GROUP"].ToString();//公開群組                    
                    break;
                case 3:
                    SortName = App.Current.Resources["STR_PRIVATE_GROUP"].ToString();//私人群組
                    break;             
                default:
                    break;
            }
            // This call ensures the thumbnail fields are set even when the PhotoKey setter skipped
            // them.
            SetThumbPath();
        }
    }
}
