/*
 * Downloads emoji files one after another from a queue held by a lazily created singleton. Add
 * enqueues a task unless its Url is already waiting, and starts a pool-thread worker if none is
 * busy. DoDownload dequeues a task, bumps that Url's retry count in DataManager, and starts a
 * FileManager download. The outcome handlers then requeue or clear the count and schedule the next
 * DoDownload, so the chain runs until the queue is empty.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using System;
using System.Collections.Generic;
using System.Threading;

namespace LorraRex.Util
{
    internal class DownloadEmojiUtil
    {
        /// <summary>
        /// The handler fields below reach this object through GetInstance, because field
        /// initializers cannot refer to instance members.
        /// </summary>
        private static DownloadEmojiUtil instance;

        /// <summary>
        /// Download in progress; Cancel sets its Cancel flag.
        /// </summary>
        FileManager currentFileManager;
        /// <summary>
        /// Tells the outcome handlers which task finished. It is cleared when the queue drains.
        /// </summary>
        DownloadEmojiTask currentTask;

        public static DownloadEmojiUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new DownloadEmojiUtil();
            }
            return instance;
        }

        Queue<DownloadEmojiTask> downloadTasks = new Queue<DownloadEmojiTask>();
        static object taskLock = new object();
        bool isCanceled = false;
        /// <summary>
        /// True while a DoDownload chain is running; Add starts a new chain only when it is false.
        /// </summary>
        bool isBusy = false;

        /// <summary>
        /// Announces the emoji's Value through MqttEvent and drops its retry entry, so a later Add
        /// of the same Url starts counting again.
        /// </summary>
        OnCompleteHandler downloadSuccess = new OnCompleteHandler((message) =>
        {
            var t = GetInstance().currentTask;
            if (t == null)
            {
                return;
            }
            MqttEvent.GetInstance().DispatchEmojiDownloaded(t.Value);

            DataManager.GetInstance().GetDownloadEmojiRetryCount().Remove(t.Url);
            ThreadPool.QueueUserWorkItem(o =>
            {
                GetInstance().DoDownload();
            });
        });

        /// <summary>
        /// Requeues the task and keeps its retry entry, so DoDownload raises the count on the next
        /// attempt. Add runs no extra worker here because isBusy is still true.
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
        /// Drops the retry entry without requeueing, so the task is abandoned and the chain moves
        /// on.
        /// </summary>
        OnCompleteHandler downloadExpired = new OnCompleteHandler((message) =>
        {
            var t = GetInstance().currentTask;
            if (t == null)
            {
                return;
            }
            DataManager.GetInstance().GetDownloadEmojiRetryCount().Remove(t.Url);
            ThreadPool.QueueUserWorkItem(o =>
            {
                GetInstance().DoDownload();
            });
        });


        OnProgressHandler downloadProgress = new OnProgressHandler((object sender, int progress) =>
        {
        });

        private DownloadEmojiUtil()
        {

        }

        /// <summary>
        /// Acts only when the Url is not waiting in the queue. It then flags the current
        /// FileManager without comparing its Url. A queued Url stays queued.
        /// </summary>
        public void Cancel(string url)
        {
            lock (taskLock)
            {
                bool isFound = false;
                foreach (DownloadEmojiTask item in downloadTasks)
                {
                    if (url == item.Url)
                    {
                        isFound = true;
                        break;
                    }
                }
                if (! isFound)
                {
                    if (currentFileManager != null)
                    {
                        currentFileManager.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// The check and enqueue run on a pool thread, so the task may not be queued yet when this
        /// returns. Duplicates are judged by Url alone; the path and value of a repeat are
        /// discarded.
        /// </summary>
        public void Add(string url, string path, int value)
        {
            ThreadPool.QueueUserWorkItem(oo =>
            {
                lock (taskLock)
                {
                    bool isFound = false;
                    foreach (DownloadEmojiTask item in downloadTasks)
                    {
                        if (url == item.Url)
                        {
                            isFound = true;
                            break;
                        }
                    }
                    if (!isFound)
                    {
                        downloadTasks.Enqueue(new DownloadEmojiTask()
                        {
                            Url = url,
                            Path = path,
                            Value = value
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
        public void Add(DownloadEmojiTask newTask)
        {
            lock (taskLock)
            {
                bool isFound = false;
                foreach (DownloadEmojiTask item in downloadTasks)
                {
                    if (newTask.Url == item.Url)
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
        /// Empties the queue but does not stop a download in progress. Its handler still calls
        /// DoDownload, which then finds nothing and ends the chain.
        /// </summary>
        public void KillMe()
        {
            lock (taskLock)
            {
                downloadTasks.Clear();
            }
            isCanceled = true;
            GC.Collect();
        }
        /// <summary>
        /// Dequeues under the lock, but does the retry bookkeeping and starts the download outside
        /// it. When the queue is empty it clears isBusy and currentTask.
        /// </summary>
        private void DoDownload()
        {
            isBusy = true;
            DownloadEmojiTask item = null;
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
            if (DataManager.GetInstance().GetDownloadEmojiRetryCount().ContainsKey(item.Url))
            {
                int count = DataManager.GetInstance().GetDownloadEmojiRetryCount()[item.Url];
                count++;
                // Example: a Url that keeps failing is tried with counts 1, 2 and 3. On the fourth
                // dequeue the count becomes 4, so the entry is removed and the task skipped.
                if (count > 3)
                {
                    // 超过了最大重试次数，从retrylist中去除，并且跳过此次发送。
                    DataManager.GetInstance().GetDownloadEmojiRetryCount().Remove(item.Url);
                    // Moves straight on to the next task on the current thread, not through the
                    // pool.
                    DoDownload();
                    return;
                }
                else
                {
                    // 更新retry次数
                    DataManager.GetInstance().GetDownloadEmojiRetryCount()[item.Url] = count;
                }
            }
            else
            {
                // 如果不在，加入
                DataManager.GetInstance().GetDownloadEmojiRetryCount().Add(item.Url, 1);
            }

            // Set only once the task will really be downloaded, so the handlers act on this one.
            currentTask = item;

            FileManager manager = new FileManager();
            currentFileManager = manager;
            // DoDownload returns after starting the download. Only the handlers passed here carry
            // the chain forward.
            manager.DownloadS3File(item.Url, item.Path, downloadSuccess, downloadFail, downloadExpired, downloadProgress);
        }

        /// <summary>
        /// Url identifies the task in the queue and the retry table, Path is the destination, and
        /// Value is what DispatchEmojiDownloaded receives.
        /// </summary>
        public class DownloadEmojiTask
        {
            public string Path { get; set; }
            public string Url { get; set; }
            public int Value { get; set; }
        }
    }
}
