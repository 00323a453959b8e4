/*
 * Uploads files for chat messages, group messages, broadcast messages and album media, one task at
 * a time, on thread-pool threads. Add queues a task unless one for the same message and file type
 * is already waiting, then starts DoUpload if no worker is marked busy. DoUpload takes the next
 * task and asks the account manager for a presigned upload link, and UploadFile sends the file
 * through a FileManager. The success path (HandleUploadResult) writes the uploaded key into the
 * message JSON, saves it and sends the message once every required key is present. The failure
 * path (HandleFailResult) re-queues or marks status 404, and both paths schedule DoUpload again so
 * the queue keeps draining.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace LorraRex.Util
{
    /// <summary>
    /// Single shared uploader. The private constructor leaves GetInstance as the only way to reach
    /// it, so every caller shares one queue and one in-flight upload.
    /// </summary>
    class UploadUtil
    {
        private static UploadUtil instance;
        /// <summary>
        /// FileManager of the transfer in flight. Cancel sets its Cancel flag to stop it, and
        /// HandleFailResult reads that flag to tell a user cancel apart from a network failure.
        /// </summary>
        private FileManager currentFileManager;
        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static UploadUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new UploadUtil();
            }
            return instance;
        }

        private static long lastProgressTime = 0;
        private string accountId = DataManager.GetInstance().GetAccount();
        private string token = DataManager.GetInstance().GetSetting(DB.SettingKeys.Token);
        /// <summary>
        /// Pending uploads in arrival order. Add, Cancel, KillMe and DoUpload touch it under obj.
        /// Cancel swaps in a filtered copy because Queue has no way to remove an item from the
        /// middle.
        /// </summary>
        private Queue<UploadTask> uploadTasks = new Queue<UploadTask>();
        /// <summary>
        /// Lock object that guards uploadTasks and the dequeue in DoUpload.
        /// </summary>
        private static object obj = new object();
        private bool isCanceled = false;
        /// <summary>
        /// True while a chain of DoUpload calls is running. Add sets it before scheduling DoUpload,
        /// and DoUpload clears it when it finds the queue empty, which ends the chain.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Task whose file UploadFile is sending. The UploadFile callbacks clear it when that task
        /// ends, and so does DoUpload when the queue is empty. Cancel compares against it to decide
        /// whether to stop the live transfer.
        /// </summary>
        private UploadTask currentTask = null;

        /// <summary>
        /// Taken by HandleUploadResult so that two finished uploads for the same message, such as a
        /// thumbnail and a full image, cannot edit its JSON and send it at the same time.
        /// </summary>
        private static object uploadLock = new object();
        private UploadUtil()
        {

        }

        /// <summary>
        /// Drops every queued task for the given message and stops the live transfer if it belongs
        /// to that message. A match needs the same runtime type and the same ID, so a Message and a
        /// GroupMessage with equal IDs never match. Queued Message, GroupMessage and AlbumMediaData
        /// objects get status 404 right away. The live task's status is set later by
        /// HandleFailResult through the cancel flag.
        /// </summary>
        public void Cancel(object message)
        {
            lock (obj)
            {
                // Matches are collected first and removed afterwards, because a Queue cannot be
                // changed while foreach walks it.
                List<UploadTask> needRemoveTasks = new List<UploadTask>();
                // Remembers a match that is also the live task, so the transfer can be stopped
                // after the queue is rebuilt.
                UploadTask? tempUploadTask = null;
                foreach (UploadTask uploadTask in uploadTasks)
                {
                    // Both sides must have the same type before the as-casts, or the casts would
                    // yield null and the ID comparison would throw.
                    if (message is Message && uploadTask.Message is Message)
                    {
                        if ((uploadTask.Message as Message).ID == (message as Message).ID)
                        {
                            (uploadTask.Message as Message).Status = 404;
                            needRemoveTasks.Add(uploadTask);
                            // The live task can also sit in the queue, for example after
                            // HandleFailResult re-queued it for a retry.
                            if (currentTask == uploadTask)
                            {
                                tempUploadTask = currentTask;
                            }
                        }
                    }
                    else if (message is GroupMessage && uploadTask.Message is GroupMessage)
                    {
                        if ((uploadTask.Message as GroupMessage).ID == (message as GroupMessage).ID)
                        {
                            (uploadTask.Message as GroupMessage).Status = 404;
                            needRemoveTasks.Add(uploadTask);
                            if (currentTask == uploadTask)
                            {
                                tempUploadTask = currentTask;
                            }
                        }
                    }
                    else if (message is AlbumMediaData && uploadTask.Message is AlbumMediaData)
                    {
                        if ((uploadTask.Message as AlbumMediaData).ID == (message as AlbumMediaData).ID)
                        {
                            (uploadTask.Message as AlbumMediaData).Status = 404;
                            needRemoveTasks.Add(uploadTask);
                            if (currentTask == uploadTask)
                            {
                                tempUploadTask = currentTask;
                            }
                        }
                    }
                }

                // Rebuilds the queue without the matched tasks and keeps the remaining ones in
                // their original order.
                uploadTasks = new Queue<UploadTask>(uploadTasks.Where(x => !needRemoveTasks.Contains(x)));
                if (tempUploadTask != null && tempUploadTask == currentTask)
                {
                    // Setting Cancel stops the FileManager transfer. Its failure callback then
                    // reaches HandleFailResult with Cancel true, which marks status 404 instead of
                    // retrying.
                    currentFileManager.Cancel = true;
                }
                else if (currentTask != null && currentTask.Message.Equals(message))
                {
                    // Catches the usual case where DoUpload has already dequeued the live task, so
                    // the loop above could not find it. Equals on the message object decides the
                    // match, and this also covers BroadcastMessage, which the loop does not
                    // handle.
                    currentFileManager.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Queues an upload for a chat, group or album message. The check and the enqueue run on a
        /// thread-pool thread, so the task may not be queued yet when this returns. Duplicates are
        /// judged by message type, ID and file type, so a message's thumbnail and its full image
        /// form two separate tasks.
        /// </summary>
        public void Add(CompoundChatRoom? room, object message, FileType fileType, string filePath, string receiver)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                lock (obj)
                {
                    // Set when an equal task is already waiting. In that case nothing is added,
                    // but the worker may still be started below.
                    bool exist = false;
                    foreach (UploadTask uploadTask in uploadTasks)
                    {
                        if (message is Message && uploadTask.Message is Message)
                        {
                            if ((uploadTask.Message as Message).ID == (message as Message).ID
                                && uploadTask.FileType == fileType)
                            {
                                exist = true;
                                break;
                            }
                        }
                        else if (message is GroupMessage && uploadTask.Message is GroupMessage
                            && uploadTask.FileType == fileType)
                        {
                            if ((uploadTask.Message as GroupMessage).ID == (message as GroupMessage).ID)
                            {
                                exist = true;
                                break;
                            }
                        }
                        else if (message is AlbumMediaData && uploadTask.Message is AlbumMediaData
                            && uploadTask.FileType == fileType)
                        {
                            if ((uploadTask.Message as AlbumMediaData).ID == (message as AlbumMediaData).ID)
                            {
                                exist = true;
                                break;
                            }
                        }
                    }

                    // Room is kept for HandleUploadResult, which sends to Room.ChatRoom.Contact or
                    // Room.GroupInfo, or passes Room to SendAlbumMessage for album media.
                    if (!exist)
                    {
                        UploadTask uploadTask = new UploadTask()
                        {
                            Room = room,
                            Message = message,
                            FilePath = filePath,
                            FileType = fileType,
                            Receiver = receiver
                        };
                        uploadTasks.Enqueue(uploadTask);
                    }
                }
                // A worker that is already running will take the new task from the queue, so a new
                // chain starts only when isBusy is false.
                if (!isBusy)
                {
                    isBusy = true;
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        DoUpload();
                    });
                }
            });
        }

        /// <summary>
        /// Queues an upload for a broadcast message and runs synchronously on the caller's thread.
        /// Only BroadcastMessage tasks are compared for duplicates, so a message of any other type
        /// passed here is always queued. TagData takes the place of Room and is later passed to
        /// SendBroadcastMessage.
        /// </summary>
        public void Add(TagData? tagData, object message, FileType fileType, string filePath)
        {
            lock (obj)
            {
                bool exist = false;
                foreach (UploadTask uploadTask in uploadTasks)
                {
                    if (message is BroadcastMessage && uploadTask.Message is BroadcastMessage)
                    {
                        if ((uploadTask.Message as BroadcastMessage).ID == (message as BroadcastMessage).ID
                            && uploadTask.FileType == fileType)
                        {
                            exist = true;
                            break;
                        }
                    }
                }

                if (!exist)
                {
                    UploadTask uploadTask = new UploadTask()
                    {
                        TagData = tagData,
                        Message = message,
                        FilePath = filePath,
                        FileType = fileType,
                    };
                    uploadTasks.Enqueue(uploadTask);
                }
            }
            // Starts a worker the same way as the other Add overload, using the isBusy flag.
            if (!isBusy)
            {
                isBusy = true;
                ThreadPool.QueueUserWorkItem(o =>
                {
                    DoUpload();
                });
            }
        }

        /// <summary>
        /// Empties the queue and sets isCanceled, then forces a full garbage collection. This
        /// method does not touch the transfer already in flight or the isBusy flag.
        /// </summary>
        public void KillMe()
        {
            lock (obj)
            {
                uploadTasks.Clear();
            }
            isCanceled = true;
            GC.Collect();
        }

        /// <summary>
        /// Takes one task from the queue under obj. When the queue is empty, it clears isBusy and
        /// currentTask and returns, which ends the chain. Otherwise it requests a presigned link,
        /// passing the account ID and token read from DataManager at call time plus 1 and "". The
        /// link callbacks lead to UploadFile or HandleFailResult.
        /// </summary>
        private void DoUpload()
        {
            UploadTask? task = null;
            lock (obj)
            {
                if (uploadTasks.Count > 0)
                {
                    task = uploadTasks.Dequeue();
                }
                else
                {
                    isBusy = false;
                    currentTask = null;
                    return;
                }
            }

            AccountManager.GetInstance().GetAnonymousPresignedLink((data) =>
            {
                JsonObject jsonObject = data as JsonObject;
                try
                {
                    // The result code is read as text and parsed. A missing or non-numeric code
                    // throws here, and the catch below treats that as a failure.
                    int code = int.Parse(jsonObject[ServerConstant.RESULT_CODE].ToString());
                    // Code 1 is the only value that goes on to the upload. Any other code is
                    // logged and treated as a failure.
                    if (code == 1)
                    {
                        JsonArray uploadObjects = CommonUtil.GetJArrayFromJson(jsonObject, ServerConstant.UPLOAD_OBJECTS);
                        if (uploadObjects.Count > 0)
                        {
                            // Only the first entry of the array is used by UploadFile.
                            UploadFile(task!, uploadObjects);
                        }
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(UploadUtil), "Upload-->" + code.ToString());
                        // A null FileManager makes HandleFailResult take its retry path, never the
                        // cancel path.
                        HandleFailResult(null, task!);
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadUtil--->" + exception.Message);
                    HandleFailResult(null, task!);
                }

            }, (exception) =>
            {
                // Transport-level error from the link request. It is handled the same way as a bad
                // result code.
                LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadUtil--->" + exception.Message);
                HandleFailResult(null , task!);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(DB.SettingKeys.Token), 1, "");
        }

        /// <summary>
        /// Sends the task's file as a form post to the presigned URL from ServerConstant. The form
        /// fields come from the FIELDS object of the first upload entry, and the file name is taken
        /// from the local path. The callbacks route to HandleUploadResult, HandleFailResult or
        /// HandleProgress.
        /// </summary>
        private void UploadFile(UploadTask task, JsonArray jArray)
        {
            var jsonObject = jArray[0] as JsonObject;
            string url = ServerConstant.GetPresignedUrl();
            JsonObject fields =
                    CommonUtil.GetJsonObjectFromJson(jsonObject, ServerConstant.FIELDS);
            string filePath = task.FilePath;
            string fileName = System.IO.Path.GetFileName(filePath);
            // The manager and the task are recorded before the transfer starts, so a Cancel that
            // arrives during the upload can reach this transfer.
            FileManager fManager = new FileManager();
            currentFileManager = fManager;
            currentTask = task;
            fManager.UploadFileByPresignedLink(url, fields, filePath, fileName,
                    (result) =>
                    {
                        try
                        {
                            // The object key comes from the form fields sent with the file. If the
                            // key is missing, ToString on null throws, and the catch sends the
                            // task to HandleFailResult instead.
                            string key = fields[ServerConstant.KEY].ToString();
                            HandleUploadResult(task,key);
                        }
                        catch (Exception exception)
                        {
                            // An exception thrown inside HandleUploadResult also lands here, for
                            // example when the message Msg is not a JSON object.
                            LogUtil.GetInstance().Debug(typeof(UploadUtil), exception.StackTrace);
                            HandleFailResult(fManager, task);
                        }

                        // Clears currentTask only if a newer upload has not already replaced it.
                        if (currentTask == task)
                        {
                            currentTask = null;
                        }
                    }, (reuslt) =>
                    {
                        // The manager is passed along so HandleFailResult can see whether Cancel
                        // stopped the transfer.
                        HandleFailResult(fManager, task);
                        if (currentTask == task)
                        {
                            currentTask = null;
                        }
                    }, (sender, progress) =>
                    {
                        HandleProgress(progress, task);
                    });

        }


        /// <summary>
        /// Writes upload progress onto BaseMessage-derived messages. Image and File uploads show
        /// the raw percentage. Video uploads are mapped into the upper half of the bar, and
        /// thumbnails and GIFs are not shown.
        /// </summary>
        private void HandleProgress(int progress, UploadTask task)
        {
            // Returns early when the current time is within 1000 ms after lastProgressTime.
            if (lastProgressTime + 1000 > TimeUtil.GetCurrentMilliseconds())
            {
                return;
            }

            if (task.Message is BaseMessage)
            {
                BaseMessage baseMessage = task.Message as BaseMessage;
                if (task.FileType == FileType.Image || task.FileType == FileType.File)
                {
                    baseMessage.Progress = progress;
                }
                else if (task.FileType == FileType.Video)
                {
                    // Integer division maps 0–100 onto 50–100. For example, progress 41 becomes 50
                    // + 20 = 70, and 100 becomes 100.
                    baseMessage.Progress = 50 + progress / 2;
                }
            }
        }

        /// <summary>
        /// Has two paths. After a user cancel it marks the message as failed and moves on. After
        /// any other failure it waits about a second, then re-queues the task if the message is
        /// under five minutes old and marks it failed otherwise. Both paths end in DoUpload, so the
        /// queue keeps draining.
        /// </summary>
        private void HandleFailResult(FileManager? fManager, UploadTask task)
        {
                // The cancel path runs only when a FileManager exists and its Cancel flag was set
                // by Cancel. A null manager, from a failed link request, always takes the retry
                // path.
                if (fManager != null && fManager.Cancel)
                {
                    if (task.Message is Message)
                    {
                        Message message = task.Message as Message;
                        // Adding the message to the warn list and calling NotifyShowWarning show
                        // it as failed. The DB update keeps the 404 status after a restart.
                        DataManager.GetInstance().GetShowWarnList().Add(message);
                        message.Status = 404;
                        message.Progress = 0;
                        message.NotifyShowWarning();
                        DBManager.GetInstance().UpdateMessageStatusById(message.ID, 404);
                    }
                    else if (task.Message is GroupMessage)
                    {
                        GroupMessage message = task.Message as GroupMessage;
                        DataManager.GetInstance().GetShowWarnList().Add(message);
                        message.Status = 404;
                        message.Progress = 0;
                        message.NotifyShowWarning();
                        DBManager.GetInstance().UpdateGroupMessageStatusById(message.ID, 404);
                    }
                    else if (task.Message is AlbumMediaData)
                    {
                        // Album media gets its status, progress and DB row updated, but no warning
                        // list entry or notification.
                        AlbumMediaData message = task.Message as AlbumMediaData;
                        message.Status = 404;
                        message.Progress = 0;
                        DBManager.GetInstance().UpdateAlbumMediaStatusById(message.ID, 404);
                    }
                    // DoUpload runs on a new pool thread, so the callback thread is not held while
                    // the next link request starts.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        DoUpload();
                    });
                    return;
                }

                // The retry path runs on a pool thread so that the one-second wait does not block
                // the FileManager callback.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        // Joining the current thread can never finish, so Join simply returns
                        // after its 1000 ms timeout. This works as a one-second pause.
                        Thread.CurrentThread.Join(1000);
                        if (task.Message is Message)
                        {
                            Message message = task.Message as Message;
                            // 5 * 60 * 1000 = 300000 ms, measured from the message's TrTime. For
                            // example, a message with a TrTime 120000 ms ago is re-queued at the
                            // back of the queue. One with a TrTime 400000 ms ago is marked 404
                            // instead.
                            if (TimeUtil.GetCurrentMilliseconds() - message.TrTime < 5 * 60 * 1000)
                            {
                                uploadTasks.Enqueue(task);
                            }
                            else
                            {
                                DataManager.GetInstance().GetShowWarnList().Add(message);
                                message.Status = 404;
                                message.Progress = 0;
                                message.NotifyShowWarning();
                                DBManager.GetInstance().UpdateMessageStatusById(message.ID, 404);
                            }
                        }
                        else if (task.Message is GroupMessage)
                        {
                            GroupMessage message = task.Message as GroupMessage;
                            if (TimeUtil.GetCurrentMilliseconds() - message.TrTime < 5 * 60 * 1000)
                            {
                                uploadTasks.Enqueue(task);
                            }
                            else
                            {
                                DataManager.GetInstance().GetShowWarnList().Add(message);
                                message.Status = 404;
                                message.Progress = 0;
                                message.NotifyShowWarning();
                                DBManager.GetInstance().UpdateGroupMessageStatusById(message.ID, 404);
                            }
                        }
                        else if (task.Message is AlbumMediaData)
                        {
                            AlbumMediaData message = task.Message as AlbumMediaData;
                            if (TimeUtil.GetCurrentMilliseconds() - message.TrTime < 5 * 60 * 1000)
                            {
                                uploadTasks.Enqueue(task);
                            }
                            else
                            {
                                // Old album media gets only its status and DB row updated. Its
                                // progress is not reset and no warning is shown.
                                message.Status = 404;
                                DBManager.GetInstance().UpdateAlbumMediaStatusById(message.ID, 404);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                    }
                    // Called directly on this thread. It takes the next task, which may be the
                    // task just re-queued once it reaches the front.
                    DoUpload();
                });
            }

        /// <summary>
        /// Runs under uploadLock. It strips the bucket URL prefix from the key, appends COMPLETE
        /// and stores the result in the JSON field for the task's file type, then saves the row.
        /// Because the send check runs after every part, whichever of a message's uploads finishes
        /// last triggers the send. Files are sent at once. Every path deletes the local file and
        /// schedules DoUpload.
        /// </summary>
        private void HandleUploadResult(UploadTask task, string key)
        {
            lock (uploadLock)
            {
                // An empty key skips the JSON update and the send. The local file is still deleted
                // and the queue still moves on.
                if (key.Length > 0)
                {
                    string json = string.Empty;
                    // For example, a key that does not start with S3_BUCKET_URL is kept whole,
                    // with COMPLETE appended.
                    json = key.Replace(ServerConstant.S3_BUCKET_URL, "") + ServerConstant.COMPLETE;
                    if (task.Message is Message)
                    {
                        Message chatMessage = task.Message as Message;
                        // Msg must parse to a JSON object. Otherwise the exception leaves this
                        // method and UploadFile's catch sends the task to HandleFailResult.
                        JsonObject message = JsonNode.Parse(chatMessage.Msg) as JsonObject;
                        if (task.FileType == FileType.ImageThumb)
                        {
                            message[BaseMessage.THUMB] = json;
                            chatMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(chatMessage.ID, chatMessage.Msg);
                            // An image is sent only when its thumbnail and image keys are both
                            // present and CheckGifKey passes. Until then, the saved row holds the
                            // partial keys.
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendMessage("", task.Room!.ChatRoom.Contact, MqttMessage.MessageType.IMAGE, chatMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.VideoThumb)
                        {
                            message[BaseMessage.THUMB] = json;
                            chatMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(chatMessage.ID, chatMessage.Msg);
                            // A video needs both the thumbnail key and the video key, so the first
                            // of the two uploads to finish only saves its key.
                            if (CheckThumbKey(message) && CheckVideoKey(message))
                            {
                                SendMessageManager.SendMessage("", task.Room!.ChatRoom.Contact, MqttMessage.MessageType.VIDEO, chatMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.Image)
                        {
                            message[BaseMessage.IMAGE] = json;
                            chatMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(chatMessage.ID, chatMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendMessage("", task.Room!.ChatRoom.Contact, MqttMessage.MessageType.IMAGE, chatMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.GifImage)
                        {
                            message[BaseMessage.GIF] = json;
                            chatMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(chatMessage.ID, chatMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendMessage("", task.Room!.ChatRoom.Contact, MqttMessage.MessageType.IMAGE, chatMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.Video)
                        {
                            message[BaseMessage.VIDEO] = json;
                            chatMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(chatMessage.ID, chatMessage.Msg);
                            if (CheckThumbKey(message) && CheckVideoKey(message))
                            {
                                SendMessageManager.SendMessage("", task.Room!.ChatRoom.Contact, MqttMessage.MessageType.VIDEO, chatMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.File)
                        {
                            message[BaseMessage.FILE] = json;
                            chatMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateMessageById(chatMessage.ID, chatMessage.Msg);
                            // A file message has only one upload, so it is announced through the
                            // change event and sent without a key check.
                            MqttEvent.GetInstance().DispatchMessageChange(task.Room!.ChatRoom.Contact.AccountName, chatMessage);
                            SendMessageManager.SendMessage("", task.Room.ChatRoom.Contact, MqttMessage.MessageType.FILE, chatMessage.ID, "");
                            // The local copy is deleted right after sending. CommonUtil.DeleteFile
                            // below then runs on the same path again.
                            System.IO.File.Delete(task.FilePath);
                        }
                    }
                    else if (task.Message is GroupMessage)
                    {
                        // Same sequence as chat messages, but it updates the group message row and
                        // sends to Room.GroupInfo.
                        GroupMessage groupMessage = task.Message as GroupMessage;
                        JsonObject message = JsonNode.Parse(groupMessage.Msg) as JsonObject;
                        if (task.FileType == FileType.ImageThumb)
                        {
                            message[BaseMessage.THUMB] = json;
                            groupMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(groupMessage.ID, groupMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendGroupMessage("", task.Room!.GroupInfo, MqttMessage.MessageType.IMAGE, groupMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.VideoThumb)
                        {
                            message[BaseMessage.THUMB] = json;
                            groupMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(groupMessage.ID, groupMessage.Msg);
                            if (CheckThumbKey(message) && CheckVideoKey(message))
                            {
                                SendMessageManager.SendGroupMessage("", task.Room!.GroupInfo, MqttMessage.MessageType.VIDEO, groupMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.Image)
                        {
                            message[BaseMessage.IMAGE] = json;
                            groupMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(groupMessage.ID, groupMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendGroupMessage("", task.Room!.GroupInfo, MqttMessage.MessageType.IMAGE, groupMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.GifImage)
                        {
                            message[BaseMessage.GIF] = json;
                            groupMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(groupMessage.ID, groupMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendGroupMessage("", task.Room!.GroupInfo, MqttMessage.MessageType.IMAGE, groupMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.Video)
                        {
                            message[BaseMessage.VIDEO] = json;
                            groupMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(groupMessage.ID, groupMessage.Msg);
                            if (CheckThumbKey(message) && CheckVideoKey(message))
                            {
                                SendMessageManager.SendGroupMessage("", task.Room!.GroupInfo, MqttMessage.MessageType.VIDEO, groupMessage.ID, "");
                            }
                        }
                        else if (task.FileType == FileType.File)
                        {
                            message[BaseMessage.FILE] = json;
                            groupMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateGroupMessageById(groupMessage.ID, groupMessage.Msg);
                            MqttEvent.GetInstance().DispatchGroupMessageChange(task.Room!.GroupInfo.ID, groupMessage, false);
                            SendMessageManager.SendGroupMessage("", task.Room.GroupInfo, MqttMessage.MessageType.FILE, groupMessage.ID, "");
                            System.IO.File.Delete(task.FilePath);
                        }
                    }
                    else if (task.Message is BroadcastMessage)
                    {
                        // Same sequence for broadcasts. The target comes from TagData instead of
                        // Room.
                        BroadcastMessage broadcastMessage = task.Message as BroadcastMessage;
                        JsonObject message = JsonNode.Parse(broadcastMessage.Msg) as JsonObject;
                        if (task.FileType == FileType.ImageThumb)
                        {
                            message[BaseMessage.THUMB] = json;
                            broadcastMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateBroadcastMessageById(broadcastMessage.ID, broadcastMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendBroadcastMessage(broadcastMessage.ID, task.TagData, MqttMessage.MessageType.IMAGE);
                            }
                        }
                        else if (task.FileType == FileType.VideoThumb)
                        {
                            message[BaseMessage.THUMB] = json;
                            broadcastMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateBroadcastMessageById(broadcastMessage.ID, broadcastMessage.Msg);
                            if (CheckThumbKey(message) && CheckVideoKey(message))
                            {
                                SendMessageManager.SendBroadcastMessage(broadcastMessage.ID, task.TagData, MqttMessage.MessageType.VIDEO);
                            }
                        }
                        else if (task.FileType == FileType.Image)
                        {
                            message[BaseMessage.IMAGE] = json;
                            broadcastMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateBroadcastMessageById(broadcastMessage.ID, broadcastMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendBroadcastMessage(broadcastMessage.ID, task.TagData, MqttMessage.MessageType.IMAGE);
                            }
                        }
                        else if (task.FileType == FileType.GifImage)
                        {
                            message[BaseMessage.GIF] = json;
                            broadcastMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateBroadcastMessageById(broadcastMessage.ID, broadcastMessage.Msg);
                            if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                            {
                                SendMessageManager.SendBroadcastMessage(broadcastMessage.ID, task.TagData, MqttMessage.MessageType.IMAGE);
                            }
                        }
                        else if (task.FileType == FileType.Video)
                        {
                            message[BaseMessage.VIDEO] = json;
                            broadcastMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateBroadcastMessageById(broadcastMessage.ID, broadcastMessage.Msg);
                            if (CheckThumbKey(message) && CheckVideoKey(message))
                            {
                                SendMessageManager.SendBroadcastMessage(broadcastMessage.ID, task.TagData, MqttMessage.MessageType.VIDEO);
                            }
                        }
                        else if (task.FileType == FileType.File)
                        {
                            message[BaseMessage.FILE] = json;
                            broadcastMessage.Msg = message.ToRelaxedJson();
                            DBManager.GetInstance().UpdateBroadcastMessageById(broadcastMessage.ID, broadcastMessage.Msg);
                            SendMessageManager.SendBroadcastMessage(broadcastMessage.ID, task.TagData, MqttMessage.MessageType.FILE);
                            System.IO.File.Delete(task.FilePath);
                        }
                    }
                    else if (task.Message is AlbumMediaData)
                    {
                        AlbumMediaData albumMediaData = task.Message as AlbumMediaData;
                        // Status 404 means Cancel or HandleFailResult has already given this item
                        // up, so its keys are neither saved nor sent.
                        if (albumMediaData.Status != 404)
                        {
                            JsonObject message = JsonNode.Parse(albumMediaData.Msg) as JsonObject;
                            if (task.FileType == FileType.ImageThumb)
                            {
                                message[BaseMessage.THUMB] = json;
                                albumMediaData.Msg = message.ToRelaxedJson();
                                DBManager.GetInstance().UpdateAlbumMediaById(albumMediaData.ID, albumMediaData.Msg);
                                if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                                {
                                    SendMessageManager.SendAlbumMessage(task.Room!, albumMediaData);
                                }
                            }
                            else if (task.FileType == FileType.Image)
                            {
                                message[BaseMessage.THUMB] = json;
                                albumMediaData.Msg = message.ToRelaxedJson();
                                DBManager.GetInstance().UpdateAlbumMediaById(albumMediaData.ID, albumMediaData.Msg);
                                if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                                {
                                    SendMessageManager.SendAlbumMessage(task.Room!, albumMediaData);
                                }
                            }
                            else if (task.FileType == FileType.GifImage)
                            {
                                message[BaseMessage.GIF] = json;
                                albumMediaData.Msg = message.ToRelaxedJson();
                                DBManager.GetInstance().UpdateAlbumMediaById(albumMediaData.ID, albumMediaData.Msg);
                                if (CheckThumbKey(message) && CheckImageKey(message) && CheckGifKey(message))
                                {
                                    SendMessageManager.SendAlbumMessage(task.Room!, albumMediaData);
                                }
                            }
                        }
                    }
                }

                // Deletes the uploaded local file for every message type, whether or not the key
                // was used.
                if (task != null)
                {
                    CommonUtil.DeleteFile(task.FilePath);
                }
                // The next upload starts on a new pool thread, so it does not have to wait for
                // uploadLock to be released here.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    DoUpload();
                });
            }
        }


        /// <summary>
        /// True when the thumbnail field exists and has non-empty text. The other Check*Key methods
        /// test their own fields the same way.
        /// </summary>
        private static bool CheckThumbKey(JsonObject jsonObject)
        {
            return jsonObject[BaseMessage.THUMB] != null
                    && jsonObject[BaseMessage.THUMB].ToString().Length > 0;
        }

        private static bool CheckImageKey(JsonObject jsonObject)
        {
            return jsonObject[BaseMessage.IMAGE] != null
                    && jsonObject[BaseMessage.IMAGE].ToString().Length > 0;
        }

        /// <summary>
        /// True when the GIF field is missing or empty, or when GROUP_EMOJI_ID is non-empty. For
        /// example, {gif:""} gives true, {gif:"k"} gives false, and {gif:"k", emoji id "e"} gives
        /// true.
        /// </summary>
        private static bool CheckGifKey(JsonObject jsonObject)
        {
            return !(jsonObject[BaseMessage.GIF] != null
                    && jsonObject[BaseMessage.GIF].ToString().Length != 0)
                    || (jsonObject[BaseMessage.GROUP_EMOJI_ID] != null
                    && jsonObject[BaseMessage.GROUP_EMOJI_ID].ToString().Length > 0);
        }

        private static bool CheckVideoKey(JsonObject jsonObject)
        {
            return jsonObject[BaseMessage.VIDEO] != null
                    && jsonObject[BaseMessage.VIDEO].ToString().Length > 0;
        }

        /// <summary>
        /// Used only by CheckFileMsg. The upload path sends files without checking this key.
        /// </summary>
        private static bool CheckFileKey(JsonObject jsonObject)
        {
            return jsonObject[BaseMessage.FILE] != null
                    && jsonObject[BaseMessage.FILE].ToString().Length > 0;
        }

        /// <summary>
        /// Reports whether a stored video message has both its video and thumbnail keys. Text that
        /// cannot be parsed, or that parses to a non-object (giving a null and then a caught
        /// exception), returns false.
        /// </summary>
        public static bool CheckVideoMsg(string msg)
        {
            bool result = false;
            try
            {
                JsonObject jsonObject = JsonNode.Parse(msg) as JsonObject;
                result = CheckVideoKey(jsonObject) && CheckThumbKey(jsonObject);
            }
            catch (Exception exception)
            {

            }
            return result;
        }

        /// <summary>
        /// Same test that HandleUploadResult uses before sending an image: thumbnail and image keys
        /// present, and the GIF rule met. Unparsable text gives false.
        /// </summary>
        public static bool CheckImageMsg(string msg)
        {
            bool result = false;
            try
            {
                JsonObject jsonObject = JsonNode.Parse(msg) as JsonObject;
                result = CheckThumbKey(jsonObject) && CheckImageKey(jsonObject) && CheckGifKey(jsonObject);
            }
            catch (Exception exception)
            {

            }
            return result;
        }

        /// <summary>
        /// Reports whether a stored file message has a non-empty file key. Parse errors give false.
        /// </summary>
        public static bool CheckFileMsg(string msg)
        {
            bool result = false;
            try
            {
                JsonObject jsonObject = JsonNode.Parse(msg) as JsonObject;
                result = CheckFileKey(jsonObject);
            }
            catch (Exception exception)
            {

            }
            return result;
        }

        /// <summary>
        /// One queued upload. Message is typed as object, and every step picks its behaviour from
        /// the runtime type. Room serves chat, group and album tasks, and TagData serves broadcast
        /// tasks.
        /// </summary>
        private class UploadTask
        {
            public object Message { get; set; }
            public string FilePath { get; set; }
            public FileType FileType { get; set; }
            public string Receiver { get; set; }
            public CompoundChatRoom? Room { get; set; }
            public TagData? TagData { get; set; }
        }
    }
}
