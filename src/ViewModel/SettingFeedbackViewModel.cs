/*
 * Backs the feedback form in settings: it holds the comment text, the image paths shown in three
 * slots and one video, and uploads them. Images and videos are picked through IDialogService, then
 * compressed or format-checked, and stored as paths in SettingFeedbackModel. RefreshImage and
 * RefreshVideo turn those paths into frozen bitmaps exposed through the bindable Image1–Image3 and
 * Video properties. SendCommand hands the comment and file list to FileManager on a thread-pool
 * thread. Its callbacks report success, failure or progress through the dialog service, and a
 * success clears the form.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Model;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    class SettingFeedbackViewModel : BindableBase
    {
        /// <summary>
        /// Holds the comment, the selected image and thumbnail paths, the video path and its
        /// thumbnail, and the bitmaps the view binds to; every bindable property below reads and
        /// writes through it.
        /// </summary>
        private SettingFeedbackModel feedbackModel;
        /// <summary>
        /// Created anew on each submit; its Cancel flag is shared between the upload callbacks and
        /// FeedbackProgressDialog_DoCancel.
        /// </summary>
        private FileManager fileManager;
        /// <summary>
        /// May be null; every call on it uses ?., so without a service the dialogs do nothing and
        /// the pickers choose nothing.
        /// </summary>
        private IDialogService dialogService;

        /// <summary>
        /// Only applies the language; the model, commands and dialog service are set up by the
        /// other constructor alone.
        /// </summary>
        public SettingFeedbackViewModel()
        {
            LanguageUtil.SetLanguage();
        }

        public SettingFeedbackViewModel(IDialogService dialogService)
        {
            LanguageUtil.SetLanguage();
            this.dialogService = dialogService;

            feedbackModel = new SettingFeedbackModel();
            ImageLoaderCommand = new SimpleCommand(OnImageClick);
            VideoLoaderCommand = new SimpleCommand(OnVideoClick);
            // FeedbackValid always returns true, so Send stays enabled; an empty comment is caught
            // inside SendFeedback instead.
            SendCommand = new SimpleCommand(SendFeedback, FeedbackValid);

            // Set once here and raises no change notification; the resource string is a format
            // template filled with Constant.MONTH_LIMIT.
            FeedbackDesc = string.Format(Application.Current.Resources["003_dialog_preferences_desc_explain"].ToString(), Constant.MONTH_LIMIT);
        }

        public ICommand SendCommand { get; set; }

        public ICommand VideoLoaderCommand { get; set; }

        public ICommand ImageLoaderCommand { get; set; }

        public string Feedback
        {
            get { return feedbackModel.Feedback; }
            set
            {
                if (feedbackModel.Feedback != value)
                {
                    feedbackModel.Feedback = value;
                    OnPropertyChanged(nameof(Feedback));
                }
            }
        }

        private bool FeedbackValid(object value)
        {
            return true;
        }

        private void SendFeedback(object value)
        {
            // Trim makes a whitespace-only comment count as empty, which shows the no-comment
            // dialog instead of uploading.
            if (Feedback.Trim() != string.Empty)
            {
                DoSubmit();
            }
            else
            {
                dialogService?.ShowNoCommentDialog();
            }
        }

        private void DoSubmit()
        {
            SendLogUtil.SendLog(DataManager.GetInstance().GetAccount(), false);

            fileManager = new FileManager();

            // Copies the current text into a local so the background upload sends the comment as
            // it was at click time, even if Feedback changes or is cleared later.
            var comment = Feedback;

            // The upload runs on a thread-pool thread, so this method returns at once and goes on
            // to show the progress dialog below.
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Arguments: account, stored token, an empty string, the comment, and the file
                // list; then callbacks for a completed response, a failure, and progress
                // percentages.
                fileManager.SendFeedback(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), "", comment, GetFileList(),
                    result =>
                    {
                        try
                        {
                            // The response must parse as a JSON object whose "result" is 1; any
                            // other value shows the failure dialog, while unparseable text, a
                            // non-object or a missing key throws and lands in the catch below,
                            // which also reports failure.
                            if ((int)(JsonNode.Parse(result.ToString()) as JsonObject)["result"] == 1)
                            {
                                dialogService?.ShowFeedbackSuccess();

                                // 초기화
                                feedbackModel.SelectImageThumbs.Clear();
                                feedbackModel.SelectImages.Clear();
                                feedbackModel.SelectVideo = null;
                                feedbackModel.SelectVideoThumb = null;
                                // Assigning through the property raises PropertyChanged so the
                                // bound text box empties; RefreshImage and RefreshVideo then clear
                                // the bitmaps for the emptied lists.
                                Feedback = "";
                                RefreshImage();
                                RefreshVideo();
                            }
                            else
                            {
                                dialogService?.ShowFeedbackFail();
                            }

                            // Runs after either dialog, so the progress dialog is hidden on both
                            // outcomes.
                            dialogService?.HideProgressDialog();
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(SettingFeedbackViewModel), e.StackTrace);

                            dialogService?.HideProgressDialog();
                            dialogService?.ShowFeedbackFail();
                        }
                    },
                    result =>
                    {
                        // Cancel is set only by FeedbackProgressDialog_DoCancel; after a user
                        // cancel the failure callback stays silent instead of hiding the progress
                        // dialog and showing the failure dialog.
                        if (!fileManager.Cancel)
                        {
                            dialogService?.HideProgressDialog();
                            dialogService?.ShowFeedbackFail();
                        }
                    },
                    (sender, progress) =>
                    {
                        LogUtil.GetInstance().Debug(typeof(SettingFeedbackViewModel), "fileManager.SendFeedback(OnProgress) - " + progress + "%");
                        // The percentage is forwarded unchanged to the progress dialog.
                        dialogService?.SetProgress(progress);
                    });
            });

            // Shown from the calling thread after the work item is queued; hiding happens later in
            // the callbacks.
            ShowProgressDialog();
        }

        /// <summary>
        /// Returns a new list, so the upload gets its own copy of the image paths, with the video
        /// path appended last when one is set; e.g. two images and a video give three entries, with
        /// the video at index 2.
        /// </summary>
        private List<string> GetFileList()
        {
            List<string> list = new List<string>(feedbackModel.SelectImages);
            if (feedbackModel.SelectVideo != null && feedbackModel.SelectVideo != string.Empty)
            {
                list.Add(feedbackModel.SelectVideo);
            }
            return list;
        }

        private void ShowProgressDialog()
        {
            dialogService?.ShowProgressDialog();
        }

        public void FeedbackProgressDialog_DoCancel()
        {
            // Only flags the current FileManager; the failure callback reads this flag to decide
            // whether to report anything.
            fileManager.Cancel = true;
        }

        private void OnImageClick(object value)
        {
            // The command parameter is the zero-based slot index as text; a slot that already
            // holds an image is cleared, any other slot opens the file picker.
            PreHandleSelectImage(int.Parse(value.ToString()));
        }

        private void OnVideoClick(object value)
        {
            PreHandleSelectVideo();
        }

        public BitmapImage Image1
        {
            get => feedbackModel.Image1;
            set
            {
                if (feedbackModel.Image1 != value)
                {
                    feedbackModel.Image1 = value;
                    OnPropertyChanged(nameof(Image1));
                }
            }
        }

        public BitmapImage Image2
        {
            get => feedbackModel.Image2;
            set
            {
                if (feedbackModel.Image2 != value)
                {
                    feedbackModel.Image2 = value;
                    OnPropertyChanged(nameof(Image2));
                }
            }
        }

        public BitmapImage Image3
        {
            get => feedbackModel.Image3;
            set
            {
                if (feedbackModel.Image3 != value)
                {
                    feedbackModel.Image3 = value;
                    OnPropertyChanged(nameof(Image3));
                }
            }
        }

        public bool Image1Visible
        {
            get => feedbackModel.Image1Visible;
            set
            {
                if (feedbackModel.Image1Visible != value)
                {
                    feedbackModel.Image1Visible = value;
                    OnPropertyChanged(nameof(Image1Visible));
                }
            }
        }

        public bool Image2Visible
        {
            get => feedbackModel.Image2Visible;
            set
            {
                if (feedbackModel.Image2Visible != value)
                {
                    feedbackModel.Image2Visible = value;
                    OnPropertyChanged(nameof(Image2Visible));
                }
            }
        }

        public bool Image3Visible
        {
            get => feedbackModel.Image3Visible;
            set
            {
                if (feedbackModel.Image3Visible != value)
                {
                    feedbackModel.Image3Visible = value;
                    OnPropertyChanged(nameof(Image3Visible));
                }
            }
        }

        public BitmapImage Video
        {
            get => feedbackModel.Video;
            set
            {
                if (feedbackModel.Video != value)
                {
                    feedbackModel.Video = value;
                    OnPropertyChanged(nameof(Video));
                }
            }
        }

        /// <summary>
        /// Rebuilds the three slots from SelectImages. Filled slots get a bitmap; the first empty
        /// slot stays visible with no image, and later empty slots are hidden. With one image: slot
        /// 0 shows it, slot 1 is visible and empty (i == Count), slot 2 is hidden (i &gt; Count).
        /// </summary>
        private void RefreshImage()
        {
            for (var i = 0; i < 3; i++)
            {
                if (feedbackModel.SelectImages.Count > i)
                {
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(feedbackModel.SelectImages[i], UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit, so the bitmap doesn't keep the
                    // file open afterwards.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();

                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it, which matters because this also runs from the upload
                    // callback.
                    bitmapImage.Freeze();

                    // Sets Image1, Image2 or Image3 by reflection from the index; the property
                    // names must keep this exact pattern or GetProperty returns null and this line
                    // throws.
                    GetType().GetProperty("Image" + (i + 1)).SetValue(this, bitmapImage);
                }
                else
                {
                    if (i > feedbackModel.SelectImages.Count)
                    {
                        GetType().GetProperty("Image" + (i + 1) + "Visible").SetValue(this, false);
                    }
                    else
                    {
                        GetType().GetProperty("Image" + (i + 1) + "Visible").SetValue(this, true);
                    }
                    GetType().GetProperty("Image" + (i + 1)).SetValue(this, null);
                }

            }
        }

        private void PreHandleSelectImage(int position)
        {
            // Positions below the count hold an image, so clicking removes it; the image and
            // thumbnail lists are removed at the same index to stay aligned.
            if (position < feedbackModel.SelectImages.Count)
            {
                feedbackModel.SelectImages.RemoveAt(position);
                feedbackModel.SelectImageThumbs.RemoveAt(position);
                RefreshImage();
            }
            else
            {
                var file = "";
                // result is bool? because of ?.; with no dialog service it is null and nothing
                // happens. The picker returns the chosen path through ref.
                var result = dialogService?.ShowImageFileWindow(ref file);
                if (result.HasValue && result.Value)
                {
                    HandleSelectedImage(file, true);
                }
            }
        }

        /// <summary>
        /// Public so other callers can add an image without dialogs by passing showDialog false.
        /// Both a thumbnail and a compressed copy must come back non-empty; an exception leaves
        /// them empty, which is then reported as unsupported. The returned paths, not the original,
        /// are stored, and nothing here limits the count even though only three slots are
        /// displayed.
        /// </summary>
        public bool HandleSelectedImage(string path, bool showDialog)
        {
            var thumb = string.Empty;
            var pre = string.Empty;
            try
            {
                thumb = ImageUtil.CompressThumb(path, 20L);
                pre = ImageUtil.CompressImage(path, 100L);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SettingFeedbackViewModel), e.StackTrace);
            }

            if (thumb != string.Empty && pre != string.Empty)
            {
                feedbackModel.SelectImageThumbs.Add(thumb);
                feedbackModel.SelectImages.Add(pre);
                RefreshImage();
                return true;
            }
            else
            {
                if (showDialog)
                {
                    dialogService?.ShowUnsupportDialog();
                }
                return false;
            }
        }

        /// <summary>
        /// Acts as a toggle: with no video it opens the picker, otherwise the click removes the
        /// current video.
        /// </summary>
        private void PreHandleSelectVideo()
        {
            if (feedbackModel.SelectVideo == null)
            {
                var file = "";
                var result = dialogService?.ShowVideoFileWindow(ref file);
                if (result.HasValue && result.Value)
                {
                    // Format checking and thumbnail extraction run on a thread-pool thread, so
                    // HandleSelectedVideo and RefreshVideo execute off the calling thread.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        HandleSelectedVideo(file, true);
                    });
                }
            }
            else
            {
                // Only the path is cleared; RefreshVideo still blanks Video because it needs both
                // the path and the thumbnail.
                feedbackModel.SelectVideo = null;
                RefreshVideo();
            }
        }

        /// <summary>
        /// Accepts the file only when CheckVideoFormatFor2Min succeeds and reports it is not over
        /// two minutes; width and height are filled by the converter but not used here. A failed
        /// check shows the unsupported dialog and a too-long video the over-two-minute dialog, each
        /// only when showDialog is true.
        /// </summary>
        public bool HandleSelectedVideo(string path, bool showDialog)
        {
            var converter = new VideoConverter();
            int width = 0, height = 0;
            var over2min = false;
            var result = converter.CheckVideoFormatFor2Min(path, ref width, ref height, ref over2min);
            if (result && !over2min)
            {
                feedbackModel.SelectVideo = path;
                feedbackModel.SelectVideoThumb = converter.GetVideoThumbnail(path);
                RefreshVideo();
                return true;
            }
            else
            {
                if (!result)
                {
                    if (showDialog)
                    {
                        dialogService?.ShowUnsupportDialog();
                    }
                }
                else if (over2min)
                {
                    if (showDialog)
                    {
                        dialogService?.ShowOver2MinDialog();
                    }
                }

                return false;
            }
        }

        private void RefreshVideo()
        {
            // Video stays null unless both the video path and its thumbnail path are set.
            if (feedbackModel.SelectVideo == null || feedbackModel.SelectVideoThumb == null)
            {
                Video = null;
            }
            else
            {
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(feedbackModel.SelectVideoThumb, UriKind.Absolute);
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                // Frozen so a bitmap created on the video worker thread can be handed to the view.
                bitmapImage.Freeze();

                Video = bitmapImage;
            }
        }

        /// <summary>
        /// Wraps the view's dialogs and file pickers; the two picker methods return whether a file
        /// was chosen and pass its path back through ref.
        /// </summary>
        public interface IDialogService
        {
            bool ShowImageFileWindow(ref string file);
            bool ShowVideoFileWindow(ref string file);

            void HideProgressDialog();

            void ShowNoCommentDialog();

            void ShowFeedbackSuccess();

            void ShowFeedbackFail();

            void ShowProgressDialog();

            void ShowUnsupportDialog();

            void ShowOver2MinDialog();

            void SetProgress(int progress);
        }

        public string FeedbackDesc { get; set; }

        private string alertMsg = "";
        /// <summary>
        /// Raises PropertyChanged only when the text actually changes.
        /// </summary>
        public string AlertMsg
        {
            get => alertMsg;
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged(nameof(AlertMsg));
                }
            }
        }

    }
}
