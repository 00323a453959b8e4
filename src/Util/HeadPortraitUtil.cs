/*
 * Downloads user and group profile images one at a time into per-folder PNG files under the data
 * folder. AddDownloadTask skips images already on disk or already queued, queues the rest, and
 * starts a thread-pool worker only when none is running. DoDownload takes one task and starts the
 * S3 download. Each success, error or expired callback calls Finish, which releases the task's key
 * and calls DoDownload again, so the chain drains the queue. The queue, the key set and the busy
 * flag are only touched under taskLock.
 */
using System.IO;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Mqtt.Event;

namespace LorraRex.Util
{
    // ユーザーとグループのプロフィール画像を順にダウンロードする
    public class HeadPortraitUtil
    {
        private const string GROUP_FOLDER = "group/";

        private static HeadPortraitUtil instance = null;
        private static readonly object instanceLock = new object();

        private readonly object taskLock = new object();
        private readonly Queue<DownloadTask> taskQueue = new Queue<DownloadTask>();
        /// <summary>
        /// Holds "folder/key" for every task that is queued or downloading, and a key is removed
        /// only in Finish, so a repeat request during that time is dropped.
        /// </summary>
        private readonly HashSet<string> waitingKeys = new HashSet<string>();
        /// <summary>
        /// Set by AddDownloadTask and cleared by DoDownload when it finds the queue empty, both
        /// under taskLock, so at most one download chain runs.
        /// </summary>
        private bool isBusy = false;

        private class DownloadTask
        {
            public string FolderName { get; set; }
            public string PhotoKey { get; set; }
            public bool IsGroup { get; set; }
            public bool Dispatch { get; set; }
        }

        private HeadPortraitUtil()
        {
        }

        public static HeadPortraitUtil GetInstance()
        {
            // Double-checked locking: the lock is only taken while the instance is still null.
            if (instance == null)
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new HeadPortraitUtil();
                    }
                }
            }
            return instance;
        }

        // folderNameはアカウント名(グループならID)
        public static string GetThumbPath(string folderName, string photoKey)
        {
            // For example, folder "alice" and key "abc" give "<data folder>\alice\abc.png".
            return Path.Combine(DataManager.GetInstance().GetFolder() + @"\" + folderName, photoKey + ".png");
        }

        public void AddDownloadTask(string folderName, string photoKey, bool isGroup = false, bool dispatch = true)
        {
            if (string.IsNullOrEmpty(folderName) || string.IsNullOrEmpty(photoKey)) return;
            if (File.Exists(GetThumbPath(folderName, photoKey))) return;
            lock (taskLock)
            {
                if (!waitingKeys.Add(folderName + "/" + photoKey)) return;
                taskQueue.Enqueue(new DownloadTask() { FolderName = folderName, PhotoKey = photoKey, IsGroup = isGroup, Dispatch = dispatch });
                if (isBusy) return;
                isBusy = true;
            }
            // Started outside the lock. Only the caller that switched isBusy from false to true
            // reaches this line.
            ThreadPool.QueueUserWorkItem(o => DoDownload());
        }

        // 古いプロフィール画像を消す
        public void DeleteThumb(string folderName)
        {
            try
            {
                string folder = DataManager.GetInstance().GetFolder() + @"\" + folderName;
                if (!Directory.Exists(folder)) return;
                foreach (string file in Directory.GetFiles(folder, "*.png"))
                {
                    // Each PNG is removed from DataManager's record before the file is deleted.
                    // Any exception stops the loop and is only logged.
                    DataManager.GetInstance().RemoveDownlaodImage(file);
                    CommonUtil.DeleteFile(file);
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(HeadPortraitUtil), "DeleteThumb:" + e.Message);
            }
        }

        private void DoDownload()
        {
            DownloadTask task;
            lock (taskLock)
            {
                // The empty check and the clearing of isBusy share one lock with AddDownloadTask's
                // enqueue, so a task added while isBusy was true is always dequeued by this chain.
                if (taskQueue.Count == 0)
                {
                    isBusy = false;
                    return;
                }
                task = taskQueue.Dequeue();
            }

            string savePath = GetThumbPath(task.FolderName, task.PhotoKey);
            string folder = Path.GetDirectoryName(savePath);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Group images come from the "group/" folder and user images from FileManager's user
            // folder, each followed by the photo key.
            string url = ServerConstant.GetPhotoS3Domain() + (task.IsGroup ? GROUP_FOLDER : FileManager.S3_USER_FOLDER) + task.PhotoKey;
            new FileManager().DownloadS3File(url, savePath, data =>
            {
                // Finish runs first, so the next download is requested before the change event is
                // sent. The event is only sent on success, and only when Dispatch is set.
                Finish(task);
                if (task.Dispatch)
                {
                    MqttEvent.GetInstance().DipatchPhotoChange(task.FolderName, task.PhotoKey, task.IsGroup);
                }
            }, error =>
            {
                LogUtil.GetInstance().Debug(typeof(HeadPortraitUtil), "Download fail:" + task.FolderName);
                Finish(task);
            }, expired =>
            {
                Finish(task);
            });
        }

        private void Finish(DownloadTask task)
        {
            lock (taskLock)
            {
                waitingKeys.Remove(task.FolderName + "/" + task.PhotoKey);
            }
            DoDownload();
        }
    }
}
