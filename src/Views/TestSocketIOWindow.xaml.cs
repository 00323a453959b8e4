/*
 * Hosts a hidden embedded Chromium browser that loads a test page and repeatedly runs an
 * invite-call request. Each outcome is appended with a timestamp to a text box and posted to the
 * group whose id is TestReportGroup. The constructor creates and attaches the browser and
 * registers a callback object under the name "socketio" so page script can report results. A 500
 * ms poll then waits for both readiness flags and loads the page on a worker thread. Each finished
 * frame load runs a test and starts a 15-minute timer that repeats it. Results from request
 * callbacks and from page script all pass through SetResult, which marshals onto the UI
 * dispatcher.
 */
using CefSharp;
using CefSharp.Wpf;
using LorraRex;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt;
using LorraRex.Util;
using System;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for TestSocketIOWindow.xaml
    /// </summary>
    public partial class TestSocketIOWindow : Window
    {
        /// <summary>
        /// Group id that SetResult looks up for posting results; if no group with this id is known,
        /// results only appear in the text box.
        /// </summary>
        public static long TestReportGroup = 1004345;
        /// <summary>
        /// Bound to the application dispatcher so its ticks run on the UI thread; it is started
        /// after a frame load and repeats the test every 15 minutes.
        /// </summary>
        private DispatcherTimer checkSocketIOTimer = new DispatcherTimer(DispatcherPriority.Normal, System.Windows.Application.Current.Dispatcher) { Interval = new TimeSpan(0, 15, 0) };
        /// <summary>
        /// Polls every 500 ms because browser initialization and constructor setup finish
        /// independently, and the page must not load before both are done.
        /// </summary>
        private DispatcherTimer loadPageTimer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 500) };
        private ChromiumWebBrowser webBrowser;
        private long StartTestTime = 0;
        private bool BrowserInialized = false;
        private bool ParamInialized = false;

        public TestSocketIOWindow()
        {
            InitializeComponent();
            // Without an initialized Cef runtime no browser can be created, so the window closes
            // at once.
            if (DataManager.CefInialized == false)
            {
                Close();
            }
            else
            {
                checkSocketIOTimer.Tick += checkSocketIOTimer_Tick;
                if (InitializeWebBrowser() == false)
                {
                    Close();
                    return;
                }
                webBrowser.PreviewMouseRightButtonDown += HandleWebBrowserPreviewMouseRightButton;
                webBrowser.PreviewMouseRightButtonUp += HandleWebBrowserPreviewMouseRightButton;

                // With legacy binding, the registered object is available to page script when the
                // page loads, so the page can call socketio.setResult to report back.
                webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                webBrowser.JavascriptObjectRepository.Register("socketio", new TestSocketCallbackObject(this), options: BindingOptions.DefaultBinder);

                // Second readiness flag; loadPageTimer_Tick needs this and BrowserInialized before
                // it loads.
                ParamInialized = true;

                loadPageTimer.Tick += loadPageTimer_Tick;
                loadPageTimer.Start();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Both timers are stopped and their handlers detached so no test or page load starts
            // after the window is closed.
            loadPageTimer.Stop();
            loadPageTimer.Tick -= loadPageTimer_Tick;
            checkSocketIOTimer.Stop();
            checkSocketIOTimer.Tick -= checkSocketIOTimer_Tick;
            if (webBrowser != null)
            {
                webBrowser.PreviewMouseRightButtonDown -= HandleWebBrowserPreviewMouseRightButton;
                webBrowser.PreviewMouseRightButtonUp -= HandleWebBrowserPreviewMouseRightButton;
            }
            base.OnClosed(e);
        }
        private bool InitializeWebBrowser()
        {
            try
            {
                // The factory reports setup errors through this callback, which only logs them; a
                // null browser is treated as failure below.
                webBrowser = RtcCallWindowNewBrowserFactory.CreateBrowser(DataManager.CefInialized, null, ex =>
                {
                    LogUtil.GetInstance().Error(typeof(TestSocketIOWindow), "SetupBrowser Error : " + ex?.ToString());
                });

                if (webBrowser == null)
                {
                    return false;
                }
                webBrowser.Initialized += webBrowser_Initialized_1;
                webBrowser.FrameLoadEnd += webBrowser_FrameLoadEnd;
                RtcCallWindowNewBrowserFactory.AttachBrowser(browserHost, webBrowser);
                browserHost.Visibility = Visibility.Hidden;
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;
        }

        private void loadPageTimer_Tick(object? sender, EventArgs e)
        {
            if (BrowserInialized == true && ParamInialized == true)
            {
                // The timer is stopped before queuing so that only one page load is scheduled.
                loadPageTimer.Stop();
                ThreadPool.QueueUserWorkItem(o =>
                {
                    LoadPage();
                });
            }
        }

        /// <summary>
        /// Marks right-button presses and releases as handled before they reach the browser.
        /// </summary>
        void HandleWebBrowserPreviewMouseRightButton(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void webBrowser_Initialized_1(object? sender, EventArgs e)
        {
            BrowserInialized = true;
        }

        private void LoadPage()
        {
            // Fills the SERVER_TEST_SOCKETIO format in this order: executable folder, account,
            // signaling domain, the literal "token", stored UUID, client version, then backup
            // signaling domain.
            var uri = new Uri(string.Format(ServerConstant.SERVER_TEST_SOCKETIO,
                     Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                     DataManager.GetInstance().GetAccount(),
                     ServerConstant.GetSignalingDomain(),
                     "token",
                     DataManager.GetInstance().GetSetting(SettingKeys.UUID),
                     AccountManager.getClient_ver(),
                     ServerConstant.GetBackupSignalingDomain()));
            try
            {
                webBrowser?.Load(uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                Close();
            }
        }

        /// <summary>
        /// Runs for every frame that finishes loading, so each one triggers an immediate test and a
        /// call to Start on the periodic timer.
        /// </summary>
        private void webBrowser_FrameLoadEnd(object? sender, FrameLoadEndEventArgs e)
        {
            DoTestSocketIO();
            checkSocketIOTimer.Start();
        }

        private void checkSocketIOTimer_Tick(object? sender, EventArgs e)
        {
            DoTestSocketIO();
        }

        /// <summary>
        /// Sends InviteCall with the stored account and token. A "result" of 1 leads to
        /// ConnectSocketIO. Any other value reports "Fail:" plus the JSON, so {"result":0} logs
        /// "Fail:{...}". A missing field or a non-JsonObject reply throws, and the catch reports
        /// "Fail:" with the exception message.
        /// </summary>
        private void DoTestSocketIO()
        {
            StartTestTime = TimeUtil.GetCurrentMilliseconds();
            AccountManager.GetInstance().InviteCall(data =>
            {//success
                try
                {
                    JsonObject json = data as JsonObject;
                    int result = int.Parse(json["result"]!.ToString());
                    if (result == 1)
                    {
                        ConnectSocketIO(json);
                    }
                    else
                    {
                        SetResult("Fail:" + (json?.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    SetResult("Fail:" + ex.Message);
                }
            }, error =>
            {//failure
                SetResult("Fail:" + error.Message);
            }, [], DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), "token", "token");

        }

        private void ConnectSocketIO(JsonObject response)
        {
            webBrowser?.EvaluateScriptAsync("Fail:" + CommonUtil.GetStringFromJson(response, "result", "") + "result");
        }

        /// <summary>
        /// May be called from any thread, including page script via the callback object; the work
        /// is queued onto the dispatcher.
        /// </summary>
        public void SetResult(string msg)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                textTestResult.Text = textTestResult.Text + MessageDateTimeConverter.GetDateTimeStringToSec(TimeUtil.GetCurrentMilliseconds()) + ": " + msg + "\r\n";
                // The exact message "token" is only shown locally and never posted to the group.
                if (msg != "token")
                {
                    GroupInfo? group = DataManager.GetInstance().GetGroupInfo(TestReportGroup);
                    if (group == null)
                    {
                        return;
                    }
                    String message = "Socketio connect result : " + msg;
                    String jsonMessage = MqttMessage.CreateJsonMessage(message, "", "", -1, true, 0, false);
                    SendMessageManager.SendGroupMessage(jsonMessage, group, MqttMessage.MessageType.MSG);
                }
            });
        }
    }

    /// <summary>
    /// Exposed to page script as "socketio" and forwards setResult calls to the window given at
    /// construction.
    /// </summary>
    public class TestSocketCallbackObject
    {
        private TestSocketIOWindow? TestInstance;

        public TestSocketCallbackObject(TestSocketIOWindow testInstance)
        {
            TestInstance = testInstance;
        }

        public void setResult(string msg)
        {
            // If there is no window, the call does nothing.
            if (TestInstance != null)
            {
                TestInstance.SetResult(msg);
            }
        }
    }
}
