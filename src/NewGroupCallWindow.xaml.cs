/*
 * Exposes camelCase callback methods, with log text prefixed "JsToCs:", that forward each call to
 * one NewGroupCallWindow held from construction. Most calls pass straight through to a matching
 * window method. requestLeave and requestScreenShareSource return the window's tasks unchanged, so
 * the caller awaits the window's own answer. switchDomain works without the window: it switches
 * the server link and returns the API domain.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using LorraRex.Util;

namespace LorraRex
{
    public class NewGroupCallCallback
    {
        /// <summary>
        /// Set once in the constructor and used by every method except writeLog and switchDomain.
        /// </summary>
        private readonly NewGroupCallWindow CallInstance;
        public NewGroupCallCallback(NewGroupCallWindow callInstance)
        {
            CallInstance = callInstance;
        }
        /// <summary>
        /// ログ
        /// </summary>
        /// <param name="msg">メッセージ</param>
        public void writeLog(string msg)
        {
            // Written at debug level under the NewGroupCallWindow type.
            LogUtil.GetInstance()
                .Debug(typeof(NewGroupCallWindow),
                "JsToCs:" + msg);
        }

        /// <summary>
        /// ドメイン切替
        /// </summary>
        /// <param name="url">URL</param>  
        /// <returns>Domain</returns>
        public string switchDomain(string url)
        {
            // The domain is read only after SwitchLink has run, so the returned value reflects
            // whatever that call changed.
            ServerConstant.SwitchLink(url);

            return ServerConstant.GetApiDomain();
        }

        /// <summary>
        /// ミーティング退出要求
        /// </summary>
        /// <param name="reason">退出理由</param>
        /// <returns>Leave Allowed</returns>
        public Task<bool> requestLeave(string reason)
        {
            // The window makes the decision, and a true task result means leaving is allowed.
            return CallInstance.RequestLeaveAsync(reason);
        }

        public Task<bool> requestScreenShareSource()
        {
            return CallInstance.RequestScreenShareSourceAsync();
        }

        public void stopScreenShareCapture()
        {
            CallInstance.StopScreenShareCapture();
        }

        /// <summary>
        /// マイク上限エラー ダイアログ表示： MeetingParameter.js#showMicLimitDialog
        /// </summary>
        public void showMicLimitDialog()
        {
            CallInstance.ShowMicLimitDialog();
        }

        /// <summary>
        /// カメラ上限エラー ダイアログ表示： MeetingParameter.js#showCameraLimitDialog
        /// </summary>
        public void showCameraLimitDialog()
        {
            CallInstance.ShowCameraLimitDialog();
        }

        /// <summary>
        /// マイク・カメラ上限エラー ダイアログ表示(RPA値を原因とする) ： MeetingParameter.js#showMicOrCameraLimitDialog
        /// </summary>
        public void showMicOrCameraLimitDialog()
        {
            CallInstance.ShowMicOrCameraLimitDialog();
        }

        /// <summary>
        /// 画面シェア上限エラー ダイアログ表示： MeetingParameter.js#showShareScreenLimitDialog
        /// </summary>
        public void showShareScreenLimitDialog()
        {
            CallInstance.ShowShareScreenLimitDialog();
        }

        /// <summary>
        /// サーバエラー ダイアログ表示： MeetingParameter.js#showServerErrorDialog
        /// </summary>
        public void showServerErrorDialog()
        {
            CallInstance.ShowServerErrorDialog();
        }

        /// <summary>
        /// グループ通話 表示メンバー一覧画面のウィンドウ表示
        /// </summary>
        public void showGroupCallMemberWindow(string participantsJson)
        {
            // The JSON text is passed on unparsed, and the window interprets it.
            CallInstance.ShowGroupCallMemberWindow(participantsJson);
        }
    }
}
