/*
 * Sends files to, and fetches files from, the server, its file and photo storage, and plain URLs
 * over one shared HttpClient. Each public method builds a URL, auth headers and a form or JSON
 * body on the caller's thread. It hands them to StartDownload, StartUpload, StartUploadPostFiles
 * or StartPostJson, which run the request in Task.Run and report through callbacks on a
 * thread-pool thread. The instance's Cancel flag is its only per-transfer state; the running task
 * polls it and this class never clears it, so a cancelled instance also fails its later transfers.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.Api.Account
{
    // ファイルのアップロードとダウンロード(サーバーのアドレスはServerConstantから)
    public class FileManager
    {
        /// <summary>
        /// Placed between the photo domain and the key in DownloadPortrait: for example, key "abc"
        /// gives photo domain + "user/abc".
        /// </summary>
        public const string S3_USER_FOLDER = "user/";

        /// <summary>
        /// 64 KiB (65536 bytes) per read in StartDownload; Cancel and progress are checked at this
        /// same step.
        /// </summary>
        private const int BUFFER_SIZE = 1024 * 64;
        /// <summary>
        /// Static, so every FileManager and every call share one client and its connections; the
        /// 30-minute timeout applies to each request it sends.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(30) };

        // 中止の要求(進行中の転送は次の読み書きで止まる)
        public bool Cancel { get; set; } = false;

        // プロフィール画像のキャッシュ(データフォルダの中)
        public static string ProfileThumbCachePath
        {
            // Returns whatever DataManager.GetFolder gives, with no subfolder appended.
            get { return DataManager.GetInstance().GetFolder(); }
        }

        public static long GetTotalFreeSpace(string driveName)
        {
            try
            {
                // Reduces the path to its root, for example "C:\data\a.txt" to "C:\", to match
                // DriveInfo.Name. A null path becomes "", which GetFullPath rejects with an
                // exception, so it ends in the catch and returns -1.
                string root = Path.GetPathRoot(Path.GetFullPath(driveName ?? ""));
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady && string.Equals(drive.Name, root, StringComparison.OrdinalIgnoreCase))
                    {
                        return drive.TotalFreeSpace;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(FileManager), "GetTotalFreeSpace:" + e.Message);
            }
            // -1 means no ready drive matched or the lookup threw, so callers must test for it
            // before comparing sizes.
            return -1;
        }

        #region ダウンロード

        public bool DownloadS3File(string url, string savePath, OnCompleteHandler onSuccess, OnCompleteHandler onFail,
            OnCompleteHandler onExpired = null, OnProgressHandler onProgress = null)
        {
            // Only this entry point checks the URL; when it returns false, no callback will ever
            // run.
            if (string.IsNullOrEmpty(url)) return false;
            StartDownload(url, null, savePath, onSuccess, onFail, onExpired, onProgress);
            return true;
        }

        public void DownloadFile(string account, string token, string fileKey, string savePath, OnCompleteHandler onSuccess,
            OnCompleteHandler onFail, OnCompleteHandler onExpired = null, OnProgressHandler onProgress = null)
        {
            // The file domain and key are concatenated as is and sent with AccountManager's
            // account and token headers.
            StartDownload(ServerConstant.GetFileS3Domain() + fileKey, AccountManager.GetJsonHeaders(account, token), savePath,
                onSuccess, onFail, onExpired, onProgress);
        }

        public void DownloadFileEx(string domain, string account, string token, string objectId, string savePath,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnCompleteHandler onExpired = null, OnProgressHandler onProgress = null)
        {
            StartDownload(domain + objectId, AccountManager.GetJsonHeaders(account, token), savePath, onSuccess, onFail, onExpired, onProgress);
        }

        public void DownloadImage(string account, string token, string thumbKey, string url, string savePath,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnCompleteHandler onExpired = null, OnProgressHandler onProgress = null)
        {
            // An empty thumbKey falls back to the full url, but the auth headers are sent in both
            // cases.
            string downloadUrl = string.IsNullOrEmpty(thumbKey) ? url : ServerConstant.GetFileS3Domain() + thumbKey;
            StartDownload(downloadUrl, AccountManager.GetJsonHeaders(account, token), savePath, onSuccess, onFail, onExpired, onProgress);
        }

        public void DownloadKeepFile(long accountId, string token, string key, string savePath, OnCompleteHandler onSuccess,
            OnCompleteHandler onFail, OnCompleteHandler onExpired = null, OnProgressHandler onProgress = null)
        {
            // Account id and key go into the path: for example, 42 and "k1" give
            // "/api/keep/42/file/k1". The header account comes from DataManager, not from a
            // parameter.
            string url = ServerConstant.GetApiDomain() + string.Format("/api/keep/{0}/file/{1}", accountId, key);
            StartDownload(url, AccountManager.GetJsonHeaders(DataManager.GetInstance().GetAccount(), token), savePath,
                onSuccess, onFail, onExpired, onProgress);
        }

        public void DownloadPortrait(string account, string token, string savePath, string photoKey, OnCompleteHandler onSuccess,
            OnCompleteHandler onFail, OnCompleteHandler onExpired, OnProgressHandler onProgress, bool isUser)
        {
            // Creates the target folder here on the caller's thread, so a failure to create it
            // throws to the caller instead of reaching onFail. The other download methods need the
            // folder to exist already, or the FileStream in StartDownload throws.
            string folder = Path.GetDirectoryName(savePath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            StartDownload(ServerConstant.GetPhotoS3Domain() + S3_USER_FOLDER + photoKey, AccountManager.GetJsonHeaders(account, token),
                savePath, onSuccess, onFail, onExpired, onProgress);
        }

        public void DownloadAnnonceFile(string url, string savePath, OnCompleteHandler onSuccess, OnCompleteHandler onFail,
            OnCompleteHandler onExpired = null, OnProgressHandler onProgress = null)
        {
            // Same request as DownloadS3File but without its empty-URL check, and with no headers.
            StartDownload(url, null, savePath, onSuccess, onFail, onExpired, onProgress);
        }

        // URLの内容をバイト列で返す
        public void GetFileByUrl(string url, OnCompleteHandler onSuccess, OnCompleteHandler onFail)
        {
            // Loads the whole response into memory and passes the byte[] to onSuccess. There is no
            // Cancel check, no progress and no expired case, so a 404 reaches onFail like any
            // other error status.
            Task.Run(async () =>
            {
                try
                {
                    byte[] data = await httpClient.GetByteArrayAsync(url);
                    onSuccess?.Invoke(data);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(FileManager), "GetFileByUrl:" + e.Message);
                    onFail?.Invoke(e);
                }
            });
        }

        private void StartDownload(string url, Dictionary<string, string> headers, string savePath, OnCompleteHandler onSuccess,
            OnCompleteHandler onFail, OnCompleteHandler onExpired, OnProgressHandler onProgress)
        {
            Task.Run(async () =>
            {
                // The body goes to savePath + ".download" first and is moved over savePath only
                // when complete, so a partial file never appears under savePath.
                string tempPath = savePath + ".download";
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    AddHeaders(request, headers);
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in BUFFER_SIZE chunks instead of being buffered whole.
                    using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    // A 404 or 410 goes only to onExpired, with the status code, and never to
                    // onFail; if no onExpired was given, no callback runs for these.
                    if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)
                    {
                        onExpired?.Invoke(response.StatusCode);
                        return;
                    }
                    // Any other non-2xx status throws here and ends in the catch, which passes the
                    // exception to onFail.
                    response.EnsureSuccessStatusCode();
                    // -1 when the server sends no Content-Length, and then no progress is reported
                    // at all.
                    long total = response.Content.Headers.ContentLength ?? -1;
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var file = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[BUFFER_SIZE];
                        long read = 0;
                        int count;
                        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancel is checked after each read, so the chunk just read is
                            // dropped; the using blocks close the file before it is deleted below.
                            if (Cancel)
                            {
                                break;
                            }
                            await file.WriteAsync(buffer, 0, count);
                            read += count;
                            if (total > 0)
                            {
                                // Computed in long before the cast: for example, 32768 of 131072
                                // bytes gives 25.
                                onProgress?.Invoke(this, (int)(read * 100 / total));
                            }
                        }
                    }
                    if (Cancel)
                    {
                        File.Delete(tempPath);
                        // A cancel is reported as onFail with null rather than an exception.
                        onFail?.Invoke(null);
                        return;
                    }
                    // Overwrites any file already at savePath.
                    File.Move(tempPath, savePath, true);
                    // onSuccess runs inside the try, so an exception it throws is logged and is
                    // then also passed to onFail.
                    onSuccess?.Invoke(savePath);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(FileManager), "Download fail:" + url + " " + e.Message);
                    try
                    {
                        // Cleanup errors are swallowed so that onFail is still called.
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }
                    catch (Exception)
                    {
                    }
                    onFail?.Invoke(e);
                }
            });
        }

        #endregion

        #region アップロード

        // 署名付きのフォーム(fields)とファイルをPOSTする
        public void UploadFileByPresignedLink(string url, JsonObject fields, string filePath, string fileName,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            // Every field becomes a string part: a JSON string value becomes its text without
            // quotes, and a null value becomes "". No auth headers are added; only the presigned
            // fields are sent.
            var form = new Dictionary<string, string>();
            if (fields != null)
            {
                foreach (var field in fields)
                {
                    form[field.Key] = field.Value?.ToString() ?? "";
                }
            }
            // StartUpload adds these fields before the file part, which keeps the file as the last
            // field, as Amazon S3 form uploads require.
            StartUpload(url, null, form, "file", filePath, fileName, onSuccess, onFail, onProgress);
        }

        public void UploadGroupPortrait(string account, string token, long groupId, string filePath,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            // group_id is sent as a decimal string form field beside the file part named "file".
            var form = new Dictionary<string, string> { ["group_id"] = groupId.ToString() };
            StartUpload(ServerConstant.GetApiDomain() + "/api/chatroom/portrait", AccountManager.GetJsonHeaders(account, token), form,
                "file", filePath, Path.GetFileName(filePath), onSuccess, onFail, onProgress);
        }

        // 自分のプロフィール画像(応答の "key" が写真のキー)
        public void UploadPortrait(string account, string token, string filePath,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            StartUpload(ServerConstant.GetApiDomain() + "/api/accounts/portrait", AccountManager.GetJsonHeaders(account, token),
                new Dictionary<string, string>(), "file", filePath, Path.GetFileName(filePath), onSuccess, onFail, onProgress);
        }

        // グループの背景画像(応答の "key" が背景のキー)
        public void UploadGroupBackground(string account, string token, long groupId, string filePath,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            var form = new Dictionary<string, string> { ["group_id"] = groupId.ToString() };
            StartUpload(ServerConstant.GetApiDomain() + "/api/chatroom/background", AccountManager.GetJsonHeaders(account, token), form,
                "file", filePath, Path.GetFileName(filePath), onSuccess, onFail, onProgress);
        }

        // ファイル付きの投稿を作る(応答の "status" が1で成功)
        public void CreatePost(long accountId, string token, string roomId, string payload, List<string> files, List<string> thumbs,
            List<string> names, List<System.Drawing.Size> sizes, JsonArray receivers, long expireTime,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            // A null receivers array is sent as "[]" and a null payload as "", so the server
            // always gets all three fields.
            var form = new Dictionary<string, string>
            {
                ["payload"] = payload ?? "",
                ["receivers"] = receivers == null ? "[]" : receivers.ToJsonString(),
                ["expireTime"] = expireTime.ToString(),
            };
            // For example, account 42 and room "r1" give "/api/notes/42/create_post/r1".
            string url = ServerConstant.GetApiDomain() + string.Format("/api/notes/{0}/create_post/{1}", accountId, roomId);
            StartUploadPostFiles(url, token, form, files, thumbs, names, sizes, onSuccess, onFail, onProgress);
        }

        // 投稿にファイルを足す(応答の "status" が1で成功)
        public void AddPostFiles(long accountId, string token, long noteId, List<string> files, List<string> thumbs,
            List<string> names, List<System.Drawing.Size> sizes, OnCompleteHandler onSuccess, OnCompleteHandler onFail,
            OnProgressHandler onProgress = null)
        {
            // No extra fields are sent; the note id in the path picks the post that receives the
            // files.
            string url = ServerConstant.GetApiDomain() + string.Format("/api/notes/{0}/add_post_files/{1}", accountId, noteId);
            StartUploadPostFiles(url, token, new Dictionary<string, string>(), files, thumbs, names, sizes, onSuccess, onFail, onProgress);
        }

        public void SendFeedback(string account, string token, string logFile, string comment, List<string> files,
            OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            Task.Run(async () =>
            {
                try
                {
                    using var content = new MultipartFormDataContent();
                    content.Add(new StringContent(comment ?? ""), "comment");
                    // A missing or empty log path only leaves out the "log" part; the feedback is
                    // still posted.
                    if (!string.IsNullOrEmpty(logFile) && File.Exists(logFile))
                    {
                        content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(logFile)), "log", Path.GetFileName(logFile));
                    }
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            // Cancel stops adding files but does not skip the post; the files read
                            // so far are still sent.
                            if (Cancel) break;
                            if (File.Exists(file))
                            {
                                content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(file)), "files", Path.GetFileName(file));
                            }
                        }
                    }
                    // Progress only marks start and end, 0 then 100, because the whole body is
                    // built in memory first.
                    onProgress?.Invoke(this, 0);
                    string result = await PostAsync(ServerConstant.GetApiDomain() + "/api/feedback", AccountManager.GetJsonHeaders(account, token), content);
                    onProgress?.Invoke(this, 100);
                    // Checked after the post has completed, so onFail with null can follow a
                    // request the server already took.
                    if (Cancel)
                    {
                        onFail?.Invoke(null);
                        return;
                    }
                    onSuccess?.Invoke(result);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(FileManager), "SendFeedback:" + e.Message);
                    onFail?.Invoke(e);
                }
            });
        }

        public void SendLog(string filePath, OnCompleteHandler onSuccess, OnCompleteHandler onFail)
        {
            string account = DataManager.GetInstance().GetAccount();
            // Sent with an empty token and DataManager's account.
            StartUpload(ServerConstant.GetApiDomain() + "/api/log", AccountManager.GetJsonHeaders(account, ""), new Dictionary<string, string>(),
                "file", filePath, Path.GetFileName(filePath), onSuccess, onFail, null);
        }

        public void UploadToKeep(long accountId, string token, SafeBoxMessage safeBoxMessage, string msgContent, long hashId,
            string zipPath, OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            // All three values go as multipart string fields, whereas File2Keep sends the same
            // values as JSON numbers and strings.
            var form = new Dictionary<string, string>
            {
                ["message_type"] = safeBoxMessage.MessageType.ToString(),
                ["msg"] = msgContent ?? "",
                ["hash_id"] = hashId.ToString()
            };
            StartUpload(ServerConstant.GetApiDomain() + string.Format("/api/keep/{0}/upload", accountId),
                AccountManager.GetJsonHeaders(DataManager.GetInstance().GetAccount(), token), form, "file", zipPath, Path.GetFileName(zipPath),
                onSuccess, onFail, onProgress);
        }

        public void File2Keep(long accountId, string token, SafeBoxMessage safeBoxMessage, string msgContent, long hashId,
            string fileKey, OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress = null)
        {
            var body = new JsonObject
            {
                ["message_type"] = safeBoxMessage.MessageType,
                ["msg"] = msgContent ?? "",
                ["hash_id"] = hashId,
                ["file_key"] = fileKey ?? ""
            };
            StartPostJson(ServerConstant.GetApiDomain() + string.Format("/api/keep/{0}/from_file", accountId),
                AccountManager.GetJsonHeaders(DataManager.GetInstance().GetAccount(), token), body, onSuccess, onFail);
        }

        public void Keep2File(long accountId, string token, string thumbKey, string objectId, OnCompleteHandler onSuccess, OnCompleteHandler onFail)
        {
            var body = new JsonObject
            {
                ["thumb_key"] = thumbKey ?? "",
                ["object_id"] = objectId ?? ""
            };
            StartPostJson(ServerConstant.GetApiDomain() + string.Format("/api/keep/{0}/to_file", accountId),
                AccountManager.GetJsonHeaders(DataManager.GetInstance().GetAccount(), token), body, onSuccess, onFail);
        }

        public void ForwardFileV2(AccountManager.OnRequestSuccessHandler onSuccess, AccountManager.OnRequestFailHandler onFail,
            string account, string token, JsonArray fileKeys)
        {
            // DeepClone is needed because a System.Text.Json node can have only one parent, and
            // attaching the caller's array directly throws if it already has one. A null array
            // becomes an empty array.
            var body = new JsonObject { ["file_key"] = fileKeys?.DeepClone() ?? new JsonArray() };
            // The response text is parsed for onSuccess, and a reply that is not a JSON object
            // passes null. Unparseable text throws inside StartPostJson's try, so onFail receives
            // that exception.
            StartPostJson(ServerConstant.GetApiDomain() + "/api/file/forward", AccountManager.GetJsonHeaders(account, token), body,
                result => onSuccess?.Invoke(JsonNode.Parse(result.ToString()) as JsonObject),
                error => onFail?.Invoke(error as Exception ?? new Exception("ForwardFileV2")));
        }

        public void SyncStickerMine(AccountManager.OnRequestSuccessHandler onSuccess, AccountManager.OnRequestFailHandler onFail,
            string account, string token, JsonArray products)
        {
            // Same clone and parse handling as ForwardFileV2, applied to the products array.
            var body = new JsonObject { ["products"] = products?.DeepClone() ?? new JsonArray() };
            StartPostJson(ServerConstant.GetApiDomain() + "/api/sticker/mine", AccountManager.GetJsonHeaders(account, token), body,
                result => onSuccess?.Invoke(JsonNode.Parse(result.ToString()) as JsonObject),
                error => onFail?.Invoke(error as Exception ?? new Exception("SyncStickerMine")));
        }

        private void StartUpload(string url, Dictionary<string, string> headers, Dictionary<string, string> form, string fileField,
            string filePath, string fileName, OnCompleteHandler onSuccess, OnCompleteHandler onFail, OnProgressHandler onProgress)
        {
            Task.Run(async () =>
            {
                try
                {
                    using var content = new MultipartFormDataContent();
                    foreach (var field in form)
                    {
                        content.Add(new StringContent(field.Value), field.Key);
                    }
                    // a safe box text note (KeepManager.UploadSafeBoxMessage) is sent with no file
                    if (filePath != "")
                    {
                        // Only an exact empty string skips the file; a null path makes
                        // ReadAllBytesAsync throw, which reaches onFail. The whole file is read
                        // into memory.
                        byte[] data = await File.ReadAllBytesAsync(filePath);
                        var fileContent = new ByteArrayContent(data);
                        // Every file part is labelled application/octet-stream, whatever its real
                        // type.
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        // A null fileName falls back to the name taken from filePath.
                        content.Add(fileContent, fileField, fileName ?? Path.GetFileName(filePath));
                    }
                    onProgress?.Invoke(this, 0);
                    // Cancel is checked once, after the body is built and before the post; a
                    // cancel during the post has no effect.
                    if (Cancel)
                    {
                        onFail?.Invoke(null);
                        return;
                    }
                    string result = await PostAsync(url, headers, content);
                    onProgress?.Invoke(this, 100);
                    // onSuccess gets the raw response text; an exception thrown inside it is
                    // caught below and also sent to onFail.
                    onSuccess?.Invoke(result);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(FileManager), "Upload fail:" + url + " " + e.Message);
                    onFail?.Invoke(e);
                }
            });
        }

        // 投稿のファイル(files)、サムネイル(thumbs)、名前と画像の大きさ(names, sizes は JSON の配列)をPOSTする
        private void StartUploadPostFiles(string url, string token, Dictionary<string, string> form, List<string> files,
            List<string> thumbs, List<string> names, List<System.Drawing.Size> sizes, OnCompleteHandler onSuccess,
            OnCompleteHandler onFail, OnProgressHandler onProgress)
        {
            // Headers are built on the caller's thread, from DataManager's account, before the
            // task starts.
            Dictionary<string, string> headers = AccountManager.GetJsonHeaders(DataManager.GetInstance().GetAccount(), token);
            Task.Run(async () =>
            {
                try
                {
                    using var content = new MultipartFormDataContent();
                    foreach (var field in form)
                    {
                        content.Add(new StringContent(field.Value), field.Key);
                    }
                    var nameArray = new JsonArray();
                    var sizeArray = new JsonArray();
                    // A null files list means zero items, and the post still goes out with empty
                    // "names" and "sizes" arrays.
                    int count = files == null ? 0 : files.Count;
                    for (int i = 0; i < count; i++)
                    {
                        if (Cancel) break;
                        // names and sizes may be shorter than files; missing entries fall back to
                        // the file's own name and a 0 by 0 size.
                        string name = names != null && i < names.Count ? names[i] : Path.GetFileName(files[i]);
                        nameArray.Add(name);
                        System.Drawing.Size size = sizes != null && i < sizes.Count ? sizes[i] : System.Drawing.Size.Empty;
                        sizeArray.Add(new JsonObject { ["width"] = size.Width, ["height"] = size.Height });
                        content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(files[i])), "files", name);
                        string thumb = thumbs != null && i < thumbs.Count ? thumbs[i] : "";
                        // A missing thumbnail adds no part, so "thumbs" parts can be fewer than
                        // "files" parts and then don't line up with them by index.
                        if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb))
                        {
                            content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(thumb)), "thumbs", Path.GetFileName(thumb));
                        }
                        // Leaves one share for the post: for example, 3 files report 25, 50 and
                        // 75, then 100 after the server replies.
                        onProgress?.Invoke(this, (i + 1) * 100 / (count + 1));
                    }
                    if (Cancel)
                    {
                        onFail?.Invoke(null);
                        return;
                    }
                    // names and sizes go as JSON array strings after all file parts, with one
                    // entry per file in the order of files.
                    content.Add(new StringContent(nameArray.ToJsonString()), "names");
                    content.Add(new StringContent(sizeArray.ToJsonString()), "sizes");
                    string result = await PostAsync(url, headers, content);
                    onProgress?.Invoke(this, 100);
                    onSuccess?.Invoke(result);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(FileManager), "Upload post files fail:" + url + " " + e.Message);
                    onFail?.Invoke(e);
                }
            });
        }

        private void StartPostJson(string url, Dictionary<string, string> headers, JsonObject body, OnCompleteHandler onSuccess, OnCompleteHandler onFail)
        {
            Task.Run(async () =>
            {
                try
                {
                    // The body is serialised with ToRelaxedJson and sent as UTF-8
                    // application/json.
                    using var content = new StringContent(body.ToRelaxedJson(), Encoding.UTF8, "application/json");
                    // The raw response text goes to onSuccess; a throw in the post or inside
                    // onSuccess ends in onFail.
                    onSuccess?.Invoke(await PostAsync(url, headers, content));
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(FileManager), "Post fail:" + url + " " + e.Message);
                    onFail?.Invoke(e);
                }
            });
        }

        private static async Task<string> PostAsync(string url, Dictionary<string, string> headers, HttpContent content)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            AddHeaders(request, headers);
            using var response = await httpClient.SendAsync(request);
            // Throws HttpRequestException for any non-2xx status, so every upload and JSON post
            // turns such a status into onFail through its catch.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        private static void AddHeaders(HttpRequestMessage request, Dictionary<string, string> headers)
        {
            if (headers == null) return;
            foreach (var header in headers)
            {
                if (string.IsNullOrEmpty(header.Key)) continue;
                // TryAddWithoutValidation skips format checks and its false result is ignored, so
                // a header that belongs on the content, such as Content-Type, is silently dropped.
                // Empty names are skipped, and null values are sent as "".
                request.Headers.TryAddWithoutValidation(header.Key, header.Value ?? "");
            }
        }

        #endregion
    }
}
