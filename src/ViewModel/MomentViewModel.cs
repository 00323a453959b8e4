/*
 * Holds the bindable state for a moment list view: the list of MomentData items, a thumbnail
 * colour, image and text, an empty-post flag, and a personal-view flag with its display name.
 * Every setter except MomentList raises a change notification only when the value actually
 * differs. MomentList always notifies and then derives ShowEmptyPost from the new list's count.
 * Dispose empties the list and forces full garbage collections.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Model;
using LorraRex.Util;
using ResourceString = LorraRex.Util.ResourceKeys;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    class MomentViewModel : BindableBase, IDisposable
    {
        private System.Windows.Media.Color defaultThumbColor;
        private ObservableCollection<MomentData> momentList = new ObservableCollection<MomentData>();
        private string thumbBmp;
        private string defaultThumbText;
        private bool showEmptyPost;
        private bool isPersonal;
        private string personalDisplayName;

        /// <summary>
        /// Fills the two plain auto-properties, which raise no change notification, so their values
        /// must be in place before the view binds. The indexer lookup needs Application.Current and
        /// a resource under BTN_NAME_SOCIAL; otherwise ToString is called on null.
        /// </summary>
        public MomentViewModel()
        {
            AppIcon = Properties.NamedResources.icon_ros;
            SocialTitle = Application.Current.Resources[ResourceString.BTN_NAME_SOCIAL].ToString();
        }

        public ObservableCollection<MomentData> MomentList
        {
            get { return momentList; }
            set
            {
                momentList = value;
                OnPropertyChanged(nameof(MomentList));
                // ShowEmptyPost is recomputed only here, when the collection instance is replaced;
                // adding items to or removing them from the current collection leaves it
                // unchanged. Assigning null throws on Count.
                ShowEmptyPost = momentList.Count == 0;
            }
        }

        public System.Windows.Media.Color DefaultThumbColor
        {
            get { return defaultThumbColor; }
            set
            {
                if (defaultThumbColor != value)
                {
                    defaultThumbColor = value;
                    OnPropertyChanged(nameof(DefaultThumbColor));
                }
            }
        }

        public String ThumbBmp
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

        public String DefaultThumbText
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

        public bool ShowEmptyPost
        {
            get { return showEmptyPost; }
            set
            {
                if (showEmptyPost != value)
                {
                    showEmptyPost = value;
                    OnPropertyChanged(nameof(ShowEmptyPost));
                }
            }
        }

        public bool IsPersonal
        {
            get { return isPersonal; }
            set 
            { 
                if (isPersonal != value)
                {
                    isPersonal = value;
                    OnPropertyChanged(nameof(IsPersonal));
                }
            }
        }

        public String PersonalDisplayName
        {
            get { return personalDisplayName; }
            set 
            { 
                if (personalDisplayName != value)
                {
                    personalDisplayName = value;
                    OnPropertyChanged(nameof(PersonalDisplayName));
                }
            }
        }

        public string SocialTitle { get; set; }

        public string AppIcon { get; set; }

        public void Dispose()
        {
            try
            {
                // Clear raises a Reset notification, so any bound view drops its items before the
                // collections below run.
                if (MomentList != null)
                {
                    MomentList.Clear();
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Running two full collections around the finalizer wait also reclaims objects
                // that the first pass's finalizers released. This block runs even when clearing
                // throws, because the catch above swallows the exception.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForFullGCComplete();
            }
        }
    }
}
