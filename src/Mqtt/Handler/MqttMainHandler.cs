/*
 * Routes incoming MQTT messages to handlers by topic type and turns incoming-call notifications
 * into call windows. HandleMessage drops empty input and messages that DataManager reports as
 * already handled. It then forwards the message to the singleton logout, profile, announce or
 * member-list handler, signals new mail, inbox or announce items to the message manager, or starts
 * a call lookup. Calls are looked up in one of two ways: IncomingCall uses the V4 API and opens
 * RtcCallWindowNew, and IncomingCallQuery uses the older query and opens RtcCallWindow. Both do
 * nothing when DataManager.CefInialized is false, and both skip a call when a call window is
 * already open, the call key is already stored, or the caller is blocked or not a friend.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

namespace LorraRex.Mqtt.Handler
{
    internal class MqttMainHandler : MqttHandler
    {
        /// <summary>
        /// Created on the first GetInstance call and reused for the rest of the process.
        /// </summary>
        private static MqttMainHandler instance;
        private ServerLogoutHandler serverLogoutHandler;
        private ProfileHandler profileHandler;
        private AnnounceHandler announceHandler;
        private MemberListHandler memberListHandler;
        /// <summary>
        /// Private so that instances come only from GetInstance; it caches each sub-handler's own
        /// singleton once, at construction.
        /// </summary>
        private MqttMainHandler()
        {
            serverLogoutHandler = ServerLogoutHandler.GetInstance();
            announceHandler = AnnounceHandler.GetInstance();
            memberListHandler = MemberListHandler.GetInstance();
            profileHandler = ProfileHandler.GetInstance();
        }
        public static MqttMainHandler GetInstance()
        {
            if (instance == null)
            {
                instance = new MqttMainHandler();
            }
            return instance;
        }

        public override void HandleMessage(string topic, string message)
        {
            // A null topic or message, or an empty topic, is dropped before any logging or lookup.
            if (topic == null || message == null || topic == string.Empty)
            {
                return;
            }

            // Messages already seen are dropped here, before the switch, so none of the
            // sub-handlers receive them; message box topics are exempt, as isHandledMessage shows.
            if(isHandledMessage(topic, message))
            {
                return;
            }
            // Topic types with no case below are ignored without a log line.
            switch (MqttTopics.HandleTopic(topic))
            {
                case MqttTopics.TopicType.ServerLogout:
                    serverLogoutHandler.HandleMessage(topic, message);
                    Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "Received mqtt topic=" + topic + " message=" + message);
                    break;
                case MqttTopics.TopicType.UserProfile:
                    Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "Received mqtt topic=" + topic + " message=" + message);
                    profileHandler.HandleMessage(topic, message);
                    break;
                case MqttTopics.TopicType.Announce:
                case MqttTopics.TopicType.PersonalAnnounce:
                case MqttTopics.TopicType.GroupAnnounce:
                case MqttTopics.TopicType.RemoteControl:
                case MqttTopics.TopicType.SysRemoteControl:
                    announceHandler.HandleMessage(topic, message);
                    Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "Received mqtt topic=" + topic + " message=" + message);
                    break;
                // Member-list topics are forwarded without the debug log the other cases write.
                case MqttTopics.TopicType.GroupTitle:
                case MqttTopics.TopicType.GroupMemberList:
                    memberListHandler.HandleMessage(topic, message);
                    break;
                // Message box and anonymous topics are only logged; no handler is called for them.
                case MqttTopics.TopicType.MessageBox:
                case MqttTopics.TopicType.GroupMessagebox:
                case MqttTopics.TopicType.Anonymous:
                    Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "Received mqtt topic=" + topic + " message=" + message);
                    break;
                case MqttTopics.TopicType.UserNotify:
                    try
                    {
                        // A payload that is not a JSON object makes the cast yield null, so the
                        // indexer throws; that, a bad parse or a missing MSGTYE field all end up
                        // in the catch, which only logs.
                        JsonObject jsonObject = JsonNode.Parse(message) as JsonObject;
                        int msgType = (int)jsonObject[Json.MSGTYE];
                        switch (msgType)
                        {
                            // Only these three message types notify the message manager; any other
                            // type number is ignored.
                            case (int)MqttMessage.MessageType.NEW_INBOX:
                            case (int)MqttMessage.MessageType.NEW_MAIL:
                            case (int)MqttMessage.MessageType.NEW_ANNOUNCE:
                                Messages.GetMessageManager.GetInstance().HaveNewMessage();
                                break;
                        }

                    }
                    catch (Exception)
                    {
                        Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "parse mqtt WRONG topic=" + topic + " message=" + message);
                    }
                    break;
                case MqttTopics.TopicType.CallInvite:
                    // The topic and message are not read; an invite only makes the client ask the
                    // server which call is pending.
                    HandleCallInvite(topic, message);
                    break;
            }
        }
        private void HandleCallInvite(string topic, string message)
        {
            IncomingCallQuery();
        }
        /// <summary>
        /// Runs the lookup on a thread-pool thread so that the caller does not wait for the
        /// network; version 2 selects the V4 path and any other value selects the older query.
        /// </summary>
        public void CheckHaveCall(int version)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                if(version == 2)
                {
                    IncomingCall();
                }
                else
                {
                    IncomingCallQuery();
                }
                    
            });
        }

        /// <summary>
        /// retryCount is the number of earlier failed attempts and is raised by one each time the
        /// error callback queues a retry.
        /// </summary>
        private void IncomingCall(int retryCount = 0)
        {
            if (!Data.DataManager.CefInialized)
            {
                return;
            }

            // Takes a success callback, an error callback, and the V4 JWT token and UUID settings
            // as credentials; only a STATUS of 1 means a call is waiting, and other values do
            // nothing.
            Api.Account.AccountManager.GetInstance().IncomingCallV4(data =>
            {
                // Any exception while reading the response, such as a missing field, is swallowed,
                // so a malformed reply opens no window and is not retried.
                try
                {
                    JsonObject jsonObject = data as JsonObject;
                    int callStatus = int.Parse(jsonObject[Json.STATUS].ToString());
                    if (callStatus == 1)
                    {
                        var payload = jsonObject[Json.PAYLOAD] as JsonObject;
                        var message = payload[Json.MESSAGE] as JsonObject;
                        var eid = message[Json.EID].ToString();
                        // The user id is the part of the eid before the first hyphen: "42-abc"
                        // gives "42", and an eid with no hyphen gives the whole eid.
                        var userId = eid.Split('-')[0];
                        var chatHash = message[Json.CHAT_HASH].ToString();
                        // The key joins eid and chat hash with a bar, for example "42-abc|h1"; it
                        // is the value checked in the database to skip calls already recorded.
                        var callKey = eid + "|" + chatHash;
                        // The MSGPACK_PAYLOAD field, as text, is passed to the new call window as
                        // the call type.
                        var callType = message[Json.MSGPACK_PAYLOAD].ToString();

                        // Only one call is shown at a time: if any of the three window types
                        // reports a call in progress, the invite is ignored.
                        if (RtcCallWindow.IsCalling || RtcCallWindowNew.IsCalling|| GroupCallWindow.IsCalling)
                        {
                            // on calling
                            Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "On calling, ignoring callKey = " + callKey);
                            return;
                        }

                        // check exists
                        if (DB.DBManager.GetInstance().CheckCallKeyExists(callKey))
                        {
                            Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "Exists callKey = " + callKey);
                            return;
                        }

                        // An unknown caller gets a placeholder contact that uses the user id for
                        // both of its first two arguments; it is cached in DataManager so that
                        // later lookups find it.
                        var contact = Data.DataManager.GetInstance().GetContact(userId);
                        // check block
                        if (contact == null)
                        {
                            contact = DB.DBManager.GetInstance().AddContact(userId, userId, 0, "");
                            Data.DataManager.GetInstance().SetContact(userId, contact);
                        }
                        // Blocked callers are dropped here; in the query path the same check is
                        // made later, in RtcCall.
                        if (contact.Block)
                        {
                            Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "Is blocked !callKey = " + callKey);
                            return;
                        }
                        // check friend, not friend will ignore
                        if (contact.Friend)
                        {
                            RtcCallNew(contact, callType, payload);
                        }
                    }

                }
                catch (Exception)
                {

                }
                return;
            }

            , error =>
            {
                try
                {
                    // An HTTP 400 whose JSON body has CODE 800 ends the lookup without a retry; if
                    // reading that body fails, the catch falls through to the retry logic.
                    int statusCode = LorraRex.Api.Net.NetUtil.GetInstance().GetHttpStatus(error as System.Net.WebException);
                    if (statusCode == 400)
                    {
                        string json = new System.IO.StreamReader((error as System.Net.WebException).Response.GetResponseStream()).ReadToEnd();
                        var jsonObject = JsonNode.Parse(json) as JsonObject;
                        int extendStatus = Util.CommonUtil.GetIntFromJson(jsonObject, Json.CODE);
                        if (extendStatus == 800)
                        {
                            return;
                        }
                    }
                }
                catch (Exception)
                {

                }
                // Retries stop once a call with retryCount above 10 fails, so there are at most 12
                // attempts in all, with retryCount 0 through 11.
                if (retryCount > 10)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        // A thread joining itself with a timeout just waits, so each retry starts
                        // about 100 ms after the failure, on a pool thread.
                        System.Threading.Thread.CurrentThread.Join(100);
                    }
                    catch (Exception)
                    {

                    }
                    IncomingCall(retryCount + 1);
                });
            }, Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.ApiJwtTokenV4), Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.UUID));
        }

        /// <summary>
        /// Query path: the request sends an empty JSON array with the account and token settings,
        /// and its error callback does nothing, so failures are not retried.
        /// </summary>
        private void IncomingCallQuery()
        {
            if (!Data.DataManager.CefInialized)
            {
                return;
            }
            Api.Account.AccountManager.GetInstance().IncomingCallQuery(data =>
            {
                try
                {
                    JsonObject jsonObject = data as JsonObject;
                    int callStatus = int.Parse(jsonObject[Json.STATUS].ToString());
                    if (callStatus == 1)
                    {
                        // Unlike the V4 path, the eid and chat hash are read from the top level of
                        // the response rather than from a nested payload.
                        var eid = Util.CommonUtil.GetStringFromJson(jsonObject, Json.EID);
                        var userId = eid.Split('-')[0];
                        var chatHash = jsonObject[Json.CHAT_HASH].ToString();
                        var callKey = eid + "|" + chatHash;
                        if (RtcCallWindow.IsCalling || RtcCallWindowNew.IsCalling|| GroupCallWindow.IsCalling)
                        {
                            // on calling
                            Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "On calling, ignoring callKey = " + callKey);
                            return;
                        }

                        // check exists
                        if (DB.DBManager.GetInstance().CheckCallKeyExists(callKey))
                        {
                            Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), "Exists callKey = " + callKey);
                            return;
                        }

                        var contact = Data.DataManager.GetInstance().GetContact(userId);

                        // A new placeholder contact also triggers a profile request, so its name
                        // can be filled in later.
                        if (contact == null)
                        {
                            contact = DB.DBManager.GetInstance().AddContact(userId, userId, 0, "");
                            Data.DataManager.GetInstance().SetContact(userId, contact);
                            Messages.GetMessageManager.GetInstance().GetUserProfile(userId);
                        }
                        // check friend, not friend will ignore
                        if (contact.Friend)
                        {
                            // The whole response object is passed on, and RtcCall makes the block
                            // check.
                            RtcCall(contact, jsonObject);
                        }
                    }

                }
                catch (Exception)
                {

                }
                return;
            }
            , error =>
            {

            }, new JsonArray(), Data.DataManager.GetInstance().GetAccount(), Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.Token));
        }
        /// <summary>
        /// The window is built on the UI dispatcher; a window whose IsReadyToShow is false is left
        /// unshown, and an InvalidOperationException from Show is logged rather than thrown.
        /// </summary>
        private void RtcCallNew(DB.Data.Contact contact, string callType, JsonObject data)
        {
            LorraRex.Util.DispatcherUtil.BeginInvoke(
                delegate
                {
                    var rtcCallWindow = new RtcCallWindowNew(contact, (int)RtcCallWindow.CallDirectionConstants.INCOMING, callType, data);
                    if (!rtcCallWindow.IsReadyToShow)
                    {
                        return;
                    }
                    rtcCallWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    try
                    {
                        rtcCallWindow.Show();
                    }
                    catch (System.InvalidOperationException e)
                    {
                        Util.LogUtil.GetInstance().Error(typeof(MqttMainHandler), "Show rtc call window error :" + e);
                    }
                }, 0);
        }
        /// <summary>
        /// Blocked contacts are dropped before any window is created, since IncomingCallQuery does
        /// not check Block itself.
        /// </summary>
        private void RtcCall(LorraRex.DB.Data.Contact contact, JsonObject response)
        {
            if (contact.Block)
            {
                return;
            }
            LorraRex.Util.DispatcherUtil.BeginInvoke(
                delegate
                {
                    var rtcCallWindow = new RtcCallWindow(contact, Call.CallDirection.INCOMING, response);
                    rtcCallWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                    rtcCallWindow.Show();
                }, 0);
        }

        /// <summary>
        /// Message box topics always go on to the switch; every other topic is reported as handled
        /// or not by DataManager, which gets both topic and message.
        /// </summary>
        private bool isHandledMessage(string topic, string message)
        {
            if (MqttTopics.HandleTopic(topic) == MqttTopics.TopicType.MessageBox
                || MqttTopics.HandleTopic(topic) == MqttTopics.TopicType.GroupMessagebox)
            {
                return false;
            }
            return LorraRex.Data.DataManager.GetInstance().IsHandledMessage(topic, message);
        }
        /// <summary>
        /// Returns true only when the parsed MSGTYE is one of the five key-related types; a parse
        /// failure or a missing field logs the stack trace and returns false.
        /// </summary>
        private bool IsKeyMessage(string message)
        {
            bool result = false;
            try
            {
                JsonObject jsonObject = JsonNode.Parse(message) as JsonObject;
                MqttMessage.MessageType msgType = (MqttMessage.MessageType)(int)jsonObject[Json.MSGTYE];
                switch (msgType)
                {
                    case MqttMessage.MessageType.ASK_KEY:
                    case MqttMessage.MessageType.SAVE_KEY:
                    case MqttMessage.MessageType.NO_MSG:
                    case MqttMessage.MessageType.NO_KEY:
                    case MqttMessage.MessageType.DECODE_FAIL:
                        result = true;
                        break;
                }
            }
            catch (Exception e)
            {
                Util.LogUtil.GetInstance().Debug(typeof(MqttMainHandler), e.StackTrace);
            }
            return result;
        }
    }
}
