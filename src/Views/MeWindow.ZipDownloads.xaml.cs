/*
 * Downloads the archive behind a voice, image or file message on a new thread, extracts the entry
 * named by the message's "oriName" field, and writes the local path back into the message JSON and
 * its Reminder before calling SaveMsgFilePath. The three handlers follow the same pattern:
 * FileManager.DownloadFile gets the account, the token setting, a key and the archive path, plus
 * one success callback and two failure callbacks. After a download, every callback closes
 * progressDialog through DispatcherUtil.BeginInvoke instead of on the worker thread. A successful
 * extraction then plays or opens the result.
 */
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;

using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.Views
{
    public partial class MeWindow : Window
    {
        /// <summary>
        /// Resolves both paths to absolute form and throws IOException unless path lies under
        /// dirPath. For example, dirPath "C:\v" and path "C:\v\a.amr" pass, while an "oriName" of
        /// "..\x" gives "C:\x.amr" and fails. The appended separator stops "C:\v2\a.amr" from
        /// matching "C:\v". Relative or empty inputs resolve against the current directory, and the
        /// path is returned exactly as it was passed in.
        /// </summary>
        private static string EnsureInDirectory(string dirPath, string path)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dirPath) ? "." : dirPath);
            baseDir = Path.TrimEndingDirectorySeparator(baseDir) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            // The comparison ignores case, so "C:\V\a.amr" is accepted for a base of "c:\v\".
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException($"文件路径超出目录范围: {path}");
            }
            return path;
        }

        /// <summary>
        /// Fetches the archive using voiceKey, extracts the voice entry as "&lt;oriName&gt;.amr"
        /// into the voice folder, records the path in msgOBJ["url"] and reminder.VoiceUrl, and then
        /// plays it with HandleClickVoice.
        /// </summary>
        private void HandleVoice(string voiceKey, string zipPath, JsonObject msgOBJ, Reminder reminder)
        {
            // This is a foreground thread (IsBackground is left false), so the process waits for
            // the download to finish before it can exit.
            new Thread(o =>
            {
                //下载zip文件
                FileManager fileManager = new FileManager();
                fileManager.DownloadFile(DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                voiceKey,
                zipPath,
                (data) =>
                {
                    try
                    {
                        string zipFileName = CommonUtil.GetStringFromJson(msgOBJ, "oriName", "");
                        // The folder and the name are joined without a separator. If the folder
                        // lacks a trailing separator, "C:\v" plus "a" gives "C:\va.amr", which
                        // fails the directory check and goes to the catch block.
                        string voicePath = EnsureInDirectory(LorraRex.Data.DataManager.GetInstance().GetMsgVoiceFolder(), LorraRex.Data.DataManager.GetInstance().GetMsgVoiceFolder() + zipFileName + ".amr");
                        ZipUtil.ExtractFromZip(zipPath, voicePath, zipFileName);
                        // msgOBJ is updated before it is serialized so that OriMsg carries the new
                        // local url.
                        msgOBJ["url"] = voicePath;
                        reminder.OriMsg = msgOBJ.ToString();
                        reminder.VoiceUrl = voicePath;
                        SaveMsgFilePath(msgOBJ, reminder);
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();//下载成功终止进度窗口
                            }
                            // HandleClickVoice runs only after the reminder already holds
                            // VoiceUrl, so it can use the extracted file.
                            HandleClickVoice(reminder);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // An extraction or save failure is only logged and closes the dialog,
                        // without showing the service error dialog that the download failure
                        // callbacks show.
                        LogUtil.GetInstance().Debug(typeof(MeWindow), $"获取语音消息异常: {ex.Message}");
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();//下载失败终止进度窗口
                            }
                        }));
                    }
                },
                 (o) =>
                 {
                     DispatcherUtil.BeginInvoke(new Action(() =>
                     {
                         if (progressDialog != null)
                         {
                             progressDialog.Close();//下载失败终止进度窗口
                         }
                         ShowServiceErrorDialog();
                     }));
                 },
                 (o) =>
                 {
                     DispatcherUtil.BeginInvoke(new Action(() =>
                     {
                         if (progressDialog != null)
                         {
                             progressDialog.Close();//下载失败终止进度窗口
                         }
                         ShowServiceErrorDialog();
                     }));
                 });
            }).Start();
        }
        /// <summary>
        /// Downloads using the "fileKey" read from msgOBJ, not the imageKey argument. It extracts
        /// the image under its original name into the image folder, stores the path in
        /// msgOBJ["url"] and reminder.MsgImgPath, and opens the image.
        /// </summary>
        private void HandleImage(string imageKey, string zipPath, JsonObject msgOBJ, Reminder reminder)
        {
            // The key is read on the calling thread before the worker thread starts. An absent
            // field becomes an empty string.
            string fileKey = CommonUtil.GetStringFromJson(msgOBJ, "fileKey", "");
            new Thread(o =>
            {
                //下载zip文件
                FileManager fileManager = new FileManager();
                fileManager.DownloadFile(DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                fileKey,
                zipPath,
                (data) =>
                {
                    try
                    {
                        string zipFileName = CommonUtil.GetStringFromJson(msgOBJ, "oriName", "");
                        // The image keeps its "oriName" with no added extension, so the name must
                        // still resolve inside the image folder or EnsureInDirectory throws.
                        string imagePath = EnsureInDirectory(LorraRex.Data.DataManager.GetInstance().GetMsgImageFolder(), LorraRex.Data.DataManager.GetInstance().GetMsgImageFolder() + zipFileName);//使用图片本来的名称
                        ZipUtil.ExtractFromZip(zipPath, imagePath, zipFileName);
                        msgOBJ["url"] = imagePath;
                        reminder.OriMsg = msgOBJ.ToString();
                        reminder.MsgImgPath = imagePath;
                        SaveMsgFilePath(msgOBJ, reminder);
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();//下载成功终止进度窗口
                            }
                            // The file is opened on the dispatcher only after the dialog is closed
                            // and the path has been saved.
                            OpenFileUtil.OpenFile(imagePath);
                        }));
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(MeWindow), $"保存reminderImg异常: {ex.Message}");
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();//下载失败终止进度窗口
                            }
                        }));
                    }
                },
                 (o) =>
                 {
                     DispatcherUtil.BeginInvoke(new Action(() =>
                     {
                         if (progressDialog != null)
                         {
                             progressDialog.Close();//下载失败终止进度窗口
                         }
                         ShowServiceErrorDialog();
                     }));
                 },
                 (o) =>
                 {
                     DispatcherUtil.BeginInvoke(new Action(() =>
                     {
                         if (progressDialog != null)
                         {
                             progressDialog.Close();//下载失败终止进度窗口
                         }
                         ShowServiceErrorDialog();
                     }));
                 });
            }).Start();
        }
        /// <summary>
        /// Extracts to the caller-supplied filePath, which is not passed through the directory
        /// check. It then hands that file to OpenFileUtil.SaveFileAs under the message's "name" and
        /// opens the saved copy.
        /// </summary>
        private void HandleFile(string zipPath, string filePath, JsonObject msgOBJ, Reminder reminder)
        {
            // Like HandleImage, this reads the download key from the message JSON.
            string fileKey = CommonUtil.GetStringFromJson(msgOBJ, "fileKey", "");
            new Thread(o =>
            {
                //下载zip文件
                FileManager fileManager = new FileManager();
                fileManager.DownloadFile(DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                fileKey,
                zipPath,
                (data) =>
                {
                    try
                    {
                        string zipFileName = CommonUtil.GetStringFromJson(msgOBJ, "oriName", "");
                        ZipUtil.ExtractFromZip(zipPath, filePath, zipFileName);
                        // The saved copy's path becomes "url", and "filePath" keeps the extraction
                        // location, so the message records both places.
                        string savedFilePath = OpenFileUtil.SaveFileAs(filePath, CommonUtil.GetStringFromJson(msgOBJ, "name", ""), true, false);
                        msgOBJ["url"] = savedFilePath;
                        msgOBJ["filePath"] = filePath;

                        // This branch serializes with ToRelaxedJson, while the voice and image
                        // branches use ToString.
                        reminder.OriMsg = JsonNodeExtensions.ToRelaxedJson(msgOBJ);
                        SaveMsgFilePath(msgOBJ, reminder);
                        
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();//下载成功终止进度窗口
                            }
                            OpenFileUtil.OpenFile(savedFilePath);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Any exception from extraction, save-as or SaveMsgFilePath lands here.
                        // The reminder may already hold the updated OriMsg when a later step
                        // throws.
                        LogUtil.GetInstance().Debug(typeof(MeWindow), $"保存msgfile异常: {ex.Message}");
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();//下载失败终止进度窗口
                            }
                        }));
                    }
                },
                 (o) =>
                 {
                     DispatcherUtil.BeginInvoke(new Action(() =>
                     {
                         if (progressDialog != null)
                         {
                             progressDialog.Close();//下载失败终止进度窗口
                         }
                         ShowServiceErrorDialog();
                     }));
                 },
                 (o) =>
                 {
                     DispatcherUtil.BeginInvoke(new Action(() =>
                     {
                         if (progressDialog != null)
                         {
                             progressDialog.Close();//下载失败终止进度窗口
                         }
                         ShowServiceErrorDialog();
                     }));
                 });
            }).Start();
        }
    }
}
