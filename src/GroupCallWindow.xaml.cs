/*
 * A window that hosts a group-call web page in an embedded Chromium browser. The constructor
 * creates the browser, exposes callbackObjectForJs to the page and starts a half-second timer. The
 * timer waits until the browser is initialized and setup is done, then calls LoadPage on a pool
 * thread. LoadPage builds the page URL from the group id and an HS256 JWT holding the user's
 * avatar and nickname. Hangups come from the Close button or from the page's callbacks, and they
 * clear the static IsCalling flag and close the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using CefSharp.Handler;
using CefSharp.Wpf;
using System.Windows.Threading;
using System.Diagnostics;
using System.Threading;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using LorraRex.Util;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Api.Account;
using LorraRex.Mqtt.Handler;
using LorraRex.Messages;
using LorraRex.Mqtt;

namespace LorraRex
{
    public partial class GroupCallWindow : Window
    {

        /// <summary>
        /// This static flag is shared by every instance: it is set after the Cef check and cleared
        /// on each hangup path and in the finalizer.
        /// </summary>
        public static bool IsCalling = false;

        private long GroupId;

        private ChromiumWebBrowser webBrowser;

        /// <summary>
        /// The timer loads the page only once both flags are true: this one set by the browser's
        /// Initialized event, ParamInialized at the end of setup.
        /// </summary>
        private bool BrowserInialized = false;
        private bool ParamInialized = false;
        /// <summary>
        /// Ensures the group-call end message is sent at most once, even if the Close button and a
        /// page callback both trigger a hangup.
        /// </summary>
        private bool hasClosed = false;

        public GroupCallWindow(long groupId)
        {  
            InitializeComponent();
            // Without Cef the window closes before IsCalling is set, so no call is marked active.
            if (!DataManager.CefInialized)
            {
                this.Close();
                return;
            }

            IsCalling = true;
            GroupId = groupId;
            if (!InitializeWebBrowser())
            {
                this.Close();
                return;
            }

            webBrowser.PreviewMouseRightButtonDown += HandleWebBrowserPreviewMouseRightButton;
            webBrowser.PreviewMouseRightButtonUp += HandleWebBrowserPreviewMouseRightButton;

            // Legacy binding lets the page use callbackObjectForJs without first calling
            // CefSharp.BindObjectAsync.
            webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            webBrowser.JavascriptObjectRepository.Register("callbackObjectForJs", new CallbackObjectForJs2(this), options: BindingOptions.DefaultBinder);
            ParamInialized = true;

            loadPageTimer.Tick += loadPageTimer_Tick;
            loadPageTimer.Start();

            LorraRex.DB.Data.GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(GroupId);
            if (groupInfo != null)
            {
                // For example, group "Team" gives "Team - " followed by the StrCall resource text.
                this.Title = string.Format("{0} - {1}", groupInfo.GroupName, Application.Current.Resources["StrCall"].ToString());
            }
            else
            {
                this.Title = Application.Current.Resources["StrCall"].ToString();
            }
            AppIcon = "groupcallicon.ico";
        }

        /// <summary>
        /// Each tick returns early until both flags are set, then stops the timer so the page loads
        /// once.
        /// </summary>
        DispatcherTimer loadPageTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromSeconds(0.5)
        };

        /// <summary>
        /// The finalizer clears IsCalling, unhooks the tick handler and disposes the browser only
        /// while Cef is initialized, ignoring any exception.
        /// </summary>
        ~GroupCallWindow()
        {
            IsCalling = false;

            loadPageTimer.Tick -= loadPageTimer_Tick;

            try
            {
                if(DataManager.CefInialized) webBrowser?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private bool InitializeWebBrowser()
        {
            try
            {
                // Creation errors go to the log callback; a null browser makes the constructor
                // close the window.
                webBrowser = RtcCallWindowNewBrowserFactory.CreateBrowser(DataManager.CefInialized, null, (ex) =>
                {
                    LogUtil.GetInstance().Error(typeof(GroupCallWindow), "CreateBrowser failed " + ex);
                });
                if (webBrowser == null)
                {
                    return false;
                }

                webBrowser.Initialized += webBrowser_Initialized_1;
                RtcCallWindowNewBrowserFactory.AttachBrowser(browserHost, webBrowser);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void loadPageTimer_Tick(object sender, EventArgs e)
        {
            if (!BrowserInialized || !ParamInialized)
            {
                return;
            }

            loadPageTimer.Stop();
            // LoadPage runs on a thread-pool thread rather than on the dispatcher.
            ThreadPool.QueueUserWorkItem(state => LoadPage());
        }

        private void HandleWebBrowserPreviewMouseRightButton(object sender, MouseButtonEventArgs e)
        {
            // Marking right-button events handled keeps them from reaching the page.
            e.Handled = true;
        }

        public void btnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Asks the page to run hangup() without waiting for it; any error is ignored so
                // the local hangup still runs.
                webBrowser?.ExecuteScriptAsync("hangup()");
            }
            catch (Exception)
            {
            }

            DispatcherUtil.BeginInvoke(() => HandleHangup());
        }

        public void LoadPage()
        {
            string portrait = DataManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
            // An empty portrait setting gives the default photo; otherwise, for example, "a.jpg"
            // becomes the S3 domain + S3_USER_FOLDER + "a.jpg".
            string photoUrl = portrait != string.Empty
                ? ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + portrait
                : ServerConstant.DEFAULT_PHOTO_URL;
            string nickname = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);

            // The anonymous object becomes the JWT claims as context.user.avatar and
            // context.user.name.
            var payload = new
            {
                context = new
                {
                    user = new
                    {
                        avatar = photoUrl,
                        name = nickname
                    }
                }
            };
            string token = EncodeJwt(payload);
            // SERVER_GROUP_CALL takes {0} as the group id and {1} as the token; AbsoluteUri gives
            // the escaped form.
            Uri pageUri = new Uri(string.Format(ServerConstant.SERVER_GROUP_CALL, GroupId, token));

            try
            {
                webBrowser?.Load(pageUri.AbsoluteUri);
            }
            catch (Exception)
            {
                // If loading throws, it waits about 100 ms and calls itself again, which rebuilds
                // the payload and token.
                Thread.CurrentThread.Join(100);
                LoadPage();
            }
        }

        /// <summary>
        /// Serializes with Json.NET, base64url-encodes the result and signs it with HMAC-SHA256
        /// under the key literal. If encoding throws, it writes the exception to the console and
        /// returns an empty string.
        /// </summary>
        public static string EncodeJwt(object encodeText)
        {
            string token = "";
            try
            {
                IJsonSerializer serializer = new JsonNetSerializer();
                IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();
                IDateTimeProvider dateTimeProvider = new UtcDateTimeProvider();
                IJwtAlgorithm algorithm = new HMACSHA256Algorithm();
                IJwtEncoder encoder = new JwtEncoder(algorithm, serializer, urlEncoder);
                token = encoder.Encode(encodeText, "<jwt-secret>");
            }
            catch (Exception ex)
            {
                Console.Write(ex);
            }
            return token;
        }

        private void webBrowser_Initialized_1(object sender, EventArgs e)
        {
            BrowserInialized = true;
        }

        /// <summary>
        /// This overload is reached through doHangup and sends no group message; it closes the
        /// window directly, so it must run on the UI thread.
        /// </summary>
        public void HandleHangup(string msg)
        {
            IsCalling = false;
            SaveCallRecord(msg);
            MqttMainHandler.GetInstance().CheckHaveCall(2);
            this.Close();
        }

        /// <summary>
        /// Sends the group-call end message only if the group is still known and hasClosed is
        /// unset, then queues CheckHaveCall and Close on the dispatcher so the page's callback
        /// thread can call it.
        /// </summary>
        public void HandleHangup()
        {
            IsCalling = false;
            LorraRex.DB.Data.GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(GroupId);
            if (groupInfo != null && !hasClosed)
            {
                hasClosed = true;
                string content = MqttMessage.CreateJsonGroupCall(2);
                SendMessageManager.SendGroupMessage(content, groupInfo, MqttMessage.MessageType.GROUP_CALL, 0L, "");
            }

            DispatcherUtil.BeginInvoke(() =>
            {
                MqttMainHandler.GetInstance().CheckHaveCall(2);
                this.Close();
            });
        }

        private void SaveCallRecord(string msg)
        {
        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    // DragMove runs only for the left button; if it throws, for example because
                    // the button is already up, the stack trace is logged at debug level.
                    this.DragMove();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(MainWindow), ex.StackTrace);
            }
        }

        private void btnMax_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than Normal, including Maximized, restores to Normal, so the button
            // toggles.
            if (this.WindowState != WindowState.Normal)
            {
                this.WindowState = WindowState.Normal;
                return;
            }

            WpfScreen screen = WpfScreen.GetScreenFrom(this);
            // On the primary screen MaxHeight is the work-area height plus 8, e.g. 1040 → 1048;
            // other screens use their own working-area height.
            this.MaxHeight = screen.IsPrimary
                ? SystemParameters.WorkArea.Height + 8d
                : screen.WorkingArea.Height;
            this.WindowState = WindowState.Maximized;
        }

        public string AppIcon { get; set; }
    }
    /// <summary>
    /// 回调Js对象
    /// </summary>
    public class CallbackObjectForJs2
    {
        /// <summary>
        /// Set to null after the first hangup, so later calls from either closeWindow overload or
        /// from doHangup do nothing.
        /// </summary>
        private GroupCallWindow CallInstance;

        public CallbackObjectForJs2(GroupCallWindow callInstance)
        {
            this.CallInstance = callInstance;
        }

        public void showMessage(string msg)
        {
            // Shows a blocking message box for the text the page passes in.
            MessageBox.Show(msg);
        }

        public void closeWindow()
        {
            if (CallInstance != null)
            {
                CallInstance.HandleHangup();
                CallInstance = null;
            }
        }

        /// <summary>
        /// Ignores its argument and behaves exactly like closeWindow().
        /// </summary>
        public void closeWindow(int a)
        {
            if (CallInstance != null)
            {
                CallInstance.HandleHangup();
                CallInstance = null;
            }
        }

        public void doHangup(string msg)
        {
            // Queued on the dispatcher because HandleHangup(msg) closes the window directly; the
            // null check runs inside the queued action.
            DispatcherUtil.BeginInvoke(() =>
            {
                if (CallInstance != null)
                {
                    CallInstance.HandleHangup(msg);
                    CallInstance = null;
                }
            });
        }

    }
}
