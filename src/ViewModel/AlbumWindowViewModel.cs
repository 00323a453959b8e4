/*
 * Holds the display state for an album window: a photo list arranged into rows of four, the window
 * height, header text and a row of uploader avatars. ResetPhotos is the entry point that takes new
 * photos and uploaders. It stores the list, updates the count (which rebuilds Info), leaves select
 * mode, lays the photos out into AlbumPanel and fills the avatar list. SelectMode, NowPhotoCount
 * and ResetWindowHeight work together, so that the height always follows both the mode and the
 * photo count. Filter and MoreThenOneUploader each recompute ShowFilter, so the filter control
 * shows when either one is true.
 */
using LorraRex.DB.Data;
using log4net.Repository.Hierarchy;
using LorraRex.DB.Data;
using LorraRex.Util;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Security.Policy;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Media;
using static System.Net.WebRequestMethods;
using System.Windows.Documents;
using System.Reflection.Emit;

namespace LorraRex.ViewModel
{
    class AlbumWindowViewModel : BindableBase
    {
        private ObservableCollection<AlbumPanelData> albumPanel;
        #region window's small view variables
        private string thumbBmp;
        private string defaultThumbText;

        #endregion

        #region many windows' top panel variables
        /// <summary>
        /// Read from the application resources when the object is built, so a Title resource must
        /// exist before the view model is created.
        /// </summary>
        private string title = (Application.Current.Resources["WindowAlbumTitle"]).ToString();
        private string info = "";
        public long CreateTime = 0;
        /// <summary>
        /// Plain public fields with no change notification; StrCreateTime is only picked up the
        /// next time NowPhotoCount changes and Info is rebuilt.
        /// </summary>
        public string StrCreateTime = "";
        private string creatorName = "";
        #endregion

        #region window's content panel panel variables
        /// <summary>
        /// Starts at -1 so that the first assignment, even of 0, passes the change check and builds
        /// Info.
        /// </summary>
        private int nowPhotoCount = -1;
        private int totalPhotoCount = -1;
        /// <summary>
        /// A public field, not a property, so replacing it raises no change event; ResetPhotos
        /// swaps it and UnselectAll walks it.
        /// </summary>
        public ObservableCollection<PostFileData> PhotoList = new ObservableCollection<PostFileData>();
        
        bool selectMode = false;
        #endregion

        #region AlbumWindow's thumb
        private string albumName = "";
        #endregion
        #region window's size varibales
        private long windowHeight = 480;

        #endregion
        #region window's alert variablse
        private string alertMsg = "";
        #endregion

        //올린사람 리스트
        private ObservableCollection<UserData> uploaders = new ObservableCollection<UserData>();

        //delegate 리스트
        private ObservableCollection<UserData> limtiDelegateList = new ObservableCollection<UserData>();
        //delegate 10개만 출력
        int UploaderThumbLimit = 10;

        /// <summary>
        /// Text such as "+3" for uploaders beyond the ten avatars shown; set by SetDelegateView.
        /// </summary>
        string moreCountText = "";
        private bool moreThanOneUploader = false;
        /// <summary>
        /// Left margin that moves the info text past the avatar row; SetDelegateView sets it to 24
        /// units per avatar plus 5.
        /// </summary>
        Thickness infoMargin = new Thickness(0);
        private string uploaderCount = "";
        private bool filter = false;
        public List<UserData> OriUploader { get; set; } = new List<UserData>();
        public bool OriFilter = false;

        private bool showFilter = false;

        #region View Variable
        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public string Info
        {
            get { return info; }
            set
            {
                if (info != value)
                {
                    info = value;
                    OnPropertyChanged(nameof(Info));
                }
            }
        }

        public string CreatorName
        {
            get { return creatorName; }
            set
            {
                if (creatorName != value)
                {
                    creatorName = value;
                    OnPropertyChanged(nameof(CreatorName));
                }
            }
        }

        /// <summary>
        /// The setter also rebuilds Info from StrCreateTime, the count and a resource suffix, and
        /// only when the count really changes. ResetWindowHeight and MakeAlbumPanel both read this
        /// value, so it must be set before they run.
        /// </summary>
        public int NowPhotoCount
        {
            get { return nowPhotoCount; }
            set
            {
                if (nowPhotoCount != value)
                {
                    nowPhotoCount = value;
                    Info = string.Format("{0} {1} {2}", StrCreateTime, nowPhotoCount, (Application.Current.Resources["WindowAlbumTitleInfo"]).ToString());
                    OnPropertyChanged(nameof(NowPhotoCount));
                }
            }
        }

        public int TotalPhotoCount
        {
            get { return totalPhotoCount; }
            set
            {
                if (totalPhotoCount != value)
                {
                    totalPhotoCount = value;
                    OnPropertyChanged(nameof(TotalPhotoCount));
                }
            }
        }

        public ObservableCollection<AlbumPanelData> AlbumPanel
        {
            get { return albumPanel; }
            set
            {
                if (albumPanel != value)
                {
                    albumPanel = value;
                    OnPropertyChanged(nameof(AlbumPanel));
                }
            }
        }

