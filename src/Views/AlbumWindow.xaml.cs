/*
 * Shows one album post in a single shared window. GetInstance creates the window on first use, and
 * SetAlbumData fills its view model from a MomentData, sets each photo's URL with the post's zip
 * password, then shows, restores and activates the window. Clicking a photo opens
 * MomentPhotoDialog at that photo's position in the post's image list. Closing clears the shared
 * instance, so the next GetInstance builds a fresh window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorraRex.DB.Data;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// An album post: its photos, four a row; a click shows the photo large (MainChat opens it).
    /// </summary>
    public partial class AlbumWindow : Window
    {
        /// <summary>
        /// The single shared window is cleared in OnClosed. Without that, GetInstance would return
        /// a window that is already closed.
        /// </summary>
        private static AlbumWindow instance;

        private AlbumWindowViewModel viewModel;

        private MomentData MomentData;

        private string RoomDisplayText = "";

        public static AlbumWindow GetInstance()
        {
            if (instance == null)
            {
                instance = new AlbumWindow();
            }
            return instance;
        }

        public AlbumWindow()
        {
            // The language is set before InitializeComponent, so it runs before the XAML loads.
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new AlbumWindowViewModel();
            DataContext = viewModel;
        }

        public void SetAlbumData(MomentData momentData, string roomDisplayText)
        {
            MomentData = momentData;
            RoomDisplayText = roomDisplayText;

            viewModel.AlbumName = momentData.Msg;
            viewModel.CreatorName = momentData.CreatorDisplayName;
            viewModel.CreateTime = momentData.CreateTime;
            viewModel.StrCreateTime = momentData.CreateTimeText;

            // Each photo's URL is set with the post's zip password before the list reaches the
            // view model.
            foreach (PostFileData photo in momentData.ImageList)
            {
                photo.SetPhotoUrl(momentData.ZipPassword);
            }
            // The uploader list holds a single entry, the post's creator, built from the moment's
            // creator and room fields.
            List<UserData> uploaders = new List<UserData>
            {
                new UserData(momentData.CreatorId, momentData.CreatorName, momentData.CreatorDisplayName, "", momentData.RoomId)
            };
            // The view model gets a new collection filled from ImageList, while clicks look photos
            // up in MomentData.ImageList itself.
            viewModel.ResetPhotos(new ObservableCollection<PostFileData>(momentData.ImageList), uploaders);

            Show();
            // Show alone leaves a minimized window minimized, so it is restored before Activate
            // brings it forward.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        private void Photo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PostFileData photo = (sender as Border).DataContext as PostFileData;
            if (photo == null || MomentData == null)
            {
                return;
            }
            // IndexOf looks up the clicked photo in the same list the view was filled from, and it
            // returns -1 if the photo is not found there.
            int index = MomentData.ImageList.IndexOf(photo);
            // The dialog gets a copy of the image list as BaseFileData, along with the zip
            // password and room text it needs to open the photos.
            MomentPhotoDialog.GetInstance().ShowWindow(index, new List<BaseFileData>(MomentData.ImageList), MomentData.ZipPassword, RoomDisplayText);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws when the left button is not held down, and the exception is
            // swallowed so a stray click does nothing.
            try
            {
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape, or Ctrl held with W, closes the window.
            if (e.Key == Key.Escape || (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.W))
            {
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Clearing the instance before base.OnClosed lets the next GetInstance create a new
            // window.
            instance = null;
            base.OnClosed(e);
        }
    }
}
