/*
 * Downloads an installer over HTTP into a temp folder while showing progress, then lets the user
 * launch it. The constructor starts the download at once. DoDownload hands DownloadFromUrlAsync
 * three callbacks: success records the file path and marks the window as downloaded, progress
 * updates the bar at most once a second, and failure retries once from the server-supplied URL
 * before showing an error and closing. The cancel button cancels the shared token source. When
 * Cancelable is false, closing this window shuts down the whole application.
 */
using LorraRex.Api.Net;
using LorraRex.Data;
using LorraRex.Util;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using LorraRex.Api.Account;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace LorraRex
{
    public partial class UpdateProgressWindow : Window, INotifyPropertyChanged
    {
        protected void NotifyPropertyChanged(String propName)
        {
            // The null check avoids invoking the event when no binding or handler has subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Time in milliseconds of the last progress value passed to the bar, read and written only
        /// by the throttle in DoDownload's progress callback.
        /// </summary>
        long lastProgressTime = 0;
        /// <summary>
        /// Replaced on every DoDownload call, so Button_Click always cancels the most recent
        /// attempt.
        /// </summary>
        private CancellationTokenSource _cts = null;

        /// <summary>
        /// Stays empty until the success callback fills it; InstallButton_Click starts whatever
        /// path it holds.
        /// </summary>
        string InstallFilePath = "";
        private bool isDownloaded = false;

        const string DOWNLOAD_URL = "https://persistence.updates.example/+InstallationFile/Letstalk_Install.msi";
        public UpdateProgressWindow()
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            DataContext = this;
            StartDownload();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            // A non-cancelable update is mandatory, so any close, whether by failure, install or
            // the user, ends the application.
            if (!Cancelable)
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// 다운로드 작업(스트리밍)
        /// </summary>
        private void StartDownload()
        {
            DoDownload(DOWNLOAD_URL);

        }

        private void DoDownload(String url)
        {
            // Each attempt, including the fallback, gets its own token source.
            _cts = new CancellationTokenSource();
            // 저장 경로 결정
            string filePath = GetUpdateTempPath();

            // Every callback goes through DispatcherUtil before touching controls.
            DownloadFromUrlAsync(url, filePath, _cts.Token,(data) =>
            {
                //업그레이드 파일 다운로드 완료
                InstallFilePath = filePath;
                DispatcherUtil.BeginInvoke(() =>
                {

                    Progress = 100;
                    IsDownloaded = true;
                    // Setting Topmost on and then off brings the window to the front without
                    // leaving it pinned above other windows.
                    Topmost = true;
                    FlashWindowHelper.Flash(new WindowInteropHelper(this).Handle);
                    Topmost = false;
                });

            }, (data) =>
            {

                //다른 곳에서 다운받을수 있도록 url 제공
                if (url == DOWNLOAD_URL && ServerConstant.SERVER_DOWNLOAD_URL.Length > 0)
                {
                    // The fallback happens at most once: it runs only when the failed URL was
                    // DOWNLOAD_URL and a server URL exists, so a second failure takes the else
                    // branch. The retry is queued on the thread pool rather than called inside the
                    // failure callback.
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        DoDownload(ServerConstant.SERVER_DOWNLOAD_URL);
                    });
                }
                else
                {
                    //최종 다운로드 실패
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // ShowDialog blocks until the dialog is dismissed, so the window closes
                        // only after that.
                        ShowServiceErrorDialog();
                        Close();
                    });
                }

            }, (data, percentage) =>
            {

                // The throttle drops updates within 1000 ms of the last one: with the last at
                // 5000, an update at 5600 is skipped and one at 6001 passes. Dropped final values
                // do no harm, since success sets 100.
                if (lastProgressTime + 1000 > TimeUtil.GetCurrentMilliseconds())
                {
                    return;
                }
                lastProgressTime = TimeUtil.GetCurrentMilliseconds();

                DispatcherUtil.Invoke(() =>
                {
                    Progress = percentage;
                });

            });


        }


        /// <summary>
        /// 업데이트 파일을 다운로드 받기 위한 파일 경로 반환
        /// </summary>
        /// <returns></returns>
        private string GetUpdateTempPath()
        {
            // A leftover installer is deleted first. If the delete throws, the loop moves to
            // numbered names (LorraRex_Install1.msi, then 2, and so on) until a name is absent or
            // can be deleted.
            String path = GetUpdateTempFolder() + "LorraRex_Install.msi";
            int retry = 0;
            while (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    retry++;
                    path = GetUpdateTempFolder() + "LorraRex_Install" + retry + ".msi";
                    continue;
                }
                // Reached only after a successful delete, which leaves the current path free.
                break;
            }
            return path;
        }

        private string GetUpdateTempFolder()
        {
            // When the data manager has no folder, the code falls back to a LorraRex folder under
            // the roaming application data. Errors while creating that fallback are ignored, but
            // the temp folders below are created unguarded and can throw.
            String root = DataManager.GetInstance().GetFolder();
            if(root==String.Empty)
            {
                root =System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "LorraRex")+"\\";
                try
                {
                    if (!Directory.Exists(root))
                    {
                        Directory.CreateDirectory(root);
                    }
                }
                catch(Exception e)
                {
                }
            }
            
            
            string temp = root + "\\temp";
            if (!Directory.Exists(temp))
            {
                Directory.CreateDirectory(temp);
            }

            string tempApp = System.IO.Path.Combine(temp, "LorraRex");
            if (!Directory.Exists(tempApp))
            {
                Directory.CreateDirectory(tempApp);
            }

            return tempApp;
        }


        /// <summary>
        /// With the default code, Sub2 shows "--1-".
        /// </summary>
        private void ShowServiceErrorDialog(int errorCode = -1)
        {
            Window window = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Sub2 = "-" + errorCode + "-"
            };
            window.Owner = DialogUtil.FindOwnerWindow(this);
            window.ShowDialog();
        }


        /// <summary>
        /// Write-only, and it sets the progress bar directly rather than through binding.
        /// </summary>
        public int Progress
        {
            set
            {
                pb.Value = value;
            }
        }

        /// <summary>
        /// 다운로드 취소
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional covers the case where no token source exists yet. Cancellation
            // only deletes the partial file and calls no handler, so the window simply closes.
            _cts?.Cancel();
            Close();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove can throw if the button is no longer pressed; the exception is logged
                // and swallowed.
                if (e.ChangedButton == MouseButton.Left) this.DragMove();
            }
            catch (Exception ex)
            {
                LorraRex.Util.LogUtil.GetInstance().Debug(typeof(MainWindow), ex.StackTrace);
            }
        }
        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute opens the .msi through its registered handler, since it is not
                // an executable itself.
                ProcessStartInfo proc = new ProcessStartInfo(InstallFilePath) { UseShellExecute = true };
                Process.Start(proc);
            }
            catch (Exception ex)
            {
                ShowServiceErrorDialog();
            }
            Close();
            // Shutdown is called explicitly because OnClosed ends the app only when the window is
            // not cancelable.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// 서버 프로그램 다운로드
        /// </summary>
        /// <param name="url"></param>
        /// <param name="filename"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="onSuccessHandler"></param>
        /// <param name="onFailHandler"></param>
        /// <param name="onProgressHandler"></param>
        /// <returns></returns>
        public async Task DownloadFromUrlAsync( string url, string filename, CancellationToken cancellationToken,OnCompleteHandler onSuccessHandler, OnCompleteHandler onFailHandler, OnProgressHandler onProgressHandler)
        {
            // A client is created for each call and disposed when the method ends.
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Letstalk/6.0");

            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks. A non-success status throws, and the general catch turns that into the
                // fail handler.
                using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // Null when the server sends no Content-Length; in that case no progress is
                // reported.
                var totalBytes = response.Content.Headers.ContentLength;

                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                // FileMode.Create overwrites an existing file of the same name.
                using var fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                long bytesRead = 0;
                int read;

                while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                    bytesRead += read;

                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        // Multiplying in long before dividing avoids overflow: 4,000,000 of
                        // 10,000,000 bytes gives 40.
                        int percentage = (int)((bytesRead * 100) / totalBytes.Value);
                        onProgressHandler?.Invoke(null, percentage);
                    }
                }

                onSuccessHandler?.Invoke(null);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the partial file is removed and neither handler runs.
                if (File.Exists(filename))
                {
                    try { File.Delete(filename); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Any other failure removes the partial file, logs the stack trace and passes the
                // exception to the fail handler.
                if (File.Exists(filename))
                {
                    try { File.Delete(filename); } catch { }
                }
                LogUtil.GetInstance().Debug(typeof(NetUtil), ex.StackTrace);
                onFailHandler?.Invoke(ex);
            }
        }

        /// <summary>
        /// PropertyChanged is raised only on a real change, so bindings against this window (its
        /// own DataContext) refresh once.
        /// </summary>
        public bool IsDownloaded
        {
            get
            {
                return isDownloaded;
            }
            set
            {
                if (value != isDownloaded)
                {
                    isDownloaded = value;
                    NotifyPropertyChanged("IsDownloaded");
                }
            }
        }

        private bool cancelable = false;
        /// <summary>
        /// Set by the caller after construction, while the download is already running; it decides
        /// whether closing the window ends the application.
        /// </summary>
        public bool Cancelable
        {
            get { return cancelable; }
            set
            {
                if (value != cancelable)
                {
                    cancelable = value;
                    NotifyPropertyChanged("Cancelable");
                }
            }
        }
    }
}
