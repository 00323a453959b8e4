/*
 * Holds one post or note file's metadata and decides which file on disk stands for it.
 * GetUploadFilePath chooses the thumbnail once the main file has an object id, and otherwise the
 * original image or the local path. UploadStatus derives 0, 1 or 2 from the ids and that path.
 * SetPhotoUrl and LoadBackground pick a display source by checking which files exist. ImageData
 * raises a change notification, so a bound view refreshes when LoadBackground assigns the decoded
 * bitmap.
 */
using LorraRex.Data;
using LorraRex.Util;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// One file or image of a moment post or of a note (table NoteFile when it waits to upload).
    /// </summary>
    public class PostFileData : BaseFileData
    {
        /// <summary>
        /// Null strings become empty, so the later .Length checks never meet null. An empty local
        /// path, though, is stored as null; GetUploadFilePath turns it back into "" with ??.
        /// </summary>
        public PostFileData(long roomId, string objectId, string creatorName, long creatorId, string creatorDisplayName,
            string fileName, long size, int width, int height, long createTime, string thumbObjId, string localPath)
        {
            RoomId = roomId;
            ObjectId = objectId ?? "";
            CreatorName = creatorName ?? "";
            CreatorId = creatorId;
            CreatorDisplayName = creatorDisplayName ?? "";
            FileName = fileName ?? "";
            Size = size;
            Width = width;
            Height = height;
            // ImageSize is a Size struct copied from width and height only here. Later changes to
            // Width or Height do not update it.
            ImageSize = new Size(width, height);
            CreateTime = createTime;
            ThumbObjId = thumbObjId ?? "";
            LocalPath = string.IsNullOrEmpty(localPath) ? null : localPath;
            // Whether the file is an image is decided from FileName alone, not from the file's
            // content.
            IsImage = CommonUtil.SimpleCheckFileIsImage(FileName);
        }

        public long ID { get; set; }
        public long RoomId { get; set; }
        public string CreatorDisplayName { get; set; }
        public string CreatorThumbPath { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public Size ImageSize;
        public long CreateTime { get; set; }
        public string ThumbObjId { get; set; }
        public string LocalPath { get; set; }
        public string LocalThumbPath { get; set; } = "";
        public string OriImgPath { get; set; } = "";
        public string ThumbPath { get; set; } = "";
        public bool CanEdit { get; set; }
        public bool IsSelect { get; set; }

        // the file's size in bytes (the text that shows it is the base FileSize, set by SetFileSize)
        public new long FileSize
        {
            // This hides the base string FileSize with new. Code holding a BaseFileData reference
            // sees the text from SetFileSize, not this byte count.
            get { return Size; }
        }

        private BitmapImage imageData;
        public BitmapImage ImageData
        {
            get { return imageData; }
            set { imageData = value; NotifyPropertyChanged(nameof(ImageData)); }
        }

        public void SetFileSize()
        {
            base.FileSize = CommonUtil.GetFileSizeString(Size);
        }

        // 0: not uploaded yet (the file, then its thumbnail), 1: uploaded, 2: its local file is gone
        public int UploadStatus()
        {
            // The file counts as uploaded when it has an object id and either there is no
            // thumbnail path or the thumbnail has its own object id. For example, ObjectId "a",
            // ThumbPath "t.jpg" and ThumbObjId "" fall through to the path check.
            if (ObjectId.Length > 0 && (ThumbPath.Length == 0 || ThumbObjId.Length > 0))
            {
                return 1;
            }
            string path = GetUploadFilePath();
            // An empty path gives 0, not 2. Status 2 needs a non-empty path whose file no longer
            // exists.
            return path.Length > 0 && !File.Exists(path) ? 2 : 0;
        }

        public string GetUploadFilePath()
        {
            if (ObjectId.Length > 0)
            {
                // Once the main file has an object id only the thumbnail is left to send, so
                // ThumbPath is returned even when it is empty.
                return ThumbPath;
            }
            // The original image wins only while it still exists on disk.
            if (!string.IsNullOrEmpty(OriImgPath) && File.Exists(OriImgPath))
            {
                return OriImgPath;
            }
            return LocalPath ?? "";
        }

        private string GetCachePath()
        {
            // Prefixing the object id keeps two files with the same name apart in the shared Post
            // cache folder.
            return Path.Combine(DataManager.GetInstance().GetFolder(), "Post", ObjectId + "_" + FileName);
        }

        public override void SetPhotoUrl(string zipPassword, string type = "")
        {
            if (!string.IsNullOrEmpty(OriImgPath) && File.Exists(OriImgPath))
            {
                PostPhotoUrl = OriImgPath;
            }
            else if (!string.IsNullOrEmpty(LocalPath) && File.Exists(LocalPath))
            {
                PostPhotoUrl = LocalPath;
            }
            else
            {
                // The cache path is used without checking that the file exists there.
                PostPhotoUrl = GetCachePath();
            }
        }

        // loads the thumbnail shown for the post, from the local file when there is one
        public void LoadBackground(string zipPassword, bool download, int size)
        {
            // An existing LocalThumbPath wins. Otherwise the upload path is used, which is the
            // thumbnail once the main file is uploaded.
            string path = !string.IsNullOrEmpty(LocalThumbPath) && File.Exists(LocalThumbPath) ? LocalThumbPath : GetUploadFilePath();
            if (path.Length == 0 || !File.Exists(path) || !CommonUtil.SimpleCheckFileIsImage(path))
            {
                // ImageData keeps its previous value when no existing image path is found.
                return;
            }
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
            // then lets the bitmap be used off the thread that built it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new System.Uri(path);
            if (size > 0)
            {
                // Setting only the width keeps the aspect ratio; a size of 0 or less decodes at
                // full size.
                image.DecodePixelWidth = size;
            }
            image.EndInit();
            image.Freeze();
            ImageData = image;
        }
    }
}
