/*
 * Connects a hosted browser page's script to the call window and limits which pages may capture
 * media. RtcCallbackObject forwards page calls to the RtcCallWindowNew it was built with: dialogs,
 * room id, logging, domain switching and hangup. After doHangup runs, its window reference is
 * null. RtcMediaPermissionHandler's overriding method gives camera, microphone and desktop capture
 * only to origins whose scheme and server match the call domain.
 */
using CefSharp;
using CefSharp.Handler;
using LorraRex.Util;

namespace LorraRex
{
    public class RtcCallbackObject
    {
        /// <summary>
        /// Set once by the constructor and cleared by doHangup after the hangup is handled.
        /// </summary>
        private RtcCallWindowNew CallInstance;

        public RtcCallbackObject(RtcCallWindowNew callInstance)
        {
            this.CallInstance = callInstance;
        }

        public void showMessage(string msg)
        {
            System.Windows.MessageBox.Show(msg);
        }

        public void showTurnOnCameraDialog()
        {
           this.CallInstance.ShowTurnOnCameraDialog();
        }

        public void showCannotShareScreenMessage()
        {
            this.CallInstance.ShowCannotShareScreenDialog();
        }

        public bool allowShareScreen()
        {
           return this.CallInstance.ShowAllowShareScreenDialog();
        }

        public void writeLog(string msg)
        {
            LogUtil.GetInstance().Debug(typeof(RtcCallWindow), "JS_LOG:" + msg);
        }

        public string switchDomain(string url)
        {
            // The API domain is read after SwitchLink, so the page gets whatever domain that call
            // leaves in place.
            ServerConstant.SwitchLink(url);
            return ServerConstant.GetApiDomain();
        }

        public void setRoomId(string roomId,long startTime)
        {
             this.CallInstance.SetRoomId(roomId,startTime);
        }

        public void doHangup(string msg,string statsReport,bool needHangupByApi)
        {
            // Runs later on the dispatcher; the null check plus clearing CallInstance means
            // repeated hangup calls from script reach HandleHangup at most once.
            DispatcherUtil.BeginInvoke(() =>{
                    if(CallInstance!=null){
                        CallInstance.HandleHangup(msg,statsReport,needHangupByApi);
                        CallInstance = null;
                    }
            },0);
        }
        
        public bool allowShareScreen(int overloadTag)
        {
            return this.CallInstance.ShowAllowShareScreenDialog();
        }
    }

    class RtcMediaPermissionHandler : PermissionHandler
    {
        protected override bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback)
        {

            MediaAccessPermissionType permission = 0;
            MediaAccessPermissionType standPermission = MediaAccessPermissionType.AudioCapture
             | MediaAccessPermissionType.VideoCapture | MediaAccessPermissionType.DesktopAudioCapture
             | MediaAccessPermissionType.DesktopVideoCapture;

            // Keeps only the four capture kinds; a request for AudioCapture plus any other flag
            // yields AudioCapture alone, and a request with none of the four yields 0.
            permission = requestedPermissions & standPermission;
            
            // Nothing capturable left or a foreign origin both end in Cancel, so no media is
            // granted.
            if (permission == 0 || !IsCallPageOrigin(requestingOrigin))
            {
                callback.Cancel();
            }
            else
            {
                callback.Continue(permission);
            }
            // Returning true tells CefSharp the request was answered through the callback.
            return true;
        }

        protected new bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback,int overloadTag)
        {
            MediaAccessPermissionType permission = MediaAccessPermissionType.VideoCapture ;

            MediaAccessPermissionType standPermission =  MediaAccessPermissionType.DesktopAudioCapture | MediaAccessPermissionType.DesktopVideoCapture | (MediaAccessPermissionType)0x30;

            permission = requestedPermissions ^ standPermission;

            // Continues only when the combined value is exactly AudioCapture and the origin passes
            // IsCallPageOrigin; every other result is cancelled.
            if(permission != MediaAccessPermissionType.AudioCapture || !IsCallPageOrigin(requestingOrigin))
            {
                callback.Cancel();
            }
            else
            {
                callback.Continue(permission);
            }
            return true;
        }

        // only the app's own call pages (below ServerConstant.GetCallDomain()) get the camera, microphone and screen
        private static bool IsCallPageOrigin(string requestingOrigin)
        {
            // An origin that is not an absolute URI fails TryCreate and is refused; the comparison
            // covers scheme, host and port, ignoring case, but not path.
            return Uri.TryCreate(requestingOrigin, UriKind.Absolute, out Uri origin)
                && Uri.Compare(origin, new Uri(ServerConstant.GetCallDomain()), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
