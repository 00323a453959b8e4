/*
 * Supplies a feedback dialog with emoji image strings, loaded once in the constructor from the
 * feedback emoji manager, and with notifying properties for the size of a blank area and a
 * selected number. The image properties raise no change notification, so their values come from
 * being set before bindings first read them.
 */
using LorraRex.Messages;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    class SetFeedbackDialogViewModel : BindableBase
    {
        private double blankWidth;
        private double blankHeight;
        /// <summary>
        /// Starts at 0 until the setter assigns another value.
        /// </summary>
        private int selectedNum = 0;

        public SetFeedbackDialogViewModel()
        {
            SetFeedbackImages();
        }

        /// <summary>
        /// Fetches images for indices 1–3 and 5–11; no property exists for index 4, so that image
        /// is never requested.
        /// </summary>
        private void SetFeedbackImages()
        {
            FeedbackImage1 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(1);
            FeedbackImage2 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(2);
            FeedbackImage3 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(3);
            FeedbackImage5 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(5);
            FeedbackImage6 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(6);
            FeedbackImage7 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(7);
            FeedbackImage8 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(8);
            FeedbackImage9 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(9);
            FeedbackImage10 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(10);
            FeedbackImage11 = FeedbackEmojiManager.GetInstance().GetFeedBackImg(11);
        }

        /// <summary>
        /// Like BlankHeight and SelectedNum, this raises a change notification only when the new
        /// value differs from the stored one.
        /// </summary>
        public double BlankWidth
        {
            get { return blankWidth; }
            set
            {
                if (blankWidth != value)
                {
                    blankWidth = value;
                    OnPropertyChanged("BlankWidth");
                }
            }
        }

        public double BlankHeight
        {
            get { return blankHeight; }
            set
            {
                if (blankHeight != value)
                {
                    blankHeight = value;
                    OnPropertyChanged("BlankHeight");
                }
            }
        }

        public int SelectedNum
        {
            get { return selectedNum; }
            set
            {
                if (selectedNum != value)
                {
                    selectedNum = value;
                    OnPropertyChanged("SelectedNum");
                }
            }
        }

        /// <summary>
        /// These auto-properties do not call OnPropertyChanged, so assigning one after a binding
        /// has read it leaves the UI showing the old value.
        /// </summary>
        public string FeedbackImage1
        {
            get; set;
        }

        public string FeedbackImage2
        {
            get; set;
        }

        public string FeedbackImage3
        {
            get; set;
        }

        public string FeedbackImage5
        {
            get; set;
        }

        public string FeedbackImage6
        {
            get; set;
        }

        public string FeedbackImage7
        {
            get; set;
        }

        public string FeedbackImage8
        {
            get; set;
        }

        public string FeedbackImage9
        {
            get; set;
        }

        public string FeedbackImage10
        {
            get; set;
        }

        public string FeedbackImage11
        {
            get; set;
        }

        /// <summary>
        /// Nothing in this class assigns AppName, so it stays null unless it is set from outside.
        /// </summary>
        public string AppName
        {
            get; set;
        }
    }
}
