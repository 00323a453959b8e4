/*
 * Lets the moment editor open, download, save and remove a moment's image and file attachments,
 * and sends new or edited moments to the server. Downloads fetch a password-protected zip through
 * FileManager.DownloadFileEx, using the creator's note domain plus the account and token. The zip
 * is then extracted with the moment's ZipPassword, and the UI work is handed back through
 * DispatcherUtil.BeginInvoke. A new moment goes CreateMoment → DoCreateNote, which saves an
 * unfinished post and queues it with UploadNoteUtil. An edit chains AddPostFiles → DeletePostFiles
 * → EditPost, and a step runs only after the previous one returns SUCCESS and there is still
 * something to change. The methods share ImageList, FileList, momentData, Receivers, viewModel and
 * the single progressDialog, which every finishing path closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using Image = System.Windows.Controls.Image;
using Size = System.Drawing.Size;

namespace LorraRex.Views
{
    public partial class CreateMomentWindow : System.Windows.Window
    {
        /// <summary>
        /// Downloads one image of a moment into imgPath, then redraws its tile. The remote id is
        /// ThumbObjId, or ObjectId when ThumbObjId is empty. The id plus ".png" is appended to the
        /// temp Imgs folder path to name the downloaded zip. index and imageList are captured so
        /// the callback can redraw that slot later.
        /// </summary>
        private void DownloadPostImage(long creatorId, string zipPassword, string imgPath, PostFileData postFileData, List<PostFileData> imageList, int index)
        {
            // A path already registered with DataManager as downloading returns at once, so a
            // second call for the same imgPath does not start a parallel download.
            if (DataManager.GetInstance().CheckDownlaodImage(imgPath))
            {
                return;
            }
            // The path is registered before any file work starts; of the three handlers below,
            // only the cancel handler removes it again.
            DataManager.GetInstance().AddDownlaodImage(imgPath);

            // Any old copy is removed so the extracted image replaces it; a failed delete is
            // ignored and the download goes on.
            if (File.Exists(imgPath))
            {
                try
                {
                    File.Delete(imgPath);
                }
                catch (Exception) { }
            }

            string tempPath = ZipUtil.GetTempPath();
            string vZipPath = Path.Combine(tempPath, "Imgs");
            if (!Directory.Exists(vZipPath))
            {
                Directory.CreateDirectory(vZipPath);
            }
            // Example: with ThumbObjId "" and ObjectId "abc", the id part is "abc" and ".png"
            // follows it. With ThumbObjId "t1", "t1" is used for both this name and the remote
            // request.
            vZipPath = vZipPath + ((postFileData.ThumbObjId.Equals("")) ? postFileData.ObjectId : postFileData.ThumbObjId) + ".png";

            // Remote folder is the note domain, then the creator id, then "/". The handlers passed
            // are, by their log text, success, cancel and failure, in that order.
            new FileManager().DownloadFileEx(ServerConstant.GetPresistenceNoteDomain() + creatorId.ToString() + "/",
                    DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), (postFileData.ThumbObjId.Equals("")) ? postFileData.ObjectId : postFileData.ThumbObjId, vZipPath,
            new OnCompleteHandler(delegate (object data)
            {
                try
                {                                             
                    // The downloaded file is a zip locked with the moment's password; extraction
                    // writes the real image to imgPath.
                    ZipUtil.ExtractFromZip(vZipPath, imgPath, zipPassword);

                    // SetImageUrl changes controls, so it runs on the UI thread.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // The list may have shrunk while the download ran (an image removed
                        // through Image_MouseLeftButtonDown), so the slot is redrawn only if the
                        // index still exists.
                        if (imageList.Count > index)
                        {
                            SetImageUrl(index, imageList);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // An extraction error is only logged; the tile keeps whatever it showed
                    // before.
                    LogUtil.GetInstance().Debug(this.GetType(), "Create Moment Window DownloadPostImage Exception : " + ex.Message);
                }
            }),
            new OnCompleteHandler(data =>
            {
                DataManager.GetInstance().RemoveDownlaodImage(imgPath);
                LogUtil.GetInstance().Debug(typeof(PostFileData), "Progress canceled");
            }),
            new OnCompleteHandler(data =>
            {
                LogUtil.GetInstance().Debug(typeof(PostFileData), "Progress failed");
            }), null);
        }

        /// <summary>
        /// Handles a click on an image tile; Tag holds the slot index as text. Slot 4 doubles as a
        /// "more" tile once there are over five images. Example: with 7 images, tag "4" opens the
        /// list dialog; with exactly 5, tag "4" opens the fifth image itself.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A bad Tag, a parse error or an index outside ImageList ends here and is ignored
            // without any message.
            try
            {
                int index = int.Parse(((Border)sender).Tag.ToString());
                if (index == 4 && ImageList.Count > 5)
                {
                    // The dialog gets a copy of ImageList and an empty password when there is no
                    // momentData, as for a post still being written.
                    ShowImageListDialog(new List<PostFileData>(ImageList), momentData == null ? "" : momentData.ZipPassword);
                }
                else
                {
                    // An image with a local path opens straight away; only images that have no
                    // local path yet go through DownloadFile.
                    if (ImageList[index].LocalPath != null && ImageList[index].LocalPath.Length > 0)
                    {
                        OpenFileUtil.OpenFile(ImageList[index].LocalPath);
                    } else
                    {
                        DownloadFile(ImageList[index]);
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Opens an image attachment, downloading it first when needed. Moments in a moment room
        /// (CommonUtil.IsMomentRoomId) work through a user-chosen save location kept in the cache
        /// path; other posts use the fixed post file path. Order: open a known copy; otherwise use
        /// a finished download at the post path; otherwise download in the background.
        /// </summary>
        private void DownloadFile(PostFileData postFileData)
        {
            // Without momentData, doSaveAs is false and the fixed post path is used.
            bool doSaveAs = momentData != null && CommonUtil.IsMomentRoomId(momentData.RoomId);
            string savePath = doSaveAs ? DataManager.GetInstance().GetCacheFilePath(postFileData.ObjectId) :
                            DataManager.GetInstance().GetPostFilePath(postFileData.ObjectId, postFileData.FileName);

            // An empty savePath means no location has been recorded for this object.
            if(savePath != "" && File.Exists(savePath))
            {
                OpenFileUtil.OpenFile(savePath);
            } else
            {
                // The fixed location where a finished download of this object lives, used
                // whichever way savePath was chosen.
                string filePath = DataManager.GetInstance().GetPostFilePath(postFileData.ObjectId, postFileData.FileName);

                // A file of length zero counts as not downloaded, so it goes on to the download
                // branch.
                if (File.Exists(filePath) && (new FileInfo(filePath)).Length > 0)
                {
                    if (doSaveAs)
                    {
                        savePath = OpenFileUtil.SaveFileAs(filePath, postFileData.FileName, true);
                        // SaveFileAs can return "", "LOCATION_ERROR" or the text of the
                        // within_cache resource; none of these counts as a save. Only a real path
                        // is stored with SetCacheFilePath, so the next click opens it at once.
                        if (savePath != "" && savePath != "LOCATION_ERROR" && savePath != System.Windows.Application.Current.FindResource("within_cache").ToString())
                        {
                            DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                            OpenFileUtil.OpenFile(savePath);
                        }
                    } else
                    {
                        // When doSaveAs is false, savePath came from the same GetPostFilePath call
                        // as filePath, so this opens the downloaded file itself.
                        OpenFileUtil.OpenFile(savePath);
                    }
                }
                else
                {
                    if (doSaveAs)
                    {
                        // For moment rooms the user is asked for a location before any download
                        // starts, and the same three results as above end the method.
                        savePath = OpenFileUtil.SaveFileAs("", postFileData.FileName, false, true);
                        if (savePath == "" || savePath == "LOCATION_ERROR" || savePath == System.Windows.Application.Current.FindResource("within_cache").ToString())
                        {
                            return;
                        }
                    }

                    // Removes the old file at the download target before the new download writes
                    // there.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception) { }
                    }

                    // The download runs on a pool thread so the window stays responsive; errors
                    // thrown while starting it are logged.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            // With no moment loaded, DBManager does the download; the callbacks
                            // below apply only to moments.
                            if (momentData == null)
                            {
                                DBManager.GetInstance().DownloadPostFile(postFileData);
                            } else
                            {
                                // Unlike the image path, the zip is written straight into filePath
                                // and unpacked in place further down.
                                new FileManager().DownloadFileEx(ServerConstant.GetPresistenceNoteDomain() + momentData.CreatorId.ToString() + "/",
                                        DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), postFileData.ObjectId, filePath,
                                new OnCompleteHandler(delegate (object data)
                                {
                                    try
                                    {                                       
                                        string zipPassword = momentData.ZipPassword;
                                        // Source and destination are the same path, so the zip at
                                        // filePath is replaced by its content.
                                        ZipUtil.ExtractFromZip(filePath, filePath, zipPassword);
                                        // Setting LocalPath makes the next tile click open the
                                        // file directly instead of downloading it again.
                                        postFileData.LocalPath = filePath;

                                        // For moment rooms the progress dialog is closed and Save
                                        // As is shown again on the UI thread; on success the
                                        // chosen path is stored and opened.
                                        if (doSaveAs)
                                        {
                                            DispatcherUtil.BeginInvoke(new Action(() =>
                                            {
                                                if (progressDialog != null)
                                                {
                                                    progressDialog.Close();
                                                }
                                                
                                                System.Threading.Thread.Sleep(100);
                                                savePath = OpenFileUtil.SaveFileAs(filePath, postFileData.FileName, true);
                                                if (savePath != "" && savePath != "LOCATION_ERROR" && savePath != System.Windows.Application.Current.FindResource("within_cache").ToString())
                                                {                                                                                               
                                                    DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                                                    OpenFileUtil.OpenFile(savePath);
                                                }
                                            }));
                                        } else
                                        {
                                            // Without save-as, savePath is the post file path,
                                            // which now holds the extracted file.
                                            OpenFileUtil.OpenFile(savePath);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogUtil.GetInstance().Debug(this.GetType(), "Create Moment Window DownloadFile Exception : " + ex.Message);
                                    }
                                }),
                                new OnCompleteHandler(data =>
                                {
                                    LogUtil.GetInstance().Debug(this.GetType(), "Progress canceled");
                                }),
                                new OnCompleteHandler(data =>
                                {
                                    LogUtil.GetInstance().Debug(this.GetType(), "Progress failed");
                                }), null);

                                ShowProgressDialog();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Error(ex);
                        }
                    });

                    // Shown on the calling thread right after the work is queued.
                    ShowProgressDialog();
                }
            }           
        }

        /// <summary>
        /// Handles a click on a file tile. A file that exists locally has its folder opened instead
        /// of the file. Otherwise, only an existing moment (momentData set) goes on to OpenFile;
        /// for a post still being written, nothing happens.
        /// </summary>
        private void File_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int index = int.Parse(((Border)sender).Tag.ToString());
                if (FileList[index].LocalPath != null && File.Exists(FileList[index].LocalPath))
                {
                    OpenFileUtil.OpenFileDirectory(FileList[index].LocalPath);
                } else
                {
                    if (momentData != null)
                    {
                        OpenFile(FileList[index], momentData.ZipPassword);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Opens the full file list in a dialog with a copy of FileList and the moment's password,
        /// or "" if there is no moment.
        /// </summary>
        private void FileMore_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowFileListDialog(new List<PostFileData>(FileList), momentData == null ? "" : momentData.ZipPassword);
        }

        /// <summary>
        /// Handles the remove icon on an image tile.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled so it does not route on to handlers on parent elements.
            e.Handled = true;

            try
            {
                int index = int.Parse(((Image)sender).Tag.ToString());
                // In "new" mode, images without a server ObjectId are counted in NewItemCount.
                // Example: three local images give a count of 3, and removing one gives 2.
                // Removing a server image leaves the count alone.
                if (viewModel.Type == "new" && ImageList[index].ObjectId == "")
                {
                    viewModel.NewItemCount--;
                }
                ImageList.RemoveAt(index);
                // Rebuilding the image view also renumbers the tiles, so Tag indices match the new
                // list positions.
                HandleImageView();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Removes a file from FileList in the same way images are removed, but adjusts no counter,
        /// and redraws the file tiles.
        /// </summary>
        private void DeleteFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            try
            {
                int index = int.Parse(((Image)sender).Tag.ToString());                
                FileList.RemoveAt(index);
                HandleFileView();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Saves a moment file to a place the user picks and opens its folder. A known cached
        /// location is opened directly. A finished download at the post path is copied out through
        /// Save As. Otherwise the user picks a place first, the zip is downloaded to the temp Files
        /// folder and extracted to the post path, and Save As is offered again.
        /// </summary>
        private void OpenFile(PostFileData postFileData, string zipPassword)
        {
            // Unlike DownloadFile, this always works through the cached, user-chosen path,
            // whatever the room type.
            string savePath = DataManager.GetInstance().GetCacheFilePath(postFileData.ObjectId);

            if (savePath != "" && File.Exists(savePath))
            {
                OpenFileUtil.OpenFileDirectory(savePath);
            }else
            {
                string filePath = DataManager.GetInstance().GetPostFilePath(postFileData.ObjectId, postFileData.FileName);

                if (File.Exists(filePath) && (new FileInfo(filePath)).Length > 0)
                {
                    // Each successful save records its path, so a later call takes the first
                    // branch and only opens the folder.
                    savePath = OpenFileUtil.SaveFileAs(filePath, postFileData.FileName, true);
                    if (savePath != "" && savePath != "LOCATION_ERROR" && savePath != System.Windows.Application.Current.FindResource("within_cache").ToString())
                    {
                        DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                        OpenFileUtil.OpenFileDirectory(savePath);
                    }
                } else
                {
                    // Asking before downloading lets a cancel or a bad location stop the method
                    // before any network work starts.
                    savePath = OpenFileUtil.SaveFileAs("", postFileData.FileName);
                    if (savePath == "" || savePath == "LOCATION_ERROR" || savePath == System.Windows.Application.Current.FindResource("within_cache").ToString())
                    {
                        return;
                    }

                    // Removes a stale file at the extraction target.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception) { }
                    }

                    string tempPath = ZipUtil.GetTempPath();
                    string vZipPath = Path.Combine(tempPath, "Files");
                    if (!Directory.Exists(vZipPath))
                    {
                        Directory.CreateDirectory(vZipPath);
                    }
                    // ObjectId plus ".zip" is appended to the temp Files folder path to name the
                    // zip.
                    vZipPath = vZipPath + postFileData.ObjectId + ".zip";

                    // An old zip of the same object is removed so the download starts from
                    // nothing.
                    if (File.Exists(vZipPath))
                    {
                        try
                        {
                            File.Delete(vZipPath);
                        }
                        catch (Exception) { }
                    }

                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        try
                        {
                            // File_MouseLeftButtonDown calls this only when momentData is
                            // non-null, and this line reads momentData.CreatorId.
                            new FileManager().DownloadFileEx(ServerConstant.GetPresistenceNoteDomain() + momentData.CreatorId.ToString() + "/",
                                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), postFileData.ObjectId, vZipPath,
                            new OnCompleteHandler(delegate (object data)
                            {
                                try
                                {
                                    // The zip stays in temp while its content goes to the post
                                    // path; a later call then finds a non-empty file and takes the
                                    // second branch.
                                    ZipUtil.ExtractFromZip(vZipPath, filePath, zipPassword);

                                    DispatcherUtil.BeginInvoke(new Action(() =>
                                    {
                                        if (progressDialog != null)
                                        {
                                            progressDialog.Close();
                                        }

                                        // The progress dialog is closed just before the Save As
                                        // dialog opens.
                                        System.Threading.Thread.Sleep(100);
                                        // Uses a local _savePath so the savePath chosen before the
                                        // download is left unchanged.
                                        string _savePath = OpenFileUtil.SaveFileAs(filePath, postFileData.FileName, true);
                                        if (_savePath != "" && _savePath != "LOCATION_ERROR" && _savePath != System.Windows.Application.Current.FindResource("within_cache").ToString())
                                        {
                                            DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, _savePath);
                                            OpenFileUtil.OpenFileDirectory(_savePath);
                                        }
                                    }));
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.GetInstance().Debug(this.GetType(), "Create Moment Window OpenFile Exception : " + ex.Message);
                                }
                            }),
                            new OnCompleteHandler(data =>
                            {
                                LogUtil.GetInstance().Debug(this.GetType(), "Progress canceled");
                            }),
                            new OnCompleteHandler(data =>
                            {
                                LogUtil.GetInstance().Debug(this.GetType(), "Progress failed");
                            }), null);

                            ShowProgressDialog();
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Error(ex);
                        }                        
                    });

                    // Shown on the calling thread as soon as the work is queued; each callback
                    // closes progressDialog.
                    ShowProgressDialog();
                }
            }            
        }               

        /// <summary>
        /// Loads the note with noteId on a pool thread and stores its receivers in Receivers. With
        /// waitResult true, a progress dialog is shown and the result decides the next dialog.
        /// SUCCESS opens the specific-friends dialog, NOT_FOUND shows the no-post dialog and closes
        /// the window, and anything else shows a service error. With waitResult false, only
        /// Receivers is updated, and progressDialog is still closed if it exists.
        /// </summary>
        private void GetReceivers(long noteId, bool waitResult)
        {
            ThreadPool.QueueUserWorkItem(o => {

                AccountManager.GetInstance().GetNote(new AccountManager.OnRequestSuccessHandler(delegate (object data) {
                    try
                    {
                        JsonObject root = data as JsonObject;
                        // A missing or non-numeric status throws and goes to the catch below,
                        // which the user sees as a service error.
                        int status = (int)root["status"];
                        if (status == (int)AccountConstants.Result.SUCCESS)
                        {
                            JsonObject note = CommonUtil.GetJsonObjectFromJson(root, "note");

                            // Receivers is set on the pool thread before the UI callback runs, so
                            // ShowSpecificFriendsDialog sees the new value.
                            Receivers = CommonUtil.GetJArrayFromJson(note, "receivers");

                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }

                                if (waitResult)
                                {
                                    ShowSpecificFriendsDialog();
                                }
                            });
                        } else if(status == (int)AccountConstants.Note.NOT_FOUND)
                        {
                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }

                                if (waitResult)
                                {                                    
                                    ShowNoPostDialog();

                                    // The window closes because the note it would edit no longer
                                    // exists.
                                    this.Close();
                                }
                            });                            
                        } else
                        {
                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }

                                if (waitResult)
                                {
                                    ShowServiceErrorDialog("");
                                }
                            });
                        }
                    }catch(Exception)
                    {
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            if (waitResult)
                            {
                                ShowServiceErrorDialog("");
                            }
                        });
                    }
                }), new AccountManager.OnRequestFailHandler(e => {
                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        if (waitResult)
                        {
                            ShowServiceErrorDialog("");
                        }
                    });
                }),
                    DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), noteId);
            });

            // Only a waiting call shows progress; a quiet call leaves the UI as it is.
            if (waitResult)
            {
                ShowProgressDialog();
            }           
        }

        /// <summary>
        /// Builds a new moment on a pool thread and passes it to DoCreateNote. Only files with a
        /// LocalPath are sent. The five lists are filled together, so index i in each one describes
        /// the same file. The note goes with type "normal", action "create", server id 0, and
        /// receivers as JSON text, or "" when receivers is null.
        /// </summary>
        private void CreateMoment(string text, UrlLinkData parseLinkData, List<PostFileData> fileList, string roomId, JsonArray receivers, long expireTime)
        {
            ThreadPool.QueueUserWorkItem(o => {
                try
                {
                    List<string> zipList = new List<string>();
                    List<string> thumbList = new List<string>();
                    List<string> nameList = new List<string>();
                    List<Size> sizeList = new List<Size>();
                    List<long> fileSizeList = new List<long>();

                    foreach (PostFileData postFileData in fileList)
                    {
                        // A file without LocalPath is skipped in all five lists at once, which
                        // keeps them the same length.
                        if (postFileData.LocalPath != null)
                        {
                            zipList.Add(postFileData.LocalPath);
                            thumbList.Add(postFileData.LocalThumbPath);
                            nameList.Add(postFileData.FileName);
                            sizeList.Add(postFileData.ImageSize);
                            fileSizeList.Add(postFileData.FileSize);
                        }
                    }

                    // The password argument is "" here, while EditPost passes
                    // momentData.ZipPassword.
                    string mediaInfo = CreateMediaInfo(text, parseLinkData, "");

                    // The media info is encoded together with the target roomId into the payload
                    // stored with the post.
                    string payload = CommonUtil.CreateEncodePostMsg(mediaInfo.ToString(), roomId);

                    string action = "create";
                    // Zero because the note does not exist on the server yet.
                    long serverNoteId = 0;

                    DoCreateNote("normal", action, roomId, serverNoteId, payload, zipList, thumbList, nameList, sizeList, fileSizeList, receivers == null ? "" : receivers.ToString(), expireTime);
                }
                catch (Exception ex)
                {
                    // On any error the window stays open after the error dialog, so the user can
                    // try again.
                    LogUtil.GetInstance().Error(ex);

                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                        
                        ShowServiceErrorDialog("");
                    });
                }
            });

            ShowProgressDialog();
        }

        /// <summary>
        /// Stores the post as unfinished in the local DB, then hands it to UploadNoteUtil. Runs on
        /// the caller's thread, which for CreateMoment is a pool thread. If the DB step returns
        /// null, an error is shown and the window stays open. On success, the UI thread closes
        /// progress, sends the matching MQTT event and closes the window.
        /// </summary>
        private void DoCreateNote(string type, string action, string roomId, long serverNoteId, string payload, List<string> zipList, List<string> thumbList, List<string> nameList, List<Size> sizeList, List<long> fileSizeList, string receivers, long expireTime)
        {
            PostData post = DBManager.GetInstance().SaveUnfinishedPost(type, action, roomId, serverNoteId, payload, zipList, thumbList, nameList, sizeList, fileSizeList, receivers, expireTime);

            if (post == null)
            {
                DispatcherUtil.BeginInvoke(() => {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }

                    ShowServiceErrorDialog("");
                });
            } else
            {
                // The post is queued for upload at this point, before the window closes.
                UploadNoteUtil.GetInstance().Add(post);

                DispatcherUtil.BeginInvoke(() => {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }
                    
                    // "create" announces a new post in the room; any other action is announced as
                    // an edit of post.NoteId.
                    if(action == "create")
                    {
                        MqttEvent.GetInstance().DispatchCreateNewPost(post.RoomId, false, "");
                    } else
                    {
                        MqttEvent.GetInstance().DispatchEditPost(post.RoomId, post.NoteId);
                    }

                    this.Close();
                });
            }
        }

        /// <summary>
        /// First step of an edit: uploads newly added files to the existing note. An added file
        /// counts only if its LocalPath exists on disk. With a non-empty ZipPassword, the file and
        /// its thumbnail are zipped with that password; otherwise the raw paths are used. After
        /// SUCCESS the chain goes on to deletions, then to content changes.
        /// </summary>
        private void AddPostFiles(MomentData momentData, List<PostFileData> addList, List<string> deleteList, string content, UrlLinkData parseLinkData, string roomId, JsonArray receivers)
        {
            // Shared by the file and its thumbnail, so both can be opened with the moment's one
            // password.
            string zipPassword = momentData.ZipPassword;

            List<string> zipList = new List<string>();
            List<string> thumbList = new List<string>();
            List<string> nameList = new List<string>();
            List<Size> sizeList = new List<Size>();

            foreach (PostFileData postFileData in addList)
            {
                string thumb = "";

                // Files missing on disk are dropped from all four lists, which keeps them
                // index-aligned.
                if (postFileData.LocalPath != null && File.Exists(postFileData.LocalPath))
                {
                    if (zipPassword.Length > 0)
                    {
                        string zipFilePath = ZipUtil.DoZipFile(postFileData.LocalPath, zipPassword);
                        zipList.Add(zipFilePath);

                        // With no thumbnail, thumb stays "", so thumbList still gets one entry per
                        // file.
                        if (postFileData.LocalThumbPath != null && postFileData.LocalThumbPath.Length > 0)
                        {
                            zipFilePath = ZipUtil.DoZipFile(postFileData.LocalThumbPath, zipPassword);
                            thumb = zipFilePath;
                        }
                    }
                    else
                    {
                        zipList.Add(postFileData.LocalPath);

                        if (postFileData.LocalThumbPath != null && postFileData.LocalThumbPath.Length > 0)
                        {
                            thumb = postFileData.LocalThumbPath;
                        }
                    }
                    // The name comes from the local path, not from the FileName property.
                    nameList.Add(CommonUtil.GetFileName(postFileData.LocalPath));
                    thumbList.Add(thumb);
                    sizeList.Add(postFileData.ImageSize);
                }
            }

            // This upload runs even when zipList is empty, for example when an edit only deletes
            // files or changes text.
            new FileManager().AddPostFiles(DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), momentData.NoteId, zipList, thumbList,
                nameList, sizeList, new OnCompleteHandler(delegate (object result)
                {
                    try
                    {
                        JsonObject data = JsonNode.Parse(result.ToString()) as JsonObject;

                        // A non-numeric or missing status throws into the catch below.
                        int status = (int)data["status"];

                        if (status == (int)AccountConstants.Result.SUCCESS)
                        {
                            // Deletions run before the content update; both later steps get
                            // closeIfFail true.
                            if(deleteList.Count > 0)
                            {
                                // A null content, roomId or receivers means that part is
                                // unchanged, so EditPost runs only if at least one changed.
                                DeletePostFiles(momentData, deleteList, content, parseLinkData, roomId, receivers, true);
                            } else if(content != null ||  roomId != null || receivers != null)
                            {
                                EditPost(momentData, content, parseLinkData, roomId, receivers, true);
                            }
                            else
                            {
                                // With nothing left to change, the edit is announced and the
                                // window closes.
                                MqttEvent.GetInstance().DispatchEditPost(momentData.RoomId, momentData.NoteId);

                                DispatcherUtil.BeginInvoke(() => {
                                    if (progressDialog != null)
                                    {
                                        progressDialog.Close();
                                    }
                                    this.Close();
                                });
                            }
                        } else
                        {
                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }

                                // A CUS_BAN status gets its own dialog; here the window stays
                                // open, unlike the later steps called with closeIfFail.
                                if(status == (int)AccountConstants.Result.CUS_BAN)
                                {
                                    ShowCusBan();
                                } else
                                {
                                    ShowServiceErrorDialog("");
                                }
                            });
                        }                        
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            ShowServiceErrorDialog("");
                        });
                    }
                }),
                new OnCompleteHandler(delegate (object result)
                {
                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog("");
                    });
                }),
                new OnProgressHandler(delegate (object sender, int progress)
                {                    
                }));
        }

        /// <summary>
        /// Second step of an edit: asks the server to remove the files listed in deleteList from
        /// the note. After SUCCESS it goes on to EditPost if content, room or receivers changed, or
        /// else announces the edit and closes. With closeIfFail true, every failure path closes the
        /// window after its error dialog.
        /// </summary>
        private void DeletePostFiles(MomentData momentData, List<string> deleteList, string content, UrlLinkData parseLinkData, string roomId, JsonArray receivers, bool closeIfFail)
        {
            AccountManager.GetInstance().DeleteNoteFiles(new AccountManager.OnRequestSuccessHandler(delegate (object data) {
                try
                {
                    JsonObject root = data as JsonObject;
                    int status = (int)root["status"];
                    if (status == (int)AccountConstants.Result.SUCCESS)
                    {
                        // The same null-means-unchanged rule as in AddPostFiles.
                        if (content != null || roomId != null || receivers != null)
                        {
                            EditPost(momentData, content, parseLinkData, roomId, receivers, true);
                        }
                        else
                        {
                            MqttEvent.GetInstance().DispatchEditPost(momentData.RoomId, momentData.NoteId);

                            DispatcherUtil.BeginInvoke(() => {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                this.Close();
                            });
                        }
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            // A ban result shows ShowCusBan instead of the general error.
                            if (status == (int)AccountConstants.Result.CUS_BAN)
                            {
                                ShowCusBan();
                            }
                            else
                            {
                                ShowServiceErrorDialog("");
                            }

                            // Closing here also applies to ban and service errors, since both
                            // branches fall through to this check.
                            if (closeIfFail)
                            {
                                this.Close();
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog("");

                        if (closeIfFail)
                        {
                            this.Close();
                        }
                    });
                }
            }), new AccountManager.OnRequestFailHandler(delegate (Exception e)
            {
                // A request that never got a response is handled like a failed status.
                DispatcherUtil.BeginInvoke(() => {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }

                    ShowServiceErrorDialog("");

                    if (closeIfFail)
                    {
                        this.Close();
                    }
                });
            }),
                    DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), deleteList, momentData.NoteId);
        }

        /// <summary>
        /// Last step of an edit: sends new content, room and receivers for the note. A payload is
        /// built only when content or roomId changed. Missing parts are filled from the moment, so
        /// a room-only change re-encodes momentData.Msg for the new room. When only receivers
        /// changed, payload stays null and is sent like that.
        /// </summary>
        private void EditPost(MomentData momentData, string content, UrlLinkData parseLinkData, string roomId, JsonArray receivers, bool closeIfFail)
        {
            string payload = null;
            if (content != null || roomId != null)
            {
                // The moment's password is used here, while CreateMoment passes "".
                string mediaInfo = CreateMediaInfo(content ?? momentData.Msg, parseLinkData, momentData.ZipPassword);
                
                // Encodes with the new room when one is given, or else the moment's current room.
                payload = CommonUtil.CreateEncodePostMsg(mediaInfo, roomId ?? momentData.RoomId);
            }

            AccountManager.GetInstance().UpdateNoteContent(new AccountManager.OnRequestSuccessHandler(delegate (object data)
            {
                try
                {
                    JsonObject root = data as JsonObject;
                    int status = (int)root["status"];
                    if (status == (int)AccountConstants.Result.SUCCESS)
                    {
                        // The event uses the moment's stored RoomId and NoteId, not the roomId
                        // argument.
                        MqttEvent.GetInstance().DispatchEditPost(momentData.RoomId, momentData.NoteId);

                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                            this.Close();
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() => {
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }

                            if (status == (int)AccountConstants.Result.CUS_BAN)
                            {
                                ShowCusBan();
                            }
                            else
                            {
                                ShowServiceErrorDialog("");
                            }

                            // When called from the earlier steps, files may already have been
                            // added or removed on the server; closing leaves the window without
                            // that state.
                            if (closeIfFail)
                            {
                                this.Close();
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(() => {
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }

                        ShowServiceErrorDialog("");

                        if (closeIfFail)
                        {
                            this.Close();
                        }
                    });
                }
            }), new AccountManager.OnRequestFailHandler(delegate (Exception e)
            {
                DispatcherUtil.BeginInvoke(() => {
                    if (progressDialog != null)
                    {
                        progressDialog.Close();
                    }

                    ShowServiceErrorDialog("");

                    if (closeIfFail)
                    {
                        this.Close();
                    }
                });
            }),
                            DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), momentData.NoteId, payload, roomId, receivers, "");
        }
    }
}
