/*
 * Shows a window listing a chat room's photos as a scrolling list of rows, each row holding up to
 * four thumbnails. ShowWindow is the entry point. For a room other than the one shown, it records
 * the room, splits the photos into rows with LoadPhotoPanel and starts DownloadThumb for each
 * thumbnail not yet on disk. It then shows, restores and focuses the window and scrolls to the row
 * of the requested photo. DownloadThumb fetches the image through FileManager, unpacks it when the
 * photo carries a zip password, and writes the new thumbnail path back into the stored message
 * before raising a change event. The close button, Escape and Ctrl+W only hide the window, while a
 * real close clears the shared instance that GetInstance hands out.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Windows.UI.ViewManagement;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;

namespace LorraRex.Views
{
    /// <summary>
    /// PhotoGalleryList.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PhotoGalleryList : Window
    {
        /// <summary>
        /// Shared window returned by GetInstance; OnClosed sets it back to null so the next call
        /// builds a fresh window.
        /// </summary>
        private static PhotoGalleryList instance;

        /// <summary>
        /// These three values are set by ShowWindow only when it loads a room different from the
        /// current one.
        /// </summary>
        private string RoomId = string.Empty;

        private ViewModel.PhotoGalleryListViewModel viewModel;

        private bool Viewer;
        private bool CanPost;

        /// <summary>
        /// Creates the window on the first call and returns that same window on every later call
        /// until it is closed.
        /// </summary>
        public static PhotoGalleryList GetInstance()
        {
            if (instance == null)
            {
                instance = new PhotoGalleryList();
            }

            return instance;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PhotoGalleryList"/> class.
        /// Photo popup
        /// </summary>
        public PhotoGalleryList()
        {
            InitializeComponent();

            this.viewModel = new ViewModel.PhotoGalleryListViewModel();
            // The XAML bindings read the room text and the photo rows from this view model.
            this.DataContext = this.viewModel;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="PhotoGalleryList"/> class.
        /// </summary>
        ~PhotoGalleryList()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForFullGCComplete();
        }

        /// <summary>
        /// Grid mouse left button down event handler
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event data</param>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove lets the user move the window by dragging the grid; any exception it
                // raises is only logged.
                if (e.ChangedButton == MouseButton.Left)
                    DragMove();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainWindow), ex.StackTrace);
            }
        }

        /// <summary>
        /// Called when is closed.
        /// </summary>
        /// <param name="e">The Event data</param>
        protected override void OnClosed(EventArgs e)
        {
            // Clearing the static field first means a later GetInstance call never returns this
            // closed window.
            PhotoGalleryList.instance = null;
            this.viewModel.Dispose();
            this.viewModel = null;
            // The forced collection is queued on the dispatcher, so it runs after the close has
            // finished rather than inside it.
            DispatcherUtil.BeginInvoke(
                () =>
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForFullGCComplete();
                });

            base.OnClosed(e);
        }

        public void ShowWindow(CompoundChatRoom chatRoom, string roomDisplayText, ObservableCollection<PhotoGalleryData> photoGallery, int currentIndex, string roomId, bool viewer, bool canPost)
        {
            try
            {
                // When the same room is shown again, the photo rows are not rebuilt, and the
                // window is only brought forward and scrolled. RoomId, Viewer and CanPost also
                // keep their earlier values.
                if (!CommonUtil.IsSameChatroom(chatRoom, this.viewModel.ChatRoom))
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForFullGCComplete();

                    // A room with a contact is treated as a one-to-one chat, and one with group
                    // info is treated as a group. A room with neither returns without showing the
                    // window.
                    if (chatRoom.ChatRoom != null && chatRoom.ChatRoom.Contact != null)
                    {
                        this.viewModel.IsGroup = false;
                        this.viewModel.ChatroomId = chatRoom.ChatRoom.ID;
                    }
                    else if (chatRoom.GroupInfo != null)
                    {
                        this.viewModel.IsGroup = true;
                        this.viewModel.ChatroomId = chatRoom.GroupInfo.ID;
                    }
                    else
                    {
                        return;
                    }

                    this.RoomId = roomId;
                    this.Viewer = viewer;
                    this.CanPost = canPost;
                    this.viewModel.RoomDisplayText = roomDisplayText;
                    this.viewModel.ChatRoom = chatRoom;
                    this.LoadPhotoPanel(photoGallery);
                }

                // Restoring, focusing and scrolling are queued until after Show, so the list
                // exists before the scroll is attempted.
                this.Show();
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (this.WindowState == WindowState.Minimized)
                    {
                        this.WindowState = WindowState.Normal;
                    }

                    this.Activate();
                    this.Focus();

                    // A negative index skips scrolling, which leaves the list at its top.
                    if (currentIndex >= 0)
                    {
                        this.ScrollToCurrentIndex(currentIndex);
                    }
                });
            }
            catch (Exception)
            {
                // On any failure the view model is reset and the window is still restored and
                // focused.
                this.viewModel.Reset();
                if (this.WindowState == WindowState.Minimized)
                {
                    this.WindowState = WindowState.Normal;
                }

                this.Activate();
                this.Focus();
            }
        }

        /// <summary>
        /// Builds rows of four photos. With 10 photos, 10 / 4 gives 2 full rows, and the remainder
        /// 2 adds a third row. With no photos, no rows are made and an empty list is bound.
        /// </summary>
        private void LoadPhotoPanel(ObservableCollection<PhotoGalleryData> photoGallery)
        {
            var photoPanelGallery = new ObservableCollection<PhotoPanelData>();

            for (var i = 0; i < (photoGallery.Count / 4); i++)
            {
                photoPanelGallery.Add(new PhotoPanelData(new ObservableCollection<PhotoGalleryData>()));
            }

            if ((photoGallery.Count % 4) != 0)
            {
                photoPanelGallery.Add(new PhotoPanelData(new ObservableCollection<PhotoGalleryData>()));
            }

            // The loop walks backwards and inserts at position 0, so each row keeps the gallery's
            // order. For example, row 1 (i / 4 == 1) receives 7, 6, 5, 4 and ends up as 4, 5, 6,
            // 7.
            for (var i = photoGallery.Count - 1; i >= 0; i--)
            {
                var photo = photoGallery[i];

                if (!File.Exists(photo.ThumbData))
                {
                    // A missing thumbnail is downloaded only if the photo has a thumb key or a
                    // preview URL and its server time is less than 30 days old (30 * 24 * 60 * 60
                    // * 1000 = 2,592,000,000 ms). Otherwise it shows the placeholder image.
                    if ((photo.ThumbKey.Length > 0 || photo.PreviewImageUrl.Length > 0) && (photo.ServerTime + (30 * 24 * 60 * 60 * 1000L)) > TimeUtil.GetCurrentMilliseconds())
                    {
                        this.DownloadThumb(photo);
                    }
                    else
                    {
                        photo.ThumbBmp = Constants.NOT_EXIST_IMAGE_PATH;
                    }
                }
                else
                {
                    // The file already on disk is bound directly and no download is started.
                    photo.ThumbBmp = photo.ThumbData;
                }

                photoPanelGallery[i / 4].PhotoGallery.Insert(0, photo);
            }

            this.viewModel.PhotoPanelGallery = photoPanelGallery;
        }

        /// <summary>
        /// The target path depends on the source and on encryption. A thumb key is used first and a
        /// preview URL second. Without a zip password the image is saved as a PNG in the data
        /// folder. With one, an archive is saved in the temp thumbnail folder. File names begin
        /// with "G" for a group or "C" otherwise, followed by the message ID.
        /// </summary>
        private void DownloadThumb(PhotoGalleryData photo)
        {
            var filePath = "";

            var appPath = ZipUtil.GetTempPath(string.Empty);
            var tempPath = Path.Combine(appPath, Constants.TEMP_THUMB_FOLDER);
            // The temp thumbnail folder is created on demand, because encrypted downloads are
            // written there.
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            if (photo.ThumbKey != string.Empty)
            {
                if (photo.ZipPassword == null)
                {
                    filePath = DataManager.GetInstance().GetFolder() + "\\" + (this.viewModel.IsGroup ? "G" : "C") + photo.MessageID + "_" + photo.ThumbKey + Constants.PNG;
                }
                else
                {
                    filePath = Path.Combine(tempPath, (this.viewModel.IsGroup ? "G" : "C") + photo.MessageID + "_" + photo.ThumbKey);
                }
            }
            else if (photo.PreviewImageUrl != string.Empty)
            {
                if (photo.ZipPassword == null)
                {
                    filePath = DataManager.GetInstance().GetFolder() + "\\" + (this.viewModel.IsGroup ? "G" : "C") + photo.MessageID + "_" + Path.GetFileName(photo.PreviewImageUrl) + Constants.PNG;
                }
                else
                {
                    filePath = Path.Combine(tempPath, (this.viewModel.IsGroup ? "G" : "C") + photo.MessageID + "_" + Path.GetFileName(photo.PreviewImageUrl));
                }
            }
            else
            {
                // A photo with neither a thumb key nor a preview URL has nothing to fetch.
                return;
            }

            // Locking the shared DataManager makes the check and the registration of the path one
            // step, so two calls for the same file cannot both start a download.
            lock (DataManager.GetInstance())
            {
                // A path already registered is skipped. A successful download leaves its path
                // registered, so later calls for that file do nothing.
                if (!DataManager.GetInstance().CheckDownlaodImage(filePath))
                {
                    DataManager.GetInstance().CheckThumbAndImagePath();
                    DataManager.GetInstance().AddDownlaodImage(filePath);
                    var fileManager = new FileManager();
                    fileManager.DownloadImage(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), photo.ThumbKey, photo.PreviewImageUrl, filePath, (data) =>
                    {
                        var thumbPath = filePath;

                        // For an encrypted photo the downloaded file is an archive. The thumbnail
                        // is extracted into a PNG in the data folder, named from the message ID
                        // and the thumb key.
                        if (photo.ZipPassword != null)
                        {
                            var zipPath = filePath;

                            thumbPath = DataManager.GetInstance().GetFolder() + "\\" + (this.viewModel.IsGroup ? "G" : "C") + photo.MessageID + "_" + photo.ThumbKey + Constants.PNG;

                            // Extraction is skipped when a non-empty thumbnail already exists. An
                            // empty file is treated as missing.
                            if (!File.Exists(thumbPath) || new FileInfo(thumbPath).Length == 0)
                            {
                                try
                                {
                                    ZipUtil.ExtractFromZip(zipPath, thumbPath, photo.ZipPassword);
                                    if (!File.Exists(thumbPath) || new FileInfo(thumbPath).Length == 0)
                                    {
                                        return;
                                    }
                                }
                                catch (Exception e)
                                {
                                    LogUtil.GetInstance().Debug(typeof(PhotoGalleryDialog), "Decompress message: " + e.Message);
                                    // Removing the path after a failed extraction lets a later
                                    // load try the download again.
                                    DataManager.GetInstance().RemoveDownlaodImage(filePath);
                                    return;
                                }
                            }
                        }

                        ImageUtil.CheckThumbSize(thumbPath);
                        // The photo's properties are set on the dispatcher because the bound UI
                        // reads them. ThumbBmp is changed only if the file really exists.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            photo.ThumbData = thumbPath;
                            if (File.Exists(thumbPath))
                                photo.ThumbBmp = thumbPath;
                        });
                        try
                        {
                            JsonObject jsonMessage;

                            // The message JSON gets the new thumbnail path and is saved back. A
                            // photo with an album ID updates the album media record and raises a
                            // change for the album's parent message. Otherwise the message itself
                            // is updated and a thumbnail-downloaded event is raised, with 1 for a
                            // group and 0 for a one-to-one chat.
                            if (this.viewModel.IsGroup)
                            {
                                jsonMessage = CommonUtil.GetJsonObjectFromString(photo.Msg);

                                jsonMessage[Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = thumbPath;

                                if (photo.AlbumId.Length > 0)
                                {
                                    DBManager.GetInstance().UpdateAlbumMediaById(photo.MessageID, jsonMessage.ToRelaxedJson());
                                    var fetchedMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(photo.AlbumId);
                                    if (fetchedMessage != null)
                                    {
                                        MqttEvent.GetInstance().DispatchGroupMessageChange(fetchedMessage.GroupID, fetchedMessage, false);
                                    }
                                }
                                else
                                {
                                    DBManager.GetInstance().UpdateGroupMessageById(photo.MessageID, jsonMessage.ToRelaxedJson());
                                    MqttEvent.GetInstance().DispatchThumbDownloaded(1, this.viewModel.ChatroomId, photo.MessageID);
                                }
                            }
                            else
                            {
                                jsonMessage = CommonUtil.GetJsonObjectFromString(photo.Msg);

                                jsonMessage[Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = thumbPath;

                                if (photo.AlbumId.Length > 0)
                                {
                                    DBManager.GetInstance().UpdateAlbumMediaById(photo.MessageID, jsonMessage.ToRelaxedJson());
                                    var fetchedMessage = DBManager.GetInstance().GetMessageByUniqueID(photo.AlbumId);
                                    if (fetchedMessage != null)
                                    {
                                        // The account name for the change event is taken from the
                                        // chat room that the fetched album message belongs to.
                                        MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(fetchedMessage.ChatRoomID).AccountName, fetchedMessage);
                                    }
                                }
                                else
                                {
                                    DBManager.GetInstance().UpdateMessageById(photo.MessageID, jsonMessage.ToRelaxedJson());
                                    MqttEvent.GetInstance().DispatchThumbDownloaded(0, this.viewModel.ChatroomId, photo.MessageID);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(PhotoGalleryDialog), "DownloadThumb - update message: " + e.Message);
                            // If the message update fails, the path is unregistered so the
                            // download can be repeated.
                            DataManager.GetInstance().RemoveDownlaodImage(filePath);
                        }
                    }, (data) =>
                    {
                        // A failed download unregisters the path, so the thumbnail is requested
                        // again the next time the gallery loads.
                        DataManager.GetInstance().RemoveDownlaodImage(filePath);
                        LogUtil.GetInstance().Debug(typeof(PhotoGalleryDialog), "DownloadThumb fail ");
                    }, (data) =>
                    {
                        LogUtil.GetInstance().Debug(typeof(PhotoGalleryDialog), "DownloadThumb cancel ");
                        // A cancelled download shows the placeholder image instead of a thumbnail.
                        photo.ThumbBmp = Constants.NOT_EXIST_IMAGE_PATH;
                    }, null);
                }
            }
        }

        /// <summary>
        /// Scrolls to the row holding the photo. Index 9 maps to row 9 / 4 = 2.
        /// </summary>
        private void ScrollToCurrentIndex(int currentIndex)
        {
            try
            {
                // When the list has no items yet, a background task polls for them instead.
                if (this.photoPanelList.Items.Count > 0)
                {
                    this.photoPanelList.ScrollIntoView(this.viewModel.PhotoPanelGallery[currentIndex / 4]);
                }
                else
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            // The task waits up to 10 times 50 ms, about half a second, for items
                            // to appear. It stops early if the room was cleared by closing, and
                            // the scroll itself is queued on the dispatcher.
                            for (var i = 0; i < 10; i++)
                            {
                                Thread.CurrentThread.Join(50);
                                if (this.viewModel.ChatRoom == null)
                                {
                                    return;
                                }
                                if (this.photoPanelList.Items.Count > 0)
                                {
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        this.photoPanelList.ScrollIntoView(this.viewModel.PhotoPanelGallery[currentIndex / 4]);
                                    });
                                    break;
                                }
                            }
                        }
                        catch(Exception )
                        {
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Button close click event handler
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event data</param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the room and the rows makes the next ShowWindow compare against no room
            // instead of this one.
            this.viewModel.ChatRoom = null;
            this.viewModel.PhotoPanelGallery.Clear();
            DispatcherUtil.BeginInvoke(() =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForFullGCComplete();
            });
            // Hiding instead of closing keeps the shared instance alive for GetInstance.
            this.Hide();
            e.Handled = true;
        }

        /// <summary>
        /// photo mouse left button down event handler
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event data</param>
        private void Photo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var galleryData = (sender as Border).DataContext as PhotoGalleryData;

            if (galleryData != null)
            {
            }
        }

        /// <summary>
        /// window keydown event handler
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">event data</param>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape and Ctrl+W both go through the close button handler, so they also just hide
            // the window.
            if (e.Key == Key.Escape)
            {
                btnClose_Click(sender, e);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    btnClose_Click(sender, e);
                }
            }
        }
    }
}
