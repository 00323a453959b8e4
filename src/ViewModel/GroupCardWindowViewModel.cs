/*
 * Backs a group card window with change-notifying properties that callers fill in one by one after
 * the empty constructor runs. Its only logic is loading the group's tag list from the database and
 * re-announcing the thumbnail. Every setter stores the value and raises a change event only when
 * the value differs. Each setter passes its property name as a string literal, so renaming a
 * property means renaming that string too. The Group field raises no event and must be set before
 * GetBroadcastTag is called, since that method reads it.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    internal class GroupCardWindowViewModel : BindableBase
    {

        /// <summary>
        /// A plain public field rather than a notifying property: assigning it updates no binding
        /// and only supplies the group that GetBroadcastTag queries.
        /// </summary>
        public GroupInfo Group;
        private String thumbBmp;
        private String defaultThumbText;
        private Color defaultThumbColor;
        private bool joined = false;
        private String groupName;
        private String seedText;
        private String groupDescription;
        private String memberCount;
        private String btnText;
        private bool favorite;
        private bool isEditing;
        private int groupType;
        /// <summary>
        /// The numeric fields start at 0 and the flags at false, while the strings without
        /// initialisers and the tag list stay null until assigned, so bindings may see null at
        /// first.
        /// </summary>
        private long disbandTimestamp = 0;
        private ObservableCollection<TagData> tagList;
        private String titleText;
        private long mainGroupId = 0;
        private bool isPrivate = false;
        /// <summary>
        /// Starts as an empty string rather than null, so a text binding shows nothing until a main
        /// group name is assigned.
        /// </summary>
        private string mainGroupName = "";

        public GroupCardWindowViewModel()
        {
        }

        public string ThumbBmp
        {
            get
            {
                return thumbBmp;
            }

            set
            {
                // String comparison with != is by value, so assigning equal text raises no event
                // and bound views are not refreshed.
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    OnPropertyChanged("ThumbBmp");
                }
            }
        }

        /// <summary>
        /// Raises the change event without touching the value, because the setter's equality check
        /// would skip an identical assignment; bound views then re-read the unchanged ThumbBmp
        /// value.
        /// </summary>
        public void RefreshThumbBmp()
        {
            // 이미 다운로드된 이미지가 있을 테니, ThumbBmp를 다시 set
            OnPropertyChanged("ThumbBmp");
        }

        public String DefaultThumbText
        {
            get
            {
                return defaultThumbText;
            }

            set
            {
                if (defaultThumbText != value)
                {
                    defaultThumbText = value;
                    OnPropertyChanged("DefaultThumbText");
                }
            }
        }

        public Color DefaultThumbColor
        {
            get
            {
                return defaultThumbColor;
            }

            set
            {
                // Color is a value type, so this compares the color values, not object identity.
                if (defaultThumbColor != value)
                {
                    defaultThumbColor = value;
                    OnPropertyChanged("DefaultThumbColor");
                }
            }
        }

        public String GroupName
        {
            get
            {
                return groupName;
            }

            set
            {
                if (groupName != value)
                {
                    groupName = value;
                    OnPropertyChanged("GroupName");
                }
            }
        }

        public String SeedText
        {
            get
            {
                return seedText;
            }

            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    OnPropertyChanged("SeedText");
                }
            }
        }

        public String GroupDescription
        {
            get
            {
                return groupDescription;
            }

            set
            {
                if (groupDescription != value)
                {
                    groupDescription = value;
                    OnPropertyChanged("GroupDescription");
                }
            }
        }

        public String MemberCount
        {
            get
            {
                return memberCount;
            }

            set
            {
                if (memberCount != value)
                {
                    memberCount = value;
                    OnPropertyChanged("MemberCount");
                }
            }
        }

        public String BtnText
        {
            get
            {
                return btnText;
            }

            set
            {
                if (btnText != value)
                {
                    btnText = value;
                    OnPropertyChanged("BtnText");
                }
            }
        }

        public bool Joined
        {
            get
            {
                return joined;
            }

            set
            {
                if (joined != value)
                {
                    joined = value;
                    OnPropertyChanged("Joined");
                }
            }
        }

        public bool Favorite
        {
            get
            {
                return favorite;
            }

            set
            {
                if (favorite != value)
                {
                    favorite = value;
                    OnPropertyChanged("Favorite");
                }
            }
        }

        public bool IsEditing
        {
            get
            {
                return isEditing;
            }

            set
            {
                if (isEditing != value)
                {
                    isEditing = value;
                    OnPropertyChanged("IsEditing");
                }
            }
        }

        public int GroupType
        {
            get
            {
                return groupType;
            }

            set
            {
                if (groupType != value)
                {
                    groupType = value;
                    OnPropertyChanged("GroupType");
                }
            }
        }

        public long DisbandTimestamp
        {
            get
            {
                return disbandTimestamp;
            }

            set
            {
                if (disbandTimestamp != value)
                {
                    disbandTimestamp = value;
                    OnPropertyChanged("DisbandTimestamp");
                }
            }
        }



        public string TitleText
        {
            get
            {
                return titleText;
            }

            set
            {
                if (titleText != value)
                {
                    titleText = value;
                    OnPropertyChanged("TitleText");
                }
            }
        }

        public long MainGroupId
        {
            get
            {
                return mainGroupId;
            }

            set
            {
                if (mainGroupId != value)
                {
                    mainGroupId = value;
                    OnPropertyChanged("MainGroupId");
                }
            }
        }

        public bool IsPrivate
        {
            get
            {
                return isPrivate;
            }

            set
            {
                if (isPrivate != value)
                {
                    isPrivate = value;
                    OnPropertyChanged("IsPrivate");
                }
            }
        }

        public string MainGroupName
        {
            get
            {
                return mainGroupName;
            }

            set
            {
                if (mainGroupName != value)
                {
                    mainGroupName = value;
                    OnPropertyChanged("MainGroupName");
                }
            }
        }

        public ObservableCollection<TagData> TagList
        {
            get
            {
                return tagList;
            }

            set
            {
                // Compares references, not contents. Assigning the same collection instance raises
                // nothing, and edits to the collection reach views only through
                // ObservableCollection's own events.
                if (tagList != value)
                {
                    tagList = value;
                    OnPropertyChanged("TagList");
                }
            }
        }

        /// <summary>
        /// Copies the database's tag list for Group into a fresh ObservableCollection. Because the
        /// new instance never equals the old reference, TagList raises its change event on every
        /// call, even when the tags are the same.
        /// </summary>
        public void GetBroadcastTag()
        {
            // If GetTagList throws, the exception leaves the method and TagList keeps its old
            // value. A null list would make the collection constructor throw.
            TagList = new ObservableCollection<TagData>(DBManager.GetInstance().GetTagList(Group));
        }
    }
}
