/*
 * Uploads local files to a kanban card and lets the user open, save or delete the card's files.
 * GetPresignedKanbanFileLinks asks the server for one presigned upload slot per file and resets
 * the shared UploadIndex, FileObjectIds and UploadFileList fields. UploadPresignedKanbanFiles then
 * uploads the files one at a time on thread-pool threads, collecting each slot's key. Once every
 * slot is used, KanbanAddFiles registers the collected records with the card. On failure at any
 * stage, progressDialog is closed on the dispatcher and a service-error dialog is shown.
 * File_MouseUp and SaveFileAs open an existing file, or save it, downloading it first when no
 * local copy is usable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using LorraRex.Util;
using LorraRex.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Data.SQLite;
using LorraRex.DB.Data;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using static LorraRex.Util.ServerConstant;
using System.Text.Json;
using LorraRex.ViewModel;
using System.Windows.Controls.Primitives;
using LorraRex.Api.Account;
using Microsoft.Win32;
using CefSharp;

namespace LorraRex.Views
{
    /// <summary>
    /// KanbanCardWindow.xaml 的交互逻辑
    /// </summary>
    public partial class KanbanCardWindow : Window, IDisposable, IRecipient<MyAtSignAction>
    {
        /// <summary>
        /// Requests fileList.Count presigned links for the current account and token. When the
        /// status is 1, it starts the upload chain with the returned data list.
        /// </summary>
        private void GetPresignedKanbanFileLinks(List<EditPostFile> fileList, bool CoverData = false)
        {
            AccountManager.GetInstance().GetPresignedLink(data =>
            {
                JsonObject jobj = data as JsonObject;
                try
                {
                    // A missing status field or a non-numeric status throws here and lands in the
                    // catch below, which shows the generic service-error dialog.
                    int status = int.Parse(jobj[ACCOUNT_STATUS].ToString());
                    if (status == 1)
                    {
                        JsonArray jArray = CommonUtil.GetJArrayFromJson(jobj, ACCOUNT_DATALIST);
                        // These shared fields must be reset before the worker starts, because
                        // UploadPresignedKanbanFiles reads UploadIndex and appends to
                        // FileObjectIds; leftovers from an earlier batch would shift the
                        // index-to-key pairing.
                        UploadIndex = 0;
                        FileObjectIds.Clear();
                        UploadFileList = fileList;
                        // Moves the upload chain off the callback thread so that uploading does
                        // not run inside the link request's completion.
                        ThreadPool.QueueUserWorkItem(o =>
                        {
                            UploadPresignedKanbanFiles(jArray, fileList, CoverData);
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                            ShowServiceErrorDialog(GetResourceString("ServiceError") + status.ToString());
                        });
                    }
                }
                catch (Exception e)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "GetPresignedKanbanFileLinks:" + e.Message);
                        ShowServiceErrorDialog(GetResourceString("ServiceError"));
                    });
                }
            }, ee =>
            {
                // Handles failure of the link request itself, as opposed to a non-1 status, and
                // marshals the dialog work to the UI thread.
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }
                    LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "GetPresignedKanbanCoverLink:" + ee.Message);
                    ShowServiceErrorDialog(GetResourceString("ServiceError"));
                });
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), fileList.Count);
        }
        /// <summary>
        /// Uploads slot jArray[UploadIndex] paired with fileList[UploadIndex], so fileList needs at
        /// least jArray.Count entries. With 3 slots, calls at index 0, 1 and 2 each upload one
        /// file, and the call at index 3 builds the records.
        /// </summary>
        private void UploadPresignedKanbanFiles(JsonArray jArray, List<EditPostFile> fileList, bool CoverData = false)
        {
            if (UploadIndex < jArray.Count)
            {
                JsonObject jsonObj = jArray[UploadIndex] as JsonObject;
                // Every file posts to the same URL; only the per-slot fields taken from
                // ACCOUNT_DATA tell the uploads apart.
                String url = ServerConstant.GetPresignedUrl();
                JsonObject fields = CommonUtil.GetJsonObjectFromJson(jsonObj, ACCOUNT_DATA);

                String filePath = fileList[UploadIndex].FilePath;
                String fileName = fileList[UploadIndex].FileName;

                FileManager fileManager = new FileManager();
                fileManager.UploadFileByPresignedLink(url, fields, filePath, fileName, result =>
                {
                    // The slot's key becomes the file's object id. Keys are added in upload order,
                    // so FileObjectIds[i] belongs to fileList[i].
                    String key = fields[ACCOUNT_KEY].ToString();
                    // The next upload is queued only after this one succeeds, so uploads run
                    // strictly one after another.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        FileObjectIds.Add(key);
                        UploadIndex++;
                        UploadPresignedKanbanFiles(jArray, fileList, CoverData);
                    });
                }, result =>
                {
                    // The failure callback does not continue the chain, so the remaining files are
                    // not uploaded. Keys already collected stay in FileObjectIds until the next
                    // reset.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "UploadPresignedKanbanFiles:" + (result?.ToString() ?? ""));
                        ShowServiceErrorDialog(GetResourceString("ServiceError"));
                    });
                }, null);
            }
            else
            {
                // 记录文件数据
                JsonArray fileArray = new JsonArray();
                // Builds one record per slot from the collected key, the file name and the file's
                // current size on disk, which is read at this moment.
                for (int i = 0; i < jArray.Count; i++)
                {
                    long fileSize = new FileInfo(fileList[i].FilePath).Length;
                    JsonObject fileObj = new JsonObject()
                    {
                        [ACCOUNT_FILEID] = FileObjectIds[i],
                        [ACCOUNT_FILENAME] = fileList[i].FileName,
                        [ACCOUNT_DATALENGTH] = fileSize
                    };
                    fileArray.Add(fileObj);
                }

                // Registration runs on another thread-pool item, separate from the upload callback
                // that reached this branch.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    KanbanAddFiles(fileArray, fileList, CoverData);
                });
            }
        }
        /// <summary>
        /// Posts fileArray to the card identified by viewModel.KanbanId and viewModel.CardId. On
        /// status 1, it mirrors each file locally and updates either the card's file list and
        /// cover, or reloads the whole card.
        /// </summary>
        private void KanbanAddFiles(JsonArray fileArray, List<EditPostFile> fileList, bool CoverData = false)
        {
            AccountManager.GetInstance().KanbanPostFile(data =>
            {
                JsonObject jobj = data as JsonObject;
                try
                {
                    int status = int.Parse(jobj[ACCOUNT_STATUS].ToString());
                    if (status == 1)
                    {
                        // A missing server time is stored as 0. The value becomes LastLogTime of
                        // the first detail message.
                        long ServerTime = jobj[KANBAN_MSG_SRVTIME] == null ? 0 : (long)jobj[KANBAN_MSG_SRVTIME];
                        viewModel.KanbanCardDetailMessages[0].LastLogTime = ServerTime;
                        // fileArray[i] and fileList[i] describe the same file, because both were
                        // built in upload order.
                        for (var i = 0; i < fileList.Count; i++)
                        {
                            JsonObject fileData = fileArray[i] as JsonObject;
                            EditPostFile localFileData = fileList[i];
                            // Maps the object id to the original local path, so SaveFileAs can
                            // later open that folder without downloading.
                            DataManager.GetInstance().SetCacheFilePath(fileData[ACCOUNT_FILEID].ToString(), localFileData.FilePath);
                            // Copies the file into the kanban file location, where File_MouseUp
                            // and SaveFileAs look for it. File.Copy is called without overwrite,
                            // so an existing destination raises an IOException, which the catch
                            // below turns into the service-error dialog.
                            if (File.Exists(localFileData.FilePath))
                            {
                                File.Copy(localFileData.FilePath, DataManager.GetInstance().GetKanbanFilePath(fileData[ACCOUNT_FILEID].ToString(), CommonUtil.GetStringFromJson(fileData, ACCOUNT_FILENAME)));
                            }
                            
                            // Builds a local file entry in the shape KanbanFileData reads. The
                            // account id fills the room id field, and the message and sender ids
                            // are empty strings.
                            JsonObject objKanbanFileData = new JsonObject()
                            {
                                [KANBAN_MSG_FILEID] = fileData[ACCOUNT_FILEID].ToString(),
                                [KANBAN_MSG_FILENAME] = CommonUtil.GetStringFromJson(fileData, ACCOUNT_FILENAME),
                                [KANBAN_MSG_FILESIZE] = CommonUtil.GetLongFromJson(fileData, ACCOUNT_DATALENGTH),
                                [SERVER_X_DATA_ROOMID] = DataManager.GetInstance().GetAccountId(),
                                [KANBAN_MSG_MESSAGEID] = "",
                                [KANBAN_MSG_SENDERUID] = "",
                            };

                            KanbanFileData Data = new KanbanFileData(objKanbanFileData);
                            // In cover mode, each file is appended to the first message's list on
                            // the UI thread with FileCount kept equal to the list size. A board
                            // change (2, null) is signalled, and SetCover is called for every file
                            // in the loop.
                            if (CoverData)
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    viewModel.KanbanCardDetailMessages[0].FileList.Add(Data);
                                    viewModel.KanbanCardDetailMessages[0].FileCount = viewModel.KanbanCardDetailMessages[0].FileList.Count;
                                });
                                RemindBoardDataChange(2, null);

                                // 修改看板卡片封面
                                SetCover(Data);
                            }
                        }

                        // Outside cover mode, nothing is added to the view model here; the card is
                        // reloaded once, after the loop, with arguments 2 and true.
                        if (!CoverData)
                        {
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                LoadKanbanCard(viewModel.KanbanId, viewModel.CardId, RoomId, 2, true);
                            });
                        }
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                            // Status 31 shows the no-edit-permission dialog and 311 calls
                            // ShowCusBan. Any other status appends its number to the service-error
                            // text.
                            if (status == 31)
                            {
                                ShowNoEditPermission();
                            }
                            else if (status == 311)
                            {
                                ShowCusBan();
                            }
                            else
                            {
                                ShowServiceErrorDialog(GetResourceString("ServiceError") + status.ToString());
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "KanbanAddFiles:" + e.Message);
                        ShowServiceErrorDialog(GetResourceString("ServiceError"));
                    });
                }
            }, ee =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }
                    LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "KanbanAddFiles:" + ee.Message);
                    ShowServiceErrorDialog(GetResourceString("ServiceError"));
                });
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), viewModel.KanbanId, viewModel.CardId, fileArray);
        }
        /// <summary>
        /// Marshals to the dispatcher, so it can be called from any thread; the dialog is modal and
        /// owned by this window.
        /// </summary>
        private void ShowMaxSizeDialog()
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                var maxLimitToast = new SingleCustomDialog
                {
                    Title = Application.Current.Resources["MaxSizeTitle"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = Application.Current.Resources["MaxSizeText"].ToString()
                };
                maxLimitToast.Owner = this;
                maxLimitToast.ShowDialog();
            });
        }
        /// <summary>
        /// Handles a click on a file tile. Images with a local file open in the photo viewer; names
        /// passing SimpleCheckFileIsImage open directly or show a tip; everything else goes through
        /// SaveFileAs. Any exception is swallowed.
        /// </summary>
        private void File_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A ClickCount of 0 is ignored, so only counted clicks act.
            if (e.ClickCount == 0) return;
            KanbanFileData data = (sender as Grid)!.DataContext as KanbanFileData;
            if (data == null)
            {
                return;
            }
            try
            {
                if (data.IsImage)
                {
                    if (File.Exists(data.FilePath))
                    {
                        // The viewer gets only the image entries, and the start index is the
                        // position among them. For files [doc, imgA, imgB], clicking imgB opens at
                        // index 1.
                        List<KanbanFileData> imgList = viewModel.KanbanCardDetailMessages[0].FileList.Where(x => x.IsImage).ToList();
                        MomentPhotoDialog.GetInstance().Title = Application.Current.Resources["PhotoTitle"].ToString();
                        MomentPhotoDialog.GetInstance().ShowWindow(imgList.IndexOf((sender as Grid)!.DataContext as KanbanFileData), new List<BaseFileData>(imgList), "", this.Title);
                    }
                }
                else
                {
                    if (CommonUtil.SimpleCheckFileIsImage(data.FileName))
                    {
                        if (File.Exists(data.FilePath))
                        {
                            // 打开文件
                            OpenFileUtil.OpenFile(data.FilePath);
                        }
                        else
                        {
                            ShowServiceErrorDialog(GetResourceString("Tip"));
                        }
                    }
                    else
                    {
                        SaveFileAs(data);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Tries three paths in order. First it opens the folder of a remembered save path that
        /// still exists. Next it offers save-as from a complete local copy. Last it asks for a
        /// destination, then downloads the file from storage.
        /// </summary>
        private void SaveFileAs(KanbanFileData file)
        {
            string savePath = DataManager.GetInstance().GetCacheFilePath(file.ObjectId);
            // An empty cached path, or one whose file was deleted, falls through to the local-copy
            // and download paths.
            if (savePath != "" && File.Exists(savePath))
            {
                OpenFileUtil.OpenFileDirectory(savePath);
            }
            else
            {
                string filePath = DataManager.GetInstance().GetKanbanFilePath(file.ObjectId, file.FileName);
                // 存在且已下载完成，直接另存为
                if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
                {
                    savePath = OpenFileUtil.SaveFileAs(filePath, file.FileName, true, true);
                    // Only a real path, not empty and neither the fail nor the cancel sentinel, is
                    // remembered and has its folder opened.
                    if (savePath != "" && savePath != Constant.SaveFileOperateFail && savePath != Constant.SaveFileOperateCancel)
                    {
                        DataManager.GetInstance().SetCacheFilePath(file.ObjectId, savePath);
                        OpenFileUtil.OpenFileDirectory(savePath);
                    }
                }
                else
                {
                    savePath = OpenFileUtil.SaveFileAs("", file.FileName, false, true);
                    // The user picks the destination before any download starts; cancelling or
                    // failing here leaves the local copy untouched.
                    if (savePath == "" || savePath == Constant.SaveFileOperateFail || savePath == Constant.SaveFileOperateCancel)
                        return;
                    // 从服务器存储桶中获取最新文件，如果存在，则先删除
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            // A stale or partial local copy is removed so the download writes a
                            // fresh file. A failed delete is ignored.
                            File.Delete(filePath);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    string url = ServerConstant.GetFileS3Domain();
                    // Drops the last five characters of the configured storage domain and appends
                    // the object id to form the download URL.
                    url = url.Substring(0, url.Length - 5);
                    url = url + file.ObjectId;
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        // The download target is filePath, the kanban location. On completion,
                        // savePath is stored as the cache path and its folder is opened.
                        AccountManager.GetInstance().SaveFileAs(url, filePath, onComplete =>
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null) { progressDialog.Close(); }
                                DataManager.GetInstance().SetCacheFilePath(file.ObjectId, savePath);
                                OpenFileUtil.OpenFileDirectory(savePath);
                            });
                        }, onFail =>
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null) { progressDialog.Close(); }
                                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "SaveFileAs:" + onFail.Message);
                                ShowServiceErrorDialog(GetResourceString("ServiceError"));
                            });
                        });
                    });
                    // The download is queued first, because ShowDialog blocks this call until a
                    // completion or failure callback closes the dialog.
                    ShowProgressDialog();
                }
            }
        }
        /// <summary>
        /// Creates a new modal dialog on each call and stores it in progressDialog, the field every
        /// failure and completion handler closes.
        /// </summary>
        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog();
            progressDialog.Owner = this;
            progressDialog.ShowDialog();
        }
        /// <summary>
        /// Deleting needs Auth of at least 2. The sender is the tile's close Image, whose
        /// DataContext is the file to delete, and a confirmation dialog is shown first.
        /// </summary>
        private void CloseFile_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 0 || viewModel.Auth < 2) return;
            KanbanFileData data = (sender as System.Windows.Controls.Image)!.DataContext as KanbanFileData;
            if (data == null)
            {
                return;
            }
            ShowConfirmDeleteFileDialog(data);
        }
    }
}
