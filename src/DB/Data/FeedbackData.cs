/*
 * Holds the display state of one feedback reaction for data binding: image path, text, count and
 * size, plus a GIF path that is exposed only while PlayFeedback is on. The constructor and
 * SetFeedbackImg both derive the GIF from the image path. Every property setter raises
 * PropertyChanged only on an actual change.
 */
using LorraRex;
using System;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    public class FeedbackData : INotifyPropertyChanged
    {
        #region 기본 이벤트 
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
        /// <summary>
        /// This is a plain field, so assigning it raises no change notification.
        /// </summary>
        public int Value = 0;

        private string feedbackImg = "";
        public string FeedbackImg { get => feedbackImg;
            set { if (feedbackImg != value) {
                    feedbackImg = value;
                    NotifyPropertyChanged("FeedbackImg");
                } }
        }
        private string feedbackGif = null;
        /// <summary>
        /// Returns null whenever PlayFeedback is false, even if a GIF path is stored, so bindings
        /// show the GIF only while playback is switched on.
        /// </summary>
        public string FeedbackGif { get => PlayFeedback ? feedbackGif : null;
            set {
                if (feedbackGif != value) { 
                    feedbackGif = value;
                    NotifyPropertyChanged("FeedbackGif");
                }
            }
        }
        private string feedbackText = "";
        public string FeedbackText { get => feedbackText;
            set {
                if (feedbackText != value) { 
                    feedbackText = value;
                    NotifyPropertyChanged("FeedbackText");
                }
            }
        }

        /// <summary>
        /// Both dimensions start at 24 until a caller assigns another size.
        /// </summary>
        private int imgWidth = 24;
        public int ImgWidth { get => imgWidth;
            set {
                if (imgWidth != value) {
                    imgWidth = value;
                    NotifyPropertyChanged("ImgWidth");
                }
            }
        }
        private int imgHeight = 24;
        public int ImgHeight { get => imgHeight;
            set { 
                if(imgHeight != value) { 
                    imgHeight = value;
                    NotifyPropertyChanged("ImgHeight");
                }
            }
        }

        private bool playFeedback = false;
        public bool PlayFeedback { get => playFeedback;
            set { 
                if(playFeedback != value) { 
                    playFeedback = value;
                    NotifyPropertyChanged("FeedbackImg");
                }
            }
        }

        private int feedbackCount = 0;

        public int FeedbackCount { get => feedbackCount; 
            set {
                if (feedbackCount != value) { 
                    feedbackCount= value;
                    NotifyPropertyChanged("FeedbackCount");
                }
            }
        }




        public FeedbackData(string feedbackImg, string feedbackText, int feedbackCount, int value)
        {
            this.FeedbackImg = feedbackImg;
            this.FeedbackText = feedbackText;
            // The GIF path is the image path itself when it ends in ".gif", as with "like.gif",
            // and null for "like.png"; a null feedbackImg throws here.
            this.FeedbackGif = feedbackImg.EndsWith(".gif") ? feedbackImg : null;
            this.FeedbackCount = feedbackCount;
            this.Value = value;
        }

        /// <summary>
        /// Keeps FeedbackImg and FeedbackGif in step; assigning FeedbackImg directly leaves the
        /// stored GIF path unchanged.
        /// </summary>
        public void SetFeedbackImg(string feedbackImg) {
            this.FeedbackImg = feedbackImg;
            this.FeedbackGif = feedbackImg.EndsWith(".gif") ? feedbackImg : null;
        }
    }

}
