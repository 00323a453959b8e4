/*
 * Runs a feedback form where the user types a comment, attaches up to three images and one video
 * by clicking their frames, and submits them together. Clicking a filled slot removes its
 * attachment and clicking an empty one opens a file picker. Picked files are processed on
 * thread-pool threads, stored in the shared image lists or video fields, and redrawn through
 * RefreshImage or RefreshVideo via the dispatcher. Submitting sends the log, then hands the
 * comment and GetFileList output to FileManager.SendFeedback on a worker thread while a modal
 * progress window is shown. Its callbacks close that window and report the outcome, and the
 * window's cancel event sets FileManager.Cancel.
 */
using CommunityToolkit.Mvvm.Input;
using LorraRex.Api.Account;
using LorraRex.Component;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Util;

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace LorraRex
{
    /// <summary>
    /// FeedbackDialog.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class FeedbackDialog : UserControl
    {
        /// <summary>
        /// Paths of compressed images in the order they were added; entry i is what slot i shows,
        /// and selectImageThumbs is kept at the same count and order so RemoveAt(position) on both
        /// drops one matching pair.
        /// </summary>
        private List<String>? selectImages;
        /// <summary>
        /// Thumbnail paths paired index-for-index with selectImages; RefreshImage loads the
        /// selectImages entries, not these.
        /// </summary>
        private List<String>? selectImageThumbs;
        /// <summary>
        /// Uploader controls indexed by slot number; its Length of three bounds the RefreshImage
        /// loop.
        /// </summary>
        private FeedbackUploader[]? imageUploader;
        /// <summary>
        /// Grids framing each slot, indexed like imageUploader; RefreshImage toggles their
        /// visibility.
        /// </summary>
        private Grid[]? imgFrame;
        /// <summary>
        /// Path of the attached video, null when none; PreHandleSelectVideo uses null to choose
        /// between picking and removing.
        /// </summary>
        private String? selectVideo;
        private String? selectVideoThumb;
        System.Windows.Window? parent;
        System.Windows.Window? progressDialog;
        FeedbackProgressDialog? feedbackProgressDialog;
        /// <summary>
        /// Created anew on every submit; its Cancel flag is shared between the cancel handler and
        /// the failure callback.
        /// </summary>
        FileManager? fileManager;

        /// <summary>
        /// Bound through DataContext = this; set once in the constructor.
        /// </summary>
        public String FeedbackDesc { get; set; }

        public FeedbackDialog(Window parent)
        {
            // Runs before InitializeComponent, so any resource lookups made while the XAML is
            // built come after the language is set.
            LanguageUtil.SetLanguage();

            InitializeComponent();
            this.parent = parent;

            // Both arrays hold exactly three slots, matching the indexes 0 to 2 passed by the
            // screenshot handlers.
            imageUploader = new FeedbackUploader[] { imageUploader1, imageUploader2, imageUploader3 };
            imgFrame = new Grid[] { gridScreenShot1, gridScreenShot2, gridScreenShot3 };
            selectImages = new List<String>();
            selectImageThumbs = new List<String>();

            gridScreenShot1.MouseUp += GridScreenShot1_MouseUp;
            gridScreenShot2.MouseUp += GridScreenShot2_MouseUp;
            gridScreenShot3.MouseUp += GridScreenShot3_MouseUp;
            // Despite the handler's name it is attached to MouseUp, so the video frame reacts on
            // button release like the image frames.
            gridVideo.MouseUp += GridVideo_MouseDown;

            // The resource string is the format and the literal text fills its {0} placeholder.
            FeedbackDesc = String.Format((String)System.Windows.Application.Current.Resources["dialogSubeditSubmitMMessage"], "feedbackOverHour");

            DataContext = this;
        }

        private void GridVideo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PreHandleSelectVideo();
        }

        private void GridScreenShot3_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Each screenshot grid passes its zero-based slot index.
            PreHandleSelectImage(2);
        }

        private void GridScreenShot2_MouseUp(object sender, MouseButtonEventArgs e)
        {
            PreHandleSelectImage(1);
        }

        private void GridScreenShot1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            PreHandleSelectImage(0);
        }

        private void PreHandleSelectVideo()
        {
            // The video frame toggles: with no video it opens a picker, otherwise a click removes
            // the current video.
            if (selectVideo == null)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Multiselect = false;
                openFileDialog.Filter = "MOV files (*.mov)|*.mov|ProRes422 files (*.avi)|*.avi|MP4 files (*.mp4)|*.mp4|WebM files (*.webm)|*.webm";
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (openFileDialog.ShowDialog() == true)
                {
                    // Format checking and thumbnail extraction run on a pool thread so the UI
                    // stays responsive; FileName is read after the picker has already closed.
                    ThreadPool.QueueUserWorkItem((object o) =>
                    {
                        String path = openFileDialog.FileName;

                        HandleSelectedVideo(path, true);
                    });
                }
            }
            else
            {
                // Only the path is cleared; RefreshVideo needs both path and thumbnail to be
                // non-null, so this alone makes it reset the control.
                selectVideo = null;
                RefreshVideo();
            }
        }

        /// <summary>
        /// Returns true only when the converter check passes and reports no size issue, then stores
        /// the path and thumbnail and redraws. Because it may run on a worker thread, messages go
        /// through DispatcherUtil.Invoke; showDialog false suppresses them but the result is still
        /// false.
        /// </summary>
        public Boolean HandleSelectedVideo(String path, Boolean showDialog)
        {
            // FFMPEG
            var converter = new VideoConverter();

            // 비디오 포맷 2분 체크
            int nWidth = 0;
            int nHeight = 0;
            Boolean bSizeIssue = false;
            // The width and height outputs are not used here; only the returned flag and
            // bSizeIssue decide the outcome.
            Boolean bChkResult = converter.CheckVideoFormatFor2Min(path, ref nWidth, ref nHeight, ref bSizeIssue);
            if (bChkResult && !bSizeIssue)
            {
                selectVideo = path;

                selectVideoThumb = converter.GetVideoThumbnail(path);

                RefreshVideo();
                return true;
            }
            else
            {
                // A failed check takes priority, so when both problems occur only the length
                // message is shown.
                if (!bChkResult)
                {
                    if (showDialog)
                    {
                        DispatcherUtil.Invoke(() =>
                        {
                            // 2분 초과
                            Window dialog = new SingleCustomDialog
                            {
                                Title = (String)System.Windows.Application.Current.Resources["titleDefault"],
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                Text = (String)System.Windows.Application.Current.Resources["previewMessageMinuteExceeded"],
                            };
                            dialog.Owner = parent;
                            dialog.ShowDialog();
                        });
                    }
                }
                else if (bSizeIssue)
                {
                    if (showDialog)
                    {
                        DispatcherUtil.Invoke(() =>
                        {
                            Window dialog = new SingleCustomDialog
                            {
                                Title = (String)System.Windows.Application.Current.Resources["titleDefault"],
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                Text = (String)System.Windows.Application.Current.Resources["feedbackOverHour"],
                            };
                            dialog.Owner = parent;
                            dialog.ShowDialog();
                        });
                    }
                }
                return false;
            }           
        }

        /// <summary>
        /// A position below Count means the slot is filled and is cleared; e.g. with two images,
        /// clicking slot 0 removes the first and the second moves into slot 0, while clicking slot
        /// 2 opens the picker. Each picked file is queued separately, so the finishing order, and
        /// so the order in the lists, can differ from the picker order. Nothing here caps the
        /// count: RefreshImage shows the first three entries and GetFileList sends all of them.
        /// </summary>
        private void PreHandleSelectImage(int position)
        {
            if (position < selectImages.Count)
            {
                selectImages.RemoveAt(position);
                selectImageThumbs.RemoveAt(position);
                RefreshImage();
            }
            else
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Multiselect = true;
                openFileDialog.Filter = "Image Files|*.bmp;*.gif;*.png;*.jpeg;*.jpg";
                if (openFileDialog.ShowDialog() == true)
                {
                    String[] files = openFileDialog.FileNames;
                    foreach (String path in files)
                    {
                        ThreadPool.QueueUserWorkItem((object o) =>
                        {
                            HandleSelectedImage(path, true);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Builds a thumbnail and a recompressed copy through ImageUtil and records both paths. Any
        /// exception is logged and leaves a path empty, which is handled like any other failure;
        /// success needs both paths non-empty.
        /// </summary>
        public Boolean HandleSelectedImage(String path, Boolean showDialog)
        {
            String thumbpath = string.Empty;
            String path2 = string.Empty;
            try
            {
                thumbpath = ImageUtil.CompressThumb(path, 20);
                path2 = ImageUtil.CompressImage(path, 100);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(this.GetType(), e.StackTrace);
            }
            if (thumbpath != String.Empty && path2 != String.Empty)
            {
                // Several pool threads can finish at once, and doing both Adds under one lock
                // keeps the two lists paired.
                lock (selectImages)
                {
                    selectImageThumbs.Add(thumbpath);
                    selectImages.Add(path2);
                }

                RefreshImage();
                return true;
            }
            else
            {
                if (showDialog)
                {
                    DispatcherUtil.Invoke(() =>
                    {
                        // 피드백 이미지 첨부에 실패했습니다.
                        Window dialog = new SingleCustomDialog
                        {
                            Title = (String)System.Windows.Application.Current.Resources["titleDefault"],
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Text = (String)System.Windows.Application.Current.Resources["previewMessageImageSelectFail"],
                        };
                        dialog.Owner = parent;
                        dialog.ShowDialog();
                    });
                }
                return false;
            }
        }

        /// <summary>
        /// The bitmap is built on the calling thread; OnLoad reads the file fully during EndInit,
        /// and Freeze lets the dispatcher thread use it.
        /// </summary>
        private void RefreshVideo()
        {
            if (selectVideo != null && selectVideoThumb != null)
            {
                BitmapImage temp = new BitmapImage();
                temp.BeginInit();
                temp.UriSource = new Uri(selectVideoThumb, UriKind.Relative);
                temp.CacheOption = BitmapCacheOption.OnLoad;
                temp.EndInit();
                temp.Freeze();
                DispatcherUtil.BeginInvoke(() =>
                {
                    videoUploader.SetImage(temp);
                }, 0);

            }
            else
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    videoUploader.Reset();
                }, 0);
            }
        }

        /// <summary>
        /// Walks all three slots: a filled slot gets its image, and an empty slot is reset and
        /// stays visible only when its index is at most Count. For example, Count 1 gives slot 0 an
        /// image, leaves slot 1 visible and empty for the next pick, and hides slot 2; Count 0
        /// shows only slot 0.
        /// </summary>
        private void RefreshImage()
        {
            for (int i = 0; i < imageUploader.Length; i++)
            {
                if (selectImages.Count > i)
                {
                    BitmapImage temp = new BitmapImage();
                    temp.BeginInit();
                    temp.UriSource = new Uri(selectImages[i], UriKind.Relative);
                    temp.CacheOption = BitmapCacheOption.OnLoad;
                    temp.EndInit();
                    temp.Freeze();
                    // These lambdas read the loop variable i and selectImages when they run, so
                    // they depend on DispatcherUtil.Invoke finishing before the loop moves on.
                    DispatcherUtil.Invoke(() =>
                    {
                        imageUploader[i].SetImage(temp);
                    });
                }
                else
                {
                    DispatcherUtil.Invoke(() =>
                    {
                        if (i > selectImages.Count)
                        {
                            imgFrame[i].Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            imgFrame[i].Visibility = Visibility.Visible;
                        }
                        imageUploader[i].Reset();
                    });
                }
            }
        }

        /// <summary>
        /// Submits only when the comment is not blank; otherwise it shows an input prompt.
        /// </summary>
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (CheckContent())
            {
                DoSubmit();
            }
            else
            {
                // 내용을 입력하십시오
                DispatcherUtil.BeginInvoke(() =>
                {
                    Window dialog = new SingleCustomDialog
                    {
                        Title = (String)System.Windows.Application.Current.Resources["titleDefault"],
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Text = (String)System.Windows.Application.Current.Resources["previewMessageInputContent"],
                    };
                    dialog.Owner = parent;
                    dialog.ShowDialog();
                }, 0);
            }
        }

        private Boolean CheckContent()
        {
            // Whitespace-only text counts as empty.
            return editFeedback.Text.Trim() != string.Empty;
        }

        /// <summary>
        /// Sends the log first, then reads the comment on the UI thread before queuing, because the
        /// TextBox must not be read from the worker. An empty string is passed as the log file
        /// name.
        /// </summary>
        private void DoSubmit()
        {
            // 로그 전송 - 내부에서 피드백용으로 항상 전송하도록 처리함
            SendLogUtil.SendLog(DataManager.GetInstance().GetAccount(), false);

            // submit
            fileManager = new FileManager();
            string comment = editFeedback.Text;
            
            // apk 파일명
            string logfile = "";

            ThreadPool.QueueUserWorkItem((object o) =>
            {
                // Passes the account, the stored token, the log name, the comment and a file list
                // built at call time, followed by three callbacks: one for the server reply, one
                // for failure and one for progress.
                fileManager.SendFeedback(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), logfile, comment, GetFileList(), (result) =>
                {
                    // 완료 됨
                    try
                    {
                        // Success means the reply parses to a JSON object whose "result" is 1. A
                        // non-object reply, a missing key or invalid JSON throws into the catch
                        // below, which shows the same failure popup.
                        JsonObject resultJson = JsonNode.Parse(result.ToString()) as JsonObject;
                        if ((int)resultJson["result"] == 1)
                        {
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                progressDialog.Close();

                                // 성공 팝업
                                var resultDialog = new SingleCustomDialog
                                {
                                    Title = (String)System.Windows.Application.Current.Resources["titleSubmitSuccess"],
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Text = (String)System.Windows.Application.Current.Resources["previewMessageInputSuccess"],
                                };
                                resultDialog.Owner = parent;
                                resultDialog.ShowDialog();

                                // Runs after the modal success popup is dismissed and closes the
                                // window that hosts this form.
                                Window.GetWindow(this).Close();
                            }, 0);
                        }
                        else
                        {
                            // Any other result keeps the form open with its attachments, so the
                            // user can submit again.
                            DispatcherUtil.BeginInvoke(() =>
                            {
                                progressDialog.Close();

                                // 실패 팝업
                                var resultDialog = new SingleCustomDialog
                                {
                                    Title = (String)System.Windows.Application.Current.Resources["titleSubmitSuccess"],
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                    Text = (String)System.Windows.Application.Current.Resources["previewMessageFeedbackFail"],
                                };
                                resultDialog.Owner = parent;
                                resultDialog.ShowDialog();
                            }, 0);
                        }
                    }
                    catch (Exception exception)
                    {
                        LogUtil.GetInstance().Debug(this.GetType(), exception.StackTrace);

                        DispatcherUtil.BeginInvoke(() =>
                        {
                            progressDialog.Close();

                            // 실패 팝업
                            var resultDialog = new SingleCustomDialog
                            {
                                Title = (String)System.Windows.Application.Current.Resources["titleSubmitSuccess"],
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                Text = (String)System.Windows.Application.Current.Resources["previewMessageFeedbackFail"],
                            };
                            resultDialog.Owner = parent;
                            resultDialog.ShowDialog();
                        }, 0);
                    }
                }, (result) =>
                {
                    // After the user cancels, the failure popup is skipped.
                    if (fileManager.Cancel == false)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            progressDialog.Close();

                            // 실패 팝업
                            var resultDialog = new SingleCustomDialog
                            {
                                Title = (String)System.Windows.Application.Current.Resources["titleSubmitSuccess"],
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                Text = (String)System.Windows.Application.Current.Resources["previewMessageFeedbackFail"],
                            };
                            resultDialog.Owner = parent;
                            resultDialog.ShowDialog();
                        }, 0);
                    }
                }, (sender, progress) =>
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Each progress value reported by FileManager is forwarded to the progress
                        // control on the dispatcher.
                        feedbackProgressDialog.Progress = progress;
                    }, 0);
                });
            });

            // Called after the work is queued; it assigns progressDialog and
            // feedbackProgressDialog before its modal ShowDialog, and the callbacks use both.
            ShowProgressDialog();
        }

        private List<String> GetFileList()
        {
            // Copies the image paths so later changes do not alter the list being sent, and adds
            // the video last, skipping null or empty paths.
            List<String> sendList = new List<String>(selectImages);
            if (selectVideo != null && selectVideo != string.Empty)
            {
                sendList.Add(selectVideo);
            }
            return sendList;
        }

        private void ShowProgressDialog()
        {
            feedbackProgressDialog = new FeedbackProgressDialog(parent, true);
            progressDialog = new Window()
            {
                Title = (String)System.Windows.Application.Current.Resources["titleSubmitSuccess"],
                Width = 369,
                SizeToContent = SizeToContent.Height,
                Content = feedbackProgressDialog,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Style = (Style)System.Windows.Application.Current.Resources["DefaultWindowStyle"],
            };
            // Subscribed before ShowDialog, which blocks until the window closes.
            feedbackProgressDialog.DoCancel += FeedbackProgressDialog_DoCancel;
            progressDialog.Owner = parent;
            progressDialog.ShowDialog();
        }

        private void btnClose_MouseLeftButtonDown(object sender, System.Windows.RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        private void FeedbackProgressDialog_DoCancel()
        {
            // Only sets the flag; whether the upload stops depends on FileManager, and the failure
            // callback reads the flag to stay silent.
            fileManager.Cancel = true;
        }
    }
}
