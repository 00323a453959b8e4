/*
 * Bundles the success and failure callbacks of one websocket request with its start time and
 * request id. The constructor stores all four values exactly as given.
 */
using LorraRex.Api.Account;

namespace LorraRex.WebSocket.Data {
    class WsProxyData {
        public AccountManager.OnRequestSuccessHandler OnSuccessHandler = null;
        public AccountManager.OnRequestFailHandler OnFailHandler = null;
        /// <summary>
        /// Kept as given by the caller, and nothing here sets its unit or checks it.
        /// </summary>
        public long StartTime = 0;
        public string RequestId = null;
        public WsProxyData(AccountManager.OnRequestSuccessHandler onSuccess, AccountManager.OnRequestFailHandler onFail, long startTime, string requestId) {
            this.OnSuccessHandler = onSuccess;
            this.OnFailHandler = onFail;
            this.StartTime = startTime;
            this.RequestId = requestId;
        }
    }
}
