/*
 * Backs a WPF detail window for a moment post and its replies, shown as a single bound list.
 * InitReplyList or LoadMomentList fills MomentDetailList. AddReplyList appends further replies,
 * and UpdateMomentData refreshes the leading entry built from the post. The Reply text is capped
 * at 5000 characters. Setting Viewer switches reply editing off or on and swaps the reply hint to
 * match.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    class MomentDetailViewModel : BindableBase
    {
        private ObservableCollection<MomentDetailData> momentDetailList;
        private string referReplyText = "";
        private string thumbBmp = null;
        private string defaultThumbText = null;
        private bool useAtSign = false;
        private string reply = "";
        private string alertMsg = "";

        private bool viewer = false;
        private bool enabledReply = true;

        public MomentDetailViewModel()
        {
            // Icon and social title are set once here; these auto-properties raise no change
            // notification if reassigned later.
            AppIcon = "edit.png";
            SocialTitle = Application.Current.Resources["SocialTitle"].ToString();
        }

        private string windowTitle;

        /// <summary>
        /// The collection is used as passed, not copied, so later changes to it by the caller
        /// appear in the window.
        /// </summary>
        public void LoadMomentList(ObservableCollection<MomentDetailData> momentDetailList)
        {
            MomentDetailList = momentDetailList;

            // Only the first entry's RoomId is checked, and an empty list always yields false.
            IsMomentRoomId = momentDetailList.Count > 0 && CommonUtil.IsMomentRoomId(momentDetailList[0].RoomId);
        }

        /// <summary>
        /// Builds a new list with the post at index 0 and the replies after it in their given
        /// order. UpdateMomentData relies on this layout to find the post.
        /// </summary>
        public void InitReplyList(MomentData momentData, List<MomentDetailData> replyList)
        {
            ObservableCollection<MomentDetailData> ols = new ObservableCollection<MomentDetailData>();
            ols.Add(new MomentDetailData(momentData));

            foreach (MomentDetailData mdd in replyList)
            {
                ols.Add(mdd);
            }

            MomentDetailList = ols;
        }

        public void AddReplyList(List<MomentDetailData> replyList)
        {
            // Replies are appended only when a list already exists and has entries, so calls made
            // before InitReplyList or LoadMomentList are ignored.
            if (MomentDetailList != null && MomentDetailList.Count > 0)
            {
                foreach (MomentDetailData mdd in replyList)
                {
                    MomentDetailList.Add(mdd);
                }
            }
        }

        public void UpdateMomentData(MomentData momentData)
        {
            // Index 0 is updated in place only when it holds a post entry (DataType 0); otherwise
            // the call does nothing.
            if (MomentDetailList.Count > 0 && MomentDetailList[0].DataType == 0)
            {
                MomentDetailList[0].UpdateMomentData(momentData);
            }
        }

        public ObservableCollection<MomentDetailData> MomentDetailList
        {
            get { return momentDetailList; }
            set
            {
                // There is no equality check here, so assigning the same instance still raises a
                // notification and rebinds the list.
                momentDetailList = value;
                OnPropertyChanged("MomentDetailList");
            }
        }

        public Color DefaultThumbColor { get; set; }
        public string ThumbBmp
        {
            get { return thumbBmp; }
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    OnPropertyChanged("ThumbBmp");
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
                    OnPropertyChanged("DefaultThumbText");
                }
            }
        }

        public bool UseAtSign
        {
            get { return useAtSign; }
            set
            {
                if (useAtSign != value)
                {
                    useAtSign = value;
                    OnPropertyChanged("UseAtSign");
                }
            }
        }

        public string ReferReplyText
        {
            get { return referReplyText; }
            set
            {
                if (referReplyText != value)
                {
                    referReplyText = value;
                    OnPropertyChanged("ReferReplyText");
                }
            }
        }

        public string WindowTitle
        {
            get { return windowTitle; }

            set
            {
                if (windowTitle != value)
                {
                    windowTitle = value;
                    OnPropertyChanged("WindowTitle");
                }
            }
        }

        private string subTitle;

        public string SubTitle
        {
            get { return subTitle; }

            set
            {
                if (subTitle != value)
                {
                    subTitle = value;
                    OnPropertyChanged("SubTitle");
                }
            }
        }

        private bool isMomentRoomId;

        public bool IsMomentRoomId
        {
            get { return isMomentRoomId; }

            set
            {
                if (isMomentRoomId != value)
                {
                    isMomentRoomId = value;
                    OnPropertyChanged("ReferReplyText");
                }
            }
        }

        public string SocialTitle { get; set; }
        public string AppIcon { get; set; }

        public string Reply
        {
            get
            {
                return reply;
            }
            set
            {
                if (reply != value)
                {
                    // Text longer than 5000 characters is cut and fed back through this setter,
                    // which then stores and announces the cut text. For example, 6000 characters
                    // become the first 5000. If that cut text equals the current reply, nothing is
                    // raised.
                    if (value.Length > 5000)
                    {
                        Reply = value.Substring(0, 5000);
                    }
                    else
                    {
                        reply = value;
                        OnPropertyChanged("Reply");
                    }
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
                    OnPropertyChanged("AlertMsg");
                }
            }
        }

        public bool Viewer
        {
            get
            {
                return viewer;
            }
            set
            {
                if (viewer != value)
                {
                    viewer = value;
                    // Viewer mode turns reply input off and shows the "Friends_Moment_Replyable"
                    // hint; leaving viewer mode turns input back on with the "Post_Reply" hint.
                    EnabledReply = !viewer;

                    if (viewer)
                    {
                        ReplyHint = Application.Current.Resources["Friends_Moment_Replyable"].ToString();
                    }
                    else
                    {
                        ReplyHint = Application.Current.Resources["Post_Reply"].ToString();
                    }

                    OnPropertyChanged("Viewer");
                }
            }
        }

        public bool EnabledReply
        {
            get
            {
                return enabledReply;
            }
            set
            {
                if (enabledReply != value)
                {
                    enabledReply = value;
                    OnPropertyChanged("EnabledReply");
                }
            }
        }


        /// <summary>
        /// Starts with the same hint that a non-viewer state sets, so it is correct before Viewer
        /// is ever assigned.
        /// </summary>
        private string replyHint = Application.Current.Resources["Post_Reply"].ToString();

        public string ReplyHint
        {
            get
            {
                return replyHint;
            }
            set
            {
                if (replyHint != value)
                {
                    replyHint = value;
                    OnPropertyChanged("ReplyHint");
                }
            }
        }

        private bool isMoment = false;
        public bool IsMoment
        {
            get
            {
                return isMoment;
            }
            set
            {
                if (isMoment != value)
                {
                    isMoment = value;
                    OnPropertyChanged("IsMoment");
                }
            }
        }
    }
}
