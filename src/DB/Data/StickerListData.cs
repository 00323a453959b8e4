/*
 * Wraps the list of sticker tabs in a bindable property whose setter raises PropertyChanged on
 * every assignment, even when the same collection is assigned again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

namespace LorraRex.DB.Data
{
    class StickerListData : INotifyPropertyChanged
    {
        private ObservableCollection<StickerData> stickertablist;

        public ObservableCollection<StickerData> StickerTabList { get => stickertablist; set { stickertablist = value; NotifyPropertyChanged("StickerTabList"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        public StickerListData(ObservableCollection<StickerData> stickertablist)
        {
            // Copies the given items into a new collection, so later additions to the caller's
            // collection are not seen here; a null argument throws ArgumentNullException.
            StickerTabList = new ObservableCollection<StickerData>(stickertablist);
        }
        protected void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        protected void NotifyPropertyChanged(string propName, int reserved)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
