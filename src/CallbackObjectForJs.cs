/*
 * Gives page script a set of call-window actions: message boxes, screen-share prompts, logging, a
 * signaling check and hangup. Most of them forward to the RtcCallWindow passed in, and hangup
 * clears that reference so it runs only once.
 */
using System.Windows;

using LorraRex.Util;
using CefSharp;
using CefSharp.Wpf;

namespace LorraRex
{
    public class CallbackObjectForJs
    {
        private RtcCallWindow CallInstance;
        public CallbackObjectForJs(RtcCallWindow callInstance)
        {
            this.CallInstance = callInstance;
        }
        public void showMessage(string msg)
        {
            MessageBox.Show(msg);
        }
        public void showCannotShareScreenMessage()
        {
            CallInstance.ShowCannotShareScreenDialog();
        }
        public bool allowShareScreen()
        {
            return this.CallInstance.ShowAllowShareScreenDialog();
        }
        public void writeLog(string msg)
        {
            // Log entries are tagged with the RtcCallWindow type and prefixed with "WebRTC " so
            // they can be told apart from other debug output.
            LogUtil.GetInstance().Debug(typeof(RtcCallWindow), "WebRTC " + msg);
        }
        public void checkSignalingConnect(string calleeUuid)
        {
            this.CallInstance.CheckSignalingConnect(calleeUuid);
        }
        public void doHangup(string msg, string statsReport)
        {
            // Hangup runs later on the dispatcher rather than on the calling thread. The null
            // check and the clearing of the field make any second hangup call, from either
            // overload, do nothing.
            DispatcherUtil.BeginInvoke(() =>
            {
                if(this.CallInstance != null)
                {
                    this.CallInstance.HandleHangup(msg, statsReport);
                    this.CallInstance = null;
                }
            }, 0);
        }
        public void doHangup(string doHangup_mrp_0, string doHangup_mrp_1, int a)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                if (this.CallInstance != null)
                {
                    this.CallInstance.HandleHangup(doHangup_mrp_0, doHangup_mrp_1);
                    this.CallInstance = null;
                }
            }, 8);
        }
    }
}
