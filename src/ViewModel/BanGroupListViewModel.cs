/*
 * Exposes a caller-supplied CompoundContact collection to a view as DataList, along with a fixed
 * app icon path.
 */
using LorraRex.DB.Data;
using System.Collections.ObjectModel;

namespace LorraRex.ViewModel
{
    class BanGroupListViewModel : BindableBase
    {
        private MomentData momentData;
        public string AppIcon { get; set; }


        private ObservableCollection<CompoundContact> dataList;

        /// <summary>
        /// The caller's collection reference is kept, so items it adds or removes later show in the
        /// bound list.
        /// </summary>
        public BanGroupListViewModel(ObservableCollection<CompoundContact> dataList)
        {
            AppIcon = "/Resources/TalleraLogo_new.png";
            DataList = dataList;
        }

        public ObservableCollection<CompoundContact> DataList
        {
            get
            {
                return dataList;
            }
            set
            {
                if (this.dataList != value)
                {
                    this.dataList = value;
                    OnPropertyChanged("DataList");
                }
            }
        }
    }
}
