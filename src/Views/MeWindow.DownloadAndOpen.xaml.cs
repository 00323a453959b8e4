/*
 * Downloads or copies the files attached to reminders in MeWindow and then opens or plays them.
 * Each entry point reads the reminder's OriMsg JSON and picks a local target path. It then either
 * copies an existing local file, or queues a thread-pool job that fetches a zip from the S3 file
 * domain through FileManager.DownloadS3File, extracts it with ZipUtil and copies the result into
 * place. UI steps from the background callbacks go through DispatcherUtil.BeginInvoke, and the
 * shared progressDialog field is opened modally by ShowProgressDialog after the job is queued and
 * closed by the callbacks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using Application = System.Windows.Application;
using Environment = System.Environment;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;

namespace LorraRex.Views;

public partial class MeWindow : Window
{
    /// <summary>
    /// Resolves a schedule attachment to a path the user picks and opens it. It tries three sources
    /// in order: an existing file at schedulePath, then the local file named by the linked
    /// message's content, then a download. A reminder with GlobalId above zero downloads by the
    /// linked message's thumbnail_path; otherwise fileKey is used with a shortened domain.
    /// </summary>
    private void DownloadScheduleFileAndOpen(DB.Data.Reminder reminder, string schedulePath, string fileKey)
    {
        var contentObject = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
        // Asks for a save location named after the file name in the reminder's content; the
        // returned path is the final copy target for every branch below.
        var nodeS = OpenFileUtil.SaveFileAs("", CommonUtil.GetFileName(CommonUtil.GetStringFromJson(contentObject, "content")));
        // An empty result from SaveFileAs shows the SettingWindow built with 10, modally over the
        // owner window, and nothing is copied or downloaded.
        if (nodeS.Equals(string.Empty))
        {
            var settingWindow = new SettingWindow(10);
            settingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            settingWindow.Owner = DialogUtil.FindOwnerWindow(this);
            settingWindow.ShowDialog();
        }
        else
        {
            // A file already at schedulePath is reused without any download.
            if (File.Exists(schedulePath))
            {
                // File.Copy is called without the overwrite flag, so an existing file at nodeS
                // makes it throw rather than replace it.
                File.Copy(schedulePath, nodeS);
                // The chosen path is recorded as thumbnail_path in the reminder's OriMsg, and the
                // file is opened, only after the copy is confirmed on disk.
                if (File.Exists(nodeS))
                {
                    contentObject["thumbnail_path"] = nodeS;
                    reminder.OriMsg = contentObject.ToString();
                    OpenFileUtil.OpenFile(nodeS);
                }
            }
            else
            {
                // A positive GlobalId means the reminder points at a stored message, whose own
                // JSON becomes the source; otherwise the passed fileKey is used directly.
                if (reminder.GlobalId > 0)
                {
                    BaseMessage? baseMessage;
                    // IsGroup picks which message store the GlobalId is looked up in.
                    if (!reminder.IsGroup)
                        baseMessage = DBManager.GetInstance().GetMessageByGlobalID(reminder.GlobalId);
                    else
                        baseMessage = DBManager.GetInstance().GetGroupMessageByGlobalID(reminder.GlobalId);
                    // With no stored message there is nothing to copy or download from, so the
                    // method ends without feedback.
                    if (baseMessage == null)
                    {
                        return;
                    }

                    var baseContentObject = CommonUtil.GetJsonObjectFromString(baseMessage.OriMsg);
                    var po = CommonUtil.GetStringFromJson(baseContentObject, "content");
                    // The linked message's content is treated as a local file path; when it
                    // exists, the file is first copied to schedulePath and then from there to the
                    // chosen path.
                    if (File.Exists(po))
                    {
                        File.Copy(po, schedulePath);
                        File.Copy(schedulePath, nodeS);
                        if (File.Exists(nodeS))
                        {
                            contentObject["thumbnail_path"] = nodeS;
                            reminder.OriMsg = contentObject.ToString();
                            OpenFileUtil.OpenFile(nodeS);
                        }
                    }
                    else
                    {
                        // Without a local file, the linked message's thumbnail_path becomes the
                        // download key, with every ".webm" substring removed by Replace.
                        var baseFileKey = CommonUtil.GetStringFromJson(baseContentObject, "thumbnail_path").Replace(".webm", "");
                        // An empty key leaves nothing to fetch, so the method returns.
                        if (baseFileKey.Length == 0)
                        {
                            return;
                        }

                        var baseUrl = ServerConstant.GetFileS3Domain() + baseFileKey;
                        // The zip password comes from the reminder's own JSON, not from the linked
                        // message's.
                        DownloadScheduleFile(reminder, baseUrl, schedulePath, nodeS,
                            CommonUtil.GetStringFromJson(contentObject, "password_zip"));
                    }
                }
                else
                {
                    // This url keeps only the first N - 5 characters of an N-character domain
                    // string before appending fileKey. The other download urls in this file use
                    // the full domain.
                    var url = ServerConstant.GetFileS3Domain().Substring(0, ServerConstant.GetFileS3Domain().Length - 5) + fileKey;
                    DownloadScheduleFile(reminder, url, schedulePath, nodeS,
                        CommonUtil.GetStringFromJson(contentObject, "password_zip"));
                }
            }
        }
    }

    /// <summary>
    /// Downloads the zip at url on a thread-pool thread and extracts it into schedulePath with
    /// zipPassword. It then copies that file to oriPath, writes oriPath into the reminder's JSON
    /// according to MsgType, and opens or plays it. The method returns only after a callback closes
    /// the modal progress dialog.
    /// </summary>
    private void DownloadScheduleFile(DB.Data.Reminder reminder, string url, string schedulePath, string oriPath, string zipPassword, object? sender = null, MouseButtonEventArgs? e = null)
    {
        var tempPath = ZipUtil.GetTempPath();
        // The zip cache is a directory named ".zip" under ZipUtil's temp path, created on first
        // use.
        var vZipPath = Path.Combine(tempPath, ".zip");
        if (!Directory.Exists(vZipPath))
        {
            Directory.CreateDirectory(vZipPath);
        }

        // The Base64 form of the url and ".zip" are appended to that path string to name the
        // download, so the same url yields the same name on each call.
        vZipPath = vZipPath + SecureUtil.EncodeBase64(url) + ".zip";
        // The download is queued before ShowProgressDialog because that call blocks in ShowDialog
        // until a callback closes the dialog.
        ThreadPool.QueueUserWorkItem(o =>
        {
            // DownloadS3File receives three callbacks. Only the first extracts and opens the file;
            // the other two only close the progress dialog.
            new FileManager().DownloadS3File(
                url,
                vZipPath,
                (OnCompleteHandler)(data =>
                {
                    try
                    {
                        // Extraction errors are logged and swallowed; the check on schedulePath
                        // that follows decides whether anything is copied or opened.
                        ZipUtil.ExtractFromZip(vZipPath, schedulePath, zipPassword);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(MeWindow), "" + ex.Message);
                    }

                    // Copying, the JSON update and opening are queued through
                    // DispatcherUtil.BeginInvoke rather than run on the thread-pool thread.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (File.Exists(schedulePath))
                        {
                            File.Copy(schedulePath, oriPath);
                            if (File.Exists(oriPath))
                            {
                                var contentObject = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
                                // The field that receives oriPath depends on MsgType. A type other
                                // than 604, 605, 606 and 608 leaves the JSON unchanged, but it is
                                // still serialized back into OriMsg below.
                                switch (reminder.MsgType)
                                {
                                    case 604:
                                        // For 604, an empty gif_url puts the path in
                                        // thumbnail_path and a non-empty one puts it in content.
                                        if (CommonUtil.GetStringFromJson(contentObject, "gif_url").Equals(""))
                                        {
                                            contentObject["thumbnail_path"] = oriPath;
                                        }
                                        else
                                        {
                                            contentObject["content"] = oriPath;
                                        }
                                        break;
                                    case 605:
                                        contentObject["thumbnail_path"] = oriPath;
                                        break;
                                    case 606:
                                        contentObject["thumbnail_path"] = oriPath;
                                        break;
                                    case 608:
                                        contentObject["content"] = oriPath;
                                        break;
                                }

                                reminder.OriMsg = contentObject.ToString();
                                // Type 605 is not opened by OpenFileUtil: VoiceUrl is set to the
                                // copied file and the reminder goes to HandleClickVoice.
                                if (reminder.MsgType == 605)
                                {
                                    reminder.VoiceUrl = oriPath;
                                    HandleClickVoice(reminder);

                                }
                                else
                                {
                                    OpenFileUtil.OpenFile(oriPath);
                                }
                            }
                        }

                        // The dialog is closed at the end of this callback whether or not the copy
                        // and open steps ran.
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                    });
                }),
                (OnCompleteHandler)(data =>
                {
                    // The remaining callbacks only dismiss the progress dialog and leave the
                    // reminder and files untouched.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                    });
                }),
                (OnCompleteHandler)(data =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                    });
                })
            );
        });

        ShowProgressDialog();
    }

    /// <summary>
    /// Fetches the zip named by thumbnail_path, extracts it, copies the result into the file\video
    /// folder as a .webm, and opens it. The outer catch covers only code that runs on the calling
    /// thread, which includes the modal dialog; exceptions there are swallowed.
    /// </summary>
    private void DownloadVideoAndOpen(DB.Data.Reminder reminder)
    {
        try
        {
            var msgOBJ = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
            // Only the file-name part of content is kept, and an empty name ends the method before
            // any folder is created.
            var videoKey = Path.GetFileName(CommonUtil.GetStringFromJson(msgOBJ, "content"));

            if (videoKey.Equals(""))
            {
                return;
            }

            // The file\video folder under DataManager's folder is created on first use; the image,
            // voice and plain-file paths in this file also point into it.
            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\file\\video\\"))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\file\\video\\");
            }

            var videoPath = DataManager.GetInstance().GetFolder() + "\\file\\video\\" + videoKey + ".webm";
            // Collisions are avoided by retrying with random 32-character names until one is free.
            // If "<folder>\file\video\clip.webm" exists, the next try is "<folder>\file\video\<32
            // random chars>.webm", and so on.
            while (File.Exists(videoPath))
            {
                videoPath = DataManager.GetInstance().GetFolder() + "\\file\\video\\" + CommonUtil.GetRandomStr(32) + ".webm";
            }

            var tempPath = ZipUtil.GetTempPath();
            var vZipPath = Path.Combine(tempPath, ".zip");
            if (!Directory.Exists(vZipPath))
            {
                Directory.CreateDirectory(vZipPath);
            }

            // The downloaded zip is named after the video's key inside the .zip temp directory.
            var zipPath = Path.Combine(vZipPath, videoKey);
            ThreadPool.QueueUserWorkItem(o =>
            {
                var result = new FileManager().DownloadS3File(
                    ServerConstant.GetFileS3Domain() +
                    CommonUtil.GetStringFromJson(msgOBJ, "thumbnail_path"),
                    zipPath,
                    (OnCompleteHandler)(data =>
                    {
                        var zipName = CommonUtil.GetStringFromJson(msgOBJ, "password_zip");
                        try
                        {
                            // The name returned by ExtractToTemp is appended directly to
                            // ZipUtil.GetTempPath() to locate the extracted file.
                            var songName = ZipUtil.ExtractToTemp(zipPath, zipName);
                            var filePath = ZipUtil.GetTempPath() + songName;
                            if (File.Exists(filePath))
                            {
                                // Overwrite is allowed here. The progress dialog is closed by this
                                // callback only when the extracted file was found; a missing file
                                // or an exception is only logged.
                                File.Copy(filePath, videoPath, true);
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                });
                            }
                            else
                            {
                                LogUtil.GetInstance().Debug(typeof(MeWindow), "DownloadVideoAndOpen not exist:" + filePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(MeWindow), "" + ex.Message);
                        }

                        // Opening is queued separately and rechecks videoPath, so a failed
                        // extraction just skips it.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (File.Exists(videoPath))
                            {
                                OpenFileUtil.OpenFile(videoPath);
                            }
                        });
                    }),
                    (OnCompleteHandler)(data =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                        });
                    }));
            });

            // Blocks until one of the callbacks closes the dialog.
            ShowProgressDialog();
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Follows the same download-and-extract flow as DownloadVideoAndOpen. The target, however,
    /// comes from GetDefaultImagePath and is not made unique, so the overwriting copy replaces any
    /// earlier image with that name.
    /// </summary>
    private void DownloadImageAndOpen(DB.Data.Reminder reminder)
    {
        try
        {
            var msgOBJ = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
            var imageKey = Path.GetFileName(CommonUtil.GetStringFromJson(msgOBJ, "content"));

            if (imageKey.Equals(""))
            {
                return;
            }

            // The image path is derived from the stored message's ID and the key, so the same
            // message and key map to the same file.
            var imagePath = GetDefaultImagePath(reminder, imageKey);
            var tempPath = ZipUtil.GetTempPath();
            var vZipPath = Path.Combine(tempPath, ".zip");
            if (!Directory.Exists(vZipPath))
            {
                Directory.CreateDirectory(vZipPath);
            }

            // The zip is named after the image key inside the .zip temp directory.
            var zipPath = Path.Combine(vZipPath, imageKey);
            ThreadPool.QueueUserWorkItem(o =>
            {
                var result = new FileManager().DownloadS3File(
                    ServerConstant.GetFileS3Domain() +
                    CommonUtil.GetStringFromJson(msgOBJ, "thumbnail_path"),
                    zipPath,
                    (OnCompleteHandler)(data =>
                    {
                        var zipName = CommonUtil.GetStringFromJson(msgOBJ, "password_zip");
                        try
                        {
                            var songName = ZipUtil.ExtractToTemp(zipPath, zipName);
                            var filePath = ZipUtil.GetTempPath() + songName;
                            if (File.Exists(filePath))
                            {
                                File.Copy(filePath, imagePath, true);
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                });
                            }
                            else
                            {
                                LogUtil.GetInstance().Debug(typeof(MeWindow), "DownloadImageAndOpen not exist:" + filePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(MeWindow), "" + ex.Message);
                        }

                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (File.Exists(imagePath))
                            {
                                OpenFileUtil.OpenFile(imagePath);
                            }
                        });
                    }),
                    (OnCompleteHandler)(data =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                        });
                    }));
            });

            ShowProgressDialog();
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Saves a plain file to a user-chosen path, downloading and extracting it first when content
    /// does not name an existing local file. The new path is then stored in the reminder's JSON and
    /// in the stored message, and the file is opened.
    /// </summary>
    private void DownloadFileAndOpen(DB.Data.Reminder reminder)
    {
        var msgOBJ = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
        // This result is only checked for emptiness; both branches below replace oriPath with a
        // later SaveFileAs call.
        var oriPath = OpenFileUtil.SaveFileAs("", CommonUtil.GetFileName(CommonUtil.GetStringFromJson(msgOBJ, "content")));
        if (oriPath.Equals(string.Empty))
        {
            var settingWindow = new SettingWindow(10);
            settingWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            settingWindow.Owner = DialogUtil.FindOwnerWindow(this);
            settingWindow.ShowDialog();
        }
        else
        {
            // When content names an existing local file, SaveFileAs is called with that file as
            // its source and true as its third argument, and its return becomes the saved path.
            if (File.Exists(CommonUtil.GetStringFromJson(msgOBJ, "content")))
            {
                oriPath = OpenFileUtil.SaveFileAs(CommonUtil.GetStringFromJson(msgOBJ, "content"), CommonUtil.GetStringFromJson(msgOBJ, "content"), true);
                // Once the saved file is confirmed, its path is written as thumbnail_path in the
                // reminder and, through SaveMsgFilePath, in the stored message before the file is
                // opened.
                if (File.Exists(oriPath))
                {
                    msgOBJ["thumbnail_path"] = oriPath;
                    reminder.OriMsg = msgOBJ.ToString();
                    SaveMsgFilePath(msgOBJ, reminder);
                    OpenFileUtil.OpenFile(oriPath);
                }
            }
            else
            {
                // Otherwise thumbnail_path is the download key, and both it and its file-name part
                // must be non-empty.
                var fileKey = CommonUtil.GetStringFromJson(msgOBJ, "thumbnail_path");
                var fileName = Path.GetFileName(fileKey);
                if (fileKey.Equals("") || fileName.Equals(""))
                {
                    return;
                }

                var tempPath = ZipUtil.GetTempPath();
                var vZipPath = Path.Combine(tempPath, ".zip");
                if (!Directory.Exists(vZipPath))
                {
                    Directory.CreateDirectory(vZipPath);
                }

                // The downloaded zip is named after the key's file name inside the .zip temp
                // directory.
                var zipPath = Path.Combine(vZipPath, fileName);
                if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\file\\video\\"))
                {
                    Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\file\\video\\");
                }

                var filePath = DataManager.GetInstance().GetFolder() + "\\file\\video\\" + fileName;
                while (File.Exists(filePath))
                {
                    filePath = DataManager.GetInstance().GetFolder() + "\\file\\video\\" + CommonUtil.GetRandomStr(32);
                }

                ThreadPool.QueueUserWorkItem(o =>
                {
                    var result = new FileManager().DownloadS3File(
                        ServerConstant.GetFileS3Domain() + fileKey,
                        zipPath,
                        (OnCompleteHandler)(data =>
                        {
                            var zipName = CommonUtil.GetStringFromJson(msgOBJ, "password_zip");
                            try
                            {
                                var songName = ZipUtil.ExtractToTemp(zipPath, zipName);
                                // filePath is a captured variable, and here it is reassigned to
                                // the extracted file in the temp folder.
                                filePath = ZipUtil.GetTempPath() + songName;
                                if (File.Exists(filePath))
                                {
                                    // SaveFileAs supplies the destination, and File.Copy without
                                    // overwrite then copies the extracted file there. A thrown
                                    // exception lands in the catch below and is logged.
                                    oriPath = OpenFileUtil.SaveFileAs(filePath, CommonUtil.GetStringFromJson(msgOBJ, "content"), true);
                                    File.Copy(filePath, oriPath);
                                    if (File.Exists(oriPath))
                                    {
                                        // As in the local branch, the new path goes into
                                        // thumbnail_path and is persisted by SaveMsgFilePath; here
                                        // that happens on the thread-pool thread, not through the
                                        // dispatcher.
                                        msgOBJ["thumbnail_path"] = oriPath;
                                        reminder.OriMsg = msgOBJ.ToString();
                                        SaveMsgFilePath(msgOBJ, reminder);
                                        DispatcherUtil.BeginInvoke(() =>
                                        {
                                            if (progressDialog != null)
                                            {
                                                progressDialog.Close();
                                            }
                                        });
                                    }
                                    else
                                    {
                                        LogUtil.GetInstance().Debug(typeof(MeWindow), "DownloadFileAndOpen firstFile not exist:" + filePath);
                                    }
                                }
                                else
                                {
                                    LogUtil.GetInstance().Debug(typeof(MeWindow), "DownloadFileAndOpen not exist:" + filePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogUtil.GetInstance().Debug(typeof(MeWindow), "" + ex.Message);
                            }

                            // oriPath is captured, so this step sees the path set by the
                            // SaveFileAs above, or the first one if the callback failed before
                            // that call.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (File.Exists(oriPath))
                                {
                                    OpenFileUtil.OpenFile(oriPath);
                                }
                            });
                        }),
                        (OnCompleteHandler)(data =>
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                            });
                        }));
                });

                ShowProgressDialog();
            }
        }
    }

    /// <summary>
    /// Downloads and extracts a zipped file into file\video with an .mp3 extension, then hands it
    /// to HandleClickVoice. If the file is still absent when the dispatcher step runs,
    /// ShowServiceErrorDialog is shown instead.
    /// </summary>
    private void DownloadVoice(DB.Data.Reminder reminder)
    {
        try
        {
            var msgOBJ = CommonUtil.GetJsonObjectFromString(reminder.OriMsg);
            var voiceKey = Path.GetFileName(CommonUtil.GetStringFromJson(msgOBJ, "content"));

            if (voiceKey.Equals(""))
            {
                return;
            }

            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\file\\video\\"))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\file\\video\\");
            }

            var voicePath = DataManager.GetInstance().GetFolder() + "\\file\\video\\" + voiceKey + ".mp3";
            // Same collision rule as for videos: the key-based name is tried first, then random
            // 32-character names ending in .mp3.
            while (File.Exists(voicePath))
            {
                voicePath = DataManager.GetInstance().GetFolder() + "\\file\\video\\" + CommonUtil.GetRandomStr(32) + ".mp3";
            }

            var tempPath = ZipUtil.GetTempPath();
            var vZipPath = Path.Combine(tempPath, ".zip");
            if (!Directory.Exists(vZipPath))
            {
                Directory.CreateDirectory(vZipPath);
            }

            var zipPath = Path.Combine(vZipPath, voiceKey);
            ThreadPool.QueueUserWorkItem(o =>
            {
                new FileManager().DownloadS3File(
                    ServerConstant.GetFileS3Domain() +
                    CommonUtil.GetStringFromJson(msgOBJ, "thumbnail_path"),
                    zipPath,
                    (OnCompleteHandler)(data =>
                    {
                        var zipName = CommonUtil.GetStringFromJson(msgOBJ, "password_zip");
                        try
                        {
                            var songName = ZipUtil.ExtractToTemp(zipPath, zipName);
                            var filePath = ZipUtil.GetTempPath() + songName;
                            if (File.Exists(filePath))
                            {
                                // The progress dialog is closed here only when the extracted file
                                // exists; otherwise the miss is logged.
                                File.Copy(filePath, voicePath, true);
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                });
                            }
                            else
                            {
                                LogUtil.GetInstance().Debug(typeof(MeWindow), "DownloadVoice not exist:" + filePath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(MeWindow), "" + ex.Message);
                        }

                        // Playback or the error dialog is chosen by whether voicePath exists at
                        // the moment this runs.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (File.Exists(voicePath))
                            {
                                // VoiceUrl is set before HandleClickVoice so that it receives the
                                // local path.
                                reminder.VoiceUrl = voicePath;
                                HandleClickVoice(reminder);
                            }
                            else
                            {
                                ShowServiceErrorDialog();
                            }
                        });
                    }),
                    (OnCompleteHandler)(data =>
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                        });
                    }));
            });

            ShowProgressDialog();
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Writes msgOBJ, serialized by ToRelaxedJson, to the stored message matching the reminder's
    /// GlobalId, looking in the group or direct store according to IsGroup. If no message is found,
    /// nothing is written and no error is raised.
    /// </summary>
    private void SaveMsgFilePath(JsonObject msgOBJ, DB.Data.Reminder reminder)
    {
        if (reminder.IsGroup)
        {
            var msg = DBManager.GetInstance().GetGroupMessageByGlobalID(reminder.GlobalId);
            if (msg != null)
            {
                DBManager.GetInstance().UpdateGroupMessageById(msg.ID, msgOBJ.ToRelaxedJson());
            }
        }
        else
        {
            var msg = DBManager.GetInstance().GetMessageByGlobalID(reminder.GlobalId);
            if (msg != null)
            {
                DBManager.GetInstance().UpdateMessageById(msg.ID, msgOBJ.ToRelaxedJson());
            }
        }
    }

    /// <summary>
    /// Builds "&lt;folder&gt;\file\video\&lt;id&gt;_&lt;imageKey&gt;.png", where id is "group_" or
    /// "user_" plus the stored message's ID. For a group message with ID 42 and key "a1b2" this
    /// gives "...\file\video\group_42_a1b2.png". If no message is found, id stays empty and the
    /// name starts with "_", as in "_a1b2.png".
    /// </summary>
    private string GetDefaultImagePath(DB.Data.Reminder reminder, string imageKey)
    {
        var imagePath = "";
        var id = "";
        if (reminder.IsGroup)
        {
            var message = DBManager.GetInstance().GetGroupMessageByGlobalID(reminder.GlobalId);
            if (message != null)
            {
                id = "group_" + message.ID;
            }
        }
        else
        {
            var message = DBManager.GetInstance().GetMessageByGlobalID(reminder.GlobalId);
            if (message != null)
            {
                id = "user_" + message.ID;
            }
        }

        // The folder is created here as well, so the returned path's directory exists before the
        // copy.
        if (!Directory.Exists(DataManager.GetInstance().GetFolder() + "\\file\\video\\"))
        {
            Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + "\\file\\video\\");
        }

        imagePath = DataManager.GetInstance().GetFolder() + "\\file\\video\\" + id + "_" + imageKey + ".png";
        return imagePath;
    }

    /// <summary>
    /// Stores the new dialog in the progressDialog field that the download callbacks close, then
    /// shows it modally, so the caller waits here until one of them does.
    /// </summary>
    private void ShowProgressDialog()
    {
        progressDialog = new ProgressDialog();
        progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
        progressDialog.ShowDialog();
    }

    /// <summary>
    /// Shows a ServerErrorDialog built with true, centered on and owned directly by this window;
    /// any exception while creating or showing it is swallowed.
    /// </summary>
    private void ShowServiceErrorDialog()
    {
        try
        {
            var serverErrorDialog = new ServerErrorDialog(true);
            serverErrorDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            serverErrorDialog.Owner = this;
            serverErrorDialog.ShowDialog();
        }
        catch
        {
        }
    }

}
