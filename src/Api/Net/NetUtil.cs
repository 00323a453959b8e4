/*
 * Sends the Api managers' HTTP requests through one shared HttpClient and reports each outcome
 * through a callback instead of a returned task. Each public method fixes a verb, a body kind
 * (JSON, form or none), how the token becomes the Authorization value, and the error-response and
 * link-switch flags, then hands them to Send, which runs the request on the thread pool. Send
 * turns a 2xx status into the body and an error status into a WebException whose ErrorResponse
 * carries the status and body. A thrown exception becomes a WebException with no response, and
 * GetHttpStatus reads these back as a number. TimeoutWebClient stands apart from this path.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using LorraRex.Util;

namespace LorraRex.Api.Net
{
    // HTTP requests of the Api managers. Every request answers once through callback(err, response):
    // err == null with the response body, or a WebException (its Response holds the status and the body).
    public class NetUtil
    {
        private const string AUTHORIZATION = "Authorization";
        private const string BEARER = "Bearer ";
        private const string CONTENT_TYPE_JSON = "application/json";
        private const string CONTENT_TYPE_FORM = "application/x-www-form-urlencoded";

        /// <summary>
        /// Created on the first GetInstance call and kept for the life of the process, so every
        /// caller shares one HttpClient and its connection pool.
        /// </summary>
        private static NetUtil instance = null;
        private static readonly object lockObj = new object();

        /// <summary>
        /// Reused for every request; per-request headers go on each HttpRequestMessage and
        /// DefaultRequestHeaders is never touched, so concurrent requests don't see each other's
        /// headers.
        /// </summary>
        private readonly HttpClient httpClient;

        private NetUtil()
        {
            // header values (user names...) may hold non-ASCII characters
            SocketsHttpHandler handler = new SocketsHttpHandler
            {
                RequestHeaderEncodingSelector = (name, request) => Encoding.UTF8
            };
            httpClient = new HttpClient(handler);
        }

        // Singletone Pattern
        public static NetUtil GetInstance()
        {
            // The lock makes the null check and the creation one step, so two threads calling at
            // once still get the same instance.
            lock (lockObj)
            {
                if (instance == null)
                {
                    instance = new NetUtil();
                }
                return instance;
            }
        }

        // token: the Authorization value; isBearer sends it as "Bearer " + token
        public void GetJsonAsync(NameValueCollection headers, string url, string token, bool isBearer,
                                 Action<Exception, string> callback, int? timeout = null)
        {
            // Only this method passes a timeout (milliseconds); the other methods leave the
            // request bounded by HttpClient's own default timeout.
            Send(HttpMethod.Get, headers, url, GetAuthorization(token, isBearer), null, false, false, timeout, callback);
        }

        public void PostJsonAsync(NameValueCollection headers, string url, string token, bool isBearer,
                                  JsonObject body, Action<Exception, string> callback)
        {
            Send(HttpMethod.Post, headers, url, GetAuthorization(token, isBearer), JsonContent(body), false, false, null, callback);
        }

        public void PutJsonAsync(NameValueCollection headers, string url, string token, bool isBearer,
                                 JsonObject body, Action<Exception, string> callback)
        {
            Send(HttpMethod.Put, headers, url, GetAuthorization(token, isBearer), JsonContent(body), false, false, null, callback);
        }

        public void DeleteJsonAsync(NameValueCollection headers, string url, string token, bool isBearer,
                                    Action<Exception, string> callback)
        {
            Send(HttpMethod.Delete, headers, url, GetAuthorization(token, isBearer), null, false, false, null, callback);
        }

        // WithErrRes: an error status that carries a body answers as a response (the caller reads its code)
        public void GetJsonAsyncWithErrRes(NameValueCollection headers, string url, string token, bool isBearer,
                                           Action<Exception, string> callback)
        {
            Send(HttpMethod.Get, headers, url, GetAuthorization(token, isBearer), null, true, false, null, callback);
        }

        public void PostJsonAsyncWithErrRes(NameValueCollection headers, string url, string token, bool isBearer,
                                            JsonObject body, Action<Exception, string> callback)
        {
            Send(HttpMethod.Post, headers, url, GetAuthorization(token, isBearer), JsonContent(body), true, false, null, callback);
        }

        public void PutJsonAsyncWithErrRes(NameValueCollection headers, string url, string token, bool isBearer,
                                           JsonObject body, Action<Exception, string> callback)
        {
            Send(HttpMethod.Put, headers, url, GetAuthorization(token, isBearer), JsonContent(body), true, false, null, callback);
        }

        public void DeleteJsonAsyncWithErrRes(NameValueCollection headers, string url, string token, bool isBearer,
                                              Action<Exception, string> callback)
        {
            Send(HttpMethod.Delete, headers, url, GetAuthorization(token, isBearer), null, true, false, null, callback);
        }

        // body: form fields "a=1&b=2"
        public void PostAsync(NameValueCollection headers, string url, string token, bool isBearer,
                              string body, Action<Exception, string> callback)
        {
            // Form posts always send a content, an empty one when body is null, while the JSON
            // methods send no content for a null body.
            Send(HttpMethod.Post, headers, url, GetAuthorization(token, isBearer), FormContent(body), false, false, null, callback);
        }

        public void DoPostAsync(NameValueCollection headers, string url, string token, string body,
                                Action<Exception, string> callback)
        {
            // The Do* methods use token as the final Authorization value with no Bearer prefix
            // added, so any scheme must already be part of token.
            Send(HttpMethod.Post, headers, url, token, FormContent(body), false, false, null, callback);
        }

        public void DoPostJsonAsync(NameValueCollection headers, string url, JsonObject body, string token,
                                    Action<Exception, string> callback)
        {
            Send(HttpMethod.Post, headers, url, token, JsonContent(body), false, false, null, callback);
        }

        // when the server can't be reached, ServerConstant switches to its other link
        public void DoGetJsonAsync(NameValueCollection headers, string url, string token,
                                   Action<Exception, string> callback)
        {
            // Only this method sets switchLink, and Send switches only when the request throws (no
            // answer or a timeout), not when the server answers with an error status.
            Send(HttpMethod.Get, headers, url, token, null, false, true, null, callback);
        }

        public void DoGetJsonAsyncWithoutSwitch(NameValueCollection headers, string url, string token,
                                                Action<Exception, string> callback)
        {
            Send(HttpMethod.Get, headers, url, token, null, false, false, null, callback);
        }

        public void DoDeleteJsonAsync(NameValueCollection headers, string url, string token,
                                      Action<Exception, string> callback)
        {
            Send(HttpMethod.Delete, headers, url, token, null, false, false, null, callback);
        }

        // HTTP status of a failed request, 0 when the server gave no answer
        public int GetHttpStatus(WebException exception)
        {
            // ErrorResponse comes from Send's error statuses; HttpWebResponse covers a
            // WebException raised by WebRequest-based code such as TimeoutWebClient. Send's
            // thrown-request errors have a null Response and give 0, as does a null exception.
            if (exception?.Response is ErrorResponse errorResponse)
            {
                return (int)errorResponse.StatusCode;
            }
            if (exception?.Response is HttpWebResponse httpWebResponse)
            {
                return (int)httpWebResponse.StatusCode;
            }
            return 0;
        }

        // the error of a request the server answered with an error status
        internal static WebException CreateHttpError(HttpStatusCode statusCode, string body, string url)
        {
            // ProtocolError marks a request the server did answer; for a 404 the message reads
            // "The remote server returned an error: (404) NotFound.".
            return new WebException("The remote server returned an error: (" + (int)statusCode + ") " + statusCode + ".",
                null, WebExceptionStatus.ProtocolError, new ErrorResponse(statusCode, body, url));
        }

        private static string GetAuthorization(string token, bool isBearer)
        {
            // Example: ("abc", true) gives "Bearer abc" and ("abc", false) gives "abc"; a null or
            // empty token is returned as is, and Send then adds no Authorization header.
            return isBearer && !string.IsNullOrEmpty(token) ? BEARER + token : token;
        }

        private static HttpContent JsonContent(JsonObject body)
        {
            // A null body means no content at all, so the request carries no Content-Type.
            return body == null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, CONTENT_TYPE_JSON);
        }

        private static HttpContent FormContent(string body)
        {
            return new StringContent(body ?? "", Encoding.UTF8, CONTENT_TYPE_FORM);
        }

        private void Send(HttpMethod method, NameValueCollection headers, string url, string authorization, HttpContent content,
                          bool withErrorResponse, bool switchLink, int? timeout, Action<Exception, string> callback)
        {
            // Task.Run returns at once and the task is not kept, so the callback runs on a
            // thread-pool thread and a UI caller has to marshal back itself.
            Task.Run(async () =>
            {
                Exception error = null;
                string response = null;
                try
                {
                    using HttpRequestMessage request = new HttpRequestMessage(method, url);
                    // Disposing the request at the end of the block also disposes this content, so
                    // each content object serves one send.
                    request.Content = content;
                    if (headers != null)
                    {
                        foreach (string key in headers.AllKeys)
                        {
                            // GetValues returns null for a key with no values, which the empty
                            // array skips; a key with several values adds one header value for
                            // each.
                            foreach (string value in headers.GetValues(key) ?? Array.Empty<string>())
                            {
                                // a name HttpClient refuses (empty, or a content header) is tried on the content
                                if (!request.Headers.TryAddWithoutValidation(key, value))
                                {
                                    // A request without content (GET, DELETE, or a null JSON body)
                                    // drops such a header.
                                    content?.Headers.TryAddWithoutValidation(key, value);
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(authorization))
                    {
                        request.Headers.TryAddWithoutValidation(AUTHORIZATION, authorization);
                    }

                    using CancellationTokenSource cancel = new CancellationTokenSource();
                    // CancelAfter counts milliseconds; when it fires, SendAsync throws
                    // TaskCanceledException, which the catch reports as
                    // WebExceptionStatus.Timeout.
                    if (timeout != null)
                    {
                        cancel.CancelAfter(timeout.Value);
                    }
                    using HttpResponseMessage httpResponse = await httpClient.SendAsync(request, cancel.Token);
                    // The body is read before the status check, so an error status still hands its
                    // text to the caller inside the error's ErrorResponse.
                    string body = await httpResponse.Content.ReadAsStringAsync();
                    // Example with withErrorResponse: a 400 whose body is {"resultCode":5} comes
                    // back as response with err null, while a 400 with an empty body becomes an
                    // error; without the flag, any status outside 200-299 becomes an error.
                    if (httpResponse.IsSuccessStatusCode || (withErrorResponse && body.Length > 0))
                    {
                        response = body;
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(NetUtil), "[" + method + "] " + url + " status: " + (int)httpResponse.StatusCode);
                        error = CreateHttpError(httpResponse.StatusCode, body, url);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(NetUtil), "[" + method + "] " + url + " failed: " + ex.Message);
                    // The cause is kept as the inner exception and Response is null, so
                    // GetHttpStatus gives 0; HttpClient's own timeout also surfaces as
                    // TaskCanceledException and is marked Timeout as well.
                    error = new WebException(ex.Message, ex,
                        ex is TaskCanceledException ? WebExceptionStatus.Timeout : WebExceptionStatus.ConnectFailure, null);
                    if (switchLink)
                    {
                        ServerConstant.SwitchLink(url);
                    }
                }
                // The callback runs after the try, so an exception thrown by it is not caught here
                // and stays in the task that nothing awaits.
                callback?.Invoke(error, response);
            });
        }

        // The answer of a request that failed with an HTTP status: WebException.Response
        private class ErrorResponse : WebResponse
        {
            /// <summary>
            /// Kept as UTF-8 bytes so that a new stream can be made on every GetResponseStream
            /// call.
            /// </summary>
            private readonly byte[] body;
            private readonly Uri uri;

            public HttpStatusCode StatusCode { get; }

            public ErrorResponse(HttpStatusCode statusCode, string body, string url)
            {
                StatusCode = statusCode;
                this.body = Encoding.UTF8.GetBytes(body ?? "");
                uri = new Uri(url);
            }

            public override Stream GetResponseStream()
            {
                // A fresh, read-only stream on each call, so the body can be read more than once.
                return new MemoryStream(body, false);
            }

            public override long ContentLength
            {
                get { return body.Length; }
                // The setter ignores writes, so the length always follows the stored body.
                set { }
            }

            public override Uri ResponseUri
            {
                get { return uri; }
            }
        }

        // WebClient for file transfers whose requests give up after Timeout milliseconds
        public class TimeoutWebClient : WebClient
        {
            /// <summary>
            /// Milliseconds; 100000 is 100 seconds, the same as WebRequest's default.
            /// </summary>
            public int Timeout { get; set; } = 100000;

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                // Applied to each request when the client creates it, so a change to Timeout
                // affects the next transfer, not one already running.
                request.Timeout = Timeout;
                return request;
            }
        }
    }
}
