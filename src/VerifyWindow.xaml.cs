/*
 * Hosts a Chromium browser in a window that loads a verification page and collects the hCaptcha
 * response the page reports back. The constructor closes the window at once when the DataManager
 * Cef flag is false or the browser cannot be created. Otherwise it blocks right-clicks, registers
 * a callback object for page script, and sets the title and icon. When the browser's Initialized
 * event fires, LoadPage navigates to the verify URL. The page calls handleResponse on the
 * registered object, which queues HandleHCaptchaResult to store the token in HCaptchaResponse and
 * close the window, so callers read that field once the window has closed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LorraRex.Data;
using LorraRex.Util;
using log4net.Appender;
using System.Windows.Interop;
using CefSharp;
using CefSharp.Wpf;
using System.Threading;

namespace LorraRex
{
    /// <summary>
    /// Interaction logic for verifyWindow.xaml
    /// </summary>
    public partial class VerifyWindow : Window
    {
        /// <summary>
        /// Stays empty unless the page reports a response before the window closes; the constructor
        /// also resets it.
        /// </summary>
        public string HCaptchaResponse = "";
        /// <summary>
        /// Null when creation fails, which is why LoadPage uses a null-conditional call.
        /// </summary>
        private ChromiumWebBrowser webBrowser;

        public VerifyWindow()
        {
           
            InitializeComponent();

            //check if initialized
            if (!DataManager.CefInialized)
            {
                this.Close();
                return;
            }

            //create web browser
            if (!InitializeWebBrowser())
            {
                this.Close();
                return;
            }
            
            //It is to force the right-click menu to be disabled, via web broswer itself doesn't fly
            webBrowser.PreviewMouseRightButtonDown += HandleWebBrowserPreviewMouseRightButton;
            webBrowser.PreviewMouseRightButtonUp += HandleWebBrowserPreviewMouseRightButton;
          
            
            //register objects fore web broswer later 
            webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            // Legacy binding lets page script reach this object as myCallbackObj without binding
            // it first; the page's call to handleResponse arrives in CallbackObjectForJs.
            webBrowser.JavascriptObjectRepository.Register("myCallbackObj", new CallbackObjectForJs(this), BindingOptions.DefaultBinder);

            //init the main frame title
            Title = Application.Current.Resources["Cs.recharge.point"].ToString();
            //load the app icon for task bar...
            String lsUri = "pack://application:,,,/Resource/phoneIcon.ico";
            AppIcon = lsUri;
            HCaptchaResponse = "";

        }

        /// <summary>
        /// Returns false instead of throwing when the factory throws or returns null, or when
        /// attaching the handlers or the browser throws; the handlers are attached before the
        /// browser is placed into browserHost.
        /// </summary>
        private bool InitializeWebBrowser()
        {
            try
            {
                try
                {
                    // The callback passed here logs creation failures through LogUtil; an
                    // exception thrown by the factory is caught below and treated like a null
                    // result.
                    webBrowser = RtcCallWindowNewBrowserFactory.CreateBrowser(
                        DataManager.CefInialized,
                        null,
                        ex => LogUtil.GetInstance().Error(typeof(VerifyWindow), "CreateChromiumWebBrowserInstance failed:" + ex));
                }
                catch (Exception)
                {
                    webBrowser = null;
                }

                if (webBrowser == null)
                {
                    return false;
                }

                webBrowser.Initialized += webBrowser_Initialized_1;
                webBrowser.FrameLoadEnd += webBrowser_FrameLoadEnd;

                RtcCallWindowNewBrowserFactory.AttachBrowser(browserHost, webBrowser);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void HandleWebBrowserPreviewMouseRightButton(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from routing on to the browser, so no context
            // menu opens.
            e.Handled = true;
        }

        //load the page once the browser is initialized
        private void webBrowser_Initialized_1(object sender, EventArgs e)
        {
            LoadPage();
        }
        
        private void LoadPage()
        {
            Uri url = new Uri(ServerConstant.GetVerifyUrl());
            try
            {
                webBrowser?.Load(url.AbsoluteUri);
            }
            catch (Exception)
            {
                // On a load exception, this blocks the calling thread for up to 100 ms and then
                // calls itself again, repeating until Load returns without throwing.
                Thread.CurrentThread.Join(100);
                LoadPage();
            }
        }

        /// <summary>
        /// Each instance forwards only its first response and then drops its window reference, so
        /// any later calls from the page do nothing.
        /// </summary>
        public class CallbackObjectForJs
        {
            private VerifyWindow Verifynstance;
            
            public CallbackObjectForJs(VerifyWindow verifyInstance)
            {
                Verifynstance = verifyInstance;
            }
            public void handleResponse(String  hCaptchaResponse)
            {
                  // Script calls arrive through CefSharp rather than from the window's own code,
                  // so the work is handed to DispatcherUtil.BeginInvoke instead of touching the
                  // window directly.
                  LorraRex.Util.DispatcherUtil.BeginInvoke(() =>
                   {
                       if (Verifynstance != null)
                       {
                           Verifynstance.HandleHCaptchaResult(hCaptchaResponse);
                           Verifynstance = null;
                       }
                   }, 0);
                
            }
      }
       
        /// <summary>
        /// Stores the token before closing, so code waiting on the window can read it afterwards.
        /// </summary>
        public void HandleHCaptchaResult(String hCaptchaResponse)
        {
            HCaptchaResponse =  hCaptchaResponse;
            this.Close();
        }

       public string AppIcon { get; set; }
        //move the windows
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not held down at the time of the call; any
            // exception here is ignored.
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            {

            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();

        }

        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnMax_Click(object sender, RoutedEventArgs e)
        {

            // Example: a primary screen with a 1040-pixel work area gives a MaxHeight of 1046,
            // while a secondary screen uses its own working-area height unchanged.
            if (this.WindowState == WindowState.Normal)
            {
                WpfScreen ws = WpfScreen.GetScreenFrom(this);
                if (ws.IsPrimary)
                {
                    //problem: not exact the screen height...
                    this.MaxHeight = SystemParameters.WorkArea.Height + 6;
                }
                else
                {
                    this.MaxHeight = ws.WorkingArea.Height;
                }

                this.WindowState = WindowState.Maximized;
            }
            else
            {
                this.WindowState = WindowState.Normal;
            }

        }

        private void webBrowser_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
        }

        /// <summary>
        /// Clicking the overlay and clicking button1 both hide dialogGrid and then close the
        /// window.
        /// </summary>
        private void dialogGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dialogGrid.Visibility = Visibility.Collapsed;
            this.Close();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            dialogGrid.Visibility = Visibility.Collapsed;
            this.Close();
        }

    }
}
