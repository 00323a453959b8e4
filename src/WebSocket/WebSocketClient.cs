using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using LorraRex.Api.Account;
using LorraRex.Api.Net;
using LorraRex.Util;
using LorraRex.WebSocket.Data;

namespace LorraRex.WebSocket
{
    // While connected, Api requests go through the server's WebSocket proxy instead of HTTP.
    // A request frame: {"requestId", "method", "url", "headers", "body"};
    // its answer: {"requestId", "status" (HTTP status), "body" (the response text)}.
    public class WebSocketClient
    {
        public const string ACTION_GET = "GET";
        public const string ACTION_POST = "POST";
        public const string ACTION_PUT = "PUT";
        public const string ACTION_DELETE = "DELETE";

        private const string PROXY_PATH = "/api/ws/proxy";
        private const string KEY_REQUEST_ID = "requestId";
        private const string KEY_METHOD = "method";
        private const string KEY_URL = "url";
        private const string KEY_HEADERS = "headers";
        private const string KEY_BODY = "body";
        private const string KEY_STATUS = "status";

        // a request with no answer after this many milliseconds fails
        private const long REQUEST_TIMEOUT = 30000;

        private static WebSocketClient instance = null;
        private static readonly object lockObj = new object();

        private readonly ConcurrentDictionary<string, WsProxyData> proxyDatas = new ConcurrentDictionary<string, WsProxyData>();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private ClientWebSocket socket = null;
        private Timer timeoutTimer = null;

        private WebSocketClient()
        {
        }

        // Singletone Pattern
        public static WebSocketClient GetInstance()
        {
            lock (lockObj)
            {
                if (instance == null)
                {
                    instance = new WebSocketClient();
                }
                return instance;
            }
        }

        public bool IsConnect()
        {
            ClientWebSocket current = socket;
            return current != null && current.State == WebSocketState.Open;
        }

        // Connects to the proxy of the server ServerConstant.GetApiDomain() names (http -> ws, https -> wss);
        // headers: AccountManager.GetJsonHeaders(userName, token)
        public async Task Connect(Dictionary<string, string> headers)
        {
            Close();
            ClientWebSocket newSocket = new ClientWebSocket();
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    try
                    {
                        newSocket.Options.SetRequestHeader(header.Key, header.Value);
                    }
                    catch (ArgumentException)
                    {
                        // a name that is no valid header name (a hidden string left as it is) is not sent
                    }
                }
            }
            string domain = ServerConstant.GetApiDomain();
            Uri uri = new Uri("ws" + domain.Substring(4) + PROXY_PATH);
            try
            {
                await newSocket.ConnectAsync(uri, CancellationToken.None);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(WebSocketClient), "[Connect] " + uri + " failed: " + e.Message);
                newSocket.Dispose();
                return;
            }
            socket = newSocket;
            timeoutTimer = new Timer(o => FailTimedOut(), null, 1000, 1000);
            _ = Task.Run(() => ReceiveLoop(newSocket));
        }

        public void Close()
        {
            ClientWebSocket current = socket;
            socket = null;
            timeoutTimer?.Dispose();
            timeoutTimer = null;
            if (current != null)
            {
                current.Abort();
                current.Dispose();
            }
            FailAll(new WebException("WebSocket closed", WebExceptionStatus.ConnectionClosed));
        }

        // Sends the request through the proxy; false when not connected (the caller then uses HTTP)
        public bool SendProxyData(AccountManager.OnRequestSuccessHandler onSuccess, AccountManager.OnRequestFailHandler onFail,
                                  string method, Dictionary<string, string> headers, string url, JsonObject body = null)
        {
            ClientWebSocket current = socket;
            if (current == null || current.State != WebSocketState.Open)
            {
                return false;
            }

            string requestId = Guid.NewGuid().ToString("N");
            JsonObject headerObject = new JsonObject();
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    headerObject[header.Key] = header.Value;
                }
            }
            JsonObject frame = new JsonObject
            {
                [KEY_REQUEST_ID] = requestId,
                [KEY_METHOD] = method,
                [KEY_URL] = url,
                [KEY_HEADERS] = headerObject,
                [KEY_BODY] = body?.DeepClone()
            };
            proxyDatas[requestId] = new WsProxyData(onSuccess, onFail, TimeUtil.GetCurrentMilliseconds(), requestId);

            byte[] bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
            _ = Task.Run(async () =>
            {
                await sendLock.WaitAsync();
                try
                {
                    await current.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(WebSocketClient), "[SendProxyData] " + url + " failed: " + e.Message);
                    if (proxyDatas.TryRemove(requestId, out WsProxyData data))
                    {
                        data.OnFailHandler?.Invoke(new WebException(e.Message, e, WebExceptionStatus.SendFailure, null));
                    }
                }
                finally
                {
                    sendLock.Release();
                }
            });
            return true;
        }

        private async Task ReceiveLoop(ClientWebSocket current)
        {
            byte[] buffer = new byte[8192];
            try
            {
                while (current.State == WebSocketState.Open)
                {
                    using MemoryStream message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await current.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        HandleAnswer(Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(WebSocketClient), "[ReceiveLoop] " + e.Message);
            }
            if (socket == current)
            {
                Close();
            }
        }

        private void HandleAnswer(string text)
        {
            try
            {
                JsonObject answer = JsonNode.Parse(text) as JsonObject;
                string requestId = answer[KEY_REQUEST_ID]?.ToString();
                if (requestId == null || !proxyDatas.TryRemove(requestId, out WsProxyData data))
                {
                    return;
                }
                int status = answer[KEY_STATUS]?.GetValue<int>() ?? 0;
                string body = answer[KEY_BODY]?.ToString();
                if (status >= 200 && status < 300)
                {
                    JsonObject response;
                    try
                    {
                        response = JsonNode.Parse(body) as JsonObject;
                    }
                    catch (Exception e)
                    {
                        data.OnFailHandler?.Invoke(e);
                        return;
                    }
                    data.OnSuccessHandler?.Invoke(response);
                }
                else
                {
                    data.OnFailHandler?.Invoke(NetUtil.CreateHttpError((HttpStatusCode)status, body, ServerConstant.GetApiDomain()));
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(WebSocketClient), "[HandleAnswer] " + e.Message);
            }
        }

        private void FailTimedOut()
        {
            long now = TimeUtil.GetCurrentMilliseconds();
            foreach (KeyValuePair<string, WsProxyData> entry in proxyDatas)
            {
                if (now - entry.Value.StartTime > REQUEST_TIMEOUT && proxyDatas.TryRemove(entry.Key, out WsProxyData data))
                {
                    data.OnFailHandler?.Invoke(new WebException("WebSocket request timed out", WebExceptionStatus.Timeout));
                }
            }
        }

        private void FailAll(Exception error)
        {
            foreach (string requestId in proxyDatas.Keys)
            {
                if (proxyDatas.TryRemove(requestId, out WsProxyData data))
                {
                    data.OnFailHandler?.Invoke(error);
                }
            }
        }
    }
}
