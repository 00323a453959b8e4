using System.ComponentModel;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// One entry of the main menu's chat filter list: all, friends, groups, anonymous or a tag; the entry made with
    /// no arguments is the one that creates a tag.
    /// </summary>
    public class FilterTypeData : INotifyPropertyChanged
    {
        private bool isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public FilterTypeData()
        {
            IsCreateTag = true;
        }

        public FilterTypeData(long filterTagNum, string filterName, bool isSelected)
        {
            FilterTagNum = filterTagNum;
            FilterName = filterName;
            this.isSelected = isSelected;
        }

        public bool IsCreateTag { get; set; }

        public long FilterTagNum { get; set; }

        public string FilterName { get; set; } = "";

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
    }
}
