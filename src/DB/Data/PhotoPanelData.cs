/*
 * Exposes a gallery collection as one bindable object. Assigning a different collection instance
 * to PhotoGallery raises PropertyChanged, while additions or removals inside the collection are
 * reported by the ObservableCollection itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    public class PhotoPanelData:INotifyPropertyChanged
    {
        private ObservableCollection<PhotoGalleryData> photoGallery;
        public ObservableCollection<PhotoGalleryData> PhotoGallery { 
            get=>photoGallery;
            set
            {
                if (photoGallery != value)
                {
                    photoGallery = value;
                    NotifyPropertyChanged("PhotoGallery");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        /// <summary>
        /// The assignment goes through the setter, but nothing can have subscribed yet, so no
        /// handler receives this first notification.
        /// </summary>
        public PhotoPanelData(ObservableCollection<PhotoGalleryData> photoGallery)
        {
            PhotoGallery = photoGallery;
        }
    }
}
