/*
 * Holds one gallery photo entry for a bound view, built either by parsing a JSON message string or
 * from field values that were already split out. Both constructors parse Msg as JSON to fill
 * ImageMsg from its "msg" field, so that string must hold JSON. Only ThumbData, ThumbBmp,
 * IsCurrent, FeedbackList, SelfFeedback and ImageMsg raise PropertyChanged; the other properties
 * are plain. Feedback arrives as a JSON record string that SetFeedbackView turns into FeedbackList
 * and ShowFeedback, and CheckLoadEmoji later refreshes the image of one entry in that list.
 */
using LorraRex.Util;
using log4net;
using System.Collections.ObjectModel;
using System.Text.Json;

using System.Text.Json.Nodes;
using System.ComponentModel;
using System.Security.Policy;
using System.Windows;
using LorraRex.Messages;

namespace LorraRex.DB.Data
{
    public class PhotoGalleryData:INotifyPropertyChanged
    {
        public long MessageID { set; get; }
        public bool IsGroup { set; get; }
        public string ThumbKey { set; get; }
        public string PreviewImageUrl { set; get; }
        private string thumbData;
        /// <summary>
        /// Raises ThumbData only when the value differs; string inequality compares contents, so
        /// assigning an equal string raises no event.
        /// </summary>
        public string ThumbData { get=>thumbData;
            set
            {
                if (thumbData != value)
                {
                    thumbData = value; 
                    NotifyPropertyChanged("ThumbData");
                }
            } }
        public string ImageKey { set; get; }
        public string OriginalImageUrl { set; get; }
        public string ImageData { set; get; }
        public string ZipPassword { set; get; }
        public string GifKey { set; get; }
        public string GifData { set; get; }
        public bool HasGif { set; get; }
        public string Msg { set; get; }
        /// <summary>
        /// Backed by thumbBmp, which starts as null, so the first non-null assignment always
        /// notifies.
        /// </summary>
        public string ThumbBmp {
            get => thumbBmp; 
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    NotifyPropertyChanged("ThumbBmp");
                }
            } 
        }
        public string AlbumId { set; get; } = "";
        private bool isCurrent;
        public bool IsCurrent
        {
            get=>isCurrent;
            set
            {
                if(isCurrent != value)
                {
                    isCurrent = value;
                    NotifyPropertyChanged("IsCurrent");
                }
            }
        }
        public long GlobalId { set; get; } 
        public long ServerTime { set; get; }
        /// <summary>
        /// Starts as an empty collection and is replaced whole by SetFeedbackView; the inequality
        /// check compares references, so any new collection notifies even when its contents match
        /// the old one.
        /// </summary>
        public ObservableCollection<FeedbackData> FeedbackList
        { 
            get => feedbackList; 
            set
            {
                if(feedbackList != value)
                {
                    feedbackList = value;
                    NotifyPropertyChanged("FeedbackList");
                }
            }
        }
        public bool ShowFeedback { set; get; } = false;
        public string FeedbackRecord { set; get; } = "";
        private int selfFeedback;
        /// <summary>
        /// Both constructors set this, and the first one defaults it to -1.
        /// </summary>
        public int SelfFeedback
        {
            get => selfFeedback;
            set
            {
                if (selfFeedback != value)
                {
                    selfFeedback = value;
                    NotifyPropertyChanged("SelfFeedback");
                }
            }
        }
        public string ImageMsg { 
            get => imageMsg; 
            set
            {
                if (imageMsg != value)
                {
                    imageMsg = value; 
                    NotifyPropertyChanged("ImageMsg");
                }
            } 
        }
        public string Owner { set; get; } = "";

        private string thumbBmp = null;
        private ObservableCollection<FeedbackData> feedbackList = new ObservableCollection<FeedbackData>(); 
        private string imageMsg = "";

        /// <summary>
        /// JsonNode.Parse throws on text that is not valid JSON, so msg must be well-formed before
        /// any property is set.
        /// </summary>
        public PhotoGalleryData(long messageID, bool isGroup, long globalId, string msg,string albumId,long serverTime, 
                                string feedback="", int selfFeedback =-1,string owner ="")
        {
            JsonObject detail = JsonNode.Parse(msg.ToString()) as JsonObject;
            MessageID = messageID;
            IsGroup = isGroup;
            GlobalId = globalId;
            Msg = msg;
            ThumbKey = CommonUtil.GetStringFromJson(detail, "thumbKey");
            PreviewImageUrl = CommonUtil.GetStringFromJson(detail, "previewImageUrl");
            ThumbData = CommonUtil.GetStringFromJson(detail, "thumbData");
            ImageKey = CommonUtil.GetStringFromJson(detail, "imageKey");
            OriginalImageUrl = CommonUtil.GetStringFromJson(detail, "originalImageUrl");
            ImageData = CommonUtil.GetStringFromJson(detail, "imageData");
            // These two calls pass "" as a fallback, which keeps the Length check below from
            // reading a null key.
            GifData = CommonUtil.GetStringFromJson(detail, "gifData", "");
            GifKey = CommonUtil.GetStringFromJson(detail, "gifKey", "");
            // HasGif is computed once here; changing GifKey later does not update it.
            HasGif = GifKey.Length > 0;
            // Read directly rather than through CommonUtil: it is null when the key is absent or
            // holds JSON null, and otherwise it is the node's ToString text.
            ZipPassword = detail["zipPassword"]!=null? detail["zipPassword"].ToString():null;
            AlbumId = albumId;
            ServerTime = serverTime;
            FeedbackRecord = feedback;
            SelfFeedback = selfFeedback;
            ImageMsg = CommonUtil.GetStringFromJson(detail, "msg");  
            
            Owner = owner;
        }
        
        /// <summary>
        /// gifKey must be non-null because of its Length check, and msg must still parse as JSON
        /// because ImageMsg is read from it; thumbPath is stored in ThumbData.
        /// </summary>
        public PhotoGalleryData(long messageID, bool isGroup, string thumbKey, string previewImageUrl, string thumbPath, string imageKey, string originalImageUrl,string imageData, string gifData, string gifKey, 
                                string zipPassword, string msg,string albumId, long serverTime, string feedback,int selfFeedback, string owner) 
        {
            MessageID = messageID;
            IsGroup = isGroup;
            ThumbKey = thumbKey;
            PreviewImageUrl = previewImageUrl;
            ThumbData = thumbPath;
            ImageKey = imageKey;
            OriginalImageUrl = originalImageUrl;
            ImageData = imageData;
            GifData = gifData;
            GifKey = gifKey;
            HasGif = gifKey.Length > 0;
            ZipPassword = zipPassword;
            Msg = msg;
            AlbumId = albumId;
            ServerTime = serverTime;
            FeedbackRecord = feedback;
            SelfFeedback = selfFeedback;

            JsonObject detail = JsonNode.Parse(msg.ToString()) as JsonObject;
            ImageMsg = CommonUtil.GetStringFromJson(detail, "msg"); 
            Owner = owner;
        }

        /// <summary>
        /// Dumps the message identity and key/path fields for diagnostics; URLs, password, album
        /// and feedback are left out.
        /// </summary>
        public override String ToString()
        {
            return "messageID_:" + MessageID.ToString() + "\nisGroup__:" + IsGroup.ToString()
                + "\nthumbKey__:" + ThumbKey
                + "\nthumbPath_:" + ThumbData
                + "\nimageKey__:" + ImageKey
                + "\nimage_path:" + ImageData
                + "\ngif_path__:" + GifData
                + "\nhasGif___:" + HasGif.ToString()
                + "\n";
        }
        /// <summary>
        /// Builds the feedback list only once: it returns when there is no record, or when a
        /// previous call already filled FeedbackList. If the record had exist != 1, the list stays
        /// empty, so a later call parses it again.
        /// </summary>
        public void InitFeedbackView()
        {
            if (FeedbackRecord.Length == 0 ||  FeedbackList.Count >0)
                return;
            SetFeedbackView(FeedbackRecord);
        }
        /// <summary>
        /// Any parse or lookup exception is swallowed, which leaves the previous FeedbackList and
        /// ShowFeedback in place.
        /// </summary>
        public void SetFeedbackView(string feedbackRecord)
        {
            try
            {
                JsonObject jsonObject = JsonNode.Parse(feedbackRecord) as JsonObject;
                int exist = CommonUtil.GetIntFromJson(jsonObject, "exist");
                // Any exist value other than 1 hides feedback but does not clear the existing
                // FeedbackList.
                if (exist != 1)
                {
                    ShowFeedback = false;
                    return;
                }
                ObservableCollection<FeedbackData> childFeedback = new ObservableCollection<FeedbackData>();
                JsonArray jsonArray = FeedbackEmojiManager.GetInstance().GetFeedbackValues(jsonObject);

                // Walks the array backwards, so the entries end up in the reverse of the order
                // that GetFeedbackValues returns.
                for (int i = jsonArray.Count - 1; i >= 0; i--)
                {
                    var node = jsonArray[i] as JsonObject;
                    int value = CommonUtil.GetIntFromJson(node, "value");
                    string img = FeedbackEmojiManager.GetInstance().GetFeedBackImg(value);
                    int count = CommonUtil.GetIntFromJson(node, "count");                   
                    // The count label is blank only for a single kind with count 1. Two kinds with
                    // count 1 each both show "1", and one kind with count 3 shows "3".
                    childFeedback.Add(new FeedbackData(img, count > 1 || jsonArray.Count > 1 ? count.ToString() : "", count, value) { PlayFeedback = true });                   
                }
                // Assigning a fresh collection makes the setter notify; ShowFeedback becomes true
                // only when at least one entry was built.
                FeedbackList = childFeedback;
                ShowFeedback = childFeedback.Count > 0;
            }
            catch (Exception ex)
            {               
            }
        }
       
        /// <summary>
        /// Looks up the image for value again and pushes it into the first entry with a matching
        /// Value; nothing happens if no entry matches, and exceptions are swallowed.
        /// </summary>
        public void CheckLoadEmoji(int value)
        {
            try
            {
                if (FeedbackList == null)
                {
                    return ;
                }
                foreach (var item in FeedbackList)
                {
                    if (item.Value == value)
                    {
                        string img = FeedbackEmojiManager.GetInstance().GetFeedBackImg(value);
                        item.SetFeedbackImg(img);
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
             
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
