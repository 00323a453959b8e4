/*
 * Shows one image large in a reused window that is its own data context; DisplayImage and
 * RoomDisplayText raise PropertyChanged so the bindings follow them. ShowWindow sets the room text
 * and picks the image file from the message's JSON, then shows, restores and activates the window.
 * The path comes from the first of several JSON keys that names a file present on disk. OnClosed
 * clears the static instance so a later GetInstance makes a new window.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using LorraRex.DB.Data;
using LorraRex.Mqtt;
using LorraRex.Util;

namespace LorraRex.Views
{
    /// <summary>
    /// The image of a chat message or of an album's item, large (MainChat opens it on a click).
    /// </summary>
    public partial class PhotoGalleryDialog : Window, INotifyPropertyChanged
    {
        private static PhotoGalleryDialog instance;

        /// <summary>
        /// Raised by both setters with the property's name; it fires on every set, even when the
        /// value is unchanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private string displayImage = "";
        private string roomDisplayText = "";

        public string DisplayImage
        {
            get => displayImage;
            set { displayImage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayImage))); }
        }

        public string RoomDisplayText
        {
            get => roomDisplayText;
            set { roomDisplayText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RoomDisplayText))); }
        }

        public static PhotoGalleryDialog GetInstance()
        {
            if (instance == null)
            {
                instance = new PhotoGalleryDialog();
            }
            return instance;
        }

        public PhotoGalleryDialog()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            // Binding to itself lets the XAML read DisplayImage and RoomDisplayText directly.
            DataContext = this;
        }

        /// <summary>Shows the image of message (a Message, GroupMessage or AlbumMediaData of the room).</summary>
        public void ShowWindow(CompoundChatRoom room, BaseMessage message, string roomId, string roomDisplayText, bool viewer, bool blockSendMessage, bool canCreatePost)
        {
            RoomDisplayText = roomDisplayText;
            // May be null when none of the message's paths leads to a file on disk.
            DisplayImage = GetImagePath(message);

            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        // The original image the message keeps on disk (the keys MainChat looks at), else its thumbnail.
        private static string GetImagePath(BaseMessage message)
        {
            // The message text is parsed as a JSON object, and the keys below are tried in order.
            JsonObject json = CommonUtil.GetJsonObjectFromString(message.Msg);
            // The first existing file wins. With oriImageUrl missing and imageUrl naming an
            // existing file, imageUrl's path is returned even when the thumbnail also exists.
            foreach (string key in new[] { "oriImageUrl", "fromWeb", "imageUrl", MessageKeyConstant.IMAGE_PATH, MessageKeyConstant.IMAGE_THUMB_PATH })
            {
                string path = CommonUtil.GetStringFromJson(json, key, "");
                // An empty value, or a path whose file is gone, is skipped, so a deleted original
                // falls back to the next key.
                if (path.Length > 0 && File.Exists(path))
                {
                    return path;
                }
            }
            // Null when no key gives an existing file; DisplayImage is then null.
            return null;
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
        }

        protected override void OnClosed(EventArgs e)
        {
            // Without this, GetInstance would return this closed window.
            instance = null;
            base.OnClosed(e);
        }
    }
}
