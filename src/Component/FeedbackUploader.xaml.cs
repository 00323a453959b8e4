/*
 * A user control that shows one attachment slot in one of three states: empty, with the
 * `img_feedback_add` application resource shown at 24x24; an image thumbnail; or a file row with
 * an icon chosen by extension. The image and file states both show the `image_delete_btn.png`
 * status image at 27x27. The `Image` dependency property drives the empty and thumbnail states
 * through its change callback, while `SetFile` is called directly. `hasThumb` records which state
 * the slot is in.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace LorraRex.Component
{
    /// <summary>
    /// FeedbackUploader.xaml 상호 작용 논리
    /// </summary>
    public partial class FeedbackUploader : UserControl
    {
        public FeedbackUploader()
        {
            // `InitializeComponent` creates `mainFrame` from the XAML, so it has to run before the
            // mouse handlers are attached to it.
            this.InitializeComponent();
            this.mainFrame.MouseDown += new MouseButtonEventHandler(this.Virtual_MouseDown);
            this.mainFrame.MouseLeave += new MouseEventHandler(this.Virtual_MouseLeave);
            this.mainFrame.MouseUp += new MouseButtonEventHandler(this.Virtual_MouseUp);
        }

        /// <summary>
        /// `BindsTwoWayByDefault` lets a binding on `Image` write back without `Mode=TwoWay`.
        /// `ImageChange` runs only when the value actually changes, so assigning the same bitmap
        /// again does not refresh the slot.
        /// </summary>
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(BitmapImage), typeof(FeedbackUploader), new FrameworkPropertyMetadata((BitmapImage)null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(ImageChange)));
        /// <summary>
        /// True after `SetImage` or `SetFile`, false after `Reset`; it starts false to match the
        /// empty slot shown before any call.
        /// </summary>
        private bool hasThumb = false;

        public BitmapImage Image
        {
            get { return (BitmapImage)base.GetValue(ImageProperty); }
            set
            {
                base.SetValue(ImageProperty, value);
            }
        }

        /// <summary>
        /// Setting `Image` to null calls `Reset`, and any other value calls `SetImage` with that
        /// bitmap. `d` is the control whose property changed, so the cast to `FeedbackUploader`
        /// holds.
        /// </summary>
        private static void ImageChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null)
            {
                ((FeedbackUploader)d).Reset();
                return;
            }
            ((FeedbackUploader)d).SetImage((BitmapImage)e.NewValue);
        }

        public object ConstanUtil { get; private set; }

        private void Virtual_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void Virtual_MouseLeave(object sender, MouseEventArgs e)
        {
            if (this.hasThumb)
            {
            }
            else
            {
            }
        }

        private void Virtual_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.hasThumb)
            {
            }
            else
            {
            }
        }

        /// <summary>
        /// Restores the empty state. If the resource key is missing or is not an `ImageSource`, the
        /// `as` cast leaves the status image empty instead of throwing.
        /// </summary>
        internal void Reset()
        {
            this.hasThumb = false;
            this.thumb.Source = null;
            this.status.Source = Application.Current.Resources["img_feedback_add"] as System.Windows.Media.ImageSource;
            this.status.Width = 24;
            this.status.Height = 24;
            this.filePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Collapses `filePanel` so that only the thumbnail is shown, even when the slot held a
        /// file before.
        /// </summary>
        internal void SetImage(BitmapImage temp)
        {
            this.hasThumb = true;
            this.thumb.Source = temp;
            this.status.Source = new BitmapImage(new Uri("/Image/Feedback/image_delete_btn.png", UriKind.Relative));
            this.status.Width = 27;
            this.status.Height = 27;
            this.filePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the thumbnail, shows the name and a type icon in `filePanel`, and still sets
        /// `hasThumb` to true.
        /// </summary>
        internal void SetFile(string name)
        {
            this.hasThumb = true;
            this.thumb.Source = null;
            this.status.Source = new BitmapImage(new Uri("/Image/Feedback/image_delete_btn.png", UriKind.Relative));
            this.status.Width = 27;
            this.status.Height = 27;
            this.fileName.Text = name;
            // Starting from "" means a failure inside the try falls through to the default icon.
            // For example, a null name makes `GetExtension` return null, so `ToLower` throws and
            // the exception is caught.
            string extension = "";
            try
            {
                extension = Path.GetExtension(name).ToLower();
            }
            catch (Exception)
            {
            }
            // Lowercasing makes the match ignore case: "Photo.JPG" gives ".jpg" and the image
            // icon, while "notes" gives "" and ".png" gives ".png", and both of those get the
            // document icon.
            switch (extension)
            {
                case ".jpg":
                case ".jpeg":
                case ".bmp":
                    this.fileIcon.Source = new BitmapImage(new Uri("/Image/Feedback/file_image.png", UriKind.Relative));
                    break;

                case ".gpx":
                    this.fileIcon.Source = new BitmapImage(new Uri("/Image/Feedback/file_gpx.png", UriKind.Relative));
                    break;

                case ".zip":
                    this.fileIcon.Source = new BitmapImage(new Uri("/Image/Feedback/file_zip.png", UriKind.Relative));
                    break;

                case ".txt":
                    this.fileIcon.Source = new BitmapImage(new Uri("/Image/Feedback/file_txt.png", UriKind.Relative));
                    break;

                default:
                    this.fileIcon.Source = new BitmapImage(new Uri("/Image/Feedback/file_document.png", UriKind.Relative));
                    break;
            }
            this.filePanel.Visibility = Visibility.Visible;
        }
    }
}
