/*
 * Queues image paths and decodes them on thread-pool threads into frozen BitmapSource objects,
 * which are cached through DataManager, and raises MqttEvent.DispatchThumbLoaded for each dequeued
 * path. The Add overloads drop paths already waiting in the queue and, under taskLock, start one
 * DoLoadImage chain when isBusy is false. That chain takes one task at a time and calls itself
 * until the queue is empty, then clears isBusy. Each path is resolved by prefix, and decoding
 * tries PNG first, then JPEG. The static LoadBitmap uses the same decoding rules synchronously,
 * without storing into the cache.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LorraRex.Data;
using LorraRex.Mqtt.Event;
using System.Windows.Media.Imaging;
using System;

namespace LorraRex.Util
{
    class LoadImageUtil
    {
        /// <summary>
        /// Created lazily by GetInstance; the private constructor makes this the only instance, so
        /// all callers share one queue and one worker chain.
        /// </summary>
        private static LoadImageUtil instance;

        public static LoadImageUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new LoadImageUtil();
            }
            return instance;
        }

        /// <summary>
        /// Paths waiting to be decoded, in arrival order; read and written only inside taskLock,
        /// and scanned for duplicates by each Add overload.
        /// </summary>
        private Queue<LoadImageTask> loadImageTasks = new Queue<LoadImageTask>();
        /// <summary>
        /// True while a DoLoadImage chain is queued or running; the Add overloads test and set it
        /// under taskLock so they start a chain only when none is marked busy.
        /// </summary>
        private bool isBusy = false;

        private LoadImageUtil()
        { 
        }

        /// <summary>
        /// Returns at once: the duplicate check and enqueue run on a thread-pool thread, so the
        /// paths may not be queued yet when this call returns.
        /// </summary>
        public void Add(List<string> pathList)
        {
            ThreadPool.QueueUserWorkItem(oo =>
            {
                lock (taskLock)
                {
                    foreach (var path in pathList)
                    {
                        bool isExist = false;
                        // Each new path is enqueued before the next one is checked, so duplicates
                        // inside pathList are dropped too: for [a, b, a] with an empty queue only
                        // a and b are queued. Only waiting tasks are compared, so a path already
                        // dequeued can be queued again.
                        foreach (var task in loadImageTasks)
                        {
                            if (path == task.Path)
                            {
                                isExist = true;
                                break;
                            }
                        }
                        if (!isExist)
                        {
                            loadImageTasks.Enqueue(new LoadImageTask()
                            {
                                Path = path
                            });
                        }
                    }

                    // Starts a worker only if none is marked busy; otherwise the running chain
                    // reaches the new tasks as it keeps dequeuing.
                    if (!isBusy)
                    {
                        isBusy = true;
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            DoLoadImage();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Single-path form of the list overload, also doing its work on a thread-pool thread so
        /// the caller does not wait.
        /// </summary>
        public void Add(string path)
        {
            ThreadPool.QueueUserWorkItem(oo =>
            {
                lock (taskLock)
                {
                    bool isExist = false;
                    foreach (var task in loadImageTasks)
                    {
                        if (path == task.Path)
                        {
                            isExist = true;
                            break;
                        }
                    }
                    if (!isExist)
                    {
                        loadImageTasks.Enqueue(new LoadImageTask()
                        {
                            Path = path
                        });
                    }

                    if (!isBusy)
                    {
                        isBusy = true;
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            DoLoadImage();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Unlike the string overloads this takes taskLock on the caller's thread, so the passed
        /// object itself is queued, or rejected as a duplicate by Path, before the call returns.
        /// </summary>
        public void Add(LoadImageTask newTask)
        {
            lock (taskLock)
            {
                bool isExist = false;
                foreach (var task in loadImageTasks)
                {
                    if (newTask.Path == task.Path)
                    {
                        isExist = true;
                        break;
                    }
                }
                if (!isExist)
                {
                    loadImageTasks.Enqueue(newTask);
                }

                if (!isBusy)
                {
                    isBusy = true;
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        DoLoadImage();
                    });
                }
            }
        }

        /// <summary>
        /// Handles one task per call and then calls itself, so the queue is drained in FIFO order
        /// on one thread-pool thread; the lock is held only for the dequeue, so decoding does not
        /// block Add.
        /// </summary>
        private void DoLoadImage()
        {
            isBusy = true;
            LoadImageTask task = null;
            lock (taskLock)
            {
                if (loadImageTasks.Count > 0)
                {
                    task = loadImageTasks.Dequeue();
                }
            }
            if (task != null)
            {
                // The prefix decides how the path becomes a URI: RESOURCE_URI paths get
                // RESOURCE_URI_PREFIX prepended, TEMP_URI paths are taken as absolute URIs, and
                // any other path is used only if it exists as a file.
                if (task.Path.StartsWith(ConstantUtil.RESOURCE_URI))
                {
                    // A cache hit skips decoding but still reaches the thumb-loaded event below.
                    BitmapSource source = DataManager.GetInstance().GetBmp(task.Path);
                    if (source == null)
                    {
                        try
                        {
                            // OnLoad makes the decoder read the whole image now, so the source is
                            // not held open afterwards; any exception here, including data that is
                            // not PNG, falls through to the JPEG attempt.
                            PngBitmapDecoder decode = new PngBitmapDecoder(new Uri(ConstantUtil.RESOURCE_URI_PREFIX + task.Path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            // Freezing makes the frame read-only, so it can be used from the UI
                            // thread although it was created on a thread-pool thread.
                            decode.Frames[0].Freeze();
                            source = decode.Frames[0];
                            DataManager.GetInstance().AddBmp(task.Path, source);
                        }
                        catch (Exception)
                        {
                            // If JPEG decoding also fails, the exception is dropped, source stays
                            // null and nothing is cached for this path.
                            try
                            {
                                JpegBitmapDecoder decode = new JpegBitmapDecoder(new Uri(ConstantUtil.RESOURCE_URI_PREFIX + task.Path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                                decode.Frames[0].Freeze();
                                source = decode.Frames[0];
                                DataManager.GetInstance().AddBmp(task.Path, source);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                else if (task.Path.StartsWith(ConstantUtil.TEMP_URI))
                {
                    BitmapSource source = DataManager.GetInstance().GetBmp(task.Path);
                    if (source == null)
                    {
                        try
                        {
                            PngBitmapDecoder decode = new PngBitmapDecoder(new Uri(task.Path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            decode.Frames[0].Freeze();
                            source = decode.Frames[0];
                            DataManager.GetInstance().AddBmp(task.Path, source);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                JpegBitmapDecoder decode = new JpegBitmapDecoder(new Uri(task.Path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                                decode.Frames[0].Freeze();
                                source = decode.Frames[0];
                                DataManager.GetInstance().AddBmp(task.Path, source);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                else if (File.Exists(task.Path))
                {
                    BitmapSource source = DataManager.GetInstance().GetBmp(task.Path);
                    if (source == null)
                    {
                        try
                        {
                            PngBitmapDecoder decode = new PngBitmapDecoder(new Uri(task.Path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            decode.Frames[0].Freeze();
                            source = decode.Frames[0];
                            DataManager.GetInstance().AddBmp(task.Path, source);
                        }
                        catch (Exception)
                        {
                            try
                            {
                                JpegBitmapDecoder decode = new JpegBitmapDecoder(new Uri(task.Path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                                decode.Frames[0].Freeze();
                                source = decode.Frames[0];
                                DataManager.GetInstance().AddBmp(task.Path, source);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                // Raised for every dequeued task, whether the image was decoded, already cached,
                // failed or matched no branch, so listeners cannot take it as proof that a bitmap
                // exists.
                MqttEvent.GetInstance().DispatchThumbLoaded(task.Path);
                // Moves on to the next task; the chain ends only when a call finds the queue
                // empty.
                DoLoadImage();//递归
            }
            else
            {
                // Clearing isBusy here is what lets a later Add start a new chain.
                isBusy = false;
            }
        }

        /// <summary>
        /// Synchronous counterpart of the worker's decoding: returns the DataManager bitmap when
        /// one is cached, otherwise decodes with the same prefix rules and PNG-then-JPEG fallback
        /// without adding the result to the cache; returns null when decoding fails or a plain path
        /// is not an existing file.
        /// </summary>
        public static BitmapSource LoadBitmap(string path)
        {
            BitmapSource source = DataManager.GetInstance().GetBmp(path);
            if (source == null)
            {
                if (path.StartsWith(ConstantUtil.RESOURCE_URI))
                {
                    try
                    {
                        PngBitmapDecoder decode = new PngBitmapDecoder(new Uri(ConstantUtil.RESOURCE_URI_PREFIX + path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        decode.Frames[0].Freeze();
                        source = decode.Frames[0];
                    }
                    catch (Exception)
                    {
                        try
                        {
                            JpegBitmapDecoder decode = new JpegBitmapDecoder(new Uri(ConstantUtil.RESOURCE_URI_PREFIX + path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            decode.Frames[0].Freeze();
                            source = decode.Frames[0];
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else if (path.StartsWith(ConstantUtil.TEMP_URI))
                {
                    try
                    {
                        PngBitmapDecoder decode = new PngBitmapDecoder(new Uri(path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        decode.Frames[0].Freeze();
                        source = decode.Frames[0];
                    }
                    catch (Exception)
                    {
                        try
                        {
                            JpegBitmapDecoder decode = new JpegBitmapDecoder(new Uri(path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            decode.Frames[0].Freeze();
                            source = decode.Frames[0];

                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else if (File.Exists(path))
                {
                    try
                    {
                        PngBitmapDecoder decode = new PngBitmapDecoder(new Uri(path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        decode.Frames[0].Freeze();
                        source = decode.Frames[0];
                    }
                    catch (Exception)
                    {
                        try
                        {
                            JpegBitmapDecoder decode = new JpegBitmapDecoder(new Uri(path, UriKind.Absolute), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            decode.Frames[0].Freeze();
                            source = decode.Frames[0];
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            return source;
        }
        /// <summary>
        /// Static lock guarding loadImageTasks and the isBusy hand-off in the Add overloads; being
        /// static, it exists before the singleton is created.
        /// </summary>
        private static object taskLock = new object();

        /// <summary>
        /// Queue entry whose Path is the load source and also the key for duplicate checks, the
        /// DataManager cache and the thumb-loaded event.
        /// </summary>
        public class LoadImageTask
        {
            public string Path { get; set; }
            public LoadImageTask()
            {

            }
        }
    }
}
