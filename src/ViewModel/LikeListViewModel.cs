/*
 * Backs a list of users who liked a moment. It builds a count label from the moment's LikeCount,
 * choosing a singular or plural resource word, and holds the bindable user list and app icon.
 * AddLikeList appends further users to the existing list.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LorraRex.ViewModel
{
    internal class LikeListViewModel : BindableBase
    {
        private MomentData momentData;

        private ObservableCollection<SimpleUserData> likeList;
        private string likeCountText;

        public LikeListViewModel(MomentData momentData, ObservableCollection<SimpleUserData> likeList)
        {
            AppIcon = System.Windows.Application.Current.Resources["appIcon"].ToString();

            // Counts above 1 use "liked2" and all others use "liked1", e.g. 3 gives "3 " plus
            // liked2, while 1 and 0 both use liked1.
            LikeCountText = momentData.LikeCount.ToString() + " " + (momentData.LikeCount > 1 ? System.Windows.Application.Current.Resources["liked2"].ToString() : System.Windows.Application.Current.Resources["liked1"].ToString());
            this.LikeList = likeList;
            this.momentData = momentData;
        }

        /// <summary>
        /// Users are appended only when the current list exists and is non-empty, so an empty first
        /// list never grows here. LikeCountText is not recalculated.
        /// </summary>
        public void AddLikeList(List<SimpleUserData> likeList)
        {
            if(this.LikeList != null &&  this.LikeList.Count > 0)
            {
                foreach(SimpleUserData data in  likeList)  
                {

                    LikeList.Add(data);
                }
                
            }

        }

        public ObservableCollection<SimpleUserData> LikeList
        {
            get
            {
                return likeList;
            }
            set
            {
                // Unlike LikeCountText, this setter raises a notification even when the same
                // collection is assigned again.
                likeList = value;
                OnPropertyChanged();
            }
        }

        public string LikeCountText
        {
            get { return likeCountText; }
            set
            {
                if(this.likeCountText != value)
                {
                    likeCountText = value;
                    OnPropertyChanged();
                }
            }
        }

        
        public string AppIcon { get; set; }
    }
}
