/*
 * Keeps a local store of safe box messages in step with a server-side backup, and pushes locally
 * saved messages up to it. A singleton KeepManager starts a background thread that either pulls
 * the command list after the last seen keep id or, when the local key or state is not ready, asks
 * the server for the backup key and, if needed, prompts for the password that unlocks it. Pulled
 * commands are applied to the database through DBManager and announced as SafeBoxAction messages
 * on WeakReferenceMessenger. Uploads run on a thread-pool loop that takes one unsynced message at
 * a time and waits on the shared isBusy flag, which the network callbacks clear. The flags
 * BackupOn, HasInit, HasShowDialog and needOpen decide which branch each step takes, and Reset
 * returns them to their start values.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Views;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorraRex.Messages
{
    /// <summary>
    /// Used as a singleton through GetInstance. Its state lives in instance fields that are touched
    /// by the UI thread, by thread-pool work items and by the keep thread.
    /// </summary>
    internal class KeepManager
    {
        /// <summary>
        /// Sync state read by GetKeepList. It is 1 when the stored safe box key matches the server
        /// KeepId, set either in GetKeepBackupKey or after a correct password. It is 2 when the
        /// server reports result 800 or sends no KeepId. It is 0 at start, after a key mismatch and
        /// after a wrong password. Only 1 lets GetKeepList fetch commands.
        /// </summary>
        public int BackupOn = 0;
        /// <summary>
        /// Set once a key reply or a password attempt has been handled; GetKeepList fetches only
        /// while it is true.
        /// </summary>
        public bool HasInit = false;
        /// <summary>
        /// Limits the password and turn-on-sync prompts. It is set when one is shown, and cleared
        /// after a correct password or before an upload that finds no key, so that the prompt can
        /// appear again.
        /// </summary>
        public bool HasShowDialog = false;
        /// <summary>
        /// Guards the check-and-start of keepThread in StartKeepHandler; Reset replaces it with a
        /// new object.
        /// </summary>
        private object lockObj = new object();
        /// <summary>
        /// Lazy creates the instance on the first GetInstance call, and its default mode makes that
        /// creation thread-safe.
        /// </summary>
        private static readonly Lazy<KeepManager> instance = new Lazy<KeepManager>(() => new KeepManager());
        /// <summary>
        /// Each StartKeepHandler call captures the token of this source. Reset cancels the source
        /// and swaps in a new one, so work items queued earlier no longer start a thread.
        /// </summary>
        private CancellationTokenSource _keepCts = new CancellationTokenSource();
        private Thread keepThread;
        /// <summary>
        /// True after StartKeepHandlerWithOpen. It makes GetKeepList go to the key request, and it
        /// makes the key reply open the safe box or the turn-on-sync prompt; after that it is
        /// cleared.
        /// </summary>
        private bool needOpen = false;
        /// <summary>
        /// Keeps CheckUploadSafeboxMessages to one upload pass at a time.
        /// </summary>
        private bool IsUploading = false;
        /// <summary>
        /// Set for each message in the upload pass and cleared by the callbacks of the request made
        /// for it. The pass waits until it is false before it takes the next message.
        /// </summary>
        private bool isBusy = false;
        /// <summary>
        /// Stops a second GetKeepList request from starting while one is still waiting for its
        /// reply; every callback path clears it.
        /// </summary>
        private bool isGet = false;
        public static KeepManager GetInstance()
        {
            return instance.Value;
        }

        /// <summary>
        /// Cancelling only stops StartKeepHandler work items that are still queued from starting a
        /// thread. A GetKeepList that is already running on keepThread is not interrupted, because
        /// the token is not checked there. Any exception thrown during the reset is swallowed.
        /// </summary>
        public void Reset()
        {
            try
            {
                this.BackupOn = 0;
                this.HasInit = false;
                this.HasShowDialog = false;
                lockObj = new object();
                // The source is cancelled and replaced only while the keep thread is alive;
                // otherwise the old token, which was never cancelled, stays in use.
                if (keepThread != null && keepThread.IsAlive)
                {
                    _keepCts.Cancel();
                    _keepCts = new CancellationTokenSource();
                }

                // Dropping the reference lets the next StartKeepHandler create a new thread, even
                // if the old one is still finishing.
                keepThread = null;
                needOpen = false;
                IsUploading = false;
                isBusy = false;
                isGet = false;
            }
            catch (Exception)
            {

                
            }
        }

        /// <summary>
        /// Records that the safe box should be opened once the key state is known, then starts the
        /// same background path. With needOpen set, GetKeepList goes straight to GetKeepBackupKey.
        /// </summary>
        public void StartKeepHandlerWithOpen()
        {
            this.needOpen = true;
            this.StartKeepHandler();
        }

        /// <summary>
        /// Hands the start to the thread pool so the caller does not block on the lock. The token
        /// is taken now, so a Reset that happens in between makes the queued item return without
        /// starting anything.
        /// </summary>
        public void StartKeepHandler()
        {
            LogUtil.GetInstance().Debug(this.GetType(), "StartKeepHandler");
            var ct = _keepCts.Token;

            WaitCallback callback = o =>
            {
                // Checked here and again inside the lock, because Reset may cancel while this item
                // is waiting for the lock.
                if (ct.IsCancellationRequested)
                    return;

                lock (lockObj)
                {
                    if (ct.IsCancellationRequested)
                        return;

                    // 防止重复启动
                    if (keepThread == null || !keepThread.IsAlive)
                    {
                        // GetKeepList gets its own thread, which lives only as long as that call.
                        // IsBackground stops the thread from keeping the process open.
                        keepThread = new Thread(GetKeepList);
                        keepThread.IsBackground = true;
                        keepThread.Start();
                    }
                }
            };
            ThreadPool.QueueUserWorkItem(callback);
        }

        /// <summary>
        /// Either pulls the next batch of commands or falls back to the key request. Fetching needs
        /// needOpen false, HasInit true and BackupOn 1. Any other state calls GetKeepBackupKey
        /// instead, for example on the first start when HasInit is still false; that reply sets the
        /// state and calls back here.
        /// </summary>
        private void GetKeepList()
        {
            if (!needOpen && this.HasInit && this.BackupOn == 1)
            {
                // Without a login token, nothing is fetched and no key request is made.
                if (DataManager.GetInstance().GetSetting(SettingKeys.Token).Equals(string.Empty))
                {
                    return;                    
                }
                // Pending local uploads are started on their own thread before the pull, even when
                // a pull is already waiting for its reply.
                CheckUploadSafeboxMessages();
                LogUtil.GetInstance().Debug(GetType(), "GetKeepList");
                if (this.isGet)
                {
                    return;
                }
                this.isGet = true;
                // The request sends the account id, the token and the last keep id. The reply is
                // handled in the first callback and failures in the second.
                AccountManager.GetInstance().GetKeepList(
                    data =>
                    {
                        try
                        {
                            JsonObject jsonObject = data as JsonObject;

                            var resultCode = CommonUtil.GetIntFromJson(jsonObject, "ResultCode", 0);

                            // Any result other than 1 sends the flow back to the key request.
                            if (resultCode == 1)
                            {
                                // A reply without a KeepId wipes the local safe box and sets
                                // BackupOn to 2. The turn-on-sync prompt is shown at most once,
                                // and only if needOpen is set when the reply arrives.
                                if (jsonObject["KeepId"] == null)
                                {
                                    // on server not init
                                    DBManager.GetInstance().DeleteAllSafeBoxMessage();
                                    this.BackupOn = 2;
                                    WeakReferenceMessenger.Default.Send(
                                        new SafeBoxAction
                                        {
                                            Type = SafeBoxActionType.SafeBoxSyncChange,
                                            Param = null,
                                        }
                                    );
                                    if (!this.HasShowDialog && needOpen)
                                    {
                                        this.HasShowDialog = true;
                                        DispatcherUtil.BeginInvoke(() =>
                                        {
                                            ShowTurnOnSyncDialog();
                                        });
                                    }
                                    // Cleared here because this early return skips the reset at
                                    // the end of the callback.
                                    this.isGet = false;
                                    return;
                                }
                                var keepId = (long)jsonObject["KeepId"];
                                ContactKey sbKey = DBManager.GetInstance().GetSafeBoxKey();
                                // The local messages cannot be matched to the server key when the
                                // server keep id is 0, when no key is stored, or when the stored
                                // key's HashID differs. In that case they are deleted, BackupOn
                                // drops to 0, and the key is requested again, which may prompt for
                                // the password.
                                if (keepId == 0 || sbKey == null || sbKey.HashID != keepId)
                                {
                                    // delete all messages
                                    DBManager.GetInstance().DeleteAllSafeBoxMessage();
                                    this.BackupOn = 0;
                                    this.GetKeepBackupKey();
                                    WeakReferenceMessenger.Default.Send(
                                        new SafeBoxAction
                                        {
                                            Type = SafeBoxActionType.SafeBoxSyncChange,
                                            Param = null,
                                        }
                                    );
                                    this.isGet = false;
                                    return;
                                }

                                var commands = CommonUtil.GetJArrayFromJson(jsonObject, "Commands");
                                if (commands.Count > 0)
                                {
                                    HandleKeepData(commands, sbKey);
                                }
                                // A full page means more commands may follow: 49 commands end the
                                // paging, while 50 or more queue another page. HandleKeepData has
                                // already saved the highest keep id under SettingKeys.LastKeepId
                                // before the next page is queued.
                                if (commands.Count >= 50)
                                {
                                    // 有下一頁
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        GetKeepList();
                                    });
                                }
                            }
                            else
                            {
                                this.GetKeepBackupKey();
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Reached after normal handling and after a swallowed exception, so one
                        // bad reply does not block later pulls.
                        this.isGet = false;
                        
                    },
                    e =>
                    {
                        LogUtil.GetInstance().Debug(GetType(), "GetKeepList fail:" + e.Message);
                        this.isGet = false;
                    },
                    DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    DataManager.GetInstance().GetLastKeepId()
                );
            }
            else
            {
                this.GetKeepBackupKey();
            }
        }

        /// <summary>
        /// Applies one page of server commands, in order, to the local store and records the
        /// highest keep id seen; for ids 101, 105 and 103, maxKeepId ends at 105. Each command runs
        /// inside its own try, so a malformed entry is skipped without stopping the rest. The keep
        /// id is counted before any type-specific step, so an entry skipped later, for example
        /// because its body decrypts to nothing, still moves the saved keep id forward.
        /// </summary>
        private void HandleKeepData(JsonArray jArray, ContactKey safeBoxKey)
        {
            long maxKeepId = 0;
            for (int i = 0; i < jArray.Count; i++)
            {
                try
                {
                    var command = jArray[i] as JsonObject;
                    var keepId = (long)command["KeepId"];
                    var msgType = (int)command["Type"];
                    var serverTime = (long)command["CreTime"];
                    if (keepId > maxKeepId)
                    {
                        maxKeepId = keepId;
                    }
                    // Type 73 carries only a time. Every local message before its CreTime is
                    // deleted and the view is told to reload; no ObjectId is read for this type.
                    if (msgType == 73)
                    {
                        DBManager.GetInstance().DeleteSafeBoxMessageBeforeServerTime(serverTime);
                        WeakReferenceMessenger.Default.Send(
                                        new SafeBoxAction()
                                        {
                                            Type = SafeBoxActionType.ReloadSafeBoxMessage,
                                            Param = null
                                        }
                        );

                        continue;
                    }

                    var objectId = command["ObjectId"].ToString();
                    // Type 70 removes the single local message with this ObjectId and sends that
                    // id so the view can remove it.
                    if (msgType == 70)
                    {
                        var objectIds = new JsonArray();
                        objectIds.Add(objectId);
                        DBManager.GetInstance().DeleteSafeBoxMessageByObjectId(objectIds);
                        WeakReferenceMessenger.Default.Send(
                            new SafeBoxAction()
                            {
                                Type = SafeBoxActionType.RemoveSafeBoxMessage,
                                Param = objectId
                            }
                        );
                        continue;
                    }

                    var status = (long)command["Status"];
                    var msgContent = CommonUtil.GetStringFromJson(command, "Body", "");
                    var createTime = (long)command["CreateTime"];

                    // The lookup runs first by keep id, then by ObjectId. A hit by keep id means
                    // the command was already applied, so nothing changes. A hit by ObjectId only
                    // refreshes the keep id and create time.
                    var sbMessage = DBManager.GetInstance().GetSafeBoxMessagesByKeepId(keepId);
                    if (sbMessage == null)
                    {
                        sbMessage = DBManager.GetInstance().GetSafeBoxMessagesByObjectId(objectId);

                        if (sbMessage == null)
                        {
                            // Only a message that is new locally is decrypted, using the stored
                            // safe box key. A body that decrypts to null or empty is dropped.
                            var sbContent = SecureUtil.DecodeSafeBoxContent(msgContent, safeBoxKey.Key);
                            if (sbContent == null || sbContent == string.Empty)
                                continue;

                            // Type 0 has no attachment, so it is saved as fully downloaded (100).
                            // Other types start at 1 and are queued with DownloadSafeBoxUtil.
                            var downloadStatus = (msgType == 0) ? 100 : 1;
                            sbMessage = DBManager.GetInstance().SaveSafeBoxMessage(
                                keepId,
                                serverTime,
                                msgType,
                                sbContent,
                                status,
                                downloadStatus,
                                objectId,
                                createTime
                            );
                            if (msgType != 0)
                            {
                                DownloadSafeBoxUtil.GetInstance().Add(sbMessage);
                            }
                            WeakReferenceMessenger.Default.Send(
                                new SafeBoxAction()
                                {
                                    Type = SafeBoxActionType.NewSafeBoxMessage,
                                    Param = sbMessage
                                }
                            );
                        }
                        else
                        {
                            // update keepId and createTime
                            DBManager.GetInstance().UpdateSafeBoxKeepIdAndCreateTime(sbMessage.ID, keepId, createTime);
                            // The in-memory copy is updated too, so the change message carries the
                            // new values.
                            sbMessage.KeepId = keepId;
                            sbMessage.CreateTime = createTime;
                            WeakReferenceMessenger.Default.Send(new SafeBoxAction() { Type = SafeBoxActionType.SafeBoxMessageChange, Param = sbMessage });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // save lastKeepId
            if (maxKeepId > 0)
            {
                // Saved only when at least one keep id above 0 was read, so an empty or unreadable
                // page leaves the saved position as it was.
                DataManager.GetInstance().SetSetting(SettingKeys.LastKeepId, maxKeepId.ToString());
            }
        }

        /// <summary>
        /// Maps a chat room id string to a local id. A group parses the string, which throws on
        /// non-numeric input. A one-to-one room is looked up or created from the string, except
        /// when the string equals the own account; that case yields 0.
        /// </summary>
        private long GetRealChatroomId(bool isGroup, string chatroomIdStr)
        {
            long chatroomId = 0;
            if (isGroup)
            {
                chatroomId = long.Parse(chatroomIdStr);
            }
            else
            {
                if (chatroomIdStr != DataManager.GetInstance().GetAccount())
                {
                    var chatroom = DataManager.GetInstance().GetOrCreateChatRoom(chatroomIdStr);
                    chatroomId = chatroom.ID;
                }
            }
            return chatroomId;
        }

        /// <summary>
        /// When the sender is not the own account and has no local contact, adds one with the
        /// sender as both name fields and an empty last value, then requests that user's profile.
        /// </summary>
        private void CheckContact(string sender, long senderId)
        {
            if (sender != DataManager.GetInstance().GetAccount())
            {
                //先看是否有這聯絡人
                var userContact = DataManager.GetInstance().GetContact(sender, false);

                if (userContact == null)
                {
                    userContact = DBManager.GetInstance().AddContact(sender, sender, senderId, "");
                    //collect user profile
                    GetMessageManager.GetInstance().GetUserProfile(sender);
                }
            }
        }

        /// <summary>
        /// Asks the server for the backup key state and moves the manager into it. Result 1 with a
        /// KeepId equal to the stored key's HashID turns fetching on. Result 1 with no stored key,
        /// or with another id, asks for the password on the UI thread. Result 800 marks sync as
        /// off, and any other result changes nothing. The optional message and path are used only
        /// after a correct password, to retry an upload that found no key.
        /// </summary>
        public void GetKeepBackupKey(SafeBoxMessage safeBoxMessage = null, string filePath = "")
        {
            AccountManager.GetInstance().GetKeepBackupKey(
                data =>
                {
                    JsonObject jsonObject = data as JsonObject;

                    LogUtil.GetInstance().Debug(GetType(), "GetKeepBackupKey success: " + jsonObject.ToRelaxedJson());
                    try
                    {
                        var resultCode = (int)jsonObject["ResultCode"];
                        if (resultCode == 1)
                        {
                            var keepId = (long)jsonObject["KeepId"];
                            ContactKey sbKey = DBManager.GetInstance().GetSafeBoxKey();
                            if (sbKey != null && sbKey.HashID == keepId)
                            {
                                this.HasInit = true;
                                this.BackupOn = 1;
                                // GetKeepList is called before needOpen is cleared. When needOpen
                                // is set, that call therefore goes back to GetKeepBackupKey
                                // instead of fetching.
                                this.GetKeepList();
                                if (this.needOpen)
                                {
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        MqttEvent.GetInstance().DispatchShowSaveBox();
                                    });
                                    this.needOpen = false;
                                }
                            }
                            else
                            {
                                // 要求輸入密碼
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    // The prompt shows when HasShowDialog is false, or when
                                    // needOpen is false and BackupOn is not 2. With needOpen true
                                    // and HasShowDialog true it is skipped, so repeated requests
                                    // while opening do not stack dialogs.
                                    if ((!this.needOpen && this.BackupOn != 2) || !HasShowDialog)
                                    {
                                        this.HasShowDialog = true;
                                        // The dialog is modal, so the upload retry runs on the UI
                                        // thread after the dialog closes, and only when the
                                        // password was right.
                                        if (ShowSafeBoxPasswordDialog(jsonObject) && safeBoxMessage != null)
                                        {
                                            UploadSafeBoxMessage(safeBoxMessage, filePath, true);
                                        }
                                    }
                                });
                            }
                        }
                        else if (resultCode == 800)
                        {
                            // Result 800 counts as initialised with sync off. With BackupOn at 2,
                            // GetKeepList keeps calling back here instead of fetching.
                            this.HasInit = true;
                            this.BackupOn = 2;
                            // 尚未啟動
                            if (this.needOpen)
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    ShowTurnOnSyncDialog();
                                });
                                this.needOpen = false;
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        LogUtil.GetInstance().Error(GetType(), "GetKeepBackupKey Fail:" + ee.Message);
                    }
                },
                e =>
                {
                    LogUtil.GetInstance().Debug(GetType(), "GetKeepBackupKey fail:" + e.Message);
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token)
            );
        }

        /// <summary>
        /// Shows a modal password prompt and returns true only if the OK handler accepted the
        /// password before the dialog closed. The handler writes the captured result, which is read
        /// after ShowDialog returns.
        /// </summary>
        private bool ShowSafeBoxPasswordDialog(JsonObject jsonObject)
        {
            var result = false;
            CustomDialog customDialog = new CustomDialog()
            {
                DialogMessage = Application.Current.Resources["safeBoxPasswordDialogMsg"].ToString(),
                UsePasswordBox = true,
                Button1Label = Application.Current.Resources["btn_cancel"].ToString(),
                Button2Label = Application.Current.Resources["LabelOk"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = Application.Current.MainWindow;
            customDialog.Button2Click = (obj, e) =>
            {
                try
                {
                    var password = customDialog.Password;
                    // The password is hashed as UTF-16LE bytes with SHA-224 and lower-cased, then
                    // compared exactly with the server's PasswordHash, so the server value must be
                    // lower-case as well.
                    var pwHash = SecureUtil.ByteToSHA224(Encoding.GetEncoding("UTF-16LE").GetBytes(password)).ToLower();
                    var keepPwHash = jsonObject["PasswordHash"].ToString();
                    if (pwHash == keepPwHash)
                    {
                        var keepId = (long)jsonObject["KeepId"];
                        // A separate SHA-256 of the same bytes is the key that decrypts
                        // KeepPasswordEncoded64 into a JSON object. That object's Key field is the
                        // safe box key, which is stored together with the keep id.
                        var pwSHA256 = SecureUtil.ByteToSHA256(Encoding.GetEncoding("UTF-16LE").GetBytes(password)).ToLower();
                        var keepPwEncoded64 = jsonObject["KeepPasswordEncoded64"].ToString();
                        var safeBocKeyStr = SecureUtil.DecodeSafeBoxContent(keepPwEncoded64, pwSHA256);
                        var safeKeyJson = JsonNode.Parse(safeBocKeyStr) as JsonObject;
                        var safeBoxKey = safeKeyJson["Key"].ToString();
                        DBManager.GetInstance().SaveSafeBoxKey(keepId, safeBoxKey);

                        var anchorTime = (long)jsonObject["AnchorTime"];
                        // With a new key the local store is rebuilt: all local messages are
                        // deleted, and the saved last keep id is set to "1" for the pull that
                        // StartKeepHandler starts next.
                        DBManager.GetInstance().DeleteAllSafeBoxMessage();
                        DataManager.GetInstance().SetSetting(SettingKeys.LastKeepId, "1");

                        this.BackupOn = 1;
                        this.HasInit = true;
                        this.HasShowDialog = false;
                        this.StartKeepHandler();
                        MqttEvent.GetInstance().DispatchShowSaveBox();
                        result = true;
                    }
                    else
                    {
                        // show error 
                        this.BackupOn = 0;
                        // A wrong password leaves BackupOn at 0, so later GetKeepList calls go
                        // back to the key request. The error dialog is queued on the dispatcher
                        // and opens after this handler returns.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowPasswordErrorDialog();
                        });
                    }
                }
                catch (Exception)
                {

                }
                // Runs for correct, wrong and failing attempts alike, so after any OK click
                // HasInit is true and needOpen is cleared. The cancel button does not reach this
                // handler, so it leaves both values as they were.
                needOpen = false;
                HasInit = true;
            };
            customDialog.ShowDialog();
            return result;
        }

        private static void ShowPasswordErrorDialog()
        {
            Window customDialog = new SingleCustomDialog()
            {
                Title = Application.Current.Resources["dialog_title_error"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["WrongPasswordDialogMsg"].ToString()
            };
            customDialog.Owner = Application.Current.MainWindow;
            customDialog.ShowDialog();
        }

        /// <summary>
        /// Opens no window itself; it sends a message asking MainWindow to show the turn-on-sync
        /// prompt.
        /// </summary>
        private static void ShowTurnOnSyncDialog()
        {
            WeakReferenceMessenger.Default.Send(
                new MainWindow.MainWindowAction
                {
                    Type = MainWindow.MainWindowActionType.ShowTurnOnSyncDialog,
                }
            );
        }
        /// <summary>
        /// Uploads the unsynced local messages one after another on a thread-pool thread. Text
        /// (type 0) is uploaded directly; types 2, 6 and 8 first check whether their file is still
        /// on the file server; any other type is skipped. A call made while a pass is running
        /// returns at once.
        /// </summary>
        public void CheckUploadSafeboxMessages()
        {
            if (IsUploading)
            {
                return;
            }
            IsUploading = true;
            ThreadPool.QueueUserWorkItem(o =>
            {
                var sbMessages = DBManager.GetInstance().GetUnSyncSafeBoxMessagesByObjectId();
                foreach (var safeBoxMessage in sbMessages)
                {
                    isBusy = true;
                    switch (safeBoxMessage.MessageType)
                    {
                        case 0:
                            UploadSafeBoxMessage(safeBoxMessage, "");
                            break;
                        case 2:
                        case 6:
                        case 8:
                            CheckFileServerFileExpire(safeBoxMessage);
                            break;
                        default:
                            isBusy = false;
                            break;
                    }
                    // After a request starts, the next message waits until one of that request's
                    // callbacks clears isBusy.
                    while (isBusy)
                    {
                        // Joining the current thread with a timeout simply waits the 200 ms,
                        // because a thread cannot finish while it is waiting on itself.
                        Thread.CurrentThread.Join(200);
                    }
                }
                IsUploading = false;
            });
        }

        /// <summary>
        /// Decides how a file message reaches the keep server. If the file key is still valid on
        /// the file server, CopyFile2keepServer sends the key instead of the file. If the key is no
        /// longer valid, the local file is zipped and uploaded. If the local file is gone as well,
        /// the local record is deleted. The optional window is passed on for the success dialog.
        /// </summary>
        private void CheckFileServerFileExpire(SafeBoxMessage safeBoxMessage, object window = null)
        {
            var fileKey = safeBoxMessage.GetFileKey();
            AccountManager.GetInstance().CheckFileExpire(
                data =>
                {
                    JsonObject jsonObject = data as JsonObject;
                    LogUtil.GetInstance().Debug(GetType(), "CloudDownload success" + jsonObject.ToRelaxedJson());
                    try
                    {
                        var resultCode = (int)jsonObject["ResultCode"];
                        if (resultCode == 1)
                        {
                            // 檔案存在   
                            CopyFile2keepServer(fileKey, safeBoxMessage, window);
                        }
                        else
                        {
                            // expire or delete
                            var filePath = safeBoxMessage.GetFilePath();
                            if (File.Exists(filePath))
                            {
                                UploadSafeBoxMessage(safeBoxMessage, filePath, true, window);
                            }
                            else
                            {
                                DBManager.GetInstance().DeleteSafeBoxMessageById(safeBoxMessage.ID);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Error(GetType(), "get keep file error" + e.Message);
                        LogUtil.GetInstance().Error(GetType(), "get keep file error" + e.StackTrace);
                    }
                    // Cleared as soon as this reply has been handled, whatever the outcome,
                    // including parse errors.
                    isBusy = false;
                },
                e =>
                {
                    isBusy = false;
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                fileKey                
            );
        }

        /// <summary>
        /// Sends the message body, encrypted with the stored safe box key, together with the
        /// existing file key; no file data is uploaded from here. On result 1 the local record
        /// takes the server's keep id, ObjectId and create time, and the local file, if it is still
        /// present, is copied into the keep folder.
        /// </summary>
        private void CopyFile2keepServer(string fileKey, SafeBoxMessage safeBoxMessage, object window = null)
        {
            ContactKey sbKey = DBManager.GetInstance().GetSafeBoxKey();
            var msgContent = SecureUtil.EncodeSafeBoxContent(safeBoxMessage.Msg, sbKey.Key);
            var fileManager = new FileManager();
            fileManager.File2Keep(
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                safeBoxMessage,
                msgContent,
                sbKey.HashID,
                fileKey,
                result =>
                {
                    try
                    {
                        var jsonObject = JsonNode.Parse(result.ToString()) as JsonObject;
                        var resultCode = (int)jsonObject["ResultCode"];
                        if (resultCode == 1)
                        {
                            var content = CommonUtil.GetJsonObjectFromJson(jsonObject, "Content");
                            var objectId = CommonUtil.GetStringFromJson(content, "ObjectId");
                            var createTime = CommonUtil.GetLongFromJson(content, "CreateTime");
                            var keepId = CommonUtil.GetLongFromJson(content, "KeepId");

                            DBManager.GetInstance().UpdateSafeBoxMessage(safeBoxMessage.ID, keepId, objectId, createTime);
                            safeBoxMessage.ObjectId = objectId;
                            safeBoxMessage.CreateTime = createTime;
                            safeBoxMessage.KeepId = keepId;

                            this.CopyLocalFileToKeep(safeBoxMessage, objectId, safeBoxMessage.GetFilePath());

                            WeakReferenceMessenger.Default.Send(new SafeBoxAction() { Type = SafeBoxActionType.SafeBoxMessageChange, Param = safeBoxMessage });
                            if (window != null)
                            {
                                ShowSaveSuccessDialog(window);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(GetType(), "Upload Success parse fail:" + e.Message);
                    }
                    isBusy = false;
                },
                e =>
                {
                    LogUtil.GetInstance().Debug(GetType(), "upload fail:");
                    isBusy = false;
                },
                null
            );
        }

        /// <summary>
        /// Uploads one message, with an encrypted zip of its file when filePath names an existing
        /// file. An empty filePath means a body-only upload, while a non-empty path to a missing
        /// file deletes the local record instead. With no stored safe box key, no upload is
        /// attempted; the key request is made with this message, so that a correct password retries
        /// it.
        /// </summary>
        private void UploadSafeBoxMessage(SafeBoxMessage safeBoxMessage, string filePath, bool showSuccess = false, object window = null)
        {
            var zipPath = "";
            if (filePath != "" && File.Exists(filePath))
            {
                try
                {
                    // An empty Msg starts a new JSON object. Each file gets its own AES key under
                    // EncryptionKey, saved in the database and in memory and created only once, so
                    // a retry zips with the same key.
                    var content = safeBoxMessage.Msg == "" ? new JsonObject() : JsonNode.Parse(safeBoxMessage.Msg) as JsonObject;
                    if (content["EncryptionKey"] == null)
                    {
                        content.Add("EncryptionKey", SecureUtil.CreateAesKey());
                        DBManager.GetInstance().UpdateSafeBoxMessageById(safeBoxMessage.ID, content.ToString());
                        safeBoxMessage.Msg = content.ToString();
                    }
                    var zipKey = content["EncryptionKey"].ToString();
                    // If parsing or zipping throws, zipPath stays empty and the upload goes ahead
                    // without an archive.
                    zipPath = ZipUtil.DoZipFile(filePath, zipKey);

                }
                catch(Exception ee)
                {

                }
            }
            else if (filePath != "")
            {
                DBManager.GetInstance().DeleteSafeBoxMessageById(safeBoxMessage.ID);
                LogUtil.GetInstance().Debug(GetType(), "file not exist: " + filePath);
                return;
            }

            ContactKey keyData = DBManager.GetInstance().GetSafeBoxKey();

            if (keyData != null )
            {
                // Msg is encrypted after the EncryptionKey step above, so the uploaded body
                // includes the key the archive was made with.
                var msgContent = SecureUtil.EncodeSafeBoxContent(safeBoxMessage.Msg, keyData.Key);
                var fileManager = new FileManager();
                
                fileManager.UploadToKeep(
                    DataManager.GetInstance().GetAccountId(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    safeBoxMessage,
                    msgContent,
                    keyData.HashID,
                    zipPath,
                    result =>
                    {
                        try
                        {
                            var jsonObject = JsonNode.Parse(result.ToString()) as JsonObject;
                            var resultCode = CommonUtil.GetIntFromJson(jsonObject, "ResultCode", 0);
                            // On result 1, the local record gets its server keep id, ObjectId and
                            // create time, and the source file is copied to the keep folder under
                            // the ObjectId. Result 31 in a success reply leaves everything as it
                            // is.
                            if (resultCode == 1)
                            {
                                var content = CommonUtil.GetJsonObjectFromJson(jsonObject, "Content");
                                var objectId = CommonUtil.GetStringFromJson(content, "ObjectId");
                                var createTime = CommonUtil.GetLongFromJson(content, "CreateTime");
                                var keepId = CommonUtil.GetLongFromJson(content, "KeepId");

                                DBManager.GetInstance().UpdateSafeBoxMessage(safeBoxMessage.ID, keepId, objectId, createTime);
                                safeBoxMessage.ObjectId = objectId;
                                safeBoxMessage.CreateTime = createTime;
                                safeBoxMessage.KeepId = keepId;

                                this.CopyLocalFileToKeep(safeBoxMessage, objectId, filePath);

                                WeakReferenceMessenger.Default.Send(new SafeBoxAction() { Type = SafeBoxActionType.SafeBoxMessageChange, Param = safeBoxMessage });
                                if (showSuccess && window != null)
                                {
                                    ShowSaveSuccessDialog(window);
                                }
                            }
                            else if (resultCode == 31)
                            {
                                // max safe box
                            }

                        }
                        catch (Exception ee)
                        {

                        }

                        // The temporary archive is deleted after every success reply, whether or
                        // not it was handled.
                        if (File.Exists(zipPath))
                        {
                            try
                            {
                                File.Delete(zipPath);
                            }
                            catch (Exception ee)
                            {

                            }
                        }

                        isBusy = false;
                    },
                    e =>
                    {
                        try
                        {
                            var jsonObject = JsonNode.Parse(e.ToString()) as JsonObject;
                            var resultCode = CommonUtil.GetIntFromJson(jsonObject, "ResultCode", 0);
                            // An error reply with result 31 deletes the local record and shows the
                            // turn-on-sync prompt, then returns before the archive cleanup below.
                            if (resultCode == 31)
                            {
                                // max -> remove from local
                                DBManager.GetInstance().DeleteSafeBoxMessageById(safeBoxMessage.ID);
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    ShowTurnOnSyncDialog();
                                });
                                return;
                            }
                        }
                        catch (Exception ee)
                        {

                        }


                        if (File.Exists(zipPath))
                        {
                            try
                            {
                                File.Delete(zipPath);
                            }
                            catch (Exception ee)
                            {

                            }
                        }

                        isBusy = false;
                    },
                    (sender, progress) =>
                    {
                    }
                );
            }
            else
            {
                // HasShowDialog is cleared so that GetKeepBackupKey can show the password prompt
                // again.
                HasShowDialog = false;
                GetKeepBackupKey(safeBoxMessage, filePath);
            }
        }

        /// <summary>
        /// Copies the source file into the data folder as the ObjectId plus the extension from
        /// GetKeepExt; for ObjectId "a1" and extension ".jpg" the copy is "a1.jpg". Type 6 also
        /// gets "a1_thum.png" made from the video. The download status is set to 100 only after the
        /// copy succeeds. File.Copy does not overwrite, so an existing target throws and the status
        /// stays unchanged.
        /// </summary>
        private void CopyLocalFileToKeep(SafeBoxMessage safeBoxMessage, string objectId, string filePath)
        {
            if (File.Exists(filePath))
            {
                var ext = CommonUtil.GetKeepExt(safeBoxMessage);
                var keepPath = DataManager.GetInstance().GetFolder() + Path.DirectorySeparatorChar + objectId + ext;
                try
                {
                    File.Copy(filePath, keepPath);
                    if (safeBoxMessage.MessageType == 6)
                    {
                        var thumbnailPath = DataManager.GetInstance().GetFolder() + Path.DirectorySeparatorChar + objectId + "_thum.png";
                        var cvt = new VideoConverter();
                        cvt.GetVideoThumbnail(filePath, thumbnailPath);
                    }
                    DBManager.GetInstance().UpdateSafeBoxStatusById(safeBoxMessage.ID, 100);
                    safeBoxMessage.DownLoadStatus = 100;
                }
                catch (Exception ee)
                {

                }
            }
        }

        /// <summary>
        /// Saves a chat message into the safe box locally, announces it, then starts its upload.
        /// The record holds keep id -1 and no ObjectId until an upload reply fills them in. Text
        /// (type 0) is uploaded at once with the success dialog, and types 2, 6 and 8 go through
        /// the file-server check. Other types are only saved and announced.
        /// </summary>
        public void SaveToSafeBox(BaseMessage message, object window)
        {
            long keepId = -1;
            long serverTime = message.ServerTime;
            int msgType = message.MsgType;
            var msgContent = message.OriMsg;
            long saveTime = TimeUtil.GetCurrentMilliseconds();
            int downloadStatus = 1; //default none

            // Type 3 is stored as type 8 with a rebuilt body. Name is today's date in brackets in
            // yyyy-MM-dd form. FileName and FileSize are filled only when the path points to an
            // existing, non-empty file; otherwise they are "" and the string "0". The original
            // EncryptionKey is carried over.
            if (msgType == 3)
            {
                JsonObject jsonObject = JsonNode.Parse(msgContent) as JsonObject;
                var filePath = CommonUtil.GetFilePathFromMsg(msgContent, msgType);
                var fileName = Path.GetFileName(filePath);
                FileInfo fileInfo = null;
                if (filePath != string.Empty)
                {
                    // FileInfo throws for a malformed path; that case is treated as a missing
                    // file.
                    try
                    {
                        fileInfo = new FileInfo(filePath);
                    }
                    catch (Exception e)
                    {
                        fileInfo = null;
                    }
                }
                var fileExists = fileInfo != null && fileInfo.Exists && fileInfo.Length > 0;
                JsonObject file = new JsonObject();
                msgType = 8;
                file.Add("Name", "[" + DateTime.Now.ToString("yyyy-MM-dd") + "]");
                file.Add("FileName", fileExists ? filePath : "");
                file.Add("OriginalName", fileName);
                file.Add("FileSize", fileExists ? (JsonNode)fileInfo.Length : (JsonNode)"0");
                file.Add("EncryptionKey", CommonUtil.GetStringFromJson(jsonObject, "EncryptionKey"));
                msgContent = file.ToString();
            }
            var safeBoxMessage = DBManager.GetInstance().SaveSafeBoxMessage(keepId, serverTime, msgType, msgContent, saveTime, downloadStatus, null, saveTime);
            WeakReferenceMessenger.Default.Send(new SafeBoxAction() { Type = SafeBoxActionType.NewSafeBoxMessage, Param = safeBoxMessage });
            if (safeBoxMessage.MessageType == 0)
            {
                this.UploadSafeBoxMessage(safeBoxMessage, "", true, window);
            }
            else if (safeBoxMessage.MessageType == 2 || safeBoxMessage.MessageType == 6 || safeBoxMessage.MessageType == 8)
            {
                CheckFileServerFileExpire(safeBoxMessage, window);
            }
        }

        /// <summary>
        /// Creates a safe box record from raw text or a file path and uploads it, without
        /// announcing it and without the success dialog. Type 0 keeps the text as Body. Types 2, 6,
        /// 8 and others store the file name and path: 2 adds a FilePath copy only for .gif files, 6
        /// adds zero Duration and FileSize, and 8 adds FileSize "1" as a string.
        /// </summary>
        public void SaveToSafeBox(int type, string text)
        {
            var saveTime = TimeUtil.GetCurrentMilliseconds();
            var downloadStatus = 1; //default none
            var msgContent = "";
            JsonObject jsonObject = new JsonObject();
            switch(type)
            {
                case 0:
                    jsonObject.Add("Body", text);
                    msgContent = jsonObject.ToString(); 
                    break;
                case 2:
                    jsonObject.Add("Name", Path.GetFileName(text));
                    jsonObject.Add("FileName", text);
                    if (CommonUtil.GetFileExt(text) == ".gif")
                    {
                        jsonObject.Add("FilePath", text);
                    }
                    msgContent = jsonObject.ToString();
                    break;
                case 6:
                    jsonObject.Add("Name", Path.GetFileName(text));
                    jsonObject.Add("FileName", text);
                    jsonObject.Add("Duration", 0);
                    jsonObject.Add("FileSize", 0);
                    msgContent = jsonObject.ToString();
                    break;
                case 8:
                    jsonObject.Add("Name", Path.GetFileName(text));
                    jsonObject.Add("FileName", text);
                    jsonObject.Add("FileSize", "1");
                    msgContent = jsonObject.ToString();
                    break;
                default:
                    jsonObject.Add("Name", Path.GetFileName(text));
                    jsonObject.Add("FileName", text);
                    msgContent = jsonObject.ToString();
                    break;
            }
            var safeBoxMessage = DBManager.GetInstance().SaveSafeBoxMessage(-1, saveTime, type, msgContent, saveTime, downloadStatus, null, saveTime);
            // Non-text types pass the path so that UploadSafeBoxMessage zips the file; a missing
            // file makes it delete the new record.
            this.UploadSafeBoxMessage(safeBoxMessage, type == 0 ? "" : text);
        }


        /// <summary>
        /// window is either a Type, in which case a success animation is dispatched for MainWindow,
        /// or a UI element whose owning window hosts a modal success dialog.
        /// </summary>
        private void ShowSaveSuccessDialog(object window)
        {
            if (window is Type)
            {
                MqttEvent.GetInstance().DispatchShowAnime(typeof(MainWindow), Application.Current.Resources["saveMessageDialogMsg"].ToString(), "");
            }
            else
            {
                Window successDialog = new SingleCustomDialog()
                {
                    Title = "",
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = Application.Current.Resources["saveMessageDialogMsg"].ToString()
                };
                successDialog.Owner = DialogUtil.FindOwnerWindow(window as DependencyObject);
                successDialog.ShowDialog();
            }
        }
    }
}
