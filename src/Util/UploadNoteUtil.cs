/*
 * Queues note posts for upload in the background and runs them one at a time. For each post, every
 * pending file goes to a presigned link first, and then a create-note or add-files request is
 * sent. When a step succeeds, the code removes the post's unfinished record from the database and
 * the room map, and deletes its local files. Add starts the worker chain when isBusy is clear.
 * DoUpload dequeues a task under the lock and hands it to DoUploadTask. Each finish or final
 * failure calls DoUpload again, so the chain runs until the queue is empty. A failure retries the
 * same step after about one second until FAIL_ERROR_COUNT is passed, and then the post gets status
 * 404 in the database and on the PostData object. The public DoCreateNote(PostData) sends the
 * create request directly, without the queue or retries.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Data;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

#nullable enable

namespace LorraRex.Util
{
    /// <summary>
    /// Singleton reached through GetInstance; the queue, the current-task fields and the room map
    /// are shared by every caller and every background task it starts.
    /// </summary>
    class UploadNoteUtil
    {
        /// <summary>
        /// ErrorCount is incremented before the check and must exceed this value. Failures 1 to 20
        /// retry, and the 21st failure marks the post as failed.
        /// </summary>
        private const int FAIL_ERROR_COUNT = 20;

        /// <summary>
        /// ErrorCount belongs to the whole post, so failures on different files of one post add up
        /// toward the same limit.
        /// </summary>
        class UploadNoteTask
        {
            public PostData postData { get; set; }
            public int ErrorCount{ get; set; }
            /// <summary>
            /// Set by Cancel and read only when DoUploadTask is entered, so a step already under
            /// way still runs to its end.
            /// </summary>
            public bool IsCanceled { get; set; } = false;
        }

        /// <summary>
        /// Guarded by obj in Cancel, Add, KillMe and DoUpload; Cancel replaces the whole queue
        /// object.
        /// </summary>
        private Queue<UploadNoteTask> uploadTasks = new Queue<UploadNoteTask>();
        /// <summary>
        /// True while a worker chain exists; only DoUpload clears it, when it finds the queue
        /// empty.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Task the chain is working on, kept so Cancel can flag it after it has left the queue;
        /// set to null before the chain moves on.
        /// </summary>
        private UploadNoteTask currentTask = null;
        /// <summary>
        /// FileManager of the most recent file upload, kept so Cancel can stop a transfer in
        /// progress.
        /// </summary>
        private FileManager? currentFileManager;
        /// <summary>
        /// Room id mapped to posts not yet finished, including status-404 posts that Add does not
        /// queue; AddToUnfinishedMap keeps one entry per LocalNoteId in each room's list.
        /// </summary>
        private Dictionary<string, List<PostData>> UnfinishedPostMap = new Dictionary<string, List<PostData>>();

        private static long lastProgressTime = 0;
        private static object obj = new object();
        /// <summary>
        /// Lazy creates the single instance on the first GetInstance call.
        /// </summary>
        private static readonly Lazy<UploadNoteUtil> instance = new Lazy<UploadNoteUtil>(() => new UploadNoteUtil());

        public static UploadNoteUtil GetInstance()
        {
            return instance.Value;
        }

        /// <summary>
        /// Matches by LocalNoteId, drops every queued task for that note, and flags the running one
        /// if it matches. It then deletes the unfinished record and the local files, whether or not
        /// any task matched.
        /// </summary>
        public void Cancel(PostData postData)
        {
            lock (obj)
            {
                List<UploadNoteTask> needRemoveTasks = new List<UploadNoteTask>();
                UploadNoteTask? task = null;

                foreach( var t in uploadTasks ) 
                {
                    if (t.postData.LocalNoteId == postData.LocalNoteId)
                    {
                        needRemoveTasks.Add(t);
                    }
                }

                // Rebuilds the queue from the kept tasks, so their order stays the same.
                uploadTasks = new Queue<UploadNoteTask>(uploadTasks.Where(x => !needRemoveTasks.Contains(x)));

                if ( currentTask != null && currentTask.postData.LocalNoteId == postData.LocalNoteId)
                {
                    currentTask.IsCanceled = true;
                    if ( currentFileManager != null)
                    {
                        // Stops the current transfer; later steps for the flagged task are skipped
                        // at the next DoUploadTask entry.
                        currentFileManager.Cancel = true;
                    }
                }
            }

            DeleteUnfinishedNote(postData);
        }

        /// <summary>
        /// Queues a post unless a queued task already has its LocalNoteId. The running task has
        /// been dequeued, so it does not count as a duplicate here.
        /// </summary>
        public void Add(PostData postData)
        {
            lock (obj)
            {
                bool shouldAdd = true;
                foreach (var task in uploadTasks)
                {
                    if (task.postData.LocalNoteId == postData.LocalNoteId)
                    {
                        shouldAdd = false;
                        break;
                    }
                }
                if (shouldAdd)
                {
                    // A post with status 404 is recorded in the unfinished map but not queued.
                    if (postData.Status != 404)
                        uploadTasks.Enqueue(new UploadNoteTask() { postData = postData, ErrorCount = 0 });
                    AddToUnfinishedMap(postData);
                }
            }

            // A running chain picks up new tasks by itself, because DoUpload reads the queue again
            // after each task; a new chain starts only when none is marked busy.
            if (!isBusy)
            {
                isBusy = true;
                // Fire and forget but don't await it to prevent blocking the main thread if there are many items to process.
                _ = Task.Run(() =>
                {
                    DoUpload();
                });
            }
        }

        /// <summary>
        /// Adds the post to its room's list, creating the list on first use. An older entry with
        /// the same LocalNoteId is replaced, and the new one goes at the end.
        /// </summary>
        void AddToUnfinishedMap(PostData postData)
        {
            try
            {
                if (!UnfinishedPostMap.ContainsKey(postData.RoomId))
                {
                    UnfinishedPostMap.Add(postData.RoomId, new List<PostData>());
                }
                List<PostData> postDataList = UnfinishedPostMap[postData.RoomId];
                // Walks backwards so RemoveAt does not shift entries that are still to be checked.
                for (int i = postDataList.Count - 1; i >= 0; i--)
                {
                    if (postDataList[i].LocalNoteId == postData.LocalNoteId)
                    {
                        postDataList.RemoveAt(i);
                    }
                }
                postDataList.Add(postData);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// List.Remove drops only the first element that PostData's Equals treats as equal to
        /// postData; an unknown room is ignored.
        /// </summary>
        void RemoveFromUnfinishedMap(PostData postData)
        {
            try
            {
                if (UnfinishedPostMap.ContainsKey(postData.RoomId))
                {
                    List<PostData> postDataList = UnfinishedPostMap[postData.RoomId];
                    postDataList.Remove(postData);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the stored list itself, so the caller sees later additions and removals. An
        /// unknown room gets a fresh empty list, which is not stored.
        /// </summary>
        public List<PostData> GetUnfinishedPostsByRoomId(string roomId)
        {
            if (UnfinishedPostMap.ContainsKey(roomId))
                return UnfinishedPostMap[roomId];
            else return new List<PostData>();
        }

        /// <summary>
        /// Empties the queue and the room map under the lock; a task already dequeued is not
        /// flagged and keeps going.
        /// </summary>
        public void KillMe()
        {
            lock (obj)
            {
                uploadTasks.Clear();
                UnfinishedPostMap.Clear();
            }
            GC.Collect();
        }

        /// <summary>
        /// Takes at most one task per call. An empty queue ends the chain by clearing isBusy, and
        /// the next Add then starts a new chain.
        /// </summary>
        void DoUpload()
        {
            UploadNoteTask? task = null;
            lock (obj)
            {
                if (uploadTasks.Count > 0)
                {
                    task = uploadTasks.Dequeue();
                }
            }

            if (task != null)
            {
                currentTask = task;
                DoUploadTask(task);
            }
            else
                isBusy = false;
        }

        /// <summary>
        /// Picks the next step for a task. A cancelled task is dropped and the chain moves on. If a
        /// file is still pending it is uploaded, and the success handler comes back here, so this
        /// method runs once per upload. With no files left, any file in error fails the post;
        /// otherwise the final request matching the post's Action is sent.
        /// </summary>
        void DoUploadTask(UploadNoteTask task)
        {
            if (task.IsCanceled)
            {
                currentTask = null;
                _ = Task.Run(() =>
                {
                    DoUpload();
                });
            }
            else
            {
                PostFileData? postFileData = task.postData.GetNextUploadFile();
                if (postFileData == null)
                {
                    if (task.postData.HasErrorFile())
                    {
                        SetFailed(task);
                    }
                    else
                    {
                        if (task.postData.Action == PostData.ACTION_NEW_NOTE)
                        {
                            DoCreateNote(task);
                        }
                        else if (task.postData.Action == PostData.ACTION_ADD_NOTE_FILE)
                        {
                            DoAddNoteFiles(task);
                        }
                        else
                        {
                            // Any other Action sends no server request: the post is finished
                            // locally and a create-post event goes out with false and an empty
                            // string.
                            RemoveFromUnfinishedMap(task.postData);
                            DBManager.GetInstance().DeleteUnfinishedPost(task.postData.LocalNoteId);
                            MqttEvent.GetInstance().DispatchCreateNewPost(task.postData.RoomId, false, "");
                            currentTask = null;
                            _ = Task.Run(() =>
                            {
                                // DoUpload runs first in the same task, so the next post starts
                                // before this post's local files are deleted.
                                DoUpload();
                                CheckDeleteFiles(task.postData);
                            });
                        }
                    }
                }
                else
                {
                    DoUploadNoteFile(task, postFileData);
                }
            }
        }

        /// <summary>
        /// Asks the account API for a presigned upload link, passing 1 and an empty string. Error
        /// code 1 counts as success, and only the first element of the data array is used.
        /// </summary>
        void DoUploadNoteFile(UploadNoteTask task, PostFileData postFileData)
        {
            AccountManager.GetInstance().GetNotePresignedLink(delegate (Object data)
            {
                JsonObject? jObj = data as JsonObject;
                try
                {
                    // A response that is not a JsonObject, or has no error code, throws here; the
                    // catch below treats it as a failed attempt.
                    int errCode = int.Parse(jObj[Data.DataConstant.ERROR_CODE].ToString());

                    if (errCode == 1)
                    {
                        JsonArray jArray = CommonUtil.GetJArrayFromJson(jObj, Data.DataConstant.JSON_DATA);
                        if (jArray.Count > 0)
                        {
                            UploaNoteFile(task, postFileData, jArray);
                        }
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoUploadTask Fail: " + errCode.ToString());
                        HandleFailResult(null, task, postFileData);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoUploadTask Fail: " + e.Message);
                    HandleFailResult(null, task, postFileData);
                }

            },
            delegate (Exception ee)
            {
                LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoUploadTask Fail: " + ee.Message);
                HandleFailResult(null, task, postFileData);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            1,
            ""
            );
        }

        /// <summary>
        /// Sends the uploaded file entries for the post's existing NoteId. On code 1 the post is
        /// finished, an edit event is sent for that note, and the chain moves on; anything else
        /// goes through the retry path.
        /// </summary>
        void DoAddNoteFiles(UploadNoteTask task)
        {
            JsonArray noteFilesJArray = GetNoteFilesJArray(task.postData, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetAccount());

            AccountManager.GetInstance().AddNoteFiles(delegate (Object data)
            {
                JsonObject? jObj = data as JsonObject;
                try
                {
                    int errCode = int.Parse(jObj[Data.DataConstant.ERROR_CODE].ToString());

                    if (errCode == 1)
                    {
                        RemoveFromUnfinishedMap(task.postData);
                        DBManager.GetInstance().DeleteUnfinishedPost(task.postData.LocalNoteId);
                        MqttEvent.GetInstance().DispatchEditPost(task.postData.RoomId, task.postData.NoteId);
                        currentTask = null;
                        _ = Task.Run(() =>
                        {
                            DoUpload();
                            CheckDeleteFiles(task.postData);
                        });
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoAddNoteFiles Fail: " + errCode.ToString());
                        HandleFailResult(null, task, null);
                    }
                }
                catch (Exception e)
                {
                    HandleFailResult(null, task, null);
                }
            },
            delegate (Exception ee)
            {
                LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoAddNoteFiles Fail: " + ee.Message);
                HandleFailResult(null, task, null);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            task.postData.NoteId,
            noteFilesJArray
            );
        }

        /// <summary>
        /// Creates the note in the post's room from its type, its payload as relaxed JSON, its
        /// expire time and the uploaded file entries. The outcome is handled as in DoAddNoteFiles,
        /// with a create-post event.
        /// </summary>
        void DoCreateNote(UploadNoteTask task)
        {
            JsonArray noteFilesJArray = GetNoteFilesJArray(task.postData, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetAccount());
            
            AccountManager.GetInstance().CreateNote(delegate (Object data)
            {
                JsonObject? jObj = data as JsonObject;
                try
                {
                    int errCode = int.Parse(jObj[Data.DataConstant.ERROR_CODE].ToString());

                    if (errCode == 1)
                    {
                        RemoveFromUnfinishedMap(task.postData);
                        DBManager.GetInstance().DeleteUnfinishedPost(task.postData.LocalNoteId);
                        MqttEvent.GetInstance().DispatchCreateNewPost(task.postData.RoomId, false, "");
                        currentTask = null;
                        _ = Task.Run(() =>
                        {
                            DoUpload();
                            CheckDeleteFiles(task.postData);
                        });
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoCreateNote Fail: " + errCode.ToString());
                        HandleFailResult(null, task, null);
                    }
                }
                catch (Exception e)
                {
                    HandleFailResult(null, task, null);
                }
            },
            delegate (Exception ee)
            {
                LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoCreateNote Fail: " + ee.Message);
                HandleFailResult(null, task, null);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            task.postData.Type,
            task.postData.RoomId,
            task.postData.Payload.ToRelaxedJson(),
            task.postData.ExpireTime,
            noteFilesJArray
            );
        }

        /// <summary>
        /// Sends the same create request outside the queue. It never touches currentTask or the
        /// chain, and it has no retry: any error code other than 1, exception or request error sets
        /// status 404 at once.
        /// </summary>
        public void DoCreateNote(PostData postData)
        {
            JsonArray noteFilesJArray = GetNoteFilesJArray(postData, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetAccount());

            AccountManager.GetInstance().CreateNote(delegate (Object data)
            {
                JsonObject? jObj = data as JsonObject;
                try
                {
                    int errCode = int.Parse(jObj[Data.DataConstant.ERROR_CODE].ToString());

                    if (errCode == 1)
                    {
                        RemoveFromUnfinishedMap(postData);
                        DBManager.GetInstance().DeleteUnfinishedPost(postData.LocalNoteId);
                        MqttEvent.GetInstance().DispatchCreateNewPost(postData.RoomId, false, "");
                        _ = Task.Run(() =>
                        {
                            CheckDeleteFiles(postData);
                        });
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoCreateNote Fail: " + errCode.ToString());
                        DBManager.GetInstance().UpdateNoteStatus(postData.LocalNoteId, 404);
                        // Status is assigned through DispatcherUtil.BeginInvoke, like the other
                        // PostData changes in this class, rather than directly from the callback
                        // thread.
                        DispatcherUtil.BeginInvoke(delegate
                        {
                            postData.Status = 404;
                        });
                    }
                }
                catch (Exception e)
                {
                    DBManager.GetInstance().UpdateNoteStatus(postData.LocalNoteId, 404);
                    DispatcherUtil.BeginInvoke(delegate
                    {
                        postData.Status = 404;
                    });
                }
            },
            delegate (Exception ee)
            {
                LogUtil.GetInstance().Debug(typeof(UploadUtil), "UploadNoteFile DoCreateNote Fail: " + ee.Message);
                DBManager.GetInstance().UpdateNoteStatus(postData.LocalNoteId, 404);
                DispatcherUtil.BeginInvoke(delegate
                {
                    postData.Status = 404;
                });
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
                postData.Type,
                postData.RoomId,
            postData.Payload.ToRelaxedJson(),
            postData.ExpireTime,
            noteFilesJArray
            );
        }

        /// <summary>
        /// Removes the post from the room map and the database at once; its local files are deleted
        /// later on a background task.
        /// </summary>
        public void DeleteUnfinishedNote(PostData postData)
        {
            RemoveFromUnfinishedMap(postData);
            DBManager.GetInstance().DeleteUnfinishedPost(postData.LocalNoteId);
            _ = Task.Run(() =>
            {
                CheckDeleteFiles(postData);
            });
        }

        /// <summary>
        /// Deletes the preview's original image, every file and each non-empty thumbnail path. Each
        /// file has its own catch, so one failure does not stop the rest; if the main file fails,
        /// that entry's thumbnail is skipped.
        /// </summary>
        void CheckDeleteFiles(PostData postData)
        {
            try
            {
                if (postData.PreviewFile != null)
                {
                    try
                    {
                        File.Delete(postData.PreviewFile.OriImgPath);
                    } catch (Exception) { }
                }

                foreach (var fileData in postData.Files)
                {
                    try
                    {
                        File.Delete(fileData.FilePath);
                        if (fileData.ThumbPath.Length > 0)
                        {
                            File.Delete(fileData.ThumbPath);
                        }
                    } catch(Exception) { }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Builds one JSON entry for each file whose UploadStatus() returns 1. The entry holds the
        /// file's object id, a thumbnail id if it has one, the creator id and name, the
        /// Base64-encoded file name, the width, height and size, and the post's CreateTime. If an
        /// exception occurs, the entries built so far are returned.
        /// </summary>
        public JsonArray GetNoteFilesJArray(PostData postData, long creatorId, string creatorName)
        {
            JsonArray jArray = new JsonArray();
            try
            {
                foreach (var fileData in postData.Files)
                {
                    if (fileData.UploadStatus() == 1)
                    {
                        JsonObject jo = new JsonObject();
                        jo[Data.DataConstant.JSON_KEY_FILE_OBJ_ID] = fileData.ObjectId;
                        if (fileData.ThumbObjId.Length > 0)
                        {
                            jo.Add(Data.DataConstant.JSON_KEY_THUMB_OBJ_ID, fileData.ThumbObjId);
                        }
                        jo.Add(Data.DataConstant.JSON_KEY_CREATOR_ID, creatorId);
                        jo.Add(Data.DataConstant.JSON_KEY_CREATOR_NAME, creatorName);
                        jo.Add(Data.DataConstant.JSON_KEY_FILE_NAME, SecureUtil.EncodeBase64(fileData.FileName));
                        jo.Add(Data.DataConstant.JSON_KEY_FILE_WIDTH, fileData.Width);
                        jo.Add(Data.DataConstant.JSON_KEY_FILE_HEIGHT, fileData.Height);
                        jo.Add(Data.DataConstant.JSON_KEY_FILE_SIZE, fileData.Size);
                        jo.Add(Data.DataConstant.JSON_KEY_CREATED_TIME, postData.CreateTime);
                        jArray.Add(jo);
                    }
                }
            } catch (Exception) { }

            return jArray;
        }

        /// <summary>
        /// A local file that no longer exists counts as a failed attempt, so it is retried after
        /// the delay until the error limit is passed.
        /// </summary>
        void UploaNoteFile(UploadNoteTask task, PostFileData postFileData, JsonArray jArray)
        {
            string path = postFileData.GetUploadFilePath();
            if (!File.Exists(path))
            {
                HandleFailResult(null, task, postFileData);
            }
            else
            {
                JsonObject? jObj = jArray[0] as JsonObject;
                string url = CommonUtil.GetStringFromJson(jObj, Data.DataConstant.JSON_KEY_URL, "");
                JsonObject fields = CommonUtil.GetJsonObjectFromJson(jObj, Data.DataConstant.JSON_KEY_FIELDS);

                string fileName = Path.GetFileName(path);
                FileManager fManager = new FileManager();
                // Replaced on every upload, so Cancel stops only the latest transfer.
                currentFileManager = fManager;
                fManager.UploadFileByPresignedLink(url, fields, path, fileName,
                    delegate (Object result)
                    {
                        try
                        {
                            string key = fields[Data.DataConstant.JSON_KEY_KEY].ToString();
                            // Removes a leading creator-id folder from the storage key. With
                            // CreatorId 42, a key of "42/abc.jpg" becomes "abc.jpg", and a key
                            // without that prefix is kept as it is.
                            string xAmzSec = postFileData.CreatorId.ToString() + "/";
                            if (key.StartsWith(xAmzSec))
                            {
                                key = key.Substring(xAmzSec.Length);
                            }
                            HandleUploadResult(task, postFileData, key);
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(UploadUtil), e.StackTrace);
                            HandleFailResult(fManager, task, postFileData);
                        }
                    },
                    delegate (Object result)
                    {
                        HandleFailResult(fManager, task, postFileData);
                    },
                    delegate (object sender, int progress)
                    {
                        HandleProgress(progress, task, postFileData);
                    }
                );
            }
        }

        void HandleProgress(int progress, UploadNoteTask task, PostFileData postFileData)
        {
        }

        /// <summary>
        /// Counts one failure, then continues on a background task so the calling callback is not
        /// blocked. That task either fails the post or runs DoUploadTask again, which repeats
        /// whichever step is next: the same file or the final request.
        /// </summary>
        void HandleFailResult(FileManager? fManager, UploadNoteTask task, PostFileData? postFileData)
        {
            bool isFailed = false;
            task.ErrorCount++;
            if (task.ErrorCount > FAIL_ERROR_COUNT)
            {
                isFailed = true;
            }
            _ = Task.Run(() =>
            {
                try
                {
                    // A thread joining itself can never finish, so Join(1000) just waits out its
                    // one-second timeout before the retry.
                    Thread.CurrentThread.Join(1000);
                }
                catch (Exception e) { }
                
                if (isFailed)
                {
                    SetFailed(task);
                }
                else
                {
                    DoUploadTask(task);
                }
            });
        }

        /// <summary>
        /// Moves the chain on first, calling DoUpload on this thread, and writes status 404 only
        /// after it returns. The next post's first request is therefore already sent when the
        /// failure is recorded.
        /// </summary>
        void SetFailed(UploadNoteTask task)
        {
            currentTask = null;
            
            DoUpload();

            DBManager.GetInstance().UpdateNoteStatus(task.postData.LocalNoteId, 404);
            DispatcherUtil.BeginInvoke(delegate
            {
                task.postData.Status = 404;
            });
        }

        /// <summary>
        /// Shared by all instances, so upload results from overlapping callbacks are recorded one
        /// at a time.
        /// </summary>
        private static object uploadLock = new object();
        /// <summary>
        /// Stores the storage key in the first empty slot. If ObjectId is empty the key becomes the
        /// object id; otherwise, if there is a thumbnail without an id, it becomes the thumbnail
        /// id. For a file with a thumbnail, the first upload sets ObjectId and the second sets
        /// ThumbObjId. An empty key records nothing, but the task still goes on.
        /// </summary>
        void HandleUploadResult(UploadNoteTask task, PostFileData postFileData, string key)
        {
            lock (uploadLock)
            {
                if (key.Length > 0)
                {
                    if (postFileData.ObjectId.Length == 0)
                    {
                        DBManager.GetInstance().UpdateNoteFileObjectId(postFileData.ID, key);
                        postFileData.ObjectId = key;
                    }
                    else if (postFileData.ThumbPath.Length > 0 && postFileData.ThumbObjId.Length == 0)
                    {
                        DBManager.GetInstance().UpdateNoteFileThumbObjId(postFileData.ID, key);
                        postFileData.ThumbObjId = key;
                    }

                    DispatcherUtil.BeginInvoke(delegate
                    {
                        task.postData.SetUnfinishedText();
                    });
                }

                // The next step runs on a new task, not inside the upload's success callback.
                _ = Task.Run(() =>
                {
                    DoUploadTask(task);
                });
            }
        }
    }
}