        /// <summary>
        /// Turning select mode off first clears every photo's IsSelect, then recomputes the height.
        /// Setting the same value does nothing, including no height reset.
        /// </summary>
        public bool SelectMode
        {
            get { return selectMode; }
            set
            {
                if (selectMode != value)
                {
                    selectMode = value;
                    OnPropertyChanged(nameof(SelectMode));
                    if (!selectMode)
                    {
                        UnselectAll();
                    }

                    ResetWindowHeight();
                }
            }
        }

        /// <summary>
        /// Picks one of four heights: in select mode 840 for more than 16 photos and 520 otherwise;
        /// outside it 800 and 480. For example, 17 photos outside select mode gives 800, and
        /// exactly 16 gives 480.
        /// </summary>
        public void ResetWindowHeight()
        {
            if (selectMode)
            {
                if (NowPhotoCount > 16)
                {
                    WindowHeight = 840;
                }
                else
                {
                    WindowHeight = 520;
                }
            }
            else
            {
                if(NowPhotoCount > 16)
                {
                    WindowHeight = 800;
                }
                else
                {
                    WindowHeight = 480;
                }
            }
        }

        /// <summary>
        /// SelectMode off 상황. UI의 체크가 보이지 않지만 체크되어 있는 사진을 트리거하고 싶지 않음.
        /// 데이터측면에서 unselect해주기로한다.
        /// </summary>
        private void UnselectAll()
        {
            try
            {
                // Any exception from the loop is caught and ignored, so a failure part way leaves
                // the later photos still selected.
                for (int i = 0; i < PhotoList.Count; i++)
                {
                    PhotoList[i].IsSelect = false;
                }
            }
            catch (Exception ex)
            {

            }
        }
        

        public string AlbumName
        {
            get { return albumName; }
            set
            {
                if (albumName != value)
                {
                    albumName = value;
                    OnPropertyChanged(nameof(AlbumName));
                }
            }
        }


