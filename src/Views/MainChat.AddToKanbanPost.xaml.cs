/*
 * Turns selected chat messages into a kanban card or a new post, copies an image message to the
 * clipboard, and opens edit or delete flows for an existing post. AddToKanban and AddToPost follow
 * the same path. They drop media whose file is missing and older than 30 days, and start downloads
 * for the rest. A pool thread then polls until the files exist, and the messages go to
 * DoAddToKanbanCard or DoAddToPost, which build parallel content, path and name lists.
 * StopAddToProcess, ProcessExpired, DownloadingList and DownloadingBaseMsgs are shared between the
 * polling loop, the cancel delegate of the progress dialog, the download event handlers and
 * CancelAddToProcess.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using log4net;
using CommunityToolkit.Mvvm.Messaging;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using static LorraRex.ViewModel.MainChatViewModel;
using System.Windows.Markup;
using System.Windows.Interop;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;
using System.IO;
using System.Dynamic;
using System.Management;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 的交互逻辑
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatAction>
    {
        private void DeletePost(PostData postData)
        {
            // Stays empty when the type is neither a post nor a moment, so the dialog then shows a
            // title and buttons with no message.
            string msg = string.Empty;
            if (postData.Type == LorraRex.DB.Data.ChatApi.POST_TYPE_POST)
            {
                msg = System.Windows.Application.Current.Resources["Data_Create_Post_Delete_Confirm"].ToString();
            }
            else if (postData.Type == LorraRex.Util.Constants.POST_TYPE_MOMENT)
            {
                msg = System.Windows.Application.Current.Resources["Data_Create_Moment_Delete_Confirm"].ToString();
            }
            // Only the second button has a handler, so cancelling or closing the dialog leaves the
            // post untouched.
            CustomDialog dialog = new CustomDialog
            {
                Title = System.Windows.Application.Current.Resources["Data_Moment_Delete_Button_Content"].ToString(),
                DialogMessage = msg,
                Button1Label = System.Windows.Application.Current.Resources["Data_Button_Cancel"].ToString(),
                Button2Label = System.Windows.Application.Current.Resources["Data_Moment_Delete_Button_Content"].ToString(),
                Button2Click = (obj, e) =>
                {
                    viewModel.DeletePost(postData);
                },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
            };
            dialog.SetBtnStyle(1);
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            // ShowDialog is modal and owned by the enclosing window, so this method returns only
            // after the user has answered.
            dialog.ShowDialog();
        }

        private void EditPost(PostData postData)
        {
            // Messages that MomentData cannot turn into a valid moment are ignored without any
            // feedback.
            MomentData momentData = new MomentData(postData);
            if (momentData.IsValid)
            {
                // Edit windows are keyed by room id, UNDERLINE and note id, so each post has at
                // most one edit window; an existing one is brought to the front instead of opening
                // a second.
                CreateMomentWindow createMomentWindow = DataManager.GetInstance().GetCreateMomentWindow(momentData.RoomId + LorraRex.Util.Constants.UNDERLINE + momentData.NoteId);
                if (createMomentWindow != null)
                {
                    createMomentWindow.Activate();
                    return;
                }
                // A type that is neither a post nor a moment opens nothing.
                if (postData.Type == LorraRex.DB.Data.ChatApi.POST_TYPE_POST)
                {
                    //add for reedit current post    
                    ShowCreatePostDialog(momentData, LorraRex.DB.Data.ChatApi.POST_TYPE_POST);
                }
                else if (postData.Type == LorraRex.Util.Constants.POST_TYPE_MOMENT)
                {
                    ShowCreatePostDialog(momentData, LorraRex.Util.Constants.POST_TYPE_MOMENT);
                }
            }
        }

        private void AddToKanban(List<BaseMessage> msg)
        {
            // Blocked contacts and blocked groups are checked before any download starts, and the
            // dialog is posted to the dispatcher rather than shown inline.
            if (viewModel != null && viewModel.BlockedContact)
            {
                DispatcherUtil.BeginInvoke(() => { ShowBlockedDialog(); });
                return;
            }
            else if (viewModel != null && viewModel.BlockedGroup)
            {
                DispatcherUtil.BeginInvoke(() => { ShowBlockedGroupDialog(); });
                return;
            }
            List<BaseMessage> needDownloadFiles = new List<BaseMessage>();
            // Iterates backwards so that RemoveAt(i) only shifts entries that have already been
            // visited. Note that this removes items from the caller's list.
            for (int i = msg.Count - 1; i >= 0; i--)
            {
                if (msg[i].MsgType == MsgType.File || msg[i].MsgType == MsgType.Video || msg[i].MsgType == MsgType.Voice || msg[i].MsgType == MsgType.Image)
                {
                    if (!CheckHaveFile(msg[i]))
                    {
                        // The cutoff is 30 * 24 * 3600 * 1000L = 2,592,000,000 ms, which is 30
                        // days. The L suffix keeps the last product in long, since the value is
                        // above int.MaxValue. Missing media older than that is dropped silently,
                        // while text messages are always kept.
                        if (msg[i].ServerTime <= TimeUtil.GetCurrentMilliseconds() - 30 * 24 * 3600 * 1000L)
                        {
                            msg.RemoveAt(i);
                        }
                        else
                        {
                            needDownloadFiles.Add(msg[i]);
                        }
                    }
                }
            }
            // When every media file is already local, the card is built at once with no progress
            // dialog and no background thread.
            if (needDownloadFiles.Count == 0)
            {
                DoAddToKanbanCard(msg);
                return;
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // Resets the shared state from any earlier run before the event handlers below
                    // can set the flags again.
                    DownloadingBaseMsgs.Clear();
                    DownloadingList.Clear();
                    ProcessExpired = false;
                    StopAddToProcess = false;
                    DownloadingBaseMsgs = needDownloadFiles;
                    // The returned dictionary is keyed by the download key that the expired and
                    // fail events send as their sender, and its values are the local paths this
                    // loop waits for.
                    DownloadingList = viewModel.DoSaveAsBeforeAddToPost(needDownloadFiles);
                    List<string> pathList = new List<string>();
                    if (DownloadingList.Count > 0)
                    {
                        pathList = DownloadingList.Values.ToList();
                    }
                    int count = 0;
                    // Subscribing here lets OnDownloadExpired and OnDownloadFail break the loop by
                    // setting ProcessExpired or StopAddToProcess. The handlers are removed after
                    // the loop, so events from other downloads stop reaching this view.
                    DownloadUtil.GetInstance().ExpiredHandler += OnDownloadExpired;
                    DownloadUtil.GetInstance().FailHandler += OnDownloadFail;
                    // Polls every 100 ms. The loop ends when all files exist, when a flag is set,
                    // or after 301 rounds, which is about 30 seconds. A timeout leaves files
                    // missing and leads to the error branch below.
                    while (!CheckAllFileExists(pathList))
                    {
                        if (StopAddToProcess || ProcessExpired)
                        {
                            break;
                        }
                        Thread.CurrentThread.Join(100);
                        count++;
                        if (count > 300)
                        {
                            break;
                        }
                    }
                    DownloadUtil.GetInstance().ExpiredHandler -= OnDownloadExpired;
                    DownloadUtil.GetInstance().FailHandler -= OnDownloadFail;
                    if (!StopAddToProcess && !ProcessExpired)
                    {
                        if (CheckAllFileExists(pathList))
                        {
                            // DoAddToKanbanCard runs on this pool thread and moves to the
                            // dispatcher only for the final UI call.
                            DoAddToKanbanCard(msg);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog("");
                                LogUtil.GetInstance().Debug(typeof(MainChat), "AddToKanbanCard pathList:" + pathList);
                            });
                        }
                    }
                    else
                    {
                        // Reached on user cancel, download failure or expiry. Only expiry still
                        // needs CancelAddToProcess here, because the cancel delegate already calls
                        // it itself.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (ProcessExpired)
                            {
                                CancelAddToProcess();
                                ProcessExpired = false;
                            }
                            CloseProgressDialog();
                            StopAddToProcess = false;
                            LogUtil.GetInstance().Debug(typeof(MainChat), "AddToKanbanCard pathList:" + pathList);
                        });
                    }
                }
                catch (Exception) { }
            });
            // The cancel delegate sets StopAddToProcess, which the polling loop checks on its next
            // 100 ms round, and cancels the downloads that are still pending.
            DispatcherUtil.InvokeAsync(() =>
            {
                DelegateFunc? func = () =>
                {
                    StopAddToProcess = true;
                    CancelAddToProcess();
                };
                ShowProgressDialogCanCancel(func);
            });
        }

        /// <summary>
        /// Entries shorter than two characters are skipped and count as present, so an empty path
        /// never blocks the wait. An empty list returns true at once.
        /// </summary>
        private bool CheckAllFileExists(List<string> pathList)
        {
            foreach (string path in pathList)
            {
                if (path.Length > 1 && !File.Exists(path))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// filePath and defaultName always grow together, one entry per file. Text adds only to
        /// content, so content is not index-aligned with the other two lists.
        /// </summary>
        private void DoAddToKanbanCard(List<BaseMessage> msg)
        {
            List<string> content = new List<string>();
            List<string> filePath = new List<string>();
            List<string> defaultName = new List<string>();
            foreach (BaseMessage m in msg)
            {
                if (m.MsgType == MsgType.Text)
                {
                    content.Add(GetContent(m));
                }
                else if (CheckHaveFile(m))
                {
                    // Video and voice are copied through DoSaveAsBeforeAddToPost, and the message
                    // is dropped entirely when the resulting path does not exist.
                    if (m.MsgType == MsgType.Video || m.MsgType == MsgType.Voice)
                    {
                        string path = viewModel.DoSaveAsBeforeAddToPost(m);
                        if (File.Exists(path))
                        {
                            content.Add(GetContent(m));
                            filePath.Add(path);
                            defaultName.Add(Path.GetFileName(path));
                        }
                    }
                    else
                    {
                        content.Add(GetContent(m));
                        filePath.Add(GetFilePath(m));
                        string name = "";
                        if (m.MsgType == MsgType.Image)
                        {
                            // Only images get a time-based default name. Every other file starts
                            // from an empty name and relies on the suffix loop below.
                            name = LorraRex.Util.Constants.ForPhrase + MessageDateTimeConverter.GetDateTimeString(TimeUtil.GetCurrentMilliseconds());
                        }
                        string pre = name;
                        int index = 1;
                        // Adds UNDERLINE plus a counter until the name is unique. For example,
                        // three non-image files get "", then UNDERLINE + "1", then UNDERLINE +
                        // "2", because the third one tries index 1 first and finds it taken.
                        while (defaultName.Contains(name))
                        {
                            name = pre + LorraRex.Util.Constants.UNDERLINE + index;
                            index++;
                        }
                        defaultName.Add(name);
                    }
                }
            }
            // Closing the progress dialog and adding to the board both touch UI, so they are
            // posted to the dispatcher. This method can run on a pool thread.
            DispatcherUtil.BeginInvoke(() =>
            {
                CloseProgressDialog();
                // The board window is looked up by the current room id, and the card gets the room
                // display text along with the three lists.
                KanbanBoardWindow.GetInstance(viewModel.GetCurrentRoomId(false)).AddToCard(viewModel.GetCurrentRoomId(false), viewModel.RoomDisplayText, content, filePath, defaultName);
            });
        }

        private void AddToClipboard(BaseMessage msg)
        {
            // A file that is already local is loaded and copied synchronously on the calling
            // thread, with no progress dialog. If loading fails, nothing happens.
            if (CheckHaveFile(msg))
            {
                string path = GetFilePath(msg);
                BitmapSource bitmapFrame = LoadImageUtil.LoadBitmap(path);
                if (bitmapFrame != null) Clipboard.SetImage(bitmapFrame);
                return;
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    System.Text.Json.Nodes.JsonObject msgObj = CommonUtil.GetJsonObjectFromString(msg.Msg);
                    // Falls back to the NAME key when FILE_NAME is absent, so the cache path below
                    // has a name part in both cases.
                    string fileName = CommonUtil.GetStringFromJson(msgObj, LorraRex.Mqtt.MessageKeyConstant.FILE_NAME, "");
                    if (fileName.Equals(""))
                    {
                        fileName = CommonUtil.GetStringFromJson(msgObj, LorraRex.Util.MessageKey.NAME, "");
                    }
                    bool isGroup = false;
                    if (msg is AlbumMediaData) isGroup = (msg as AlbumMediaData).IsGroup;
                    else if (msg is GroupMessage) isGroup = true;
                    // The cache path is built from the data folder, a group or one-to-one prefix,
                    // the message ID, UNDERLINE, the file name and the image extension. It must
                    // match where the download places the file, because the loop below waits only
                    // on this exact path.
                    string path = DataManager.GetInstance().GetFolder() + LorraRex.Util.Constants.SLASH + (isGroup ? LorraRex.Util.Common.CHATROOM_PREFIX_GROUP : LorraRex.Util.Common.CHATROOM_PREFIX_ONECHAT) + msg.ID + LorraRex.Util.Constants.UNDERLINE + fileName + LorraRex.Util.ConstantUtil.IMAGE_EXTENSION1;
                    // A file that exists with a non-zero length is used without downloading again.
                    if (File.Exists(path) && new FileInfo(path).Length > 0)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            BitmapSource bitmapFrame = LoadImageUtil.LoadBitmap(path);
                            if (bitmapFrame == null)
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog("");
                            }
                            else
                            {
                                Clipboard.SetImage(bitmapFrame);
                                CloseProgressDialog();
                            }
                        });
                        return;
                    }
                    // A zero-length file is deleted so that the existence poll below does not
                    // mistake it for a finished download. If the delete fails, the error is
                    // ignored.
                    if (File.Exists(path))
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The download is requested under IMAGE_KEY when the message has no FILE_NAME,
                    // and otherwise under FILE_NAME.
                    if (CommonUtil.GetStringFromJson(msgObj, LorraRex.Mqtt.MessageKeyConstant.FILE_NAME, "").Equals(string.Empty))
                    {
                        DownloadUtil.GetInstance().Add(msg, FileType.Image, CommonUtil.GetStringFromJson(msgObj, LorraRex.Mqtt.MessageKeyConstant.IMAGE_KEY, ""));
                    }
                    else
                    {
                        DownloadUtil.GetInstance().Add(msg, FileType.Image, CommonUtil.GetStringFromJson(msgObj, LorraRex.Mqtt.MessageKeyConstant.FILE_NAME, ""));
                    }
                    int count = 0;
                    // Waits at most 51 rounds of 100 ms, about 5 seconds. It checks only that the
                    // file exists, so a file that is still being written can be handed to
                    // LoadBitmap.
                    while (!File.Exists(path))
                    {
                        Thread.CurrentThread.Join(100);
                        count++;
                        if (count > 50)
                        {
                            break;
                        }
                    }
                    if (File.Exists(path))
                    {
                        // A null bitmap counts as a failure and shows the same error dialog as a
                        // missing file.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            BitmapSource bitmapFrame = LoadImageUtil.LoadBitmap(path);
                            if (bitmapFrame == null)
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog("");
                            }
                            else
                            {
                                Clipboard.SetImage(bitmapFrame);
                                CloseProgressDialog();
                            }
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            CloseProgressDialog();
                            ShowServiceErrorDialog("");
                        });
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        CloseProgressDialog();
                        ShowServiceErrorDialog("");
                    });
                }
            });
            // Runs on the calling thread right after the work item is queued. The worker closes
            // the dialog later through the dispatcher.
            ShowProgressDialog();
        }

        private void AddToPost(List<BaseMessage> msg)
        {
            if (viewModel != null && viewModel.BlockedContact)
            {
                DispatcherUtil.BeginInvoke(() => { ShowBlockedDialog(); });
                return;
            }
            else if (viewModel != null && viewModel.BlockedGroup)
            {
                DispatcherUtil.BeginInvoke(() => { ShowBlockedGroupDialog(); });
                return;
            }
            List<BaseMessage> needDownloadFiles = new List<BaseMessage>();
            // Same pruning as AddToKanban: media missing for more than 30 days is removed from the
            // caller's list, and newer missing media is queued for download.
            for (int i = msg.Count - 1; i >= 0; i--)
            {
                if (msg[i].MsgType == MsgType.File || msg[i].MsgType == MsgType.Video || msg[i].MsgType == MsgType.Voice || msg[i].MsgType == MsgType.Image)
                {
                    if (!CheckHaveFile(msg[i]))
                    {
                        if (msg[i].ServerTime <= TimeUtil.GetCurrentMilliseconds() - 30 * 24 * 3600 * 1000L)
                        {
                            msg.RemoveAt(i);
                        }
                        else
                        {
                            needDownloadFiles.Add(msg[i]);
                        }
                    }
                }
            }
            if (needDownloadFiles.Count == 0)
            {
                DoAddToPost(msg);
                return;
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // Unlike AddToKanban, this path does not reset StopAddToProcess before
                    // polling. The flag is cleared in the UI callbacks below and in DoAddToPost.
                    DownloadingBaseMsgs = needDownloadFiles;
                    DownloadingList.Clear();
                    DownloadingList = viewModel.DoSaveAsBeforeAddToPost(needDownloadFiles);
                    List<string> pathList = new List<string>();
                    if (DownloadingList.Count > 0)
                    {
                        pathList = DownloadingList.Values.ToList();
                    }
                    int count = 0;
                    ProcessExpired = false;
                    DownloadUtil.GetInstance().ExpiredHandler += OnDownloadExpired;
                    DownloadUtil.GetInstance().FailHandler += OnDownloadFail;
                    // Same wait as the kanban path: 100 ms rounds, stopped by the flags or after
                    // about 30 seconds.
                    while (!CheckAllFileExists(pathList))
                    {
                        if (StopAddToProcess || ProcessExpired)
                        {
                            break;
                        }
                        Thread.CurrentThread.Join(100);
                        count++;
                        if (count > 300)
                        {
                            break;
                        }
                    }
                    DownloadUtil.GetInstance().ExpiredHandler -= OnDownloadExpired;
                    DownloadUtil.GetInstance().FailHandler -= OnDownloadFail;
                    if (!StopAddToProcess && !ProcessExpired)
                    {
                        if (CheckAllFileExists(pathList))
                        {
                            DoAddToPost(msg);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog("");
                                LogUtil.GetInstance().Debug(typeof(MainChat), "AddToPost pathList:" + pathList);
                            });
                        }
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (ProcessExpired)
                            {
                                CancelAddToProcess();
                                ProcessExpired = false;
                            }
                            CloseProgressDialog();
                            StopAddToProcess = false;
                            // After a cancel or expiry, the chat view is also scrolled back into
                            // view.
                            this.BringIntoView();
                            LogUtil.GetInstance().Debug(typeof(MainChat), "AddToPost pathList:" + pathList);
                        });
                    }
                }
                catch (Exception) { }
            });
            // The progress dialog is posted with BeginInvoke, while the kanban path uses
            // InvokeAsync. Its cancel delegate sets StopAddToProcess, which both the polling loop
            // and DoAddToPost check.
            DispatcherUtil.BeginInvoke(() =>
            {
                DelegateFunc? func = () =>
                {
                    StopAddToProcess = true;
                    CancelAddToProcess();
                };
                ShowProgressDialogCanCancel(func);
            });
        }

        /// <summary>
        /// The sender is expected to be the download key. Only keys present in DownloadingList set
        /// the flag, so expiry of an unrelated download does not stop this wait.
        /// </summary>
        private void OnDownloadExpired(object? sender, EventArgs e)
        {
            if (sender is string)
            {
                foreach (KeyValuePair<string, string> pair in DownloadingList)
                {
                    if (sender as string == pair.Key)
                    {
                        ProcessExpired = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same key match as OnDownloadExpired but sets StopAddToProcess. The waiting
        /// thread then takes the cancel branch instead of showing the error dialog.
        /// </summary>
        private void OnDownloadFail(object? sender, EventArgs e)
        {
            if (sender is string)
            {
                foreach (KeyValuePair<string, string> pair in DownloadingList)
                {
                    if (sender as string == pair.Key)
                    {
                        StopAddToProcess = true;
                        break;
                    }
                }
            }
        }

        private void CancelAddToProcess()
        {
            // Does nothing when no messages are pending. Once it has run, the list is cleared, so
            // a second call, such as from both the cancel delegate and the expiry branch, cancels
            // nothing more.
            if (DownloadingBaseMsgs != null && DownloadingBaseMsgs.Count > 0)
            {
                foreach (BaseMessage baseMessage in DownloadingBaseMsgs)
                {
                    System.Text.Json.Nodes.JsonObject msgObj = CommonUtil.GetJsonObjectFromString(baseMessage.Msg);
                    string path = "";
                    // Each listed type value picks the JSON key that holds the download key. Types
                    // 4, 5 and 7, and any unlisted value, leave path empty and are skipped.
                    switch (baseMessage.MsgType)
                    {
                        case 6:
                            path = msgObj[LorraRex.Mqtt.MessageKeyConstant.IMAGE_KEY].ToString();
                            break;
                        case 2:
                            path = msgObj[LorraRex.Mqtt.MessageKeyConstant.IMAGE_KEY].ToString();
                            break;
                        case 8:
                        case 105:
                            path = msgObj[LorraRex.Mqtt.MessageKeyConstant.FILE_KEY].ToString();
                            break;
                        case 3:
                            path = msgObj[LorraRex.Mqtt.MessageKeyConstant.IMAGE_KEY].ToString();
                            break;
                        case 4:
                            break;
                        case 5:
                            break;
                        case 7:
                            break;

                    }
                    // Resets Downloading and Progress so the message no longer shows a running
                    // download after the cancel.
                    if (path != "")
                    {
                        DownloadUtil.GetInstance().Cancel(baseMessage, path);
                        baseMessage.Downloading = false;
                        baseMessage.Progress = 0;
                    }
                }
                DownloadingBaseMsgs.Clear();
            }
        }

        private void DoAddToPost(List<BaseMessage> msg)
        {
            List<string> content = new List<string>();
            List<string> filePath = new List<string>();
            List<string> defaultName = new List<string>();
            foreach (BaseMessage m in msg)
            {
                if (m.MsgType == MsgType.Text)
                {
                    content.Add(GetContent(m));
                }
                else if (CheckHaveFile(m))
                {
                    // Mirrors DoAddToKanbanCard: video and voice are copied first and dropped when
                    // the copy's path is missing, while other files keep their own path and a
                    // unique default name.
                    if (m.MsgType == MsgType.Video || m.MsgType == MsgType.Voice)
                    {
                        string path = viewModel.DoSaveAsBeforeAddToPost(m);
                        if (File.Exists(path))
                        {
                            content.Add(GetContent(m));
                            filePath.Add(path);
                            defaultName.Add(Path.GetFileName(path));
                        }
                    }
                    else
                    {
                        content.Add(GetContent(m));
                        filePath.Add(GetFilePath(m));
                        string name = "";
                        if (m.MsgType == MsgType.Image)
                        {
                            name = LorraRex.Util.Constants.ForPhrase + MessageDateTimeConverter.GetDateTimeString(TimeUtil.GetCurrentMilliseconds());
                        }
                        string pre = name;
                        int index = 1;
                        // Counter suffixes keep default names unique, so two images named in the
                        // same clock tick become name and name + UNDERLINE + "1".
                        while (defaultName.Contains(name))
                        {
                            name = pre + LorraRex.Util.Constants.UNDERLINE + index;
                            index++;
                        }
                        defaultName.Add(name);
                    }
                }
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                CloseProgressDialog();
                // A cancel that arrives after the wait has finished is honoured here: the post
                // window is not opened, and the flag is cleared for the next run.
                if (!StopAddToProcess)
                {
                    GoCreatePost(content, filePath, defaultName);
                }
                else
                {
                    StopAddToProcess = false;
                }
            });
        }

        private void GoCreatePost(List<string> content, List<string> filePath, List<string> defaultName)
        {
            // With no current room there is nowhere to post, so the request is dropped without a
            // message.
            string roomId = viewModel.GetCurrentRoomId(false);
            if (roomId == string.Empty)
            {
                return;
            }
            // Any open create window for this room, keyed by room id, UNDERLINE and the moment
            // type, is cleared and closed first, so only one create window per room is open.
            CreateMomentWindow createMomentWindow = DataManager.GetInstance().GetCreateMomentWindow(roomId + LorraRex.Util.Constants.UNDERLINE + LorraRex.Util.Constants.POST_TYPE_MOMENT);
            if (createMomentWindow != null)
            {
                createMomentWindow.ClearContent();
                createMomentWindow.Close();
            }
            // The text parts are joined with newlines into one body. The window is opened as a
            // post even though it is keyed under the moment type above.
            CreateMomentWindow window = new(viewModel.RoomDisplayText, roomId, string.Join(Environment.NewLine, content), filePath, defaultName, LorraRex.DB.Data.ChatApi.POST_TYPE_POST);
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Show();
        }
    }
}
