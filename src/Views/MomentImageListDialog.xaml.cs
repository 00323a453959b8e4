/*
 * Shows a list of post images in a dialog where the user can remove an image, edit a photo, or
 * open a file, either locally or after downloading it. The constructor builds a view model from
 * the caller's list and then clears that list. When the dialog closes after a change, the view
 * model's remaining items are written back into the same list. Clicking an item opens its local
 * path or a saved cached copy, or downloads it on a thread-pool thread while a modal progress
 * dialog waits. The download callbacks close that dialog on the dispatcher. The progressDialog
 * field is shared by the download path and the key handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading;
using System.IO;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Util;
using SelraNor;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// MomentImageListDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MomentImageListDialog : Window
    {
        MomentImageListViewModel viewModel;
        /// <summary>
        /// This is the same list object the caller passed in, so anything OnClosed adds is visible
        /// through the caller's reference.
        /// </summary>
        List<PostFileData> ResultList;
        Window progressDialog;
        
        public MomentImageListDialog(List<PostFileData> imageList, string zipPassword, bool canEdit, string momentType)
        {            
            LanguageUtil.SetLanguage();
            
            InitializeComponent();

            
            this.viewModel = new MomentImageListViewModel(imageList, zipPassword, canEdit, momentType);
            
            this.DataContext = this.viewModel;
            
            ResultList = imageList;
            // The list stays empty unless OnClosed refills it, so a dialog closed without changes
            // leaves the caller's list empty.
            ResultList.Clear();

            // Keeps an 8-unit margin. For example, with a 700 work area and a 760 grid, 700 < 768,
            // so the grid shrinks to 692.
            if (GetScreenHeight() < this.gridMain.Height + 8)
            {
                this.gridMain.Height = GetScreenHeight() - 8;
            }
        }

        private double GetScreenHeight()
        {
            WpfScreen screen = WpfScreen.GetScreenFrom(this);
            // The primary screen uses SystemParameters.WorkArea, and any other screen uses the
            // WpfScreen working area.
            double screenHeight = screen.IsPrimary ? SystemParameters.WorkArea.Height : screen.WorkingArea.Height;

            return screenHeight;
        }
        

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // While a progress dialog is set, Ctrl+W does not close this window.
                if (progressDialog != null)
                {
                    return;
                }

                if (e.Key == Key.W)
                {
                    this.Close();
                }
            }

        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Set when an image is removed or a photo is edited, and it decides whether OnClosed
        /// writes results back.
        /// </summary>
        bool HasModified = false;
        protected override void OnClosed(EventArgs e)
        {
            if(HasModified)
            {
                foreach (var item in viewModel.ImageList)
                {
                    ResultList.Add(item);
                }

                // An unchanged dialog also leaves the list empty, so a single null entry marks the
                // case where every image was removed.
                if(viewModel.ImageList.Count == 0)
                    ResultList.Add(null);
            }

            base.OnClosed(e);
        }

        

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the routed event handled so it stops bubbling to parent elements.
            e.Handled = true;
            var item = (sender as Image).DataContext as PostFileData;
            if (item != null)
            {
                viewModel.ImageList.Remove(item);

                HasModified = true;
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as Border).DataContext as PostFileData;
            if (item != null)
            {
                // A non-empty LocalPath means the file is already on disk, so it opens directly
                // with no download.
                if (item.LocalPath != null && item.LocalPath.Length > 0)
                {
                    OpenFileUtil.OpenFile(item.LocalPath);
                }
                else
                {
                    DownloadFile(item);
                }
            }
        }

        private void DownloadFile(PostFileData postFileData)
        {
            // Checks first for a save path recorded by an earlier save or download, and opens it
            // if that file still exists.
            string savePath = DataManager.GetInstance().GetCacheFilePath(postFileData.ObjectId);

            if (savePath != "" && File.Exists(savePath))
            {
                OpenFileUtil.OpenFile(savePath);
            }
            else
            {
                // A non-empty file in local post storage is copied to a location the user picks,
                // and that location is cached for later clicks.
                string filePath = DataManager.GetInstance().GetPostFilePath(postFileData.ObjectId, postFileData.FileName);

                if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
                {
                    savePath = OpenFileUtil.SaveFileAs(filePath, postFileData.FileName, true, true);
                    // An empty string or ".EvenMore" from SaveFileAs means there is no usable
                    // path, so nothing is cached or opened.
                    if (savePath != "" && savePath != ".EvenMore" && savePath != ".EvenMore")
                    {
                        DataManager.GetInstance().SetCacheFilePath(postFileData.ObjectId, savePath);
                        OpenFileUtil.OpenFile(savePath);
                    }
                }
                else
                {
                    // With no usable local copy, the user chooses the save location first, and
                    // cancelling returns before any download starts.
                    savePath = OpenFileUtil.SaveFileAs("", postFileData.FileName, false, true);
                    if (savePath == "" || savePath == ".EvenMore" || savePath == ".EvenMore")
                    {
                        return;
                    }

                    // Removes an existing, possibly zero-length, file before downloading, and
                    // ignores any failure to delete it.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception) { }
                    }

                    // The download runs off the UI thread. Each of its three callbacks uses
                    // DispatcherUtil.BeginInvoke to close the progress dialog on the UI thread,
                    // then either opens savePath or shows the server error dialog.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        FileManager fileManager = new FileManager();
                        fileManager.DownloadFileEx(Util.ServerConstant.GetPresistenceNoteDomain() + postFileData.CreatorId.ToString() + "/", DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), postFileData.ObjectId, filePath, data =>
                        {
                            try
                            {
                                DispatcherUtil.BeginInvoke(() =>
                                {
                                    CloseProgressDialog();
                                    OpenFileUtil.OpenFile(savePath);
                                });
                            }
                            catch (Exception) { }
                        }, data =>
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog();
                            });
                        }, data =>
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                CloseProgressDialog();
                                ShowServiceErrorDialog();
                            });
                        }, null);
                    });

                    // ShowDialog blocks here until a download callback calls CloseProgressDialog.
                    ShowProgressDialog();
                }
            }
        }

        private void ShowServiceErrorDialog()
        {            
            Window dialog = new ServerErrorDialog(true) { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog();

            progressDialog.Owner = DialogUtil.FindOwnerWindow(this);
            progressDialog.ShowDialog();
        }

        private void CloseProgressDialog()
        {
            if (progressDialog != null)
            {
                progressDialog.Close();
                // Resetting to null lets Ctrl+W work again and makes a repeated close do nothing.
                progressDialog = null;
            }
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Runs on every arrange pass and pulls the window back so its top edge is never above
            // the screen.
            if (this.Top < 0)
            {
                this.Top = 0;
            }

            return base.ArrangeOverride(arrangeBounds);
        }

        private void gridHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove is called only for the left button, since WPF throws if the left button
                // is not pressed; the catch swallows any such exception.
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (System.Exception)
            {
            }
        }

        private void EditPhoto_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button).DataContext as PostFileData;
            try
            {
                // Uses the shared DrawCanvas instance and opens it modally on the item's local
                // file.
                DrawCanvas drawCanvas = DrawCanvas.GetInstance();
                drawCanvas.SetCanvasBG(item.LocalPath, null, null, true);

                drawCanvas.SetTitle(System.Windows.Application.Current.Resources["ResStr_Photo_Edit"].ToString());
                drawCanvas.ShowDialog();
                drawCanvas.Activate();
                // A non-empty TempUrl pointing to an existing file means an edited image was
                // saved. The item then points to it, so later clicks open the edited copy, and the
                // change is flagged for OnClosed. Exceptions, such as a null item, are ignored.
                if (drawCanvas.TempUrl != "" && File.Exists(drawCanvas.TempUrl))
                {
                    item.LocalPath = drawCanvas.TempUrl;
                    item.PostPhotoUrl = drawCanvas.TempUrl;
                    HasModified = true;
                }
            }
            catch
            {
                
            }
        }
    }
}
