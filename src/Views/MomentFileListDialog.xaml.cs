/*
 * A window that lists a post's attached files, opens them, and, when editing is allowed, lets the
 * user remove entries. The caller's list is emptied in the constructor and refilled from the view
 * model on close only if something was removed, so the caller should read it after the window
 * closes. Opening a file tries three sources in turn: a previously saved copy, the local post
 * file, or a download. The download runs on a thread-pool thread, may extract a password-protected
 * zip, and closes the shared progressDialog through the dispatcher.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    public partial class MomentFileListDialog : Window
    {
        private MomentFileListViewModel viewModel;
        private List<PostFileData> ResultList;
        private Window progressDialog;

        /// <summary>
        /// Set only when an entry is removed; decides whether OnClosed writes the result list.
        /// </summary>
        private bool HasModified = false;
        /// <summary>
        /// An empty value means the downloaded bytes are copied as they are instead of extracted
        /// from a zip.
        /// </summary>
        private string ZipPassword = "";

        public MomentFileListDialog(List<PostFileData> fileList, bool canEdit, string zipPassword)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new MomentFileListViewModel(fileList, canEdit);
            DataContext = viewModel;
            ResultList = fileList;
            // The view model is built before the clear; from here on the list serves as the
            // dialog's output.
            ResultList.Clear();
            ZipPassword = zipPassword;
        }
        /// <summary>
        /// Enter or Ctrl+B closes the window; other keys are ignored.
        /// </summary>
        void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Close();
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.B)
                {
                    Close();
                }
            }
        }
        void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        protected override void OnClosed(EventArgs e)
        {
            // When nothing was removed, ResultList stays empty after closing.
            if (HasModified)
            {
                foreach (PostFileData postFileData in viewModel.FileList)
                {
                    ResultList.Add(postFileData);
                }
            }

            base.OnClosed(e);
        }
        private void OpenFile(PostFileData postFileData, string zipPassword)
        {
            // A path saved by an earlier open; if that file still exists it is opened directly,
            // with no prompt.
            string savePath = DataManager.GetInstance().GetCacheFilePath(postFileData.ObjectId);
            if (savePath != "" && File.Exists(savePath))
            {
                OpenFileUtil.OpenFileDirectory(savePath);
            }
            else
            {
                string filePath = DataManager.GetInstance().GetPostFilePath(postFileData.ObjectId, postFileData.FileName);
                // A zero-length local file counts as missing, so the code falls through to the
                // download branch.
                if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
                {
                    savePath = OpenFileUtil.SaveFileAs(filePath, postFileData.FileName, true, true);
                    // An empty string, "-1" or the cancel constant all mean no destination was
                    // chosen, so nothing is cached or opened.
                    if (savePath != "" && savePath != "-1" && savePath != Constants.OPERATE_CANCEL)
                    {
                        DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                        OpenFileUtil.OpenFileDirectory(savePath);
                    }
                }
                else
                {
                    // The destination is asked for before downloading, so cancelling returns
                    // without starting a download or showing progress.
                    savePath = OpenFileUtil.SaveFileAs("", postFileData.FileName, false, true);
                    if (savePath == "" || savePath == "-1" || savePath == Constants.OPERATE_CANCEL)
                    {
                        return;
                    }
                    // Removes the empty or stale local copy before the download rewrites it; a
                    // failed delete is ignored.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception) { }
                    }

                    string tempPath = ZipUtil.GetTempPath("");
                    string vZipPath = Path.Combine(tempPath, "WPF");
                    if (!Directory.Exists(vZipPath))
                    {
                        Directory.CreateDirectory(vZipPath);
                    }
                    vZipPath += postFileData.ObjectId + ".bin";
                    // A leftover temp file with this ObjectId is deleted so the download does not
                    // reuse old bytes.
                    if (File.Exists(vZipPath))
                    {
                        try
                        {
                            File.Delete(vZipPath);
                        }
                        catch (Exception) { }
                    }
                    // The download runs off the UI thread so the modal progress dialog shown below
                    // can stay responsive.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        FileManager FileManager = new FileManager();
                        FileManager.DownloadFileEx(ServerConstant.GetPresistenceNoteDomain() + postFileData.CreatorId.ToString() + "/",
                        DataManager.GetInstance().GetAccount(),
                        DataManager.GetInstance().GetSetting(SettingKeys.Token), postFileData.ObjectId, vZipPath,a=>
                        {
                            try
                            {
                                // The content is first written to the post file path, so the next
                                // open finds it locally, and then copied to the chosen
                                // destination.
                                if (zipPassword.Equals(string.Empty))
                                {
                                    File.Copy(vZipPath, filePath, true);
                                    File.Copy(filePath, savePath, true);
                                }
                                else
                                {
                                    ZipUtil.ExtractFromZip(vZipPath, filePath, zipPassword);
                                    File.Copy(filePath, savePath, true);
                                }
                                // Caching the destination makes later clicks take the first branch
                                // and open this copy directly.
                                DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                                OpenFileUtil.OpenFileDirectory(savePath);
                            }
                            catch (Exception e)
                            {
                                // Copy or extract failures are only logged; the progress dialog is
                                // still closed below.
                                LogUtil.GetInstance().Debug(typeof(MomentFileListDialog), Constants.EXCEPTION + e.Message);
                            }
                            // The progress window belongs to the UI thread, so it is closed
                            // through the dispatcher.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                            }, 0);

                        },
                        b =>
                        {
                            // The second and third callbacks behave the same way: close progress,
                            // then show the server error dialog.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                ShowServiceErrorDialog();
                            }, 0);
                        },
                        c =>
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                ShowServiceErrorDialog();
                            }, 0);
                        },
                        null);
                    });
                    // ShowDialog blocks here until one of the callbacks above closes the dialog.
                    ShowProgressDialog();
                }
            }
        }

        private void ShowProgressDialog()
        {
            // Stored in a field so the download callbacks can close this instance.
            progressDialog = new ProgressDialog();
            progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
            progressDialog.ShowDialog();
        }

        private void ShowServiceErrorDialog()
        {
            var dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// In edit mode, a file that still exists at its LocalPath is opened from there; otherwise
        /// it goes through OpenFile. All exceptions are swallowed, including a sender that is not a
        /// Border.
        /// </summary>
        private void File_MouseLeftButtonDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                PostFileData postFileData = (sender as Border).DataContext as PostFileData;
                if (postFileData != null)
                {
                    if (viewModel.CanEdit)
                    {
                        if (postFileData.LocalPath != null && File.Exists(postFileData.LocalPath))
                        {
                            OpenFileUtil.OpenFileDirectory(postFileData.LocalPath);
                        }
                        else
                        {
                            OpenFile(postFileData, ZipPassword);
                        }
                    }
                    else
                    {
                        OpenFile(postFileData, ZipPassword);
                    }
                }
            }
            catch(Exception)
            {

            }
        }

        private void Image_MouseLeftButtonDown(System.Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops it bubbling, so enclosing elements' handlers do not
            // also react to the delete click.
            e.Handled = true;
            PostFileData postFileData = (sender as Image).DataContext as PostFileData;
            if (postFileData != null)
            {
                // The change is kept only in the view model until OnClosed copies it to the
                // caller's list.
                viewModel.FileList.Remove(postFileData);
                HasModified = true;
            }
        }

        private void gridHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is down; the check and the empty catch
                // keep other clicks harmless.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            {

            }
        }
    }
}
