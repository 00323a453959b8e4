/*
 * Represents one group row in a list and exposes its display data to bindings through
 * INotifyPropertyChanged. Most properties store their value and raise PropertyChanged with their
 * name only when it changes. Id, Photo, MainChatroomId and Favorite are plain members that raise
 * nothing. SetThumb derives the Thumb image path from Id and Photo, so both must be set before it
 * is called, and Thumb does not follow later changes to them on its own.
 */
using rmg = CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    public class JointGroupListItem : INotifyPropertyChanged
    {
        private String thumb = "";
        private String displayName = "";
        private String seedText = "";
        private long disbandTimestamp = 0;
        private bool isOfficial = false;
        private Color defaultThumbColor;
        /// <summary>
        /// Starts at -1, so calling SetThumb before Id is assigned builds a folder path ending in
        /// \Group\-1.
        /// </summary>
        public long Id = -1;
        /// <summary>
        /// A public field, not a property: changing it raises nothing and does not refresh Thumb
        /// until SetThumb runs again.
        /// </summary>
        public String Photo = "";
        private int intParam1 = 0;
        private int memberCount = 0;
        private string defaultThumbText = "";
        public JointGroupListItem() { }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Without the null check, raising the event with no subscribers would throw.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public String Thumb
        {
            get => thumb;
            set
            {
                if (thumb != value)
                {
                    thumb = value;
                    NotifyPropertyChanged("Thumb");
                }
            }
        }
        public string DisplayName
        {
            get => displayName;
            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }
        public string SeedText
        {
            get => seedText;
            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    NotifyPropertyChanged("SeedText");
                }
            }
        }
        /// <summary>
        /// Auto-property with no change notification, so bindings do not see later updates to it.
        /// </summary>
        public long MainChatroomId
        {
            get; set;
        }
        public void SetThumb()
        {
            // The folder is built by plain concatenation onto whatever GetFolder returns. Example:
            // with Id 42 and Photo "p1", Thumb becomes that folder followed by \Group\42\p1.png.
            String folderName = DataManager.GetInstance().GetFolder() + @"\Group\" + this.Id.ToString();
            String thumb = "";
            // When ProfileHandler reports the key as empty, thumb stays an empty string, which
            // clears any earlier Thumb.
            if (!ProfileHandler.IsEmptyPhotoKey(this.Photo))
            {
                thumb = Path.Combine(folderName, Photo + ".png");

            }
            // Assigning through the property raises Thumb only when the new path differs from the
            // current one.
            this.Thumb = thumb;
        }
        public long DisbandTimestamp
        {
            get => disbandTimestamp;
            set
            {
                if (disbandTimestamp != value)
                {
                    disbandTimestamp = value;
                    NotifyPropertyChanged("DisbandTimestamp");
                }
            }
        }
        public bool IsOfficial
        {
            get => isOfficial;
            set
            {
                if (isOfficial != value)
                {
                    isOfficial = value;
                    NotifyPropertyChanged("IsOfficial");
                }
            }
        }
        public int IntParam1
        {
            get => intParam1;
            set
            {
                if (intParam1 != value)
                {
                    intParam1 = value;
                    NotifyPropertyChanged("IntParam1");
                }
            }
        }
        public int MemberCount
        {
            get => memberCount;
            set
            {
                if (memberCount != value)
                {
                    memberCount = value;
                    NotifyPropertyChanged("MemberCount");
                }
            }
        }

        /// <summary>
        /// Color compares by its channel values, so assigning an equal color raises nothing.
        /// </summary>
        public Color DefaultThumbColor
        {
            get => defaultThumbColor;
            set
            {
                if (defaultThumbColor != value)
                {
                    defaultThumbColor = value;
                    NotifyPropertyChanged("DefaultThumbColor");
                }
            }
        }

        public string DefaultThumbText
        {
            get => defaultThumbText;
            set
            {
                if (defaultThumbText != value)
                {
                    defaultThumbText = value;
                    NotifyPropertyChanged("DefaultThumbText");
                }
            }
        }
        /// <summary>
        /// Plain auto-property: toggling it raises no PropertyChanged.
        /// </summary>
        public bool Favorite { get; set; }
    }
}
