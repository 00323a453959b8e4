/*
 * Sends a post made of text and attached files on a separate thread. When the window's RoomId is
 * set, each existing file and its thumbnail are zipped with one freshly generated AES key. Each
 * file's upload path, thumbnail, name, image size and byte length go into parallel lists. The text
 * is capped, packed into media info and encoded, and the send stops early on an empty encoding or
 * too many attachments. The sender folder uploads through FileManager.CreatePost, whose callbacks
 * return to the UI thread through DispatcherUtil.BeginInvoke; other folders hand the same data to
 * DoCreateNote.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CefSharp;
using LorraRex.Api.Account;
using LorraRex.Code;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Models;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using LorraRex.ViewModel.Data;
using LorraRex.Views.Controls;
using LorraRex.Views.Data;
using Microsoft.Toolkit.Uwp.Notifications;

namespace LorraRex.Views
{
    /// <summary>
    /// CreateMomentWindow.xaml 的互動邏輯
    /// </summary>
    public partial class CreateMomentWindow
    {
        /// <summary>
        /// Returns at once while the work runs on a new thread, which by default is a foreground
        /// thread. Encryption and encoding depend on the RoomId property, while the roomId
        /// parameter is what gets sent to the server, the events and the draft key.
        /// </summary>
        private void SendTextAndMedia(List<PostFileData> fileList, string text, UrlLinkData parseLinkData, string roomId, JsonArray receivers, long expireTime)
        {
            // Start is called with no argument, so o is null and unused.
            new Thread(new ParameterizedThreadStart(o =>
            {
                // An empty RoomId gives an empty password, which turns zipping off below.
                // Otherwise one new key is shared by every file, the media info and the new post
                // message.
                string zipPassword = RoomId.Equals("") ? "" : SecureUtil.CreateAesKey();

                // These lists are parallel, so index i describes the same file in each one.
                List<string> localPaths = new List<string>();
                List<string> localThumbPaths = new List<string>();
                List<string> fileNames = new List<string>();
                List<System.Drawing.Size> imageSizes = new List<System.Drawing.Size>();
                List<long> fileSizes = new List<long>();

                foreach (PostFileData fileData in fileList)
                {
                    // Starts empty so that a file without a thumbnail still adds one entry to
                    // localThumbPaths and keeps the lists aligned.
                    string localThumbPath = "";
                    // Entries with a null or missing path are skipped entirely, so the lists can
                    // be shorter than fileList. For example, three inputs with one deleted file
                    // give two entries.
                    if (fileData.LocalPath != null && File.Exists(fileData.LocalPath))
                    {
                        if (zipPassword.Length > 0)
                        {
                            // The archive path replaces the original in the upload list, and the
                            // thumbnail is zipped with the same password.
                            string path = ZipUtil.DoZipFile(fileData.LocalPath, zipPassword);
                            localPaths.Add(path);
                            if (fileData.LocalThumbPath != null && fileData.LocalThumbPath.Length > 0)
                            {
                                path = ZipUtil.DoZipFile(fileData.LocalThumbPath, zipPassword);
                                localThumbPath = path;
                            }
                        }
                        else
                        {
                            localPaths.Add(fileData.LocalPath);
                            if (fileData.LocalThumbPath != null && fileData.LocalThumbPath.Length > 0)
                            {
                                localThumbPath = fileData.LocalThumbPath;
                            }
                        }

                        // The name comes from the original path, not from the archive.
                        fileNames.Add(CommonUtil.GetFileName(fileData.LocalPath));
                        localThumbPaths.Add(localThumbPath);
                        imageSizes.Add(fileData.ImageSize);

                        // Records the length of the original file even when its zipped copy is
                        // uploaded. Only the DoCreateNote branch uses fileSizes.
                        FileInfo fileInfo = new FileInfo(fileData.LocalPath);
                        fileSizes.Add(fileInfo.Length);
                    }
                }

                // Caps the text at 5000 UTF-16 characters, so a 6200-character text keeps its
                // first 5000.
                if (text.Length > 5000)
                {
                    text = text.Substring(0, 5000);
                }
                
                string mediaInfo = this.CreateMediaInfo(text, parseLinkData, zipPassword);

                // An empty result counts as failure: the dialog closes, a generic error appears,
                // nothing is uploaded and no draft is saved.
                string encodePostMsg = CommonUtil.CreateEncodePostMsg(mediaInfo, RoomId);
                if (encodePostMsg == string.Empty)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        ShowServiceErrorDialog();
                    }, 0);
                    return;
                }

                // Runs after any zipping, and counts the window's ImageList and FileList rather
                // than fileList. Above 1000, a localized limit message appears.
                if (ImageList.Count + FileList.Count > 1000)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        ShowServiceErrorDialog(Application.Current.Resources[LangKey.image_file_limit].ToString());
                    }, 0);
                    return;
                }
                
                // Only the sender folder uploads directly. The progress callback passed last to
                // CreatePost is empty, so upload progress is ignored.
                if (viewModel.Type.Equals(MomentFolder.Sender))
                {
                    new FileManager().CreatePost(
                        DataManager.GetInstance().GetAccountId(),
                        DataManager.GetInstance().GetSetting(SettingKeys.Token),
                        roomId,
                        encodePostMsg,
                        localPaths,
                        localThumbPaths,
                        fileNames,
                        imageSizes,
                        receivers,
                        expireTime,
                        result =>
                        {
                            try
                            {
                                // Any parse failure, or a missing or non-numeric status, falls
                                // into the catch below.
                                JsonObject messageResponse = JsonNode.Parse(result.ToString()) as JsonObject;

                                int status = (int)messageResponse[Param.Status];
                                // A status of 1 means success, and every other value is handled as
                                // an error in the else branch.
                                if (status == 1)
                                {
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        // With a room, the new post message is built from the
                                        // response, and the room's post cache is reset before the
                                        // event is sent with true. Without a room, the event
                                        // carries false and an empty message.
                                        if (RoomId.Length > 0)
                                        {
                                            string jsonMessage = CreateNewPostMsg(messageResponse, text, zipPassword);
                                            
                                            DataManager.GetInstance().ResetPostCache(roomId);
                                            MqttEvent.GetInstance().DispatchCreateNewPost(roomId, true, jsonMessage);
                                        }
                                        else
                                        {
                                            MqttEvent.GetInstance().DispatchCreateNewPost(roomId, false, "");
                                        }

                                        if (viewModel.Draft != null && viewModel.Draft.Count > 0)
                                        {
                                            // Because + binds tighter than ?:, the room suffix
                                            // applies only to the CreatePost key. For example,
                                            // room "a-b" deletes CreatePost followed by "a_b".
                                            DBManager.GetInstance().DeleteDraft(viewModel.IsMomentPost ? CreateStatus.CreateMomentPost : CreateStatus.CreatePost + roomId.Replace('-', '_'));
                                        }

                                        if (progressDialog != null)
                                        {
                                            progressDialog.Close();
                                        }
                                        Close();
                                    }, 0);
                                }
                                else
                                {
                                    DispatcherUtil.BeginInvoke(() =>
                                    {
                                        if (progressDialog != null)
                                        {
                                            progressDialog.Close();
                                        }
                                        
                                        // Status 311 shows the ban notice without saving a draft.
                                        // Any other failing status saves the draft before the
                                        // error dialog.
                                        if (status == 311)
                                        {
                                            ShowCusBan();
                                        }
                                        else
                                        {
                                            SaveDraft();
                                            ShowServiceErrorDialog();
                                        }
                                    }, 0);
                                }
                            }
                            catch (Exception)
                            {
                                // An exception while handling the response closes the dialog and
                                // shows the error, but it does not save the draft.
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    ShowServiceErrorDialog();
                                }, 0);
                            }
                        }, result =>
                        {
                            // An upload failure saves the draft first, so the user's content
                            // survives the error.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                SaveDraft();

                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                ShowServiceErrorDialog();
                            },0);
                        }, (totalBytesRead, speedInKbps) =>
                        {
                        });

                }
                else
                {
                    // Non-sender folders pass the folder, the sender folder, 0 and fileSizes to
                    // DoCreateNote. An empty receivers array becomes "", and any other array is
                    // passed as its JSON text.
                    DoCreateNote(viewModel.Type, MomentFolder.Sender, roomId, 0, encodePostMsg, localPaths, localThumbPaths, fileNames, imageSizes, fileSizes, receivers.Count == 0 ? "" : receivers.ToString(), expireTime);
                }
                
            })).Start();
        }
    }
}
