/*
 * Shows a post's or a card's photos in one reused dialog. ShowWindow sets each photo's URL with
 * the zip password, fills the view model's gallery and current photo, then brings the window up.
 * The dialog learns which photo is current only from a MomentPhotoAction message of type
 * SetCurrentIndex, taken from WeakReferenceMessenger. That index feeds the "n / count" label, the
 * previous and next buttons and the arrow keys, which pick the neighbouring gallery item. OnClosed
 * undoes the constructor's registration, disposes the view model and clears the static instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// The photos of a post or of a card, one at a time or all of them (MomentWindow, KanbanCardWindow).
    /// </summary>
    public partial class MomentPhotoDialog : Window, IRecipient<MomentPhotoAction>
    {
        private static MomentPhotoDialog instance;

        private MomentPhotoDialogViewModel viewModel;

        /// <summary>
        /// Stays -1 until a SetCurrentIndex message arrives. Until then Previous asks for -2 and is
        /// ignored, and Next asks for 0 and shows the first photo.
        /// </summary>
        private int currentIndex = -1;

        public static MomentPhotoDialog GetInstance()
        {
            if (instance == null)
            {
                instance = new MomentPhotoDialog();
            }
            return instance;
        }

        public MomentPhotoDialog()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new MomentPhotoDialogViewModel();
            DataContext = viewModel;
            // From here Receive gets MomentPhotoAction messages until OnClosed unregisters.
            WeakReferenceMessenger.Default.Register<MomentPhotoAction>(this);
        }

        /// <summary>Shows the photo at index of photoList (files of a post: zipPassword opens them).</summary>
        public void ShowWindow(int index, List<BaseFileData> photoList, string zipPassword, string roomDisplayText = "")
        {
            // Each photo gets its URL from zipPassword before the gallery is bound.
            foreach (BaseFileData photo in photoList)
            {
                photo.SetPhotoUrl(zipPassword);
            }
            viewModel.RoomDisplayText = roomDisplayText;
            viewModel.PhotoGallery = new ObservableCollection<BaseFileData>(photoList);
            // The gallery controls are on only with two or more photos.
            viewModel.EnableGallery = photoList.Count > 1;
            // An index out of range leaves no current photo instead of throwing.
            viewModel.CurrentPhoto = (index >= 0 && index < photoList.Count) ? photoList[index] : null;

            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        public void Receive(MomentPhotoAction message)
        {
            switch (message.Type)
            {
                case MomentPhotoActionType.SetCurrentIndex:
                    // Param is cast to int, so a message of this type must carry an int. Index 2
                    // of 5 photos gives the label "3 / 5"; a negative index empties it.
                    currentIndex = (int)message.Param;
                    int count = viewModel.PhotoGallery == null ? 0 : viewModel.PhotoGallery.Count;
                    viewModel.PhotoIndex = currentIndex < 0 ? "" : (currentIndex + 1) + " / " + count;
                    break;
            }
        }

        private void ShowPhoto(int index)
        {
            // Moves out of range are ignored, so Previous on the first photo and Next on the last
            // do nothing.
            if (viewModel.PhotoGallery == null || index < 0 || index >= viewModel.PhotoGallery.Count)
            {
                return;
            }
            // currentIndex is not changed here; only Receive sets it.
            viewModel.CurrentPhoto = viewModel.PhotoGallery[index];
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            ShowPhoto(currentIndex - 1);
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            ShowPhoto(currentIndex + 1);
        }

        private void Gallery_Click(object sender, RoutedEventArgs e)
        {
            viewModel.GalleryMode = !viewModel.GalleryMode;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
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
            if (e.Key == Key.Escape || (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.W))
            {
                Close();
            }
            else if (e.Key == Key.Left)
            {
                ShowPhoto(currentIndex - 1);
            }
            else if (e.Key == Key.Right)
            {
                ShowPhoto(currentIndex + 1);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unregistering comes first so no message reaches the closing window. The instance is
            // then cleared so GetInstance builds a new one.
            WeakReferenceMessenger.Default.Unregister<MomentPhotoAction>(this);
            viewModel.Dispose();
            instance = null;
            base.OnClosed(e);
        }
    }
}
