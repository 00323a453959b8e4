/*
 * Holds the state of a photo viewer dialog and tells its view what to do through MomentPhotoAction
 * messages on WeakReferenceMessenger.Default. Assigning CurrentPhoto is the main path. It moves
 * the IsCurrent flag from the old item to the new one, and ShowSingleImage then finds the item's
 * position in PhotoGallery and announces it. ShowSingleImage also leaves gallery mode and copies
 * the image path, the GIF and video flags and the creator details into bindable properties, while
 * the DisplayImage setter in turn switches the zoom and download buttons. Its notifying setters
 * raise PropertyChanged only when the value actually changes.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;
using ResourceConstant = LorraRex.Util.ResourceKeys;
using LorraRex.ViewModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex.ViewModel
{
    internal class MomentPhotoDialogViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// NoteId and RoomId are public fields rather than properties, so writing them raises no
        /// PropertyChanged and bindings to them do not refresh.
        /// </summary>
        public long NoteId = -1;

        public string RoomId = "";

        private string? displayImage;

        private string roomDisplayText;

        private bool galleryMode = false;

        private ObservableCollection<BaseFileData>? photoGallery;

        private BaseFileData? currentPhoto;

        private bool isGif = false;

        private bool isMaximized;

        private bool showGrid = true;

        /// <summary>
        /// Starts true and stays so until ShowSingleImage copies the flag of the first shown item.
        /// </summary>
        private bool isVideo = true;

        private bool enableGallery = true;

        private string noteType = "";

        private string photoIndex = "";

        private string creatorThumbPath = "";

        private string creatorDisplayName = "";

        private string creatorName = "";

        private long createTime = 0;

        /// <summary>
        /// Read from the current WPF Application's resources when the view model is built, so
        /// construction needs Application.Current to exist. The string is copied once and does not
        /// follow later resource changes.
        /// </summary>
        private string alertMsg = Application.Current.Resources[ResourceConstant.DOWNLOAD_IN_PROGRESS].ToString() ?? "";

        private bool enabledZoomIn = true;

        private bool enabledZoomOut = true;

        private bool enabledForward = true;

        private bool enabledDownload = true;

        /// <summary>
        /// Only the icon is set here. PhotoGallery must be assigned before a non-null CurrentPhoto,
        /// because ShowSingleImage walks it, and NoteType should be set first too, since it decides
        /// which image path is shown.
        /// </summary>
        public MomentPhotoDialogViewModel()
        {
            AppIcon = AppUtil.GetAppIconName();
        }

        public string? DisplayImage
        {
            get
            {
                return displayImage;
            }
            set
            {
                // Null and repeated values are ignored, so assigning null never clears the image
                // and never touches the button flags.
                if (displayImage != value && value != null)
                {
                    if (displayImage == "")
                    {
                        EnabledZoomIn = false;
                        EnabledZoomOut = false;
                        EnabledDownload = false;
                    }
                    else
                    {
                        // Zoom in, zoom out and download are switched together, on only for a
                        // non-empty path: "a.jpg" turns all three on, and "" turns them off.
                        EnabledZoomIn = value != "";
                        EnabledZoomOut = EnabledZoomIn;
                        EnabledDownload = EnabledZoomIn;
                    }
                    displayImage = value;
                    OnPropertyChanged(nameof(DisplayImage));
                }
            }
        }

        public bool GalleryMode
        {
            get
            {
                return galleryMode;
            }
            set
            {
                if (galleryMode != value)
                {
                    galleryMode = value;
                    OnPropertyChanged(nameof(GalleryMode));

                    // The message is sent only on a real change and after PropertyChanged, so a
                    // view reacting to it already sees the new GalleryMode value.
                    WeakReferenceMessenger.Default.Send(new MomentPhotoAction()
                    {
                        Type = MomentPhotoActionType.OnGalleryModeChanged
                    });
                }
            }
        }

        public bool IsGif
        {
            get
            {
                return isGif;
            }
            set
            {
                if (isGif != value)
                {
                    isGif = value;
                    OnPropertyChanged(nameof(IsGif));
                }
            }
        }

        public string RoomDisplayText
        {
            get
            {
                return roomDisplayText;
            }
            set
            {
                // Null is ignored, so the text can only be cleared by assigning an empty string.
                if (roomDisplayText != value && value != null)
                {
                    roomDisplayText = value;
                    OnPropertyChanged(nameof(RoomDisplayText));
                }
            }
        }

        public ObservableCollection<BaseFileData>? PhotoGallery
        {
            get
            {
                return photoGallery;
            }
            set
            {
                if (photoGallery != value)
                {
                    photoGallery = value;
                    OnPropertyChanged(nameof(PhotoGallery));
                }
            }
        }

        public BaseFileData? CurrentPhoto
        {
            get
            {
                return currentPhoto;
            }
            set
            {
                // Only a change triggers the update, so assigning the already current photo
                // neither resends the index nor reloads the display.
                if (currentPhoto != value)
                {
                    // The old item's IsCurrent is cleared before the new one's is set. As long as
                    // items are only switched through this property, at most one photo carries the
                    // flag.
                    if (currentPhoto != null)
                    {
                        currentPhoto.IsCurrent = false;
                    }

                    currentPhoto = value;

                    if (currentPhoto != null)
                    {
                        currentPhoto.IsCurrent = true;
                    }

                    // ShowSingleImage runs before PropertyChanged, so the index message and the
                    // display fields are already updated when CurrentPhoto listeners fire.
                    // Assigning null sends index -1.
                    ShowSingleImage(currentPhoto);
                    OnPropertyChanged(nameof(CurrentPhoto));
                }
            }
        }

        public bool ShowGrid
        {
            get
            {
                return showGrid;
            }
            set
            {
                if (showGrid != value)
                {
                    showGrid = value;
                    OnPropertyChanged(nameof(ShowGrid));
                }
            }
        }

        public bool IsVideo
        {
            get
            {
                return isVideo;
            }
            set
            {
                if (isVideo != value)
                {
                    isVideo = value;
                    OnPropertyChanged(nameof(IsVideo));
                }
            }
        }

        /// <summary>
        /// Shows one photo: it sends the photo's gallery position, takes the dialog out of gallery
        /// mode and fills the display and creator properties. A null argument only sends index -1
        /// and leaves every other property unchanged.
        /// </summary>
        public void ShowSingleImage(BaseFileData? photoData)
        {
            if (photoData == null)
            {
                WeakReferenceMessenger.Default.Send(new MomentPhotoAction()
                {
                    Type = MomentPhotoActionType.SetCurrentIndex,
                    Param = -1
                });
            }
            else
            {
                // Items are matched by ObjectId rather than by reference, and the loop stops at
                // the first match. If nothing matches, no SetCurrentIndex message is sent at all.
                // Example: a photo whose ObjectId equals that of the third item sends Param 2.
                for (int i = 0; i < PhotoGallery.Count; i++)
                {
                    if (PhotoGallery[i].ObjectId == photoData.ObjectId)
                    {
                        WeakReferenceMessenger.Default.Send(new MomentPhotoAction()
                        {
                            Type = MomentPhotoActionType.SetCurrentIndex,
                            Param = i
                        });
                        break;
                    }
                }

                // Setting this to false sends OnGalleryModeChanged only when the dialog was in
                // gallery mode.
                GalleryMode = false;
                IsGif = CommonUtil.SimpleCheckFileIsGif(photoData.FileName);
                // For post notes the item is cast to PostFileData and its OriImgPath is shown; for
                // any other NoteType its PostPhotoUrl is shown.
                DisplayImage = NoteType == ConstantUtil.NOTE_TYPE_POST ? ((PostFileData)photoData).OriImgPath : photoData.PostPhotoUrl;

                // Kanban items update only IsVideo and CreatorName, so CreatorDisplayName,
                // CreatorThumbPath and CreateTime keep whatever values they held before.
                if (photoData is KanbanFileData)
                {
                    IsVideo = photoData.IsVideo;
                    CreatorName = photoData.CreatorName;
                }
                else
                {
                    // Every non-kanban item is cast to PostFileData, and all of its creator fields
                    // are copied over.
                    IsVideo = photoData.IsVideo;
                    CreatorDisplayName = ((PostFileData)photoData).CreatorDisplayName;
                    CreatorName = ((PostFileData)photoData).CreatorName;
                    CreatorThumbPath = ((PostFileData)photoData).CreatorThumbPath;
                    CreateTime = ((PostFileData)photoData).CreateTime;
                }
            }
        }

        /// <summary>
        /// Releases nothing held by this object; it only forces a full garbage collection.
        /// </summary>
        public void Dispose()
        {
            GC.Collect();
        }

        public string AppIcon { get; set; }

        public bool EnableGallery
        {
            get
            {
                return enableGallery;
            }
            set
            {
                if (enableGallery != value)
                {
                    enableGallery = value;
                    OnPropertyChanged(nameof(EnableGallery));
                }
            }
        }

        public string NoteType
        {
            get
            {
                return noteType;
            }
            set
            {
                if (noteType != value)
                {
                    noteType = value;
                    OnPropertyChanged(nameof(NoteType));
                }
            }
        }

        public string PhotoIndex
        {
            get
            {
                return photoIndex;
            }
            set
            {
                if (photoIndex != value)
                {
                    photoIndex = value;
                    OnPropertyChanged(nameof(PhotoIndex));
                }
            }
        }

        public string CreatorThumbPath
        {
            get
            {
                return creatorThumbPath;
            }
            set
            {
                if (creatorThumbPath != value)
                {
                    creatorThumbPath = value;
                    OnPropertyChanged(nameof(CreatorThumbPath));
                }
            }
        }

        public string CreatorDisplayName
        {
            get
            {
                return creatorDisplayName;
            }
            set
            {
                if (creatorDisplayName != value)
                {
                    creatorDisplayName = value;
                    OnPropertyChanged(nameof(CreatorDisplayName));
                }
            }
        }

        public string CreatorName
        {
            get
            {
                return creatorName;
            }
            set
            {
                if (creatorName != value)
                {
                    creatorName = value;
                    OnPropertyChanged(nameof(CreatorName));
                }
            }
        }

        public long CreateTime
        {
            get
            {
                return createTime;
            }
            set
            {
                if (createTime != value)
                {
                    createTime = value;
                    OnPropertyChanged(nameof(CreateTime));
                }
            }
        }

        public string AlertMsg
        {
            get
            {
                return alertMsg;
            }
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged(nameof(AlertMsg));
                }
            }
        }

        public bool IsMaximized
        {
            get
            {
                return isMaximized;
            }
            set
            {
                if (isMaximized != value)
                {
                    isMaximized = value;
                    OnPropertyChanged(nameof(IsMaximized));
                }
            }
        }

        public bool EnabledZoomIn
        {
            get
            {
                return enabledZoomIn;
            }
            set
            {
                if (enabledZoomIn != value)
                {
                    enabledZoomIn = value;
                    OnPropertyChanged(nameof(EnabledZoomIn));
                }
            }
        }

        public bool EnabledZoomOut
        {
            get
            {
                return enabledZoomOut;
            }
            set
            {
                if (enabledZoomOut != value)
                {
                    enabledZoomOut = value;
                    OnPropertyChanged(nameof(EnabledZoomOut));
                }
            }
        }

        public bool EnabledForward
        {
            get
            {
                return enabledForward;
            }
            set
            {
                if (enabledForward != value)
                {
                    enabledForward = value;
                    OnPropertyChanged(nameof(EnabledForward));
                }
            }
        }

        public bool EnabledDownload
        {
            get
            {
                return enabledDownload;
            }
            set
            {
                if (enabledDownload != value)
                {
                    enabledDownload = value;
                    OnPropertyChanged(nameof(EnabledDownload));
                }
            }
        }
    }

    /// <summary>
    /// Message sent through WeakReferenceMessenger.Default. For SetCurrentIndex, Param carries the
    /// boxed gallery index, or -1 when no photo is shown; for OnGalleryModeChanged it stays null.
    /// </summary>
    public class MomentPhotoAction
    {
        public MomentPhotoActionType Type { get; set; }
        public object Param { get; set; }
    }
}
