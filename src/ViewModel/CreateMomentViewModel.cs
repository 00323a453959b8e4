/*
 * Keeps the bindable state of a WPF editing window: up to five media tiles with their sizes and
 * positions, up to four attached files, link preview fields, two option lists, titles and the
 * edited text. Each settable property stores its value and raises a change notification through
 * BindableBase only when the new value differs, so assigning an equal value raises nothing. The
 * constructor fills the icon, the social title and a date-based default album name. SetImagePanel
 * turns a list of post files into sizes, margins and alignments for the tile slots. The EditMsg
 * setter applies a length limit that depends on Type, so Type should be set before text is
 * assigned, and over-long input sends a warning through MqttEvent tagged with Identify.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Data;

using LorraRex.Util;
using System.Windows;
using static LorraRex.DB.Data.MomentData;

namespace LorraRex.ViewModel
{
    class CreateMomentViewModel : BindableBase
    {
        /// <summary>
        /// Starts false and changes only through IsCreateMode.
        /// </summary>
        private bool isCreateMode = false;

        private double panelMaxHeight;

        /// <summary>
        /// Sources for up to five media tiles. SetImagePanel sizes slot n from list entry n-1 but
        /// never writes these strings, so callers assign them separately.
        /// </summary>
        private string image1;
        private string image2;
        private string image3;
        private string image4;
        private string image5;
        /// <summary>
        /// Kept as text so the view can show it as it is; nothing in this class computes it.
        /// </summary>
        private string imageMoreCount;
        /// <summary>
        /// Flags paired with Image1 to Image5, all false at start.
        /// </summary>
        private bool isVideo1 = false;
        private bool isVideo2 = false;
        private bool isVideo3 = false;
        private bool isVideo4 = false;
        private bool isVideo5 = false;
        /// <summary>
        /// Up to four attached file names with their sizes, both held as text. HasMoreFile is set
        /// by callers and is not derived from these fields.
        /// </summary>
        private string file1;
        private string fileSize1;
        private string file2;
        private string fileSize2;
        private string file3;
        private string fileSize3;
        private string file4;
        private string fileSize4;
        private bool hasMoreFile = false;

        /// <summary>
        /// Option lists for two combo boxes; the class only stores them and notifies, and the items
        /// come from whoever assigns them.
        /// </summary>
        private CollectionView msgSurviveComboBox;
        private CollectionView publicSettingComboBox;

        private string windowTitle;
        /// <summary>
        /// subTitle and publicSetting start empty rather than null, unlike windowTitle, so bindings
        /// read an empty string until they are assigned.
        /// </summary>
        private string subTitle = "";
        private string publicSetting = "";
        private bool isMomentPost = false;
        /// <summary>
        /// Width, height, top margin and horizontal alignment for each of the five tile slots,
        /// written by SetImagePanel. Slots beyond the list size keep whatever values they had
        /// before.
        /// </summary>
        private int imageWidth1;
        private int imageHeight1;
        private Thickness imageMargin1;
        private HorizontalAlignment imageHorizontalAlignment1;
        private int imageWidth2;
        private int imageHeight2;
        private Thickness imageMargin2;
        private HorizontalAlignment imageHorizontalAlignment2;
        private int imageWidth3;
        private int imageHeight3;
        private Thickness imageMargin3;
        private HorizontalAlignment imageHorizontalAlignment3;
        private int imageWidth4;
        private int imageHeight4;
        private Thickness imageMargin4;
        private HorizontalAlignment imageHorizontalAlignment4; 
        private int imageWidth5;
        private int imageHeight5;
        private Thickness imageMargin5;
        private HorizontalAlignment imageHorizontalAlignment5;
        /// <summary>
        /// Free text pair set by callers; no code here ties them to MsgSurviveComboBox.
        /// </summary>
        private string keepTime;
        private string keepTimeDesc;

        /// <summary>
        /// Link preview fields start empty, and the failure flag starts false.
        /// </summary>
        private string previewUrlImage = "";
        private string previewUrlTitle = "";
        private string previewUrlDesc = "";
        private bool previewUrlImageFailed = false;

        /// <summary>
        /// Starts empty rather than null so the Length checks in the EditMsg setter work on the
        /// first assignment.
        /// </summary>
        private string editMsg = "";
        /// <summary>
        /// Instance initializers run after static ones, so this reads AlbumNameLimit as it is when
        /// the object is built (50 unless changed). The first accepted edit in album mode replaces
        /// it with the length/limit form.
        /// </summary>
        private string albumNameCount = Constants.ALBUM_NAME_COUNT_PREFIX + AlbumNameLimit.ToString();

        /// <summary>
        /// Starts as the new-post type; EditMsg applies the album limit only when this equals
        /// Constants.TransToAlbum.
        /// </summary>
        private string type = Constants.CREATE_MOMENT_TYPE_NEW;
        private string defaultAlbumName = "";
        private string alertMsg = "";


        /// <summary>
        /// Passed as the last argument to each warning that the EditMsg setter dispatches.
        /// </summary>
        public string Identify = "";

        public JsonObject Draft = null;

        public int NewItemCount = 0;

        private string txtItemCount = "";

        /// <summary>
        /// Upper bound on EditMsg length outside album mode. Being an instance field, each view
        /// model can be given its own limit.
        /// </summary>
        public int PostContentLimit = 5000;

        public CreateMomentViewModel()
        {
            AppIcon = AppUtil.GetAppIconName();
            // Needs Application.Current to exist and the resource key to be present, because
            // ToString is called on the lookup result.
            SocialTitle = Application.Current.Resources[ResourceKeys.WORD_TALLERA_SOCIAL].ToString();

            // Converts the current millisecond count into a span, which is added to the Unix epoch
            // below.
            var timestamp = CommonUtil.GetTimeSpan(TimeUtil.GetCurrentMilliseconds());

            DateTime result = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            // The sum is marked as UTC and converted to the local zone, so the name uses the local
            // calendar day; near midnight this can differ from the UTC day.
            result = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(result.Add(timestamp), DateTimeKind.Utc), TimeZoneInfo.Local);

            // The yyyyMMdd format gives eight digits with no separators: four for the year, two
            // for the month and two for the day.
            DefaultAlbumName = result.ToString("yyyyMMdd");
        }

        public bool IsCreateMode
        {
            get { return isCreateMode; }
            set
            {
                if (isCreateMode != value)
                {
                    isCreateMode = value;
                    OnPropertyChanged(nameof(IsCreateMode));
                }
            }
        }

        public double PanelMaxHeight
        {
            get
            {
                return panelMaxHeight;
            }
            set
            {
                if (panelMaxHeight != value)
                {
                    panelMaxHeight = value;
                    OnPropertyChanged(nameof(PanelMaxHeight));
                }
            }
        }

        public string Image1
        {
            get { return image1; }
            set
            {
                if(image1 != value)
                {
                    image1 = value;
                    OnPropertyChanged(nameof(Image1));
                }
            }
        }

        public string Image2
        {
            get { return image2; }
            set
            {
                if (image2 != value)
                {
                    image2 = value;
                    OnPropertyChanged(nameof(Image2));
                }
            }
        }

        public string Image3
        {
            get { return image3; }
            set
            {
                if (image3 != value)
                {
                    image3 = value;
                    OnPropertyChanged(nameof(Image3));
                }
            }
        }

        public string Image4
        {
            get { return image4; }
            set
            {
                if (image4 != value)
                {
                    image4 = value;
                    OnPropertyChanged(nameof(Image4));
                }
            }
        }

        public string Image5
        {
            get { return image5; }
            set
            {
                if (image5 != value)
                {
                    image5 = value;
                    OnPropertyChanged(nameof(Image5));
                }
            }
        }

        public string ImageMoreCount
        {
            get
            {
                return imageMoreCount;
            }
            set
            {
                if (imageMoreCount != value)
                {
                    imageMoreCount = value;
                    OnPropertyChanged(nameof(ImageMoreCount));
                }
            }
        }

        public bool IsVideo1
        {
            get
            {
                return isVideo1;
            }
            set
            {
                if (isVideo1 != value)
                {
                    isVideo1 = value;
                    OnPropertyChanged(nameof(IsVideo1));
                }
            }
        }

        public bool IsVideo2
        {
            get
            {
                return isVideo2;
            }
            set
            {
                if (isVideo2 != value)
                {
                    isVideo2 = value;
                    OnPropertyChanged(nameof(IsVideo2));
                }
            }
        }


        public bool IsVideo3
        {
            get
            {
                return isVideo3;
            }
            set
            {
                if (isVideo3 != value)
                {
                    isVideo3 = value;
                    OnPropertyChanged(nameof(IsVideo3));
                }
            }
        }

        public bool IsVideo4
        {
            get
            {
                return isVideo4;
            }
            set
            {
                if (isVideo4 != value)
                {
                    isVideo4 = value;
                    OnPropertyChanged(nameof(IsVideo4));
                }
            }
        }

        public bool IsVideo5
        {
            get
            {
                return isVideo5;
            }
            set
            {
                if (isVideo5 != value)
                {
                    isVideo5 = value;
                    OnPropertyChanged(nameof(IsVideo5));
                }
            }
        }

        public string File1
        {
            get { return file1; }
            set
            {
                if (file1 != value)
                {
                    file1 = value;
                    OnPropertyChanged(nameof(File1));
                }
            }
        }

        public string FileSize1
        {
            get { return fileSize1; }
            set
            {
                if (fileSize1 != value)
                {
                    fileSize1 = value;
                    OnPropertyChanged(nameof(FileSize1));
                }
            }
        }

        public string File2
        {
            get { return file2; }
            set
            {
                if (file2 != value)
                {
                    file2 = value;
                    OnPropertyChanged(nameof(File2));
                }
            }
        }

        public string FileSize2
        {
            get { return fileSize2; }
            set
            {
                if (fileSize2 != value)
                {
                    fileSize2 = value;
                    OnPropertyChanged(nameof(FileSize2));
                }
            }
        }

        public string File3
        {
            get { return file3; }
            set
            {
                if (file3 != value)
                {
                    file3 = value;
                    OnPropertyChanged(nameof(File3));
                }
            }
        }

        public string FileSize3
        {
            get { return fileSize3; }
            set
            {
                if (fileSize3 != value)
                {
                    fileSize3 = value;
                    OnPropertyChanged(nameof(FileSize3));
                }
            }
        }

        public string File4
        {
            get { return file4; }
            set
            {
                if (file4 != value)
                {
                    file4 = value;
                    OnPropertyChanged(nameof(File4));
                }
            }
        }

        public string FileSize4
        {
            get { return fileSize4; }
            set
            {
                if (fileSize4 != value)
                {
                    fileSize4 = value;
                    OnPropertyChanged(nameof(FileSize4));
                }
            }
        }

        public bool HasMoreFile
        {
            get { return hasMoreFile; }
            set
            {
                if (hasMoreFile != value)
                {
                    hasMoreFile = value;
                    OnPropertyChanged(nameof(HasMoreFile));
                }
            }
        }

        /// <summary>
        /// Compared by reference, so assigning a new CollectionView over the same items still
        /// raises a notification.
        /// </summary>
        public CollectionView MsgSurviveComboBox
        {
            get { return msgSurviveComboBox; }
            set
            {
                if (msgSurviveComboBox != value)
                {
                    msgSurviveComboBox = value;
                    OnPropertyChanged(nameof(MsgSurviveComboBox));
                }
            }
        }
        public CollectionView PublicSettingComboBox
        {
            get { return publicSettingComboBox; }
            set
            {
                if (publicSettingComboBox != value)
                {
                    publicSettingComboBox = value;
                    OnPropertyChanged(nameof(PublicSettingComboBox));
                }
            }
        }

        public string WindowTitle
        {
            get
            {
                return windowTitle;
            }
            set
            {
                if (windowTitle != value)
                {
                    windowTitle = value;
                    OnPropertyChanged(nameof(WindowTitle));
                }
            }
        }

        public string SubTitle
        {
            get { return subTitle; }
            set
            {
                if (subTitle != value)
                {
                    subTitle = value;
                    OnPropertyChanged(nameof(SubTitle));
                }
            }
        }
        public string PublicSetting
        {
            get { return publicSetting; }
            set
            {
                if (publicSetting != value)
                {
                    publicSetting = value;
                    OnPropertyChanged(nameof(PublicSetting));
                }
            }
        }
        public bool IsMomentPost
        {
            get { return isMomentPost; }
            set
            {
                if (isMomentPost != value)
                {
                    isMomentPost = value;
                    OnPropertyChanged(nameof(IsMomentPost));
                }
            }
        }

        public int ImageWidth1
        {
            get
            {
                return imageWidth1;
            }
            set
            {
                if (imageWidth1 != value)
                {
                    imageWidth1 = value;
                    OnPropertyChanged(nameof(ImageWidth1));
                }
            }
        }

        public int ImageHeight1
        {
            get
            {
                return imageHeight1;
            }
            set
            {
                if (imageHeight1 != value)
                {
                    imageHeight1 = value;
                    OnPropertyChanged(nameof(ImageHeight1));
                }
            }
        }

        /// <summary>
        /// Thickness is a struct compared field by field, so assigning an equal margin raises no
        /// notification.
        /// </summary>
        public Thickness ImageMargin1
        {
            get
            {
                return imageMargin1;
            }
            set
            {
                if (imageMargin1 != value)
                {
                    imageMargin1 = value;
                    OnPropertyChanged(nameof(ImageMargin1));
                }
            }
        }

        public HorizontalAlignment ImageHorizontalAlignment1
        {
            get
            {
                return imageHorizontalAlignment1;
            }
            set
            {
                if(imageHorizontalAlignment1 != value)
                {
                    imageHorizontalAlignment1 = value;
                    OnPropertyChanged(nameof(ImageHorizontalAlignment1));
                }
            }
        }

        public int ImageWidth2
        {
            get
            {
                return imageWidth2;
            }
            set
            {
                if (imageWidth2 != value)
                {
                    imageWidth2 = value;
                    OnPropertyChanged(nameof(ImageWidth2));
                }
            }
        }

        public int ImageHeight2
        {
            get
            {
                return imageHeight2;
            }
            set
            {
                if (imageHeight2 != value)
                {
                    imageHeight2 = value;
                    OnPropertyChanged(nameof(ImageHeight2));
                }
            }
        }

        public Thickness ImageMargin2
        {
            get
            {
                return imageMargin2;
            }
            set
            {
                if (imageMargin2 != value)
                {
                    imageMargin2 = value;
                    OnPropertyChanged(nameof(ImageMargin2));
                }
            }
        }

        public HorizontalAlignment ImageHorizontalAlignment2
        {
            get
            {
                return imageHorizontalAlignment2;
            }
            set
            {
                if (imageHorizontalAlignment2 != value)
                {
                    imageHorizontalAlignment2 = value;
                    OnPropertyChanged(nameof(ImageHorizontalAlignment2));
                }
            }
        }

        public int ImageWidth3
        {
            get
            {
                return imageWidth3;
            }
            set
            {
                if (imageWidth3 != value)
                {
                    imageWidth3 = value;
                    OnPropertyChanged(nameof(ImageWidth3));
                }
            }
        }

        public int ImageHeight3
        {
            get
            {
                return imageHeight3;
            }
            set
            {
                if (imageHeight3 != value)
                {
                    imageHeight3 = value;
                    OnPropertyChanged(nameof(ImageHeight3));
                }
            }
        }

        public Thickness ImageMargin3
        {
            get
            {
                return imageMargin3;
            }
            set
            {
                if (imageMargin3 != value)
                {
                    imageMargin3 = value;
                    OnPropertyChanged(nameof(ImageMargin3));
                }
            }
        }

        public HorizontalAlignment ImageHorizontalAlignment3
        {
            get
            {
                return imageHorizontalAlignment3;
            }
            set
            {
                if (imageHorizontalAlignment3 != value)
                {
                    imageHorizontalAlignment3 = value;
                    OnPropertyChanged(nameof(ImageHorizontalAlignment3));
                }
            }
        }

        public int ImageWidth4
        {
            get
            {
                return imageWidth4;
            }
            set
            {
                if (imageWidth4 != value)
                {
                    imageWidth4 = value;
                    OnPropertyChanged(nameof(ImageWidth4));
                }
            }
        }

        public int ImageHeight4
        {
            get
            {
                return imageHeight4;
            }
            set
            {
                if (imageHeight4 != value)
                {
                    imageHeight4 = value;
                    OnPropertyChanged(nameof(ImageHeight4));
                }
            }
        }

        public Thickness ImageMargin4
        {
            get
            {
                return imageMargin4;
            }
            set
            {
                if (imageMargin4 != value)
                {
                    imageMargin4 = value;
                    OnPropertyChanged(nameof(ImageMargin4));
                }
            }
        }

        public HorizontalAlignment ImageHorizontalAlignment4
        {
            get
            {
                return imageHorizontalAlignment4;
            }
            set
            {
                if (imageHorizontalAlignment4 != value)
                {
                    imageHorizontalAlignment4 = value;
                    OnPropertyChanged(nameof(ImageHorizontalAlignment4));
                }
            }
        }

        public int ImageWidth5
        {
            get
            {
                return imageWidth5;
            }
            set
            {
                if (imageWidth5 != value)
                {
                    imageWidth5 = value;
                    OnPropertyChanged(nameof(ImageWidth5));
                }
            }
        }

        public int ImageHeight5
        {
            get
            {
                return imageHeight5;
            }
            set
            {
                if (imageHeight5 != value)
                {
                    imageHeight5 = value;
                    OnPropertyChanged(nameof(ImageHeight5));
                }
            }
        }

        public Thickness ImageMargin5
        {
            get
            {
                return imageMargin5;
            }
            set
            {
                if (imageMargin5 != value)
                {
                    imageMargin5 = value;
                    OnPropertyChanged(nameof(ImageMargin5));
                }
            }
        }

        public HorizontalAlignment ImageHorizontalAlignment5
        {
            get
            {
                return imageHorizontalAlignment5;
            }
            set
            {
                if (imageHorizontalAlignment5 != value)
                {
                    imageHorizontalAlignment5 = value;
                    OnPropertyChanged(nameof(ImageHorizontalAlignment5));
                }
            }
        }

        public string PreviewUrlImage
        {
            get
            {
                return previewUrlImage;
            }
            set
            {
                if (previewUrlImage != value)
                {
                    previewUrlImage = value;
                    OnPropertyChanged(nameof(PreviewUrlImage));
                }
            }
        }
        public string PreviewUrlTitle
        {
            get
            {
                return previewUrlTitle;
            }
            set
            {
                if (previewUrlTitle != value)
                {
                    previewUrlTitle = value;
                    OnPropertyChanged(nameof(PreviewUrlTitle));
                }
            }
        }
        public string PreviewUrlDesc
        {
            get
            {
                return previewUrlDesc;
            }
            set
            {
                if (previewUrlDesc != value)
                {
                    previewUrlDesc = value;
                    OnPropertyChanged(nameof(PreviewUrlDesc));
                }
            }
        }
        public bool PreviewUrlImageFailed
        {
            get { return previewUrlImageFailed; }
            set
            {
                if (previewUrlImageFailed != value)
                {
                    previewUrlImageFailed = value;
                    OnPropertyChanged(nameof(PreviewUrlImageFailed));
                }
            }
        }

        /// <summary>
        /// Public, static and mutable, so changing it affects every instance. It changes the check
        /// in EditMsg, the count strings, and the starting albumNameCount of view models built
        /// afterwards.
        /// </summary>
        public static int AlbumNameLimit = 50;

        /// <summary>
        /// The setter caps the length at AlbumNameLimit in album mode and at PostContentLimit
        /// otherwise. Over-long input is dropped when text already exists and trimmed when the
        /// field is empty; in both cases a warning is dispatched. A null value reaches value.Length
        /// and throws whenever the stored text differs from it.
        /// </summary>
        public string EditMsg
        {
            get
            {
                return editMsg;
            }
            set
            {
                if (editMsg != value)
                {
                    // Type is read here and not when Type changes, so switching Type later neither
                    // re-checks nor trims text that is already stored.
                    if (this.Type == Constants.TransToAlbum && value.Length > AlbumNameLimit)
                    {
                        // With text already present, the new value is dropped. Assigning the
                        // current text back re-enters this setter, and the inequality check stops
                        // it at once, so the field keeps its old content and no notification is
                        // raised.
                        if (editMsg.Length > 0)
                        {
                            EditMsg = editMsg;
                        }
                        else
                        {
                            // Empty field, for example a paste of 60 characters in album mode: the
                            // first 50 are kept and written straight to the field, and
                            // AlbumNameCount becomes 50/50.
                            editMsg = value.Substring(0, AlbumNameLimit);

                            if (this.Type == Constants.TransToAlbum)
                            {
                                AlbumNameCount = editMsg.Length.ToString() + "/" + AlbumNameLimit.ToString();
                            }

                        }

                        // Reached from both sub-branches, so the warning fires whether the input
                        // was dropped or trimmed. The sender type and Identify travel with the
                        // resource text.
                        MqttEvent.GetInstance().DispatchShowAnime(this.GetType(), Application.Current.Resources[ResourceKeys.WORD_WARNING_WORD_COUNT_EXCEEDED].ToString(), Identify);
                    }
                    else
                    if (value.Length > PostContentLimit)
                    {
                        // Same keep-or-trim rule using PostContentLimit, 5000 by default. An
                        // album-mode value that reaches this test is at most 50 characters, so
                        // only other types are cut here. This path never updates the count.
                        if (editMsg.Length > 0)
                        {
                            EditMsg = editMsg;
                        }
                        else
                        {
                            // For example, 5,200 characters typed into an empty field keep the
                            // first 5,000.
                            editMsg = value.Substring(0, PostContentLimit);
                        }


                        MqttEvent.GetInstance().DispatchShowAnime(this.GetType(), Application.Current.Resources[ResourceKeys.WORD_WARNING_WORD_COUNT_EXCEEDED].ToString(), Identify);
                    }
                    else
                    {
                        // Accepted value: it is stored and announced, and in album mode the
                        // counter follows, so typing abc gives 3/50.
                        editMsg = value;
                        OnPropertyChanged(nameof(EditMsg));

                        if (this.Type == Constants.TransToAlbum)
                        {
                            AlbumNameCount = editMsg.Length.ToString() + "/" + AlbumNameLimit.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Text shown with the input. In album mode EditMsg writes it as the current length, a
        /// slash and AlbumNameLimit.
        /// </summary>
        public string AlbumNameCount
        {
            get
            {
                return albumNameCount;
            }
            set
            {
                if (albumNameCount != value)
                {
                    albumNameCount = value;
                    OnPropertyChanged(nameof(AlbumNameCount));
                }
            }
        }

        /// <summary>
        /// Changing Type raises only its own notification; it neither re-checks EditMsg nor
        /// refreshes AlbumNameCount.
        /// </summary>
        public string Type
        {
            get
            {
                return type;
            }
            set
            {
                if (type != value)
                {
                    type = value;
                    OnPropertyChanged(nameof(Type));
                }
            }
        }

        /// <summary>
        /// The constructor fills this once with the local date in yyyyMMdd form; callers may
        /// overwrite it.
        /// </summary>
        public string DefaultAlbumName
        {
            get
            {
                return defaultAlbumName;
            }
            set
            {
                if (defaultAlbumName != value)
                {
                    defaultAlbumName = value;
                    OnPropertyChanged(nameof(DefaultAlbumName));
                }
            }
        }

        /// <summary>
        /// Lays out up to five tiles in a 368-unit width. Heights come from fixed numbers or, for
        /// the first tiles, from CommonUtil.GetImageDisplayHeight using ImageSize of the first one
        /// or two entries. Lower rows are pushed down by the first tile's height plus 8. Only the
        /// slots for the clamped count are written, and the list must not be null.
        /// </summary>
        public void SetImagePanel(List<PostFileData> imageList)
        {
            // Counts above five are clamped to five. An empty list gives 0, which matches no case
            // and leaves every slot unchanged.
            var size = Math.Min(imageList.Count, 5);



            switch (size)
            {
                // A single image takes the full width of 368. Its height comes from
                // GetImageDisplayHeight with 368, 552 (368*1.5) and 0.75 as arguments.
                case 1:
                    ImageWidth1 = 368;
                    ImageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 368, 368*1.5, 0.75);
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;
                    break;
                case 2:
                    // If either image is vertical by CommonUtil.IsVerticalImg, both become 180 by
                    // 280, aligned left and right. Since 180+180 is 360, this leaves 8 between
                    // them in the 368 width.
                    if (CommonUtil.IsVerticalImg(imageList[0].ImageSize) || CommonUtil.IsVerticalImg(imageList[1].ImageSize))
                    {
                        ImageWidth1 = 180;
                        ImageHeight1 = 280;
                        ImageMargin1 = new Thickness(0, 0, 0, 0);
                        ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                        ImageWidth2 = 180;
                        ImageHeight2 = 280;
                        ImageMargin2 = new Thickness(0, 0, 0, 0);
                        ImageHorizontalAlignment2 = HorizontalAlignment.Right;
                    }
                    else
                    {
                        // Otherwise both tiles span 368 by 136 and stack one above the other.
                        ImageWidth1 = 368;
                        ImageHeight1 = 136;
                        ImageMargin1 = new Thickness(0, 0, 0, 0);
                        ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                        ImageWidth2 = 368;
                        ImageHeight2 = 136;
                        // ImageHeight1 was just set to 136, so the second tile's top margin is
                        // 144, which is 8 below the first.
                        ImageMargin2 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                        ImageHorizontalAlignment2 = HorizontalAlignment.Left;
                    }
                    break;
                // Three images: a full-width first tile whose height comes from
                // GetImageDisplayHeight with 368, 294.4 (368*0.8) and 0.375, then two 180 squares
                // beneath it.
                case 3:
                    ImageWidth1 = 368;
                    ImageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 368, 368*0.8, 0.375);
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                    ImageWidth2 = 180;
                    ImageHeight2 = 180;
                    // These margins read ImageHeight1, so it must be assigned first; for example,
                    // a first tile 200 high puts the second row at 208.
                    ImageMargin2 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment2 = HorizontalAlignment.Left;

                    ImageWidth3 = 180;
                    ImageHeight3 = 180;
                    ImageMargin3 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment3 = HorizontalAlignment.Right;
                    break;
                // Four images: the same first tile as for three, then three 117 squares aligned
                // left, center and right. Three times 117 is 351, leaving 17 for the two gaps in
                // 368.
                case 4:
                    ImageWidth1 = 368;
                    ImageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 368, 368*0.8, 0.375);
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                    ImageWidth2 = 117;
                    ImageHeight2 = 117;
                    ImageMargin2 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment2 = HorizontalAlignment.Left;

                    ImageWidth3 = 117;
                    ImageHeight3 = 117;
                    ImageMargin3 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment3 = HorizontalAlignment.Center;

                    ImageWidth4 = 117;
                    ImageHeight4 = 117;
                    ImageMargin4 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment4 = HorizontalAlignment.Right;
                    break;
                case 5:

                    // These locals hide the imageHeight1 field inside this case; the properties
                    // below still write the fields. Each top tile's height uses 180, 294.4 and
                    // 0.75 as arguments.
                    var imageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 180, 368*0.8, 0.75);
                    var imageHeight2 = CommonUtil.GetImageDisplayHeight(imageList[1].ImageSize, 180, 368*0.8, 0.75);

                    // Taking the larger height gives both top tiles the same height so the row
                    // lines up; for example, 150 and 190 give 190 for both.
                    var imageHeight = Math.Max(imageHeight1,imageHeight2);

                    ImageWidth1 = 180;
                    ImageHeight1 = imageHeight;
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                    ImageWidth2 = 180;
                    ImageHeight2 = imageHeight;
                    ImageMargin2 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment2 = HorizontalAlignment.Right;

                    ImageWidth3 = 117;
                    ImageHeight3 = 117;
                    // The three 117 squares sit 8 units below the shared height of the top row.
                    ImageMargin3 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment3 = HorizontalAlignment.Left;

                    ImageWidth4 = 117;
                    ImageHeight4 = 117;
                    ImageMargin4 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment4 = HorizontalAlignment.Center;

                    ImageWidth5 = 117;
                    ImageHeight5 = 117;
                    ImageMargin5 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment5 = HorizontalAlignment.Right;
                    break;
            }
        }

        /// <summary>
        /// Plain auto-properties with no notification. The constructor sets them before any binding
        /// reads them, and later changes are not announced.
        /// </summary>
        public string AppIcon { get; set; }
        public string SocialTitle { get; set; }

        public string AlertMsg
        {
            get { return alertMsg; }
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged(nameof(AlertMsg));
                }
            }
        }

        /// <summary>
        /// Plain text set by callers; nothing in this class derives it from NewItemCount.
        /// </summary>
        public string TxtItemCount
        {
            get
            {
                return txtItemCount;
            }
            set
            {
                if (txtItemCount != value)
                {
                    txtItemCount = value;
                    OnPropertyChanged(nameof(TxtItemCount));
                }
            }
        }

        public string KeepTime
        {
            get { return keepTime; }
            set
            {
                if (keepTime != value)
                {
                    keepTime = value;
                    OnPropertyChanged(nameof(KeepTime));
                }
            }
        }

        public string KeepTimeDesc
        {
            get
            {
                return keepTimeDesc;
            }
            set
            {
                if (keepTimeDesc != value)
                {
                    keepTimeDesc = value;
                    OnPropertyChanged(nameof(KeepTimeDesc));
                }
            }
        }
    }
}
