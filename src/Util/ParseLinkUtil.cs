/*
 * Builds link previews for chat messages by fetching the first URL in a message and reading its
 * Open Graph title, description and image from the page head. Add de-duplicates and queues
 * messages on the thread pool, and DoParseLink takes one message at a time, re-scheduling itself
 * until the queue is empty. Each URL is looked up in DataManager's preview cache before any
 * network fetch, and HandleParseResult writes the outcome into the message JSON, stores it through
 * DBManager and sends an MQTT change event when a preview exists. The queue, CurrentTask and
 * isBusy are shared across pool threads, with the queue and the duplicate check guarded by
 * taskLock. ParsePostLink is a separate synchronous fetch of one URL that skips the queue and the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;

namespace LorraRex.Util
{
    class ParseLinkUtil
    {
        /// <summary>
        /// Each pattern captures the content attribute of one og meta tag into a named group; the
        /// value stops at the first quote because quotes and angle brackets are excluded from it.
        /// </summary>
        private const string TITLE_MATCH_PATTERN = "<meta\\s+property=\"og:title\"[\\s*name=\"og:title\"]*\\s*content\\s*=\\s*\"(?<Title>[^<>\"]*)\"";
        private const string THUMBNAIL_MATCH_PATTERN = "<meta\\s+property=\"og:image\"[\\s*name=\"og:image\"]*\\s*content\\s*=\\s*\"(?<Image>[^<>\"]*)\"";
        private const string DESCRIPTION_MATCH_PATTERN = "<meta\\s+property=\"og:description\"[\\s*name=\"og:description\"]*\\s*content\\s*=\\s*\"(?<Description>[^<>\"]*)\"";
        /// <summary>
        /// Descriptions are cut to this many characters after HTML decoding.
        /// </summary>
        private const int DESCRIPTION_MAX_LENGTH = 100;

        /// <summary>
        /// Shared by every Add work item and by DoParseLink, so the duplicate check and the enqueue
        /// are not interleaved with a dequeue.
        /// </summary>
        private static object taskLock = new object();

        private static ParseLinkUtil instance;
        /// <summary>
        /// Creates the single instance on the first call and returns the same object afterwards.
        /// </summary>
        public static ParseLinkUtil GetInstance()
        {
            if (instance == null)
            {
                instance = new ParseLinkUtil();
            }
            return instance;
        }

        /// <summary>
        /// Messages waiting for parsing, served first in, first out by DoParseLink.
        /// </summary>
        private Queue<BaseMessage> parseLinkTasks = new Queue<BaseMessage>();
        
        /// <summary>
        /// The message DoParseLink is working on; Add checks it so a message already being parsed
        /// is not queued again.
        /// </summary>
        private BaseMessage CurrentTask = null;

        /// <summary>
        /// True while a DoParseLink chain is scheduled or running; Add starts a new chain only when
        /// it is false.
        /// </summary>
        private bool isBusy = false;

        /// <summary>
        /// Compiled once from the app's URL pattern; DoParseLink takes group 1 of its first match
        /// as the link.
        /// </summary>
        Regex MyRegex;

        private ParseLinkUtil()
        {
            MyRegex = new Regex(ConstantUtil.URL_REGEX_PAT, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        /// <summary>
        /// Returns at once; the duplicate check, enqueue and chain start all run later on a pool
        /// thread under taskLock.
        /// </summary>
        public void Add(BaseMessage message)
        {
            ThreadPool.QueueUserWorkItem((oo) => {
                lock (taskLock)
                {
                    bool isMessageExists = false;
                    if (CurrentTask != null)
                    {
                        // A duplicate needs the same ID and the same kind, so a Message and a
                        // GroupMessage with equal IDs are both accepted.
                        if ((message is Message && CurrentTask is Message && message.ID == CurrentTask.ID) || (message is GroupMessage && CurrentTask is GroupMessage && message.ID == CurrentTask.ID))
                        {
                            isMessageExists = true;
                        }
                    }

                    if (!isMessageExists)
                    {
                        foreach (BaseMessage task in parseLinkTasks)
                        {
                            if ((message is Message && task is Message && message.ID == task.ID) || (message is GroupMessage && task is GroupMessage && message.ID == task.ID))
                            {
                                isMessageExists = true;
                                break;
                            }
                        }
                    }

                    if (!isMessageExists)
                    {
                        parseLinkTasks.Enqueue(message);
                    }
                    // Example: the first Add sets isBusy and schedules DoParseLink, and Adds
                    // arriving while that chain runs only enqueue, because the chain drains the
                    // queue itself.
                    if (!isBusy)
                    {
                        isBusy = true;
                        ThreadPool.QueueUserWorkItem((o) => {
                            DoParseLink();
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Returns a UrlLinkData stamped with the current time in milliseconds, or null when any
        /// step throws, such as a malformed URL, a timeout or a page without a head tag.
        /// </summary>
        public UrlLinkData ParsePostLink(string urlLink)
        {
            UrlLinkData rtn = null;
            try
            {
                string title = "";
                string description = "";
                string imageUrl = "";

                // ServicePointManager settings are process-wide, so these lines change protocol
                // and Expect handling for every later request in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;
                HttpWebRequest hwr = WebRequest.Create(urlLink) as HttpWebRequest;
                hwr.UserAgent = ConstantUtil.AppName + "|" + LorraRex.Api.Account.AccountManager.getClient_ver();
                hwr.UseDefaultCredentials = false;
                // Ten-second limit for obtaining the response.
                hwr.Timeout = 10000;
                HttpWebResponse r = hwr.GetResponse() as HttpWebResponse;
                string sourceCode = GetResponseSourceCode(r);
                r.Close();

                // Keeps the text from <head> through </head>, where 7 is the length of "</head>";
                // if "<head>" is absent, IndexOf gives -1, Substring throws and the method returns
                // null.
                int start = sourceCode.IndexOf("<head>");
                int end = sourceCode.IndexOf("</head>");
                sourceCode = sourceCode.Substring(start, end - start + 7);

                title = GetTitleFromSourceCode(sourceCode);
                description = GetDescriptionFromSourceCode(sourceCode);
                imageUrl = GetImageFromSourceCode(sourceCode);

                rtn = new UrlLinkData(urlLink, title, description, imageUrl, TimeUtil.GetCurrentMilliseconds());
            }
            catch (Exception)
            {

            }
            return rtn;
        }

        /// <summary>
        /// Handles at most one queued message per call and then queues itself again on the thread
        /// pool, so the chain ends only when a call finds the queue empty.
        /// </summary>
        private void DoParseLink()
        {
            isBusy = true;
            // Cleared before dequeuing so the message finished by the previous call no longer
            // blocks Add's duplicate check.
            CurrentTask = null;

            lock (taskLock)
            {
                if (parseLinkTasks.Count > 0)
                {
                    CurrentTask = parseLinkTasks.Dequeue();
                }
            }
            if (CurrentTask != null)
            {
                // The URL is searched in the message's Msg text, while HandleParseResult edits the
                // OriMsg JSON.
                string oriMsg = GetOriMsg(CurrentTask);
                // Parse the first hyperlink in message.
                string url = "";
                string urlTitle = "";
                string urlDescription = "";
                string imageUrl = "";

                UrlLinkData linkData = null;
                // The loop body ends with break, so only the first URL is used; with no match url
                // stays empty and the message is marked without a title.
                Match m = MyRegex.Match(oriMsg);
                while (m.Success)
                {
                    // Exceptions from fetching or parsing are swallowed, and HandleParseResult
                    // still runs with whatever values were gathered, so the message is marked
                    // parsed either way.
                    try
                    {
                        url = m.Groups[1].ToString();

                        // A cache hit skips the network and sets linkData, which later stops
                        // HandleParseResult from storing the same preview again.
                        if (DataManager.GetInstance().GetUrlPreviewLink(url) == null)
                        {
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            HttpWebRequest hwr = WebRequest.Create(url) as HttpWebRequest;
                            hwr.UserAgent = ConstantUtil.AppName + "|" + LorraRex.Api.Account.AccountManager.getClient_ver();
                            hwr.UseDefaultCredentials = false;
                            hwr.Timeout = 10000;
                            HttpWebResponse r = hwr.GetResponse() as HttpWebResponse;
                            string sourceCode = GetResponseSourceCode(r);
                            r.Close();

                            int start = sourceCode.IndexOf("<head>");
                            int end = sourceCode.IndexOf("</head>");
                            // Same head extraction as ParsePostLink; a page without "<head>"
                            // throws here and ends in the swallowed exception.
                            sourceCode = sourceCode.Substring(start, end - start + 7);

                            urlTitle = GetTitleFromSourceCode(sourceCode);
                            // Description and image are read only when a title was found, since
                            // without a title the message gets hasTitle false anyway.
                            if (urlTitle.Length > 0)
                            {
                                urlDescription = GetDescriptionFromSourceCode(sourceCode);
                                imageUrl = GetImageFromSourceCode(sourceCode);
                            }
                        }
                        else
                        {
                            linkData = DataManager.GetInstance().GetUrlPreviewLink(url);
                            url = linkData.PreviewUrl;
                            urlTitle = linkData.PreviewTitle;
                            urlDescription = linkData.PreviewDesc;
                            imageUrl = linkData.PreviewImgUrl;
                        }
                    }
                    catch (Exception)
                    {

                    }
                    break;
                }
                // Runs outside taskLock; CurrentTask still names this message, so an Add for it in
                // the meantime is ignored.
                HandleParseResult(CurrentTask, url, urlTitle, urlDescription, imageUrl, linkData);
                // isBusy stays true across the reschedule, so Add does not start a second chain.
                ThreadPool.QueueUserWorkItem((o) => {
                    DoParseLink();
                });
            }
            else
            {
                // The only place the chain stops; the next Add starts a new one.
                isBusy = false;
            }
        }

        // Update result to message table.
        private void HandleParseResult(BaseMessage task, string urlLink, string urlTitle, string urlDes, string imageUrl, UrlLinkData linkData)
        {
            // Each key is removed before it is added because JsonObject.Add throws on an existing
            // key, which lets a message be parsed more than once.
            try
            {
                bool hasTitle = false;
                JsonObject jsonObj = JsonNode.Parse(task.OriMsg) as JsonObject;
                jsonObj.Remove("IsParsedLink");
                jsonObj.Remove("hasTitle");
                jsonObj.Remove("linkUrl");
                jsonObj.Add("IsParsedLink", true);
                // A preview needs URL, title and description to be non-empty, but the image may be
                // empty; for example title "Home" with description "" gives hasTitle false, no
                // linkUrl and nothing cached.
                if (urlLink.Equals("") || urlTitle.Equals("") || urlDes.Equals(""))
                {
                    jsonObj.Add("hasTitle", false);
                }
                else
                {
                    // Only freshly fetched previews are cached, because a non-null linkData means
                    // the values came from the cache.
                    if (linkData == null)
                    {
                        UrlLinkData previewLink = new UrlLinkData(urlLink, urlTitle, urlDes, imageUrl, TimeUtil.GetCurrentMilliseconds());
                        DataManager.GetInstance().SetUrlPreviewLink(urlLink, previewLink);
                    }

                    jsonObj.Add("hasTitle", true);
                    jsonObj.Add("linkUrl", urlLink);
                    hasTitle = true;
                }
                // Direct messages keep their HashType on update, while group messages use their
                // own update; in both cases a change event is sent only when a preview was found.
                if (task is Message) 
                {
                    DBManager.GetInstance().UpdateMessageAndHashType(task.ID, jsonObj.ToRelaxedJson(), task.HashType);

                    if (hasTitle)
                    {
                        Message retVal = DBManager.GetInstance().GetMessageByID(task.ID);

                        // For direct messages the MQTT event goes to the other side of the chat,
                        // as chosen by GetReceiverByMessage.
                        String receiver = GetReceiverByMessage(retVal);
                        MqttEvent.GetInstance().DispatchMessageChange(receiver, retVal);
                    }
                    }
                else if (task is GroupMessage)
                {
                    DBManager.GetInstance().UpdateGroupMessageById(task.ID, jsonObj.ToRelaxedJson());
                    if (hasTitle)
                    {
                        GroupMessage retVal = DBManager.GetInstance().GetGroupMessageByID(task.ID);
                        MqttEvent.GetInstance().DispatchGroupMessageChange(retVal.GroupID, retVal, false);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as OriMsg not parsing to a JSON object, is only logged at
                // debug level with the stack trace.
                LogUtil.GetInstance().Debug(typeof(ParseLinkUtil), "Parse Link Task:" + task + " fail. StackTrace:" + e.StackTrace);
            }
        }

        /// <summary>
        /// When the current account wrote the message, the receiver is the chat room's AccountName,
        /// or empty if the room is not found; otherwise it is the message owner.
        /// </summary>
        private String GetReceiverByMessage(Message message)
        {
            String retVal = "";
            if (message.Owner.Equals(DataManager.GetInstance().GetAccount()))
            {
                ChatRoom targetChatRoom = DBManager.GetInstance().GetChatRoomByID(message.ChatRoomID);
                if (targetChatRoom != null)
                {
                    retVal = targetChatRoom.AccountName;
                }
            }
            else
            {
                retVal = message.Owner;
            }
            return retVal;
        }

        /// <summary>
        /// Prefers og:image, falls back to ParseImage, and passes the result through
        /// GetValidImgUrl, so a value that is not an accepted URI becomes empty.
        /// </summary>
        private string GetImageFromSourceCode(string sourceCode)
        {
            // get image.
            Regex reg = new Regex(THUMBNAIL_MATCH_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match match = reg.Match(sourceCode);
            string imgUrl = match.Groups["Image"].Value;
            if (imgUrl == "")
            {
                imgUrl = ParseImage(sourceCode);
            }
            return GetValidImgUrl(imgUrl);
        }

        private string GetValidImgUrl(string imgUrl)
        {
            try
            {
                // A string the Uri constructor rejects, such as an empty string or a relative path
                // like "img/a.png", throws and yields "".
                Uri validUri = new Uri(imgUrl);
                return validUri.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Prefers og:description and falls back to ParseDescription; the text is HTML-decoded and
        /// then truncated.
        /// </summary>
        private string GetDescriptionFromSourceCode(string sourceCode)
        {
            Regex reg = new Regex(DESCRIPTION_MATCH_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            string des = reg.Match(sourceCode).Groups["Description"].Value;
            if (des.Equals(string.Empty))
            {
                des = ParseDescription(sourceCode);
            }
            des = CheckDecode(des);
            // Truncation runs after decoding, so an entity such as "&amp;" counts as one
            // character; a 250-character description keeps its first 100.
            des = des.Substring(0, des.Length > DESCRIPTION_MAX_LENGTH ? DESCRIPTION_MAX_LENGTH : des.Length);
            return des;
        }
        private string GetTitleFromSourceCode(string sourceCode)
        {
            // meta
            Regex reg = new Regex(TITLE_MATCH_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // Order of sources is og:title, then the text inside the first title element, then
            // ParseTitle, and whichever is used is HTML-decoded.
            string title = reg.Match(sourceCode).Groups["Title"].Value;
            if (title == "")
            {
                //title
                reg = new Regex("<title[^>]*>(?<Title>[^<]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                Match match = reg.Match(sourceCode);
                title = match.Groups["Title"].Value;
                if (title == "")
                {
                    title = ParseTitle(sourceCode);
                }
            }
            return CheckDecode(title);
        }

        // Parse title from link.
        private string ParseTitle(string sourceCode)
        {
            // The index steps start at "</head>" and skip fixed character counts; any out-of-range
            // Substring is caught and gives "".
            string retVal = "";
            try
            {
                int headIndex = sourceCode.IndexOf("</head>");
                if (headIndex > -1)
                {
                    sourceCode = sourceCode.Substring(headIndex);

                    sourceCode = sourceCode.Substring(sourceCode.IndexOf("<title") + 9);

                    sourceCode = sourceCode.Substring(0, sourceCode.IndexOf("<") - 1);

                    // Trailing tabs, spaces and newlines are removed one character at a time;
                    // leading whitespace is kept.
                    while (sourceCode.EndsWith("	") || sourceCode.EndsWith(" ") || sourceCode.EndsWith("\n"))
                    {
                        sourceCode = sourceCode.Substring(0, sourceCode.Length - 1);
                    }

                    retVal = sourceCode;
                }
            }
            catch (Exception)
            {

            }
            return retVal;
        }
        // Parse description from link.
        private string ParseDescription(string sourceCode)
        {
            string retVal = "";
            try
            {
                int headIndex = sourceCode.IndexOf("</head>");
                if (headIndex > -1)
                {
                    sourceCode = sourceCode.Substring(headIndex);

                    // Takes text starting nine characters past "<body" and ending before the
                    // character that precedes the next "<".
                    sourceCode = sourceCode.Substring(sourceCode.IndexOf("<body") + 9);

                    sourceCode = sourceCode.Substring(0, sourceCode.IndexOf("<") - 1);

                    while (sourceCode.EndsWith("	") || sourceCode.EndsWith(" ") || sourceCode.EndsWith("\n"))
                    {
                        sourceCode = sourceCode.Substring(0, sourceCode.Length - 1);
                    }

                    // Decoded here, and GetDescriptionFromSourceCode decodes the returned text
                    // once more.
                    retVal = CheckDecode(sourceCode);
                }
            }
            catch (Exception)
            {

            }
            return retVal;
        }

        /// <summary>
        /// Decodes HTML entities, for example "Tom &amp;amp; Jerry" becomes "Tom &amp; Jerry"; if
        /// decoding throws, the input is returned unchanged.
        /// </summary>
        private string CheckDecode(string sourceCode)
        {
            string retVal = sourceCode;
            try
            {
                StringWriter sw = new StringWriter();
                HttpUtility.HtmlDecode(sourceCode, sw);
                retVal = sw.ToString();
            }
            catch (Exception)
            {
            }
            return retVal;
        }
        // Parse image from link.
        private string ParseImage(string sourceCode)
        {
            string retVal = "";
            try
            {
                int headIndex = sourceCode.IndexOf("</head>");
                if (headIndex > -1)
                {
                    sourceCode = sourceCode.Substring(headIndex);

                    // Takes raw text from nine characters past "<img" up to the character before
                    // the one preceding the next ">", which GetValidImgUrl then checks as a URI.
                    sourceCode = sourceCode.Substring(sourceCode.IndexOf("<img") + 9);

                    sourceCode = sourceCode.Substring(0, sourceCode.IndexOf(">") - 1);

                    while (sourceCode.EndsWith("	") || sourceCode.EndsWith(" ") || sourceCode.EndsWith("\n"))
                    {
                        sourceCode = sourceCode.Substring(0, sourceCode.Length - 1);
                    }

                    retVal = sourceCode;
                }
            }
            catch (Exception)
            {

            }
            return retVal;
        }

        /// <summary>
        /// Chooses the reader from Content-Encoding: gzip and deflate bodies are decompressed and
        /// read as UTF-8, others use the charset from GetResponseEncoding; the response itself is
        /// closed by the caller.
        /// </summary>
        public string GetResponseSourceCode(HttpWebResponse response)
        {
            string retVal = "";
            if (response.ContentEncoding.ToLower().Contains("gzip"))
            {
                using (GZipStream stream = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress))
                {
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        retVal = reader.ReadToEnd();
                    }
                }
            }
            else if (response.ContentEncoding.ToLower().Contains("deflate"))
            {
                using (DeflateStream stream = new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress))
                {
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        retVal = reader.ReadToEnd();
                    }
                }
            }
            else
            {
                System.Text.Encoding utf8 = GetResponseEncoding(response);
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), utf8))
                {
                    retVal = reader.ReadToEnd();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the Msg text, which is where the URL pattern is searched.
        /// </summary>
        private string GetOriMsg(BaseMessage task)
        {
            return task.Msg;
        }


        // Get the text encoding of the response.
        private Encoding GetResponseEncoding(HttpWebResponse response)
        {
            // Responses other than 200 keep Encoding.Default without checking the charset.
            Encoding defaultEncoding = Encoding.Default;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // An empty or unknown charset reaches the default branch, where GetEncoding throws
                // and UTF-8 is used.
                string ContentType = response.CharacterSet.ToLower();
                switch (ContentType)
                {
                    case "big5":
                        defaultEncoding = Encoding.GetEncoding("Big5");
                        break;
                    case "gb2312":
                        defaultEncoding = Encoding.GetEncoding("GB2312");
                        break;
                    case "utf-8":
                        defaultEncoding = Encoding.UTF8;
                        break;
                    // This charset label is mapped to the euc-kr encoding.
                    case "ks_c_5601-1987":
                        defaultEncoding = Encoding.GetEncoding("euc-kr");
                        break;
                    default:
                        try
                        {
                            defaultEncoding = Encoding.GetEncoding(response.CharacterSet);
                        }
                        catch
                        {
                            defaultEncoding = Encoding.UTF8;
                        }
                        break;
                }
            }
            return defaultEncoding;
        }
    }
}
