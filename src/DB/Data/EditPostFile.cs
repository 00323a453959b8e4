/*
 * Wraps one attached file of a post being edited, for data binding. The constructor derives the
 * display name and the image flag from the path, records whether the file was newly added, and
 * keeps an optional JSON object alongside it. The name and cover flag raise PropertyChanged when
 * they change.
 */
using LorraRex.Util;
using System.ComponentModel;
using System.IO;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    public class EditPostFile : INotifyPropertyChanged
    {
        #region 속성정의
        private string filePath;
        private string fileName;
        #endregion

        #region 기본 이벤트 
        public event PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
        public string FileName { get => fileName;
            set { 
                if(fileName != value) { 
                    fileName = value;
                    NotifyPropertyChanged("FileName");
                }
            }
        }

        public string FilePath
        {
            get => filePath; set {
                if (filePath != value) { 
                    filePath = value;
                    NotifyPropertyChanged("FileName");
                }
            }
        }


        /// <summary>
        /// Nothing in this class changes it after construction; it keeps the value passed in.
        /// </summary>
        public bool IsNewAdded { get; set; }

        public bool IsImage {  get; set; }


        public JsonObject KanbanFileObj { get; set; }

        private bool isCover = false;

        public EditPostFile(string filePath, bool isNewAdded, JsonObject kanbanFileObj = null, bool isCover = false)
        {
            this.FilePath = filePath;
            // Path.GetFileName keeps only the part after the last directory separator, so
            // "C:\docs\a.png" yields "a.png".
            this.FileName = Path.GetFileName(filePath);
            this.IsNewAdded = isNewAdded;
            // Decided from the file name alone, so it is computed once and does not follow later
            // changes to FilePath or FileName.
            this.IsImage = CommonUtil.SimpleCheckFileIsImage(this.FileName);
            this.KanbanFileObj = kanbanFileObj;
            this.IsCover = isCover;
        }

        public bool IsCover
        {
            get => isCover; set {
                if (isCover != value) { 
                    isCover = value;
                    NotifyPropertyChanged("IsCover");
                }
            }
        }
    }
}
