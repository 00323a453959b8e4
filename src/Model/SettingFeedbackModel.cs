/*
 * Holds the state of a feedback form: the text, the chosen image paths with their thumbnails,
 * three image slots with bitmaps and visibility flags, and a chosen video with its path, thumbnail
 * and bitmap. Every member is a plain get/set wrapper with no checks or change notification, so
 * callers must keep the lists, slots and flags consistent themselves.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace LorraRex.Model
{
    class SettingFeedbackModel
    {
        /// <summary>
        /// Starts empty rather than null; the setter can replace it with any list, null included.
        /// </summary>
        private List<string> selectImages = new List<string>();
        private List<string> selectImageThumbs = new List<string>();
        /// <summary>
        /// Only the first image slot starts visible; the other two start hidden.
        /// </summary>
        private bool image1Visible = true;
        private bool image2Visible = false;
        private bool image3Visible = false;
        private BitmapImage img1 = null;
        private BitmapImage img2 = null;
        private BitmapImage img3 = null;
        public BitmapImage Video { get; set; }
        private string selectVideo = null;
        private string selectVideoThumb = null;

        private string feedback = "";
        public string Feedback { get => feedback; set => feedback = value; }
        public string SelectVideoThumb { get => selectVideoThumb; set => selectVideoThumb = value; }
        public string SelectVideo { get => selectVideo; set => selectVideo = value; }
        public List<string> SelectImages { get => selectImages; set => selectImages = value; }
        public List<string> SelectImageThumbs { get => selectImageThumbs; set => selectImageThumbs = value; }
        public BitmapImage Image1 { get => img1; set => img1 = value; }
        public BitmapImage Image2 { get => img2; set => img2 = value; }
        public BitmapImage Image3 { get => img3; set => img3 = value; }
        public bool Image1Visible { get => image1Visible; set => image1Visible = value; }
        public bool Image2Visible { get => image2Visible; set => image2Visible = value; }
        public bool Image3Visible { get => image3Visible; set => image3Visible = value; }
    }
}
