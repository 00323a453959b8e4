/*
 * Downloads sticker images one at a time, in the order they were added, on a thread-pool thread,
 * and raises a sticker-downloaded event for each success. Add filters and queues a task, and it
 * starts a worker only when none is running. DoDownload takes one task and calls itself again from
 * each FileManager callback until the queue is empty. taskLock guards both the lazy singleton and
 * the queue with isBusy, and DataManager's download registry holds each path from Add until its
 * callback, so a path in flight is not queued twice.
 */
using System.IO;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Mqtt.Event;

namespace LorraRex.Util
{
    // スタンプの画像を順にダウンロードし、終わったら知らせる
    internal class DownloadStickerUtil
    {
        private static DownloadStickerUtil instance;
        private static readonly object taskLock = new object();

        private readonly Queue<DownloadStickerTask> downloadTasks = new Queue<DownloadStickerTask>();
        /// <summary>
        /// True from the moment a worker starts until DoDownload finds the queue empty; it is read
        /// and written only under taskLock.
        /// </summary>
        private bool isBusy = false;

        private class DownloadStickerTask
        {
            public string Url { get; set; }
            public string Path { get; set; }
            public string ProductId { get; set; }
            public string StickerId { get; set; }
        }

        public static DownloadStickerUtil GetInstance()
        {
            if (instance == null)
            {
                lock (taskLock)
                {
                    if (instance == null)
                    {
                        instance = new DownloadStickerUtil();
                    }
                }
            }
            return instance;
        }

        public void Add(string url, string path, string productId, string stickerId)
        {
            // An empty url or path is dropped without any callback or event.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(path)) return;
            if (DataManager.GetInstance().CheckDownlaodImage(path)) return;
            DataManager.GetInstance().AddDownlaodImage(path);
            lock (taskLock)
            {
                downloadTasks.Enqueue(new DownloadStickerTask() { Url = url, Path = path, ProductId = productId, StickerId = stickerId });
                // A running worker will dequeue this task later. Testing isBusy under the same
                // lock as Enqueue and as DoDownload's empty check means no task is left queued
                // without a worker.
                if (isBusy) return;
                isBusy = true;
            }
            ThreadPool.QueueUserWorkItem(o => DoDownload());
        }

        private void DoDownload()
        {
            DownloadStickerTask task;
            lock (taskLock)
            {
                if (downloadTasks.Count == 0)
                {
                    isBusy = false;
                    return;
                }
                task = downloadTasks.Dequeue();
            }

            try
            {
                string folder = System.IO.Path.GetDirectoryName(task.Path);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch (Exception e)
            {
                // A folder that can't be created is only logged; the download still starts, then
                // fails on writing and goes to the error callback.
                LogUtil.GetInstance().Debug(typeof(DownloadStickerUtil), "DoDownload:" + e.Message);
            }

            new FileManager().DownloadS3File(task.Url, task.Path, data =>
            {
                DataManager.GetInstance().RemoveDownlaodImage(task.Path);
                // Only a success raises the sticker event; failure and expiry just clear the
                // registry entry and move on.
                MqttEvent.GetInstance().DispatchStickerDownloaded(task.ProductId, task.StickerId);
                DoDownload();
            }, error =>
            {
                LogUtil.GetInstance().Debug(typeof(DownloadStickerUtil), "Download fail:" + task.Url);
                DataManager.GetInstance().RemoveDownlaodImage(task.Path);
                DoDownload();
            }, expired =>
            {
                DataManager.GetInstance().RemoveDownlaodImage(task.Path);
                DoDownload();
            });
        }
    }
}
