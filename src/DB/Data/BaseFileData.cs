/*
 * Holds the state of one file entry (name, path, kind flags, size text, cover and current flags,
 * photo URL) and raises PropertyChanged so bound views can refresh. Each notifying setter compares
 * first and raises the event only on a real change. ObjectId, CreatorId, CreatorName and Size are
 * plain auto-properties that never notify.
 */
using System.ComponentModel;

namespace LorraRex.DB.Data
{
    public class BaseFileData : INotifyPropertyChanged
    {
        private string fileName = "";
        private string filePath = "";
        private bool isCover = false;
        private bool isVideo = false;
        private bool isImage = false;
        private string fileSize = "";
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The null-conditional call means nothing happens when no handler is subscribed.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        /// <summary>
        /// The body is empty here, so calling it on this class has no effect.
        /// </summary>
        public virtual void SetPhotoUrl(string zipPassword,string type="") { }
        public string ObjectId { get; set; }
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        public string FileName { get { return fileName; } set { if (fileName != value) { fileName = value; NotifyPropertyChanged("FileName"); } } }
        public string FilePath { get { return filePath; } set { if (filePath != value) { filePath = value; NotifyPropertyChanged("FilePath"); } } }
        #region Getter Setter
        public bool IsCover { get { return isCover; } set { if (isCover != value) { isCover = value;NotifyPropertyChanged("IsCover"); } } }
        public bool IsVideo { get { return isVideo; } set { if (isVideo != value) { isVideo = value;NotifyPropertyChanged("IsVideo"); } } }
        public bool IsImage { get { return isImage; } set { if (isImage != value) { isImage = value;NotifyPropertyChanged("IsImage"); } } }
        public string FileSize { get { return fileSize; } set { if (fileSize != value) { fileSize = value;   NotifyPropertyChanged("FileSize");   }  } }
        /// <summary>
        /// Size is not kept in step with FileSize by this class, and setting it raises no event.
        /// </summary>
        public long Size { get; set; }
        #endregion 
        private bool isCurrent;
        public bool IsCurrent
        {
            get { return isCurrent; }
            set
            {
                if (isCurrent != value) { isCurrent = value; NotifyPropertyChanged(nameof(IsCurrent)); }
            }
        }
        /// <summary>
        /// This starts as null, unlike the other strings, so a first assignment of "" still
        /// notifies.
        /// </summary>
        private string postPhotoUrl;
        public string PostPhotoUrl
        {
            get { return postPhotoUrl; }
            set
            {
                if (postPhotoUrl != value) { postPhotoUrl = value;  NotifyPropertyChanged(nameof(PostPhotoUrl)); }
            }
        }
    }
}