        public string ThumbBmp
        {
            get { return thumbBmp; }
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    OnPropertyChanged(nameof(ThumbBmp));
                }
            }
        }

        public string DefaultThumbText
        {
            get { return defaultThumbText; }
            set
            {
                if (defaultThumbText != value)
                {
                    defaultThumbText = value;
                    OnPropertyChanged(nameof(DefaultThumbText));
                }
            }
        }

        public Color DefaultThumbColor { get; set; }

        public long WindowHeight
        {
            get { return windowHeight; }
            set
            {
                if (windowHeight != value)
                {
                    windowHeight = value;
                    OnPropertyChanged(nameof(WindowHeight));
                }
            }
        }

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
        /// Assigning a new collection also rebuilds UploaderCount from a resource format string and
        /// the new count; changes made inside the same collection do not update it.
        /// </summary>
        public ObservableCollection<UserData> Uploaders
        {
            get { return uploaders; }
            set
            {
                if (uploaders != value)
                {
                    uploaders = value;
                    UploaderCount = string.Format((Application.Current.Resources["WindowAlbumEntryCount"]).ToString(), uploaders.Count);
                    OnPropertyChanged(nameof(Uploaders));
                }
            }
        }

        //위와 거의 같으나 아바타 노출용
        public ObservableCollection<UserData> LimtiDelegateList
        {
            get { return limtiDelegateList; }
            set
            {
                if (limtiDelegateList != value)
                {
                    limtiDelegateList = value;
                    OnPropertyChanged(nameof(LimtiDelegateList));
                }
            }
        }

        //delegate들 출력
        public void SetDelegateView(List<UserData> uploadersData)
        {
            //클리어 한번 해줌.

            LimtiDelegateList.Clear();

            // With an empty input list only the Clear above runs; the margin, the "+N" text and
            // the uploader flag keep their old values.
            ObservableCollection<UserData> ov = new ObservableCollection<UserData>();
            if (uploadersData.Count > 0)
            {
                int index = 0;
                foreach (UserData data in uploadersData)
                {
                    UserData d = data;
                    // The first uploader gets the highest ZIndex, so earlier avatars draw on top
                    // of later ones. With 3 uploaders the values are 3, 2, 1.
                    d.ZIndex = uploadersData.Count - index;
                    ov.Add(d);
                    index++;
                }
                // With ten or more uploaders the existing collection is refilled with the first
                // ten, and the tenth is marked LastOne. With fewer, the last entry is marked and
                // the whole new collection replaces the property, which raises its change event.
                if (ov.Count >= UploaderThumbLimit)
                {
                    ov[UploaderThumbLimit - 1].LastOne = true;
                    for (int i = 0; i < UploaderThumbLimit; i++)
                    {
                        LimtiDelegateList.Add(ov[i]);
                    }
                }
                else
                {
                    ov[ov.Count - 1].LastOne = true;
                    LimtiDelegateList = ov;
                }
                // With 4 avatars the left margin is 4 * 24 + 5 = 101.
                InfoMargin = new Thickness(LimtiDelegateList.Count * 24 + 5, 0, 0, 0);
                if (uploadersData.Count > UploaderThumbLimit)
                {
                    // With 13 uploaders this gives "+3": the count past the ten avatars shown.
                    MoreCountText = "+" + (uploadersData.Count - UploaderThumbLimit).ToString();
                }
                else
                {
                    MoreCountText = "";
                }

                if (uploadersData.Count > 1)
                {
                    MoreThenOneUploader = true;
                }
                else
                {
                    MoreThenOneUploader = false;
                }
            }
        }

        public string MoreCountText
        {
            get { return moreCountText; }
            set
            {
                if (moreCountText != value)
                {
                    moreCountText = value;
                    OnPropertyChanged(nameof(MoreCountText));
                }
            }
        }

        /// <summary>
        /// ShowFilter ends up true when Filter or this flag is true. The Filter setter uses the
        /// same rule, so the two stay consistent whichever one changes.
        /// </summary>
        public bool MoreThenOneUploader
        {
            get { return moreThanOneUploader; }
            set
            {
                if (moreThanOneUploader != value)
                {
                    moreThanOneUploader = value;
                    if (Filter)
                    {
                        ShowFilter = true;
                    }
                    else
                    {
                        if(moreThanOneUploader)
                        {
                            ShowFilter = true;
                        }
                        else
                        {
                            ShowFilter = false;
                        }       
                    }
                    OnPropertyChanged(nameof(MoreThenOneUploader));
                }
            }
        }

        public Thickness InfoMargin
        {
            get { return infoMargin; }
            set { 
                if(infoMargin != value)
                {
                    infoMargin = value;
                    OnPropertyChanged(nameof(InfoMargin));
                }
            }
        }


        public string UploaderCount
        {
            get { return uploaderCount; }
            set
            {
                if (uploaderCount != value)
                {
                    uploaderCount = value;
                    OnPropertyChanged(nameof(UploaderCount));
                }
            }
        }

        /// <summary>
        /// Mirrors the MoreThenOneUploader setter: ShowFilter is true when the filter is on or more
        /// than one uploader exists.
        /// </summary>
        public bool Filter
        {
            get { return filter; }
            set
            {
                if (filter != value)
                {
                    filter = value;
                    if (filter)
                    {
                        ShowFilter = true;
                    }
                    else
                    {
                        if (MoreThenOneUploader)
                        {
                            ShowFilter = true;
                        }
                        else
                        {
                            ShowFilter = false;
                        }
                    }
                    OnPropertyChanged(nameof(Filter));
                }
            }
        }

        public bool ShowFilter
        {
            get { return showFilter; }
            set
            {
                if (showFilter != value)
                {
                    showFilter = value;
                    OnPropertyChanged(nameof(ShowFilter));
                }
            }
        }
        #endregion
        #region function

        /// <summary>
        /// Splits the first NowPhotoCount photos into rows of four, with rows = ceiling(count / 4).
        /// For 10 photos that is 2 full rows plus 1 row. data must hold at least NowPhotoCount
        /// items, or indexing fails.
        /// </summary>
        public void MakeAlbumPanel(ObservableCollection<PostFileData> data)
        {
            // A local collection that hides the field of the same name; it is built completely
            // before being published through the AlbumPanel property.
            ObservableCollection<AlbumPanelData> albumPanel = new ObservableCollection<AlbumPanelData>();

            for (int i = 0; i < NowPhotoCount / 4; i++)
            {
                albumPanel.Add(new AlbumPanelData(new ObservableCollection<PostFileData>()));
            }
            if (NowPhotoCount % 4 != 0)
            {
                albumPanel.Add(new AlbumPanelData(new ObservableCollection<PostFileData>()));
            }
            // Walks backwards and inserts at the front of row i / 4, so each row ends up in the
            // original order. For 10 photos, row 2 receives 9 and then 8 in front of it, giving
            // [8, 9].
            for (int i = NowPhotoCount - 1; i >= 0; i--)
            {
                PostFileData photo = data[i];
                albumPanel[i / 4].PhotoFile.Insert(0, photo);
            }

            // The finished collection is assigned through DispatcherUtil.BeginInvoke, so the
            // binding sees the whole layout in one property change.
            DispatcherUtil.BeginInvoke(() =>
            {
                AlbumPanel = albumPanel;
            }, 0);
        }

        public void ResetPhotos(ObservableCollection<PostFileData> postFile, List<UserData> uploaders)
        {
            // Order matters here. The count must be set before MakeAlbumPanel reads it.
            // ResetWindowHeight is called directly because setting SelectMode to false raises
            // nothing when it is already false. When select mode was on, that assignment also
            // clears IsSelect on the new list.
            PhotoList = postFile;
            NowPhotoCount = postFile.Count;
            ResetWindowHeight();
            SelectMode = false;
            MakeAlbumPanel(postFile);

            SetDelegateView(uploaders);
        }

        #endregion
    }
}
