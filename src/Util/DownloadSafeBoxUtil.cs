/*
 * Downloads safe-box message files one after another through a singleton queue keyed by message
 * ID. DoDownload fetches each message's object into temp\zip using the account ID and stored
 * token. On success the handler extracts it into the Image folder when the message JSON has a
 * password, and makes a thumbnail for video messages. It then sets the status to 100 and
 * broadcasts SafeBoxMessageChange. Failures are requeued, a message is dropped once its retry
 * count would pass three, and each outcome schedules the next DoDownload.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Views;
using NReco.VideoConverter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;

namespace LorraRex.Util
{
    internal class DownloadSafeBoxUtil
    {
        /// <summary>
        /// The handler fields reach this object through GetInstance, because field initializers
        /// cannot refer to instance members.
        /// </summary>
        private static DownloadSafeBoxUtil instance;

        FileManager currentFileManager;
        /// <summary>
        /// Tells the outcome handlers which message finished; cleared when the queue drains.
        /// </summary>
        DownloadSafeBoxTask currentTask;

        public static DownloadSafeBoxUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new DownloadSafeBoxUtil();
            }
            return instance;
        }

        Queue<DownloadSafeBoxTask> downloadTasks = new Queue<DownloadSafeBoxTask>();
        static object taskLock = new object();
        /// <summary>
        /// True while a DoDownload chain is running; Add starts a new chain only when it is false.
        /// </summary>
        bool isBusy = false;

        /// <summary>
        /// Completes a finished download, then clears its retry entry and continues the chain.
        /// </summary>
        OnCompleteHandler downloadSuccess = new OnCompleteHandler((message) =>
        {
            var t = GetInstance().currentTask;
            if (t == null)
            {
                return;
            }
            SafeBoxMessage model = t.Message;
            if (model != null)
            {
                string tempPath = ZipUtil.GetTempPath();
                string zipDir = Path.Combine(tempPath, "zip");
                // Rebuilds the same temp\zip\ObjectId path that DoDownload downloaded to.
                string zipPath = Path.Combine(zipDir, model.ObjectId);
                string keepFileName = CommonUtil.GetKeepExt(model);
                string keepImgPath = DataManager.GetInstance().GetFolder() + $@"\Image\";
                if (!Directory.Exists(keepImgPath))
                {
                    Directory.CreateDirectory(keepImgPath);
                }

                // The target is the account folder's Image\ObjectId plus the extension from
                // CommonUtil.GetKeepExt. The folder is created first so extraction can write
                // there.
                keepImgPath = keepImgPath + model.ObjectId + keepFileName;
                // Msg holds the message's JSON; its password field, when present, unlocks the zip.
                JsonObject jsonObject = JsonObject.Parse(model.Msg) as JsonObject;
                if (jsonObject["password"] != null)
                {
                    string zipPassword = jsonObject["password"].ToString();
                    try
                    {
                        ZipUtil.ExtractFromZip(zipPath, keepImgPath, zipPassword);
                    }
                    catch (Exception exZip)
                    {
                        LogUtil.GetInstance().Debug(typeof(DownloadSafeBoxUtil), "Create Safe box zip" + exZip.Message);
                        DBManager.GetInstance().DeleteSafeBoxMessageById(model.ID);
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            GetInstance().DoDownload();
                        });
                        return;
                    }
                }
                if (model.MessageType == 6)
                {
                    // 视频消息
                    string videoPath = DataManager.GetInstance().GetFolder() + "\\Image\\" + model.ObjectId + ".jpg";
                    // The thumbnail is built with NReco's VideoConverter from the extracted file
                    // into Image\ObjectId.jpg, and only if that file does not already exist.
                    if (!File.Exists(videoPath))
                    {
                        VideoConverter vc = new VideoConverter();
                        vc.GetVideoThumbnail(keepImgPath, videoPath);
                    }
                }
                // Status 100 is saved to the database and to the shared model before the
                // broadcast, so receivers see the finished state.
                DBManager.GetInstance().UpdateSafeBoxStatusById(model.ID, 100);
                model.DownLoadStatus = 100;
                WeakReferenceMessenger.Default.Send<SafeBoxAction>(new SafeBoxAction()
                {
                    Type = SafeBoxActionType.SafeBoxMessageChange,
                    Param = model
                });
            }
            // Clearing the entry lets a later Add of this message start counting from one.
            DataManager.GetInstance().GetDownloadSafeBoxRetryCount().Remove(t.Message.ID);
            ThreadPool.QueueUserWorkItem(o =>
            {
                GetInstance().DoDownload();
            });
        });

        /// <summary>
        /// Requeues the task and keeps its retry entry, so the next attempt raises the count. Add
        /// runs no extra worker because isBusy is still true.
        /// </summary>
        OnCompleteHandler downloadFail = new OnCompleteHandler((message) =>
        {
            var t = GetInstance().currentTask;
            if (t == null)
            {
                return;
            }
            GetInstance().Add(t);

            ThreadPool.QueueUserWorkItem(o =>
            {
                GetInstance().DoDownload();
            });
        });

        /// <summary>
        /// Drops the retry entry without requeueing, abandoning this message.
        /// </summary>
        OnCompleteHandler downloadExpired = new OnCompleteHandler((message) =>
        {
            var t = GetInstance().currentTask;
            if (t == null)
            {
                return;
            }
            DataManager.GetInstance().GetDownloadSafeBoxRetryCount().Remove(t.Message.ID);
            ThreadPool.QueueUserWorkItem(o =>
            {
                GetInstance().DoDownload();
            });
        });


        OnProgressHandler downloadProgress = new OnProgressHandler((object sender, int progress) =>
        {
        });

        private DownloadSafeBoxUtil()
        {

        }

        /// <summary>
        /// The check and enqueue run on a pool thread, so this returns before the message is
        /// queued. Duplicates are judged by message ID only.
        /// </summary>
        public void Add(SafeBoxMessage message)
        {
            ThreadPool.QueueUserWorkItem(oo =>
            {
                lock (taskLock)
                {
                    bool isFound = false;
                    foreach (DownloadSafeBoxTask item in downloadTasks)
                    {
                        if (message.ID == item.Message.ID)
                        {
                            isFound = true;
                            break;
                        }
                    }
                    if (!isFound)
                    {
                        downloadTasks.Enqueue(new DownloadSafeBoxTask()
                        {
                            Message = message
                        });
                    }
                    // isBusy is set inside the lock before scheduling, so concurrent Adds start a
                    // single worker.
                    if (!isBusy)
                    {
                        isBusy = true;
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            DoDownload();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Synchronous form, used by the fail handler to put a task back at the tail.
        /// </summary>
        public void Add(DownloadSafeBoxTask newTask)
        {
            lock (taskLock)
            {
                bool isFound = false;
                foreach (DownloadSafeBoxTask item in downloadTasks)
                {
                    if (newTask.Message.ID == item.Message.ID)
                    {
                        isFound = true;
                        break;
                    }
                }
                if (!isFound)
                {
                    downloadTasks.Enqueue(newTask);
                }
                if (!isBusy)
                {
                    isBusy = true;
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        DoDownload();
                    });
                }
            }
        }

        /// <summary>
        /// Empties the queue; a download in progress still completes, and its handler's DoDownload
        /// then ends the chain.
        /// </summary>
        public void KillMe()
        {
            lock (taskLock)
            {
                downloadTasks.Clear();
            }
            GC.Collect();
        }
        /// <summary>
        /// Dequeues under the lock and does the retry bookkeeping outside it. An empty queue clears
        /// isBusy and currentTask.
        /// </summary>
        private void DoDownload()
        {
            isBusy = true;
            DownloadSafeBoxTask item = null;
            lock (taskLock)
            {
                if (downloadTasks.Count > 0)
                {
                    item = downloadTasks.Dequeue();
                }
                else
                {
                    isBusy = false;
                    currentTask = null;
                    return;
                }
            }

            // 如果在Retry表里，增加重试发送次数
            if (DataManager.GetInstance().GetDownloadSafeBoxRetryCount().ContainsKey(item.Message.ID))
            {
                int count = DataManager.GetInstance().GetDownloadSafeBoxRetryCount()[item.Message.ID];
                count++;
                // Example: a message that keeps failing is tried with counts 1, 2 and 3. On the
                // fourth dequeue the count becomes 4, so it is removed and skipped.
                if (count > 3)
                {
                    // 超过了最大重试次数，从retrylist中去除，并且跳过此次发送。
                    DataManager.GetInstance().GetDownloadSafeBoxRetryCount().Remove(item.Message.ID);
                    // Moves straight on to the next task on the current thread.
                    DoDownload();
                    return;
                }
                else
                {
                    // 更新retry次数
                    DataManager.GetInstance().GetDownloadSafeBoxRetryCount()[item.Message.ID] = count;
                }
            }
            else
            {
                // 如果不在，加入
                DataManager.GetInstance().GetDownloadSafeBoxRetryCount().Add(item.Message.ID, 1);
            }

            // Set only once the message will really be downloaded, so the handlers act on this
            // one.
            currentTask = item;

            FileManager manager = new FileManager();
            currentFileManager = manager;
            string key = item.Message.ObjectId;
            string tempPath = ZipUtil.GetTempPath();
            string zipDir = Path.Combine(tempPath, "zip");
            // The zip folder is created here; the success handler only creates the Image folder.
            if (!Directory.Exists(zipDir))
            {
                Directory.CreateDirectory(zipDir);
            }
            string zipPath = Path.Combine(zipDir, key);
            // ObjectId is both the download key and the zip file name. DoDownload returns after
            // starting the download, and the handlers passed here continue the chain.
            manager.DownloadKeepFile(DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token)
                , key, zipPath, downloadSuccess, downloadFail, downloadExpired, downloadProgress);
        }

        /// <summary>
        /// Wraps the message being downloaded; its ID is the queue and retry-table key.
        /// </summary>
        public class DownloadSafeBoxTask
        {
            public SafeBoxMessage Message { get; set; }
        }
    }
}
