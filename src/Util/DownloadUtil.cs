/*
 * Runs a queue of chat attachment downloads, worked through one task after another, and records
 * each finished file's local path in the owning message's JSON. Add enqueues a DownloadTask under
 * taskLock and, if no worker is running, sets isBusy and schedules DoDownload on the thread pool.
 * DoDownload takes the oldest task, resolves its path with GetPathByTask and starts a FileManager
 * transfer with the success, fail, expired and progress callbacks. After handling the current
 * task, a callback schedules DoDownload again, so the queue drains until DoDownload finds it empty
 * and clears isBusy. Cancel and the duplicate checks match on message ID and FileKey, while retry
 * and expiry limits count per FileKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using LorraRex.Api.Account;
using static LorraRex.Api.Net.NetUtil;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;

namespace LorraRex.Util
{
    /// <summary>
    /// Used through the lazily created singleton from GetInstance. The callback fields below read
    /// the static instance rather than this, so they only work after GetInstance has assigned it.
    /// </summary>
    internal class DownloadUtil
    {
        /// <summary>
        /// Assigned once by GetInstance. The callback lambdas, Cancel and DoDownload reach the
        /// queue state through it.
        /// </summary>
        private static DownloadUtil instance;
        /// <summary>
        /// Shared throttle timestamp for downloadProgress, in the milliseconds TimeUtil returns.
        /// Because it is static, one clock limits progress updates across all downloads, not per
        /// task.
        /// </summary>
        private static long lastProgressTime = 0;
        /// <summary>
        /// Guards downloadTasks and isBusy, and the current-task checks in Cancel and Add.
        /// Enqueueing, duplicate detection and the decision to start or stop the worker therefore
        /// happen as one step.
        /// </summary>
        private static object taskLock = new object();

        /// <summary>
        /// FileManager of the transfer in flight. Cancel and the permanent-expiry path set its
        /// Cancel flag to stop it.
        /// </summary>
        private FileManager currentFileManager;
        /// <summary>
        /// Task the callbacks act on. DoDownload sets it after dequeueing, and it is cleared when
        /// the queue is empty or a download is abandoned after too many failures or a permanent
        /// expiry.
        /// </summary>
        private DownloadTask currentTask;
        /// <summary>
        /// Waiting tasks in FIFO order. A task that fails or expires is appended again at the back,
        /// behind everything already waiting.
        /// </summary>
        private Queue<DownloadTask> downloadTasks = new Queue<DownloadTask>();
        private bool isCanceled = false;
        /// <summary>
        /// Add schedules DoDownload only while this is false and sets it true first. DoDownload
        /// resets it under the lock when it finds the queue empty.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Per-FileKey count of expiry reports used by CheckExpiredCount. An entry is removed once
        /// it reaches the limit, so the count can start over.
        /// </summary>
        private Dictionary<string, int> expiredCountMap = new Dictionary<string, int>();
        /// <summary>
        /// Failure count for the most recently failing FileKey only: Key is the file key and Value
        /// the failures seen so far. A failure of a different key replaces the pair and restarts at
        /// 1.
        /// </summary>
        private KeyValuePair<string, int> RetryTimes;

        /// <summary>
        /// Raised with the file key as sender and null args, after the user closes the dialog for a
        /// download that will not be retried.
        /// </summary>
        public event EventHandler ExpiredHandler;
        /// <summary>
        /// Raised with the file key as sender and null args when one file has failed past the retry
        /// limit in downloadFail.
        /// </summary>
        public event EventHandler FailHandler;

        /// <summary>
        /// Runs when FileManager reports a finished transfer for currentTask. It recomputes the
        /// download path, reloads the message's original JSON from the database and post-processes
        /// the file by FileType: zip extraction, a copy to the user's SaveAs path, opening it. It
        /// then writes the resulting path into the JSON and the database and dispatches a change
        /// event. Parsing and extraction failures end the task early and move on to the next queued
        /// one.
        /// </summary>
        private OnCompleteHandler downloadSuccess = message =>
        {
            // Read from the singleton; the callback's message argument is not used to identify
            // which download finished.
            DownloadTask task = instance.currentTask;
            if (task == null)
                return;

            // Recomputed from the same task fields DoDownload used, so it names the file
            // FileManager just wrote. An empty result means the task could not be mapped to a
            // cache path, and the task is dropped.
            string saveAs = instance.GetPathByTask(task);
            if (saveAs.Equals("") == true)
            {
                //เกิด error ระหว่าง download
                ThreadPool.QueueUserWorkItem(o =>
                {
                    // Queued on the thread pool instead of called directly, so this callback
                    // returns to FileManager without waiting for the next transfer.
                    instance.DoDownload();
                });
            }
            else
            {
                // Branches on the runtime type of task.Message. One-to-one Message, GroupMessage,
                // AlbumMediaData and Reminder each read and write their JSON through different
                // database calls and notify different listeners.
                if (task.Message is Message)
                {
                    //ข้อความปกติระหว่าง Contact
                    Message msg = task.Message as Message;
                    // Reads OriMsg from the database row rather than the in-memory Msg, so the
                    // JSON edited here is the stored one. A missing row yields an empty string
                    // through the null-conditional chain.
                    string msgJsonString = (DBManager.GetInstance().GetMessageByID(msg.ID)?.OriMsg ?? "");
                    // A missing row is treated as a skip: nothing is written and Downloading is
                    // left as it was.
                    if (msgJsonString == "")
                    {
                        //ข้อความเด้งหาย
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }
                    JsonObject msgJson;
                    // JSON that does not parse abandons the task without marking the message, and
                    // the worker moves on.
                    try
                    {
                        msgJson = JsonNode.Parse(msgJsonString) as JsonObject;
                    }
                    catch (Exception)
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }

                    // For images, a zip password in the JSON means the download is an encrypted
                    // archive that must be unpacked. Without one, the downloaded cache file is
                    // used as it is.
                    if (task.FileType == FileType.Image)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            //ต้องแกะ zip สำหรับภาพ pc ที่ไม่มี cache
                            string zippedPath = saveAs;
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                            }
                            // Extraction target is <folder>_cache\<message ID>.<FileKey>.temp. The
                            // LOCALPATH stored below points at this decrypted copy, not at the
                            // downloaded archive.
                            saveAs = DataManager.GetInstance().GetFolder() + "_cache\\" + msg.ID + "." + task.FileKey + ".temp";
                            try
                            {
                                string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                            }
                            catch (Exception)
                            {
                                // Any exception from extraction sets cannotDownload to 1, whether
                                // or not the key already existed. The message is then persisted,
                                // Downloading is cleared and listeners are notified before the
                                // worker moves to the next task.
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                // One-to-one listeners are addressed by the chat room's account
                                // name, looked up from the message's ChatRoomID.
                                MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, msg);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        // LOCALPATH is set before the optional copy, so for images it names the
                        // cache copy and never the user's SaveAs file.
                        msgJson[Constant.LOCALPATH] = saveAs;
                        // A non-empty SaveAs means the user asked for the image to be saved
                        // elsewhere as well, so the cached file is copied there.
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            // Overwrite was fixed in Add as whether SaveAs already existed when
                            // the task was queued. A file that appeared at that path later is
                            // kept, and the copy gets a numbered name instead.
                            bool shouldOverwrite = task.Overwrite;
                            // When the target exists and Overwrite is false, a numbered name is
                            // searched. For D:\out\pic.png the loop tries "D:\out\pic 1 .png",
                            // then "D:\out\pic 2 .png", and so on until no file exists at the
                            // candidate.
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, ""); //แปลงนามสกุลเป็นช่องว่าง ผลลัพธ์ Path.ChangeExtension(@"C:\Documents.txt", ""); คือ C:\Documents.
                                filePath = filePath.Remove(filePath.Length - 1, 1); //ตัดเครื่องหมาย . ตอนท้ายออก
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                // true is passed because the name is either free or was meant to
                                // be overwritten. Copy errors are only logged, and the handler
                                // carries on as if the copy had been made.
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                // Only the stack trace is logged. LOCALPATH still names the cache
                                // file, so the message keeps a usable local path even when the
                                // user copy failed.
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                    }
                    else if (task.FileType == FileType.GifImage)
                    {
                        // GIF images follow the image flow: the same extraction target, the same
                        // LOCALPATH and the same optional copy to SaveAs.
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                            }
                            saveAs = DataManager.GetInstance().GetFolder() + "_cache\\" + msg.ID + "." + task.FileKey + ".temp";
                            string outputPath = saveAs;
                            // Here the password is read before the try, so only errors thrown by
                            // ExtractFromZip reach the cannotDownload handling.
                            string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                            try
                            {
                                ZipUtil.ExtractFromZip(zippedPath, outputPath, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, msg);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        msgJson[Constant.LOCALPATH] = saveAs;
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            bool shouldOverwrite = task.Overwrite;
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, "");
                                filePath = filePath.Remove(filePath.Length - 1, 1);
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                    }
                    else if (task.FileType == FileType.Video)
                    {
                        // Encrypted videos are unpacked to <folder>\tmp_<32 random characters>.mp4
                        // inside the data folder itself, not in _cache. A new random name is drawn
                        // on every run.
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            saveAs = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32) + ".mp4";
                            try
                            {
                                string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, msg);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        msgJson[Constant.LOCALPATH] = saveAs;
                        // With a SaveAs path the video is copied there and not opened. Without one
                        // it is opened directly, in the else branch below.
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            bool shouldOverwrite = task.Overwrite;
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, "");
                                filePath = filePath.Remove(filePath.Length - 1, 1);
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                        else
                        {
                            // Opens the video through OpenFileUtil from the LOCALPATH just stored.
                            // For an unencrypted video that is the cache file GetPathByTask
                            // produced.
                            OpenFileUtil.OpenFile(CommonUtil.GetStringFromJson(msgJson, Constant.LOCALPATH, ""));
                        }
                    }
                    else if (task.FileType == FileType.VideoThumb || task.FileType == FileType.ImageThumb)
                    {
                        // Encrypted thumbnails are unpacked to <folder>\<message
                        // ID>.<FileKey>.temp. The resulting path is stored under IMAGE_THUMB_PATH
                        // rather than LOCALPATH.
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            saveAs = DataManager.GetInstance().GetFolder() + "\\" + msg.ID + "." + task.FileKey + ".temp";
                            // Extraction is skipped when a non-empty file already exists at the
                            // target. A zero-length leftover counts as missing and is overwritten.
                            if (File.Exists(saveAs) == false || new FileInfo(saveAs).Length == 0)
                            {
                                try
                                {
                                    string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                    ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                                }
                                catch (Exception)
                                {
                                    if (msgJson["cannotDownload"] != null)
                                    {
                                        msgJson["cannotDownload"] = 1;
                                    }
                                    else
                                    {
                                        msgJson.Add("cannotDownload", 1);
                                    }
                                    msg.Msg = msgJson.ToRelaxedJson();
                                    DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                                    DispatcherUtil.Invoke(() =>
                                    {
                                        msg.Downloading = false;
                                    });
                                    MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, msg);
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        instance.DoDownload();
                                    });
                                    return;
                                }
                            }
                        }
                        // Thumbnails never touch SaveAs or LOCALPATH. Unencrypted ones keep the
                        // cache path from GetPathByTask.
                        msgJson[LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = saveAs;
                    }
                    else if (task.FileType == FileType.File)
                    {
                        // ให้ไป save ที่ _cache ก่อน รอ download ให้เสร็จก่อนแล้วค่อย copy file อีกที ครั้งนี้ห้าม wait stream สองทาง อาจตาย

                        //เตรียม path สำหรับการ save
                        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                        {
                            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                        }
                        // Draws tmp_<32 random characters> names in the data folder until one
                        // names no existing file, so the extraction does not land on another file.
                        string outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32);
                        while (File.Exists(outputPath))
                        {
                            outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32);
                        }

                        // Encrypted files are unpacked from the downloaded archive into the temp
                        // name. A failure marks the message cannotDownload, as in the media
                        // branches.
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            try
                            {
                                string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                ZipUtil.ExtractFromZip(saveAs, outputPath, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, msg);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        // Provisional; it is replaced by the path of the user's copy further down.
                        msgJson[Constant.LOCALPATH] = outputPath;

                        // save ให้เสร็จก่อน ค่อย copy ไป path ที่ต้องการ

                        string newFilePath = task.SaveAs;
                        // File tasks copy to SaveAs without first checking it for emptiness. They
                        // use the same numbered-name rule when the target exists and Overwrite is
                        // false.
                        bool shouldOverwrite = task.Overwrite;
                        if (File.Exists(newFilePath) && !shouldOverwrite)
                        {
                            int renameCount = 0;
                            string filePath = Path.ChangeExtension(newFilePath, "");
                            filePath = filePath.Remove(filePath.Length - 1, 1);
                            string fileExt = Path.GetExtension(newFilePath);
                            do
                            {
                                renameCount++;
                                newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                            } while (File.Exists(newFilePath));
                        }
                        try
                        {
                            // Copy failures are only logged. LOCALPATH is still switched to the
                            // intended target afterwards.
                            File.Copy(outputPath, newFilePath, true);
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                        }

                        // The saved JSON points at the user's copy rather than the temp file, so
                        // later opens of this attachment use that path.
                        msgJson[Constant.LOCALPATH] = newFilePath;

                        // AfterDownload comes from Add's action argument: 0 opens the containing
                        // folder and 1 opens the file. Any other value, including the default -1,
                        // does nothing.
                        int afterDl = task.AfterDownload;
                        if (afterDl >= 0)
                        {
                            switch (afterDl)
                            {
                                case 0:
                                    OpenFileUtil.OpenFileDirectory(newFilePath);
                                    break;
                                case 1:
                                    OpenFileUtil.OpenFile(newFilePath);
                                    break;
                            }
                        }
                    }
                    else if (task.FileType == FileType.Voice)
                    {
                        //เตรียม path สำหรับการ save
                        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                        {
                            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                        }
                        // Voice clips get a .m4a temp name in the data folder, chosen the same way
                        // as for File until no file exists there.
                        string outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32) + ".m4a";
                        while (File.Exists(outputPath))
                        {
                            outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32) + ".m4a";
                        }

                        // Voice downloads always go through ZipUtil, with an empty password when
                        // the JSON has none. The other types extract only when a password is
                        // present.
                        try
                        {
                            string pass = "";
                            if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                            {
                                pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                            }
                            ZipUtil.ExtractFromZip(saveAs, outputPath, pass);
                        }
                        catch (Exception)
                        {
                            if (msgJson["cannotDownload"] != null)
                            {
                                msgJson["cannotDownload"] = 1;
                            }
                            else
                            {
                                msgJson.Add("cannotDownload", 1);
                            }
                            msg.Msg = msgJson.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                            DispatcherUtil.Invoke(() =>
                            {
                                msg.Downloading = false;
                            });
                            MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, msg);
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                instance.DoDownload();
                            });
                            return;
                        }
                        msgJson[Constant.LOCALPATH] = outputPath;

                        DBManager.GetInstance().UpdateMessageShowById(msg.ID, 1); // show play button
                        DBManager.GetInstance().UpdateMessageStatusById(msg.ID, StatusType.VOICE_PLAYED); // set played
                        msg.Status = StatusType.VOICE_PLAYED;
                    }
                    // Common tail for every one-to-one branch that did not return early: the
                    // changed JSON replaces Msg in memory and in the database.
                    msg.Msg = msgJson.ToRelaxedJson();
                    DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);

                    // Looked up with the ChatRoomID before msg is replaced by the copy reloaded
                    // from the database on the next line.
                    ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID);
                    //อัพเดทข้อความล่าสุด
                    msg = DBManager.GetInstance().GetMessageByID(msg.ID);
                    Message lastMsg = DataManager.GetInstance().GetLastMessage(chatRoom);
                    // Strictly later ServerTime is required. With a last message at 1000, a
                    // message at 1200 becomes the last one; one at 1000 does not.
                    bool isEqualOrNew = lastMsg == null || msg.ServerTime > lastMsg.ServerTime;
                    if (isEqualOrNew)
                    {
                        //ตัวเก่าไม่มี ตัวใหม่ดีกว่า
                        DataManager.GetInstance().SetLastMessage(chatRoom.ID, msg);
                        chatRoom.LastMsgID = msg.ID;
                        chatRoom.LastUpdateTime = msg.ServerTime;
                        DBManager.GetInstance().UpdateChatRoomLastMessage(chatRoom.ID, msg.ID, msg.ServerTime);
                    }

                    // msg now refers to the object reloaded from the database. Downloading is
                    // cleared on that copy before the change event hands it to listeners.
                    DispatcherUtil.Invoke(() =>
                    {
                        msg.Downloading = false;
                    });
                    // The event is addressed by the contact's account name of the room.
                    MqttEvent.GetInstance().DispatchMessageChange(chatRoom.Contact.AccountName, msg);
                }
                else if (task.Message is GroupMessage)
                {
                    //ข้อความปกติระหว่าง Group
                    GroupMessage msg = task.Message as GroupMessage;
                    // Group messages use the group-message table and DispatchGroupMessageChange
                    // keyed by GroupID. Apart from the File and Voice details noted below, the
                    // handling per type mirrors the one-to-one branch.
                    string msgJsonString = (DBManager.GetInstance().GetGroupMessageByID(msg.ID)?.OriMsg ?? "");
                    if (msgJsonString == "")
                    {
                        //ข้อความเด้งหาย
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }
                    JsonObject msgJson;
                    try
                    {
                        msgJson = JsonNode.Parse(msgJsonString) as JsonObject;
                    }
                    catch (Exception)
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }

                    // Image, GIF, video and thumbnail handling match the one-to-one branch step
                    // for step, including the cache and temp paths, the rename rule and the copy
                    // to SaveAs.
                    if (task.FileType == FileType.Image)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            //ต้องแกะ zip สำหรับภาพ pc ที่ไม่มี cache
                            string zippedPath = saveAs;
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                            }
                            saveAs = DataManager.GetInstance().GetFolder() + "_cache\\" + msg.ID + "." + task.FileKey + ".temp";
                            try
                            {
                                string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                // Group extraction failures write through UpdateGroupMessageById
                                // and notify by GroupID. The rest of the failure handling matches
                                // the one-to-one case.
                                DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        msgJson[Constant.LOCALPATH] = saveAs;
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            bool shouldOverwrite = task.Overwrite;
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, ""); //แปลงนามสกุลเป็นช่องว่าง ผลลัพธ์ Path.ChangeExtension(@"C:\Documents.txt", ""); คือ C:\Documents.
                                filePath = filePath.Remove(filePath.Length - 1, 1); //ตัดเครื่องหมาย . ตอนท้ายออก
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                    }
                    else if (task.FileType == FileType.GifImage)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                            }
                            saveAs = DataManager.GetInstance().GetFolder() + "_cache\\" + msg.ID + "." + task.FileKey + ".temp";
                            string outputPath = saveAs;
                            string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                            try
                            {
                                ZipUtil.ExtractFromZip(zippedPath, outputPath, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        msgJson[Constant.LOCALPATH] = saveAs;
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            bool shouldOverwrite = task.Overwrite;
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, "");
                                filePath = filePath.Remove(filePath.Length - 1, 1);
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                    }
                    else if (task.FileType == FileType.Video)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            saveAs = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32) + ".mp4";
                            try
                            {
                                string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        msgJson[Constant.LOCALPATH] = saveAs;
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            bool shouldOverwrite = task.Overwrite;
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, "");
                                filePath = filePath.Remove(filePath.Length - 1, 1);
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                        else
                        {
                            OpenFileUtil.OpenFile(CommonUtil.GetStringFromJson(msgJson, Constant.LOCALPATH, ""));
                        }
                    }
                    else if (task.FileType == FileType.VideoThumb || task.FileType == FileType.ImageThumb)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            saveAs = DataManager.GetInstance().GetFolder() + "\\" + msg.ID + "." + task.FileKey + ".temp";
                            if (File.Exists(saveAs) == false || new FileInfo(saveAs).Length == 0)
                            {
                                try
                                {
                                    string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                    ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                                }
                                catch (Exception)
                                {
                                    if (msgJson["cannotDownload"] != null)
                                    {
                                        msgJson["cannotDownload"] = 1;
                                    }
                                    else
                                    {
                                        msgJson.Add("cannotDownload", 1);
                                    }
                                    msg.Msg = msgJson.ToRelaxedJson();
                                    DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);
                                    DispatcherUtil.Invoke(() =>
                                    {
                                        msg.Downloading = false;
                                    });
                                    MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        instance.DoDownload();
                                    });
                                    return;
                                }
                            }
                        }
                        msgJson[LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = saveAs;
                    }
                    else if (task.FileType == FileType.File)
                    {
                        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                        {
                            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                        }
                        string outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32);
                        while (File.Exists(outputPath))
                        {
                            outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32);
                        }

                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            try
                            {
                                // The password is read through GetStringFromJson with an empty
                                // default instead of the node's ToString.
                                string pass = CommonUtil.GetStringFromJson(msgJson, LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD, "");
                                ZipUtil.ExtractFromZip(saveAs, outputPath, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                msg.Msg = msgJson.ToRelaxedJson();
                                DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);
                                DispatcherUtil.Invoke(() =>
                                {
                                    msg.Downloading = false;
                                });
                                MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        else
                        {
                            // An unencrypted group file is copied into the temp name, so
                            // outputPath holds the file whether or not it was encrypted.
                            File.Copy(saveAs, outputPath, true);
                        }
                        msgJson[Constant.LOCALPATH] = outputPath;

                        string newFilePath = task.SaveAs;
                        bool shouldOverwrite = task.Overwrite;
                        if (File.Exists(newFilePath) && !shouldOverwrite)
                        {
                            int renameCount = 0;
                            string filePath = Path.ChangeExtension(newFilePath, "");
                            filePath = filePath.Remove(filePath.Length - 1, 1);
                            string fileExt = Path.GetExtension(newFilePath);
                            do
                            {
                                renameCount++;
                                newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                            } while (File.Exists(newFilePath));
                        }
                        try
                        {
                            File.Copy(outputPath, newFilePath, true);
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                        }
                        // Group File tasks do not read AfterDownload: the user's copy becomes
                        // LOCALPATH and nothing is opened.
                        msgJson[Constant.LOCALPATH] = newFilePath;
                    }
                    else if (task.FileType == FileType.Voice)
                    {
                        //เตรียม path สำหรับการ save
                        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                        {
                            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                        }
                        string outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32) + ".m4a";
                        while (File.Exists(outputPath))
                        {
                            outputPath = DataManager.GetInstance().GetFolder() + "\\tmp_" + CommonUtil.GetRandomStr(32) + ".m4a";
                        }

                        try
                        {
                            string pass = "";
                            if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                            {
                                pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                            }
                            ZipUtil.ExtractFromZip(saveAs, outputPath, pass);
                        }
                        catch (Exception)
                        {
                            if (msgJson["cannotDownload"] != null)
                            {
                                msgJson["cannotDownload"] = 1;
                            }
                            else
                            {
                                msgJson.Add("cannotDownload", 1);
                            }
                            msg.Msg = msgJson.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);
                            DispatcherUtil.Invoke(() =>
                            {
                                msg.Downloading = false;
                            });
                            MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                instance.DoDownload();
                            });
                            return;
                        }
                        msgJson[Constant.LOCALPATH] = outputPath;

                        DBManager.GetInstance().UpdateGroupMessageShowById(msg.ID, 1);
                        DBManager.GetInstance().UpdateGroupMessageStatusById(msg.ID, StatusType.VOICE_PLAYED);
                        msg.HashType = 1;
                    }
                    // Common group tail: persist the JSON, reload the message from the database,
                    // then advance the group's last message under the same strictly later
                    // ServerTime rule.
                    msg.Msg = msgJson.ToRelaxedJson();
                    DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);

                    //อัพเดทข้อความล่าสุด
                    msg = DBManager.GetInstance().GetGroupMessageByID(msg.ID);
                    //อัพเดทข้อความล่าสุด
                    GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(msg.GroupID);
                    // Without a GroupInfo in memory the last-message bookkeeping is skipped, but
                    // Downloading is still cleared and the change event still fires.
                    if (groupInfo != null)
                    {
                        GroupMessage lastMsg = DataManager.GetInstance().GetGroupLastMessage(groupInfo);
                        bool isEqualOrNew = lastMsg == null || msg.ServerTime > lastMsg.ServerTime;
                        if (isEqualOrNew)
                        {
                            //ตัวเก่าไม่มี ตัวใหม่ดีกว่า
                            DataManager.GetInstance().SetGroupLastMessage(groupInfo.ID, msg);
                            groupInfo.LastMsgID = msg.ID;
                            groupInfo.LastUpdateTime = msg.ServerTime;
                            // The database keeps the group's last message ID and time together,
                            // matching the in-memory GroupInfo and DataManager's cache.
                            DBManager.GetInstance().UpdateGroupLastMessageID(groupInfo.ID, msg.ID, msg.ServerTime);
                        }
                    }

                    DispatcherUtil.Invoke(() =>
                    {
                        msg.Downloading = false;
                    });
                    MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                }
                else if (task.Message is AlbumMediaData)
                {
                    //ข้อความของ albumMedia
                    AlbumMediaData msg = task.Message as AlbumMediaData;
                    // Album items read their JSON from the album-media store by their own ID. An
                    // empty result skips the task.
                    string msgJsonString = DBManager.GetInstance().GetAlbumMediaMsg(msg.ID);
                    if (msgJsonString == "")
                    {
                        //ข้อความเด้งหาย
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }
                    JsonObject msgJson;
                    try
                    {
                        msgJson = JsonNode.Parse(msgJsonString) as JsonObject;
                    }
                    catch (Exception)
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }

                    // Only image, GIF and thumbnail types are handled for album items. Any other
                    // type reaches the save below with the JSON unchanged.
                    if (task.FileType == FileType.Image)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            //ต้องแกะ zip สำหรับภาพ pc ที่ไม่มี cache
                            string zippedPath = saveAs;
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                            }
                            // The conditional adds nothing to the path, so group and one-to-one
                            // album items share <folder>_cache\<ID>.<FileKey>.temp.
                            saveAs = DataManager.GetInstance().GetFolder() + "_cache\\" + (msg.IsGroup ? "" : "") + msg.ID + "." + task.FileKey + ".temp";
                            try
                            {
                                string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                // Album failures persist the JSON with ToString rather than
                                // ToRelaxedJson. They then notify about the parent message, looked
                                // up by AlbumId as its unique ID, instead of the album item
                                // itself.
                                DBManager.GetInstance().UpdateAlbumMediaById(msg.ID, msgJson.ToString());
                                if (msg.IsGroup)
                                {
                                    GroupMessage dbMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(msg.AlbumId);
                                    if (dbMessage != null)
                                    {
                                        MqttEvent.GetInstance().DispatchGroupMessageChange(dbMessage.GroupID, dbMessage, false);
                                    }
                                }
                                else
                                {
                                    Message dbMessage = DBManager.GetInstance().GetMessageByUniqueID(msg.AlbumId);
                                    if (dbMessage != null)
                                    {
                                        MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, dbMessage);
                                    }
                                }
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        msgJson[Constant.LOCALPATH] = saveAs;
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            bool shouldOverwrite = task.Overwrite;
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, ""); //แปลงนามสกุลเป็นช่องว่าง ผลลัพธ์ Path.ChangeExtension(@"C:\Documents.txt", ""); คือ C:\Documents.
                                filePath = filePath.Remove(filePath.Length - 1, 1); //ตัดเครื่องหมาย . ตอนท้ายออก
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                    }
                    else if (task.FileType == FileType.GifImage)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                            {
                                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                            }
                            saveAs = DataManager.GetInstance().GetFolder() + "_cache\\"+ (msg.IsGroup ? "" : "") + msg.ID + "." + task.FileKey + ".temp";
                            string outputPath = saveAs;
                            string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                            try
                            {
                                ZipUtil.ExtractFromZip(zippedPath, outputPath, pass);
                            }
                            catch (Exception)
                            {
                                if (msgJson["cannotDownload"] != null)
                                {
                                    msgJson["cannotDownload"] = 1;
                                }
                                else
                                {
                                    msgJson.Add("cannotDownload", 1);
                                }
                                DBManager.GetInstance().UpdateAlbumMediaById(msg.ID, msgJson.ToString());
                                if (msg.IsGroup)
                                {
                                    GroupMessage dbMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(msg.AlbumId);
                                    if (dbMessage != null)
                                    {
                                        MqttEvent.GetInstance().DispatchGroupMessageChange(dbMessage.GroupID, dbMessage, false);
                                    }
                                }
                                else
                                {
                                    Message dbMessage = DBManager.GetInstance().GetMessageByUniqueID(msg.AlbumId);
                                    if (dbMessage != null)
                                    {
                                        MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, dbMessage);
                                    }
                                }
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    instance.DoDownload();
                                });
                                return;
                            }
                        }
                        msgJson[Constant.LOCALPATH] = saveAs;
                        if (task.SaveAs != "")
                        {
                            string newFilePath = task.SaveAs;
                            bool shouldOverwrite = task.Overwrite;
                            if (File.Exists(newFilePath) && !shouldOverwrite)
                            {
                                int renameCount = 0;
                                string filePath = Path.ChangeExtension(newFilePath, "");
                                filePath = filePath.Remove(filePath.Length - 1, 1);
                                string fileExt = Path.GetExtension(newFilePath);
                                do
                                {
                                    renameCount++;
                                    newFilePath = filePath + " " + renameCount.ToString() + " " + fileExt;
                                } while (File.Exists(newFilePath));
                            }
                            try
                            {
                                File.Copy(saveAs, newFilePath, true);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DownloadUtil), e.StackTrace);
                            }
                        }
                    }
                    else if (task.FileType == FileType.VideoThumb || task.FileType == FileType.ImageThumb)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            saveAs = DataManager.GetInstance().GetFolder() + "\\" + (msg.IsGroup ? "" : "") + msg.ID + "." + task.FileKey + ".temp";
                            if (File.Exists(saveAs) == false || new FileInfo(saveAs).Length == 0)
                            {
                                try
                                {
                                    string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                    ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                                }
                                catch (Exception)
                                {
                                    if (msgJson["cannotDownload"] != null)
                                    {
                                        msgJson["cannotDownload"] = 1;
                                    }
                                    else
                                    {
                                        msgJson.Add("cannotDownload", 1);
                                    }
                                    DBManager.GetInstance().UpdateAlbumMediaById(msg.ID, msgJson.ToString());
                                    if (msg.IsGroup)
                                    {
                                        GroupMessage dbMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(msg.AlbumId);
                                        if (dbMessage != null)
                                        {
                                            MqttEvent.GetInstance().DispatchGroupMessageChange(dbMessage.GroupID, dbMessage, false);
                                        }
                                    }
                                    else
                                    {
                                        Message dbMessage = DBManager.GetInstance().GetMessageByUniqueID(msg.AlbumId);
                                        if (dbMessage != null)
                                        {
                                            MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, dbMessage);
                                        }
                                    }
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        instance.DoDownload();
                                    });
                                    return;
                                }
                            }
                        }
                        // Unencrypted album thumbnails keep the cache path GetPathByTask produced.
                        msgJson[LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = saveAs;
                    }
                    // Album success persists the item's JSON and re-dispatches the parent message
                    // found by AlbumId, group or one-to-one by IsGroup. The album item's
                    // Downloading is not changed in this branch.
                    DBManager.GetInstance().UpdateAlbumMediaById(msg.ID, msgJson.ToString());
                    if (msg.IsGroup)
                    {
                        GroupMessage dbMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(msg.AlbumId);
                        if (dbMessage != null)
                        {
                            MqttEvent.GetInstance().DispatchGroupMessageChange(dbMessage.GroupID, dbMessage, false);
                        }
                    }
                    else
                    {
                        Message dbMessage = DBManager.GetInstance().GetMessageByUniqueID(msg.AlbumId);
                        if (dbMessage != null)
                        {
                            MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID).AccountName, dbMessage);
                        }
                    }
                }
                else if (task.Message is Reminder)
                {
                    //รูป ฟิล ของ reminder
                    Reminder msg = task.Message as Reminder;
                    // Reminders carry the source message's database row ID as the string RowId. It
                    // is parsed to long, and IsGroup picks the group or the one-to-one table.
                    string msgJsonString = ((msg.IsGroup ? DBManager.GetInstance().GetGroupMessageByID(long.Parse(msg.RowId)) as BaseMessage : DBManager.GetInstance().GetMessageByID(long.Parse(msg.RowId)))?.OriMsg ?? "");
                    if (msgJsonString == "")
                    {
                        //กลับไปดึง
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }
                    JsonObject msgJson;
                    try
                    {
                        msgJson = JsonNode.Parse(msgJsonString) as JsonObject;
                    }
                    catch (Exception)
                    {
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                        return;
                    }
                    // Only thumbnails are processed for reminders. Any other type finishes with no
                    // database update or event.
                    if (task.FileType == FileType.VideoThumb || task.FileType == FileType.ImageThumb)
                    {
                        if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] != null)
                        {
                            string zippedPath = saveAs;
                            // Reminder thumbnails are named <folder>\<RowId>.<FileKey>.temp, the
                            // same pattern the message-based thumbnail branches use for that row.
                            saveAs = DataManager.GetInstance().GetFolder() + "\\" + (msg.IsGroup ? "" : "") + msg.RowId + "." + task.FileKey + ".temp";
                            if (File.Exists(saveAs) == false || new FileInfo(saveAs).Length == 0)
                            {
                                try
                                {
                                    string pass = msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD].ToString();
                                    ZipUtil.ExtractFromZip(zippedPath, saveAs, pass);
                                }
                                catch (Exception)
                                {
                                    if (msgJson["cannotDownload"] != null)
                                    {
                                        msgJson["cannotDownload"] = 1;
                                    }
                                    else
                                    {
                                        msgJson.Add("cannotDownload", 1);
                                    }
                                    if (msg.IsGroup)
                                    {
                                        DBManager.GetInstance().UpdateGroupMessageById(long.Parse(msg.RowId), msgJson.ToRelaxedJson());
                                        GroupMessage gMessage = DBManager.GetInstance().GetGroupMessageByID(long.Parse(msg.RowId));
                                        if (gMessage != null)
                                        {
                                            MqttEvent.GetInstance().DispatchGroupMessageChange(gMessage.GroupID, gMessage, false);
                                        }
                                    }
                                    else
                                    {
                                        DBManager.GetInstance().UpdateMessageById(long.Parse(msg.RowId), msgJson.ToRelaxedJson());
                                        Message dbMessage = DBManager.GetInstance().GetMessageByID(long.Parse(msg.RowId));
                                        if (dbMessage != null)
                                        {
                                            // The one-to-one notification finds the account name
                                            // through the reminder's ChatroomId.
                                            MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatroomId).AccountName, dbMessage);
                                        }
                                    }
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        instance.DoDownload();
                                    });
                                    return;
                                }
                            }
                        }
                        msgJson[LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = saveAs;
                        if (msg.IsGroup)
                        {
                            // Success writes the thumbnail path into the source message row and
                            // notifies that message's conversation, not the reminder.
                            DBManager.GetInstance().UpdateGroupMessageById(long.Parse(msg.RowId), msgJson.ToRelaxedJson());
                            GroupMessage gMessage = DBManager.GetInstance().GetGroupMessageByID(long.Parse(msg.RowId));
                            if (gMessage != null)
                            {
                                MqttEvent.GetInstance().DispatchGroupMessageChange(gMessage.GroupID, gMessage, false);
                            }
                        }
                        else
                        {
                            DBManager.GetInstance().UpdateMessageById(long.Parse(msg.RowId), msgJson.ToRelaxedJson());
                            Message dbMessage = DBManager.GetInstance().GetMessageByID(long.Parse(msg.RowId));
                            if (dbMessage != null)
                            {
                                MqttEvent.GetInstance().DispatchMessageChange(DataManager.GetInstance().GetChatRoomByID(msg.ChatroomId).AccountName, dbMessage);
                            }
                        }
                    }
                }
                // Reached after any branch that did not return early. It removes the task from
                // DataManager's download retry-time map and starts the next download.
                DataManager.GetInstance().GetDownloadVideoRetryTime().Remove(task);
                ThreadPool.QueueUserWorkItem(o =>
                {
                    instance.DoDownload();
                });
            }
        };

        /// <summary>
        /// Called by FileManager when a transfer errors. It resets the message's progress display
        /// and then either drops the task, when it was canceled or is past the retry limit, or
        /// re-queues it at the back of the queue. Before re-queueing it calls RemoveDownlaodImage
        /// for the task's cache path.
        /// </summary>
        private OnCompleteHandler downloadFail = message =>
        {
            DownloadTask task = instance.currentTask;
            // With no current task there is nothing to retry, so the worker just moves on.
            if (task == null)
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    instance.DoDownload();
                });
                return;
            }
            //ถ้า fail กรณี reminer ไม่ทำการปรับเปลี่ยน progress, downloading
            if (task.Message is BaseMessage)
            {
                // The reset runs for any BaseMessage before the retry decision, so a retried
                // download shows zero progress until its next progress report.
                BaseMessage msg = task.Message as BaseMessage;
                DispatcherUtil.BeginInvoke(() =>
                {
                    msg.Downloading = false;
                    msg.Progress = 0;
                });
            }

            // Canceled tasks are not retried. The flag was set by Cancel, and the next queued task
            // starts.
            if (task.Canceled == true)
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    instance.DoDownload();
                });
                return;
            }
            else
            {
                // Trace for key K: the first failure stores (K,1) and re-queues, the second stores
                // (K,2), the third (K,3), and the fourth sees Value 3 and gives up, so K gets four
                // attempts. A failure of another key in between replaces the pair, and K's count
                // then restarts at 1.
                if (instance.RetryTimes.Key != task.FileKey)
                {
                    int RetryTime = 1;
                    instance.RetryTimes = new KeyValuePair<string, int>(task.FileKey, RetryTime);
                }
                else if (instance.RetryTimes.Value >= 3)
                {
                    //ติดค้างไว้ เพราะต้องดูก่อนว่าเป็น message ที่อะไร จะได้ปรับเปลี่ยนตัวแปร Downloading เพื่อความสวยงาม จะทำให้โหลดใหม่ถ้าเข้า chatroom นั้น
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Only Message and GroupMessage are reset in this give-up path. Album
                        // items and reminders keep their state.
                        if (task.Message is Message)
                        {
                            (task.Message as Message).Downloading = false;
                            (task.Message as Message).Progress = 0;
                        }
                        else if (task.Message is GroupMessage)
                        {
                            (task.Message as GroupMessage).Downloading = false;
                            (task.Message as GroupMessage).Progress = 0;
                        }
                    });
                    //เลิก download แก้เวลา download failed
                    instance.currentTask = null;
                    // currentTask was cleared just before, so a later callback for this transfer
                    // finds no task. The event carries the file key as sender.
                    instance.FailHandler?.Invoke(task.FileKey, null);
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        instance.DoDownload();
                    });
                    return;
                }
                else
                {
                    int RetryTime = instance.RetryTimes.Value;
                    instance.RetryTimes = new KeyValuePair<string, int>(task.FileKey, RetryTime + 1);
                }

                // The path is recomputed so RemoveDownlaodImage acts on the same cache location
                // the next attempt will write to.
                string path = instance.GetPathByTask(task);
                DataManager.GetInstance().RemoveDownlaodImage(path);
                // Add(DownloadTask) checks only the waiting queue, not currentTask, so this same
                // task object is appended with Canceled still false.
                instance.Add(task);

                ThreadPool.QueueUserWorkItem(o =>
                {
                    instance.DoDownload();
                });
                return;
            }
        };

        /// <summary>
        /// Called by FileManager when the file is reported expired. Messages older than 30 days are
        /// marked cannotDownload for good; younger ones are re-queued up to three times through
        /// CheckExpiredCount, after which they also count as permanent failures. A permanent
        /// failure of an image, video or file stops the transfer and shows an error dialog.
        /// </summary>
        private OnCompleteHandler downloadExpired = message =>
        {
            DownloadTask task = instance.currentTask;
            if (task == null)
                return;
            bool isPermanentFail = false;
            //เป็นขยะทำให้ไฟล์ไม่ size ไม่เหมือนตอนรับ sender file message
            if (task.Message is Message)
            {
                // 2592000000 ms is 30 × 86,400,000, the 30 days of the age test. With ServerTime
                // in the same milliseconds as TimeUtil, a message sent 31 days ago passes the test
                // and is marked undownloadable.
                Message msg = task.Message as Message;
                //อายุเกิน 30 วัน
                if (msg.ServerTime + 2592000000 < TimeUtil.GetCurrentMilliseconds())
                {
                    isPermanentFail = true;
                    // Parses the in-memory Msg, not the database OriMsg the success path uses. The
                    // same JSON goes to the database at once and to Msg through DispatcherUtil.
                    JsonObject json = JsonNode.Parse(msg.Msg) as JsonObject;
                    if (json["cannotDownload"] != null)
                    {
                        json["cannotDownload"] = 1;
                    }
                    else
                    {
                        json.Add("cannotDownload", 1);
                    }
                    DBManager.GetInstance().UpdateMessageById(msg.ID, json.ToRelaxedJson());

                    DispatcherUtil.BeginInvoke(() =>
                    {
                        msg.Msg = json.ToRelaxedJson();
                        msg.Downloading = false;
                    });
                }
                else
                {
                    // While CheckExpiredCount allows, the cache path is cleared with
                    // RemoveDownlaodImage and the task is re-queued. The fourth expiry of the same
                    // key turns into a permanent failure.
                    if (instance.CheckExpiredCount(task.FileKey))
                    {
                        //remove ให้หมดและเพิ่ม download ตัวเอง
                        string path = instance.GetPathByTask(task);
                        DataManager.GetInstance().RemoveDownlaodImage(path);
                        instance.Add(task);
                    }
                    else
                    {
                        isPermanentFail = true;
                    }
                }
            }
            else if (task.Message is GroupMessage)
            {
                // Same age rule and re-queue limit as for one-to-one messages, written to the
                // group-message table.
                GroupMessage msg = task.Message as GroupMessage;
                //อายุเกิน 30 วัน
                if (msg.ServerTime + 2592000000 < TimeUtil.GetCurrentMilliseconds())
                {
                    isPermanentFail = true;
                    JsonObject json = JsonNode.Parse(msg.Msg) as JsonObject;
                    if (json["cannotDownload"] != null)
                    {
                        json["cannotDownload"] = 1;
                    }
                    else
                    {
                        json.Add("cannotDownload", 1);
                    }
                    DBManager.GetInstance().UpdateGroupMessageById(msg.ID, json.ToRelaxedJson());

                    DispatcherUtil.BeginInvoke(() =>
                    {
                        msg.Msg = json.ToRelaxedJson();
                        msg.Downloading = false;
                    });
                }
                else
                {
                    if (instance.CheckExpiredCount(task.FileKey))
                    {
                        //remove ให้หมดและเพิ่ม download ตัวเอง
                        string path = instance.GetPathByTask(task);
                        DataManager.GetInstance().RemoveDownlaodImage(path);
                        instance.Add(task);
                    }
                    else
                    {
                        isPermanentFail = true;
                    }
                }
            }
            else if (task.Message is AlbumMediaData)
            {
                // Album items apply the rule with their own ServerTime and write to the
                // album-media table.
                AlbumMediaData msg = task.Message as AlbumMediaData;
                //อายุเกิน 30 วัน
                if (msg.ServerTime + 2592000000 < TimeUtil.GetCurrentMilliseconds())
                {
                    isPermanentFail = true;
                    JsonObject json = JsonNode.Parse(msg.Msg) as JsonObject;
                    if (json["cannotDownload"] != null)
                    {
                        json["cannotDownload"] = 1;
                    }
                    else
                    {
                        json.Add("cannotDownload", 1);
                    }
                    DBManager.GetInstance().UpdateAlbumMediaById(msg.ID, json.ToRelaxedJson());

                    DispatcherUtil.BeginInvoke(() =>
                    {
                        msg.Msg = json.ToRelaxedJson();
                        msg.Downloading = false;
                    });
                }
                else
                {
                    if (instance.CheckExpiredCount(task.FileKey))
                    {
                        //remove ให้หมดและเพิ่ม download ตัวเอง
                        string path = instance.GetPathByTask(task);
                        DataManager.GetInstance().RemoveDownlaodImage(path);
                        instance.Add(task);
                    }
                    else
                    {
                        isPermanentFail = true;
                    }
                }
            }

            // Only Image, Video and File show the dialog; thumbnails, GIFs and voice clips fail
            // silently. Reminders match none of the branches above, so isPermanentFail stays false
            // for them.
            if (isPermanentFail && (task.FileType == FileType.Image || task.FileType == FileType.Video || task.FileType == FileType.File))
            {
                string fileKey = task.FileKey;
                // Clearing currentTask and setting the FileManager's Cancel flag happen before the
                // dialog, so later callbacks for this transfer find no current task.
                instance.currentTask = null;
                if (instance.currentFileManager != null)
                {
                    instance.currentFileManager.Cancel = true;
                }
                DispatcherUtil.BeginInvoke(() =>
                {
                    // The title and text come from application resources. ShowDialog holds only
                    // this dispatched action; the DoDownload queued below runs on the thread pool
                    // meanwhile.
                    Window dialog = new SingleCustomDialog
                    {
                        Title = App.Current.Resources["Attachment_download_error_title"].ToString(),
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Text = App.Current.Resources["Attachment_download_error_detail"].ToString()
                    };
                    if (dialog != null)
                    {
                        // Owner must be set before any permanent failure: the dialog is parented
                        // to it, and Owner.Activate runs once ShowDialog returns.
                        dialog.Owner = Owner;
                        // ExpiredHandler fires only after the user dismisses the dialog, using the
                        // captured fileKey because currentTask is already null.
                        dialog.Closed += (s, args) =>
                        {
                            //แจ้งว่าไม่สามารถโหลดได้ ไม่ต้อง remove decor หรือปรับเปลี่ยนอะไร เพราะโหลด thumnail ไม่ได้ น่าจะประหยัดยง แจ้งไป status play = 0 ก็พอ
                            instance.ExpiredHandler?.Invoke(fileKey, null);
                        };
                        dialog.ShowDialog();
                        dialog = null;
                    }

                    Owner.Activate();
                });
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                instance.DoDownload();
            });
            return;
        };

        /// <summary>
        /// Called by FileManager with the sending client and a progress value, and only forwards it
        /// to the displayed message for voice, video and file downloads.
        /// </summary>
        private OnProgressHandler downloadProgress = (sender, progress) =>
        {
            // At most one report per second passes. With lastProgressTime 10,000, a call at 10,500
            // is dropped and one at 11,000 goes through, since 11,000 is not greater than 11,000.
            if (lastProgressTime + 1000 > TimeUtil.GetCurrentMilliseconds())
            {
                //skip
                return;
            }
            // The timestamp is taken before the task checks, so a report that arrives with no
            // current task still uses up the one-second window.
            lastProgressTime = TimeUtil.GetCurrentMilliseconds();
            DownloadTask task = instance.currentTask;
            if (task == null)
            {
                return;
            }
            // This is where a Cancel flag on the running task reaches the network: the web client
            // is canceled and the next task is started.
            if (task.Canceled == true)
            {
                (sender as TimeoutWebClient).CancelAsync();
                ThreadPool.QueueUserWorkItem(o =>
                {
                    instance.DoDownload();
                });
                return;
            }
            else
            {
                // Only voice, video and file downloads show a percentage. Progress only rises, so
                // a value at or below the one shown is ignored.
                if (task.FileType == FileType.Voice || task.FileType == FileType.Video || task.FileType == FileType.File)
                {
                    if (task.Message is BaseMessage)
                    {
                        //วิดีโอขึ้นเปอร์เซ็น
                        BaseMessage msg = task.Message as BaseMessage;
                        if (msg.Progress < progress)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                // Assigned through DispatcherUtil, like the other display
                                // properties in this file.
                                msg.Progress = progress;
                            });
                        }
                    }
                }
            }
        };

        /// <summary>
        /// Private, so the only instance is the one GetInstance creates.
        /// </summary>
        private DownloadUtil() { }

        //SubView - Cancel ไม่กดมาจาก button
        public void Cancel(object message, string fileKey)
        {
            // Matches the message by type and ID plus FileKey. If it is the running task, the task
            // is flagged and its FileManager told to stop. Otherwise the first matching waiting
            // task is flagged, and DoDownload drops it when dequeued. Reminders are never matched
            // here.
            lock (taskLock)
            {
                bool isCurrentTask = false;
                //ยกเลิก task ปัจจุบัน
                DownloadTask task = instance.currentTask;
                if (task != null)
                {
                    if (message is Message && task.Message is Message)
                    {
                        if ((task.Message as Message).ID == (message as Message).ID && task.FileKey == fileKey)
                        {
                            task.Canceled = true;
                            isCurrentTask = true;
                        }
                    }
                    else if (message is GroupMessage && task.Message is GroupMessage && task.FileKey == fileKey)
                    {
                        if ((task.Message as GroupMessage).ID == (message as GroupMessage).ID)
                        {
                            task.Canceled = true;
                            isCurrentTask = true;
                        }
                    }
                    else if (message is AlbumMediaData && task.Message is AlbumMediaData && task.FileKey == fileKey)
                    {
                        if ((task.Message as AlbumMediaData).ID == (message as AlbumMediaData).ID)
                        {
                            task.Canceled = true;
                            isCurrentTask = true;
                        }
                    }
                }
                if (isCurrentTask)
                {
                    if (instance.currentFileManager != null)
                    {
                        instance.currentFileManager.Cancel = true;
                    } //ให้ไปเริ่ม download ตัวใหม่ที่กำลังWaiting ถัดไป
                }
                else
                {
                    //ลบใน waiting queue
                    if (instance.downloadTasks != null && instance.downloadTasks.Count > 0)
                    {
                        // Only the first match is flagged. Flagged tasks stay in the queue until
                        // DoDownload dequeues and discards them.
                        foreach (DownloadTask download in instance.downloadTasks)
                        {
                            if (message is Message && download.Message is Message)
                            {
                                if ((download.Message as Message).ID == (message as Message).ID && download.FileKey == fileKey)
                                {
                                    download.Canceled = true;
                                    break;
                                }
                            }
                            else if (message is GroupMessage && download.Message is GroupMessage && download.FileKey == fileKey)
                            {
                                if ((download.Message as GroupMessage).ID == (message as GroupMessage).ID)
                                {
                                    download.Canceled = true;
                                    break;
                                }
                            }
                            else if (message is AlbumMediaData && download.Message is AlbumMediaData && download.FileKey == fileKey)
                            {
                                if ((download.Message as AlbumMediaData).ID == (message as AlbumMediaData).ID)
                                {
                                    download.Canceled = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point: queues a download of message's file unless the same message and key
        /// is already running or waiting, then starts the worker if it is idle. The work runs on a
        /// thread-pool item, so the call returns before the task is queued, and concurrent calls
        /// may be queued in any order. saveAs is the user's destination, empty for cache only, and
        /// action becomes AfterDownload.
        /// </summary>
        public void Add(object message, FileType fileType, string fileKey, string saveAs = "", int action = -1)
        {
            ThreadPool.QueueUserWorkItem(oo =>
            {
                lock (taskLock)
                {
                    //ป้องกันดาวน์ซ้ำ
                    bool isSameTask = CheckIsSameTask(message, fileKey, currentTask);
                    // The running task is checked first, then the waiting tasks in order, stopping
                    // at the first match.
                    if (isSameTask == false)
                    {
                        foreach (DownloadTask oldTask in downloadTasks)
                        {
                            isSameTask = CheckIsSameTask(message, fileKey, oldTask);
                            if (isSameTask == true)
                                break;
                        }
                    }

                    // A duplicate is still queued when the running task is canceled, wherever the
                    // duplicate was found. Trace: task (msg 7, key K) is running and canceled;
                    // Add(msg 7, K) finds isSameTask true and Canceled true, so a fresh task is
                    // enqueued.
                    if (isSameTask == false || (isSameTask && currentTask != null && currentTask.Canceled == true))
                        downloadTasks.Enqueue(new DownloadTask()
                        {
                            Message = message,
                            FileKey = fileKey,
                            FileType = fileType,
                            Canceled = false,
                            SaveAs = saveAs,
                            Overwrite = saveAs != "" && File.Exists(saveAs), //ต้องบอก true จะได้ไม่ยุ่ง ถ้า copy file ทับไฟล์เก่า เพราะตอนทำ rename suffix ไว้แล้ว
                            AfterDownload = action
                        });

                    // isBusy is read and set under taskLock, so two Add calls cannot both schedule
                    // a worker.
                    if (isBusy == false)
                    {
                        isBusy = true;
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            instance.DoDownload();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Matches by runtime type. Message, GroupMessage and AlbumMediaData need an equal ID and
        /// FileKey, while two Reminders match on FileKey alone whatever their RowId. Mixed types
        /// never match, and a null task never matches.
        /// </summary>
        private bool CheckIsSameTask(object message, string fileKey, DownloadTask task)
        {
            if (task == null)
                return false;

            bool isSameTask = false;
            if (message is Message && task.Message is Message)
            {
                if ((task.Message as Message).ID == (message as Message).ID && task.FileKey == fileKey)
                {
                    isSameTask = true;
                }
            }
            else if (message is GroupMessage && task.Message is GroupMessage && task.FileKey == fileKey)
            {
                if ((task.Message as GroupMessage).ID == (message as GroupMessage).ID)
                {
                    isSameTask = true;
                }
            }
            else if (message is AlbumMediaData && task.Message is AlbumMediaData && task.FileKey == fileKey)
            {
                if ((task.Message as AlbumMediaData).ID == (message as AlbumMediaData).ID)
                {
                    isSameTask = true;
                }
            }
            else if (message is Reminder && task.Message is Reminder && task.FileKey == fileKey)
            {
                isSameTask = true;
            }
            return isSameTask;
        }

        /// <summary>
        /// Used by the fail and expired callbacks to re-queue an existing task object. It checks
        /// for duplicates only among waiting tasks, with the same rules as CheckIsSameTask, and not
        /// against currentTask.
        /// </summary>
        public void Add(DownloadTask newTask)
        {
            lock (taskLock)
            {
                bool isSameTask = false;
                foreach (DownloadTask oldTask in downloadTasks)
                {
                    if (newTask.Message is Message && oldTask.Message is Message)
                    {
                        if ((oldTask.Message as Message).ID == (newTask.Message as Message).ID && oldTask.FileKey == newTask.FileKey)
                        {
                            isSameTask = true;
                            break;
                        }
                    }
                    else if (newTask.Message is GroupMessage && oldTask.Message is GroupMessage && oldTask.FileKey == newTask.FileKey)
                    {
                        if ((oldTask.Message as GroupMessage).ID == (newTask.Message as GroupMessage).ID)
                        {
                            isSameTask = true;
                            break;
                        }
                    }
                    else if (newTask.Message is AlbumMediaData && oldTask.Message is AlbumMediaData && oldTask.FileKey == newTask.FileKey)
                    {
                        if ((oldTask.Message as AlbumMediaData).ID == (newTask.Message as AlbumMediaData).ID)
                        {
                            isSameTask = true;
                            break;
                        }
                    }
                    else if (newTask.Message is Reminder && oldTask.Message is Reminder && oldTask.FileKey == newTask.FileKey)
                    {
                        isSameTask = true;
                        break;
                    }
                }
                if (isSameTask == false)
                    downloadTasks.Enqueue(newTask);

                // When called from a callback, isBusy is still true, so nothing new is scheduled
                // here and the chain continues through the callback's own DoDownload.
                if (isBusy == false)
                {
                    isBusy = true;
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        instance.DoDownload();
                    });
                }
            }
        }

        /// <summary>
        /// Creates the single instance on first call. Nothing in this class resets it afterwards,
        /// KillMe included.
        /// </summary>
        public static DownloadUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new DownloadUtil();
            }
            return instance;
        }

        /// <summary>
        /// Drops all waiting tasks under the lock and sets isCanceled. currentTask and
        /// currentFileManager are not touched by this method.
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
        /// Counts expiry reports per FileKey. For key K, the first three calls see counts 1, 2 and
        /// 3 and return true; the fourth sees 4, returns false and deletes K's entry. Any exception
        /// from the dictionary is treated as count 4.
        /// </summary>
        private bool CheckExpiredCount(string fileKey)
        {
            int count = 0;
            try
            {
                if (expiredCountMap.ContainsKey(fileKey))
                {
                    count = expiredCountMap[fileKey];
                    count++;
                    expiredCountMap[fileKey] = count;
                }
                else
                {
                    count++;
                    expiredCountMap.Add(fileKey, count);
                }
            }
            catch (Exception)
            {
                count = 4;
            }
            bool canUpdate = count < 4;
            if (!canUpdate)
            {
                // With the entry removed, a later expiry of the same key starts again at 1 and
                // allows three more re-queues.
                expiredCountMap.Remove(fileKey);
            }
            return canUpdate;
        }

        /// <summary>
        /// Window that owns the expiry dialog. It is activated again after the dialog closes.
        /// </summary>
        public static Window Owner { get; set; }

        private string GetPathByTask(DownloadTask task)
        {
            //string save as จะเป็นของ thumb ด้วย และเวลา download เอา path นี้
            string savedPath = "";
            if (task.Message == null)
                return savedPath;
            try
            {
                // Rejects a key whose resolved path would leave <folder>_cache, for example one
                // with ..\ segments. The check applies even to types whose path ends up in
                // ZipUtil's temp folder.
                if (!IsKeyInFolder(DataManager.GetInstance().GetFolder() + "_cache", task.FileKey))
                    return savedPath;

                if (task.FileType == FileType.Image || task.FileType == FileType.GifImage)
                {
                    JsonObject msgJson = null;
                    if (task.Message is BaseMessage)
                    {
                        // The password check reads the in-memory Msg, so the path decision follows
                        // the object the caller queued, not the database copy.
                        msgJson = JsonNode.Parse((task.Message as BaseMessage).Msg) as JsonObject;
                    }
                    if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] == null)
                    {
                        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "_cache"))
                        {
                            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "_cache");
                        }
                        // The conditional suffix is empty for both image types, so the cache file
                        // is named exactly after FileKey.
                        savedPath = DataManager.GetInstance().GetFolder() + "_cache\\" + task.FileKey + (task.FileType == FileType.Image ? "" : "");
                    }
                    else
                    {
                        // Encrypted content is stored under ZipUtil's temp folder in cache, named
                        // by Path.GetFileName of the key. For example, the key /files/report.zip
                        // gives <temp>\cache\report.zip.
                        string tempPath = ZipUtil.GetTempPath("");
                        string cacheDir = Path.Combine(tempPath, "cache");
                        if (!Directory.Exists(cacheDir))
                        {
                            Directory.CreateDirectory(cacheDir);
                        }
                        savedPath = Path.Combine(cacheDir, Path.GetFileName(task.FileKey));
                    }
                }
                else if (task.FileType == FileType.Video)
                {
                    JsonObject msgJson = null;
                    if (task.Message is BaseMessage)
                    {
                        msgJson = JsonNode.Parse((task.Message as BaseMessage).Msg) as JsonObject;
                    }
                    if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] == null)
                    {
                        // Unlike the image branch, the _cache directory is not created here before
                        // the path is returned.
                        savedPath = DataManager.GetInstance().GetFolder() + "_cache\\" + task.FileKey + "";
                    }
                    else
                    {
                        string tempPath = ZipUtil.GetTempPath("");
                        string cacheDir = Path.Combine(tempPath, "cache");
                        if (!Directory.Exists(cacheDir))
                        {
                            Directory.CreateDirectory(cacheDir);
                        }
                        savedPath = Path.Combine(cacheDir, Path.GetFileName(task.FileKey));
                    }
                }
                else if (task.FileType == FileType.VideoThumb || task.FileType == FileType.ImageThumb)
                {
                    JsonObject msgJson = null;
                    if (task.Message is BaseMessage)
                    {
                        msgJson = JsonNode.Parse((task.Message as BaseMessage).Msg) as JsonObject;
                    }
                    if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] == null)
                    {
                        savedPath = DataManager.GetInstance().GetFolder() + "_cache\\" + task.FileKey + "";
                    }
                    else
                    {
                        string tempPath = ZipUtil.GetTempPath("");
                        string cacheDir = Path.Combine(tempPath, "cache");
                        if (!Directory.Exists(cacheDir))
                        {
                            Directory.CreateDirectory(cacheDir);
                        }
                        savedPath = Path.Combine(cacheDir, Path.GetFileName(task.FileKey));
                    }
                }
                else if (task.FileType == FileType.File)
                {
                    //ต้อง save กับชื่อ file จะได้ open file ได้ถูก enscryption ได้ ให้ save ลง folder cache ก่อน แล้วค่อย copy ตอน save message
                    string tempPath = ZipUtil.GetTempPath("");
                    // File downloads always use the temp cache named after the key's file name,
                    // encrypted or not. downloadSuccess later copies them to SaveAs.
                    string cacheDir = Path.Combine(tempPath, "cache");
                    if (!Directory.Exists(cacheDir))
                    {
                        Directory.CreateDirectory(cacheDir);
                    }
                    savedPath = Path.Combine(cacheDir, Path.GetFileName(task.FileKey));
                }
                else if (task.FileType == FileType.Voice)
                {
                    //ต้อง save m4a ด้วยไม่งั้น Error cref="Windows.Media.MediaProperties.AudioEncodingProperties.Subtype
                    JsonObject msgJson = null;
                    if (task.Message is BaseMessage)
                    {
                        msgJson = JsonNode.Parse((task.Message as BaseMessage).Msg) as JsonObject;
                    }
                    if (msgJson[LorraRex.Mqtt.MessageKeyConstant.VIDEO_ZIP_PASSWORD] == null)
                    {
                        // Unencrypted voice clips use only the key's file name inside _cache, not
                        // the full key.
                        savedPath = DataManager.GetInstance().GetFolder() + "_cache\\" + Path.GetFileName(task.FileKey) + "";
                    }
                    else
                    {
                        string tempPath = ZipUtil.GetTempPath("");
                        string cacheDir = Path.Combine(tempPath, "cache");
                        if (!Directory.Exists(cacheDir))
                        {
                            Directory.CreateDirectory(cacheDir);
                        }
                        savedPath = Path.Combine(cacheDir, Path.GetFileName(task.FileKey));
                    }
                }
            }
            catch (Exception) { }
            return savedPath;
        }

        private static bool IsKeyInFolder(string folder, string key)
        {
            string root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, key.TrimStart('/', '\\')));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One worker step. It takes the next task under taskLock, or on an empty queue clears
        /// currentTask and isBusy and stops. Tasks that can be skipped, and thumbnails already
        /// cached, end at once by scheduling the next step. Otherwise a new FileManager starts the
        /// transfer with this class's four callbacks, and those schedule the next step themselves.
        /// </summary>
        private void DoDownload()
        {
            DownloadTask task = null;
            lock (taskLock)
            {
                if (downloadTasks.Count > 0)
                {
                    // FIFO: the oldest waiting task runs next, and re-queued retries wait behind
                    // everything queued before them.
                    task = downloadTasks.Dequeue();
                }
                else
                {
                    // isBusy is cleared under the same lock Add uses, so an Add arriving after
                    // this point schedules a new worker.
                    currentTask = null;
                    isBusy = false;
                    return;
                }
            }
            instance.currentTask = task;

            string savedPath = instance.GetPathByTask(task);
            // A canceled task is discarded here after dequeueing; this is where Cancel's flag on a
            // waiting task takes effect.
            if (task.Message == null || task.FileKey == null || savedPath.Equals("") == true || task.Canceled == true)
            {
                ThreadPool.QueueUserWorkItem(o =>
                {
                    instance.DoDownload();
                });
                return;
            }
            if (task.FileType == FileType.VideoThumb || task.FileType == FileType.ImageThumb)
            {
                //ตรวจสอบว่าเคยโหลด Thumb แล้วหรือยัง ป้องกันการ download ~10KB 10,000 ครั้ง เลยบล็อคเลย ตาย
                try
                {
                    if (task.Message is GroupMessage)
                    {
                        long id = (task.Message as GroupMessage).ID;
                        // A thumbnail already at <folder>_cache\<ID>.<FileKey> with non-zero
                        // length is reused. Its path goes into IMAGE_THUMB_PATH, the row and
                        // listeners are updated, and no transfer is started.
                        string cachedPath = DataManager.GetInstance().GetFolder() + "_cache\\" + id.ToString() + "." + task.FileKey + "";
                        if (File.Exists(cachedPath) && new FileInfo(cachedPath).Length > 0)
                        {
                            //ถ้ามีใน cache และขนาดไม่เป็น 0 ก็ไม่ต้องโหลด
                            GroupMessage msg = task.Message as GroupMessage;
                            string msgJsonString = (DBManager.GetInstance().GetGroupMessageByID(msg.ID)?.OriMsg ?? "");
                            // The JSON comes from the database. An empty OriMsg makes
                            // JsonNode.Parse throw, and the catch below then skips the task.
                            JsonObject msgJson = (JsonNode.Parse(msgJsonString) as JsonObject);
                            msgJson[LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = cachedPath;
                            msg.Msg = msgJson.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msg.Msg);
                            MqttEvent.GetInstance().DispatchGroupMessageChange(msg.GroupID, msg, false);
                            DataManager.GetInstance().GetDownloadVideoRetryTime().Remove(task);
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                DoDownload();
                            });
                            return;
                        }
                    }
                    else if (task.Message is Message)
                    {
                        long id = (task.Message as Message).ID;
                        string cachedPath = DataManager.GetInstance().GetFolder() + "_cache\\" + id.ToString() + "." + task.FileKey + "";
                        if (File.Exists(cachedPath) && new FileInfo(cachedPath).Length > 0)
                        {
                            //ถ้ามีใน cache และขนาดไม่เป็น 0 ก็ไม่ต้องโหลด
                            Message msg = task.Message as Message;
                            string msgJsonString = (DBManager.GetInstance().GetMessageByID(msg.ID)?.OriMsg ?? "");
                            JsonObject msgJson = (JsonNode.Parse(msgJsonString) as JsonObject);
                            msgJson[LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = cachedPath;
                            msg.Msg = msgJson.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                            ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID);
                            MqttEvent.GetInstance().DispatchMessageChange(chatRoom.AccountName, msg);
                            DataManager.GetInstance().GetDownloadVideoRetryTime().Remove(task);
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                DoDownload();
                            });
                            return;
                        }

                    }
                    else if (task.Message is AlbumMediaData)
                    {
                        long id = (task.Message as AlbumMediaData).ID;
                        bool isGroup = (task.Message as AlbumMediaData).IsGroup;
                        // Album items are checked at the same <folder>_cache\<ID>.<FileKey>
                        // location; the conditional adds nothing to the name.
                        string cachedPath = DataManager.GetInstance().GetFolder() + "_cache\\" + (isGroup ? "" : "") + id.ToString() + "." + task.FileKey + "";
                        if (File.Exists(cachedPath) && new FileInfo(cachedPath).Length > 0)
                        {
                            //ถ้ามีใน cache และขนาดไม่เป็น 0 ก็ไม่ต้องโหลด
                            Message msg = task.Message as Message;
                            string msgJsonString = (DBManager.GetInstance().GetMessageByID(msg.ID)?.OriMsg ?? "");
                            JsonObject msgJson = (JsonNode.Parse(msgJsonString) as JsonObject);
                            msgJson[LorraRex.Mqtt.MessageKeyConstant.IMAGE_THUMB_PATH] = cachedPath;
                            msg.Msg = msgJson.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(msg.ID, msg.Msg);
                            ChatRoom chatRoom = DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID);
                            MqttEvent.GetInstance().DispatchMessageChange(chatRoom.AccountName, msg);
                            DataManager.GetInstance().GetDownloadVideoRetryTime().Remove(task);
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                DoDownload();
                            });
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception during the cache check abandons the task rather than starting
                    // a transfer.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        instance.DoDownload();
                    });
                    return;
                }
            }
            // A new FileManager is created per task and kept in currentFileManager, so Cancel and
            // the expiry path can stop it.
            FileManager fileManager = new FileManager();
            currentFileManager = fileManager;

            // Records when this attempt started in DataManager's retry-time map, keyed by the
            // message object. A retry overwrites the earlier timestamp.
            if (DataManager.GetInstance().GetDownloadVideoRetryTime().ContainsKey(task.Message))
            {
                DataManager.GetInstance().GetDownloadVideoRetryTime()[task.Message] = TimeUtil.GetCurrentMilliseconds();
            }
            else
            {
                DataManager.GetInstance().GetDownloadVideoRetryTime().Add(task.Message, TimeUtil.GetCurrentMilliseconds());
            }

            // Keys beginning with / go through DownloadS3File without the account and token
            // arguments. Other keys go through DownloadFile with the account and the stored token.
            // Both receive the same four callbacks and the same savedPath.
            if (task.FileKey.StartsWith("/"))
            {
                fileManager.DownloadS3File(task.FileKey, savedPath, downloadSuccess, downloadFail, downloadExpired, downloadProgress);
            }
            else
            {
                fileManager.DownloadFile(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), task.FileKey, savedPath, downloadSuccess, downloadFail, downloadExpired, downloadProgress);
            }
        }

        /// <summary>
        /// One queued download. The handlers above act on Message, GroupMessage, AlbumMediaData or
        /// Reminder as the message object; FileKey is the remote key, and FileType selects the
        /// post-processing in downloadSuccess.
        /// </summary>
        public class DownloadTask
        {
            public object Message { get; set; }
            public string FileKey { get; set; }
            public FileType FileType { get; set; }

            /// <summary>
            /// Set by Cancel. It is read when the task is dequeued, on progress reports and on
            /// failure.
            /// </summary>
            public bool Canceled { get; set; }
            /// <summary>
            /// User destination for a copy of the file. Empty means only the cache or temp copy is
            /// kept, except for File tasks, which always copy to it.
            /// </summary>
            public string SaveAs { get; set; }

            /// <summary>
            /// Set in Add to whether SaveAs already existed when the task was queued. true copies
            /// over the target; false picks a numbered name if a file appears there.
            /// </summary>
            public bool Overwrite { get; set; }

            /// <summary>
            /// Read only by the one-to-one File branch: 0 opens the containing folder and 1 opens
            /// the file. -1, Add's default, means no action.
            /// </summary>
            public int AfterDownload { get; set; }
        }
    }
}
