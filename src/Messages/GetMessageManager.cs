/*
 * Polls the server for new messages, pages through the message backlog and keeps local chatroom,
 * bot and group-key data in step with server responses. A singleton owns three dispatcher timers:
 * a 15-second poll that runs the throttled checks, a 1-second debounce for HaveNewMessage, and a
 * 1-second watchdog that resends an unanswered poll. A poll response records per-topic progress
 * through DBManager, queues chatroom fetches for topics it has not seen, and starts DoGetMessages.
 * DoGetMessages takes one task at a time, and each page callback stores temporary messages and
 * then calls DoGetMessages again until no task is left. Flags and timestamps such as
 * IsGettingMessage, needCheckGroupList and lastGetMessageTime are shared by the dispatcher thread,
 * request callbacks and thread-pool work items, and most entry points return early when the stored
 * token is empty.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Api.Net;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Messages
{
    /// <summary>
    /// Singleton with a private constructor. Every piece of polling state lives in instance fields,
    /// so one object coordinates the whole session.
    /// </summary>
    class GetMessageManager
    {
        /// <summary>
        /// Builds the timers but starts none of them. StartConnection starts the 15-second and API
        /// timers, and HaveNewMessage starts the debounce timer on demand.
        /// </summary>
        private GetMessageManager() 
        {
            // Binding to Application.Current.Dispatcher makes every Tick run on the WPF UI thread,
            // so the first GetInstance call must happen after the Application object exists.
            checkNewMessagesTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, System.Windows.Application.Current.Dispatcher);
            checkNewMessagesTimer.Interval = TimeSpan.FromSeconds(15);
            checkNewMessagesTimer.Tick += checkNewMessagesTimer_Tick;

            // One-second window used by HaveNewMessage to merge bursts of new-message
            // notifications into at most one extra poll per tick.
            checkHaveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, System.Windows.Application.Current.Dispatcher);
            checkHaveTimer.Interval = TimeSpan.FromSeconds(1);
            checkHaveTimer.Tick += checkHaveTimer_Tick;

            // One-second watchdog that checks whether the last poll request is still unanswered.
            // See checkAPITimer_Tick.
            checkAPITimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, System.Windows.Application.Current.Dispatcher);
            checkAPITimer.Interval = TimeSpan.FromSeconds(1);
            checkAPITimer.Tick += checkAPITimer_Tick;
        }

        /// <summary>
        /// The Lazy wrapper builds the instance on first use with its default thread-safe mode, so
        /// concurrent first calls still share one instance.
        /// </summary>
        public static GetMessageManager GetInstance()
        {
            return instance.Value;
        }

        private static readonly Lazy<GetMessageManager> instance = new Lazy<GetMessageManager>(() => new GetMessageManager());

        /// <summary>
        /// Drives the periodic work in checkNewMessagesTimer_Tick, and stops itself when the token
        /// becomes empty.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer checkNewMessagesTimer;
        private System.Windows.Threading.DispatcherTimer checkHaveTimer;
        private System.Windows.Threading.DispatcherTimer checkAPITimer;

        /// <summary>
        /// Guards lastGetRetainedTime so that the check-and-set in NeedGetAllRetained and the
        /// forward move in UpdateLastRetainedTime cannot interleave.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Serializes DoGetMessages so two threads cannot both pass the IsGettingMessage check and
        /// start two page requests.
        /// </summary>
        private object messageLock = new object();

        private const int WAIT_TIME = 3000;
        /// <summary>
        /// True from the moment DoGetMessages sends a page request until EndGetMessage, a logout
        /// code or a thread-pool re-entry clears it. Writes outside DoGetMessages happen without
        /// messageLock.
        /// </summary>
        private bool IsGettingMessage = false;
        /// <summary>
        /// Set by SetNeedRemoteControl and consumed by CheckGetRemoteControl on the next 15-second
        /// tick.
        /// </summary>
        private bool DoGetRemoteControl = false;
        private long lastSetSIDTime = 0;

        /// <summary>
        /// Debounce pair: waitForTime is true while checkHaveTimer runs, and needGetMessage records
        /// that another notification arrived inside the current window.
        /// </summary>
        private bool needGetMessage = false;
        private bool waitForTime = false;
        /// <summary>
        /// Millisecond time of the last hourly refresh. While it is 0, the first NeedGetAllRetained
        /// call returns true.
        /// </summary>
        private long lastGetRetainedTime = 0;

        /// <summary>
        /// Millisecond time at which the current history sync began, used only to log elapsed time
        /// in EndGetMessage and CheckFinish.
        /// </summary>
        private long startTime = 0;

        /// <summary>
        /// Millisecond time of the last remote-setting check, throttled to 15 minutes in
        /// CheckGetRemoteSetting.
        /// </summary>
        private long lastGetRemoteSettingTime = 0;

        /// <summary>
        /// Set when a page response or page error arrives, not when the request is sent.
        /// CheckGetMessage and DoGetMessages read it to detect a stalled page loop after 60
        /// seconds.
        /// </summary>
        private long lastGetMessageTime = 0;

        /// <summary>
        /// Millisecond time of the last successfully handled contact fetch. Its starting value of 0
        /// makes CheckGetContactData fetch on the first tick.
        /// </summary>
        public long GetContactTime = 0;
        private long lastGetApiJwtTime = 0;

        /// <summary>
        /// Millisecond time of the last tick-driven poll, used to throttle polling to 15 minutes
        /// while the WebSocket is connected.
        /// </summary>
        private long lastHaveNewMessage = 0;

        private int retryCount = 0;

        /// <summary>
        /// Becomes true after a full chatroom list (empty group id) has been processed. Until then,
        /// a client with no stored sequence id skips polling.
        /// </summary>
        private bool hasSyncGroup = false;

        /// <summary>
        /// Time of the last successful poll response. A gap of more than one day puts the client
        /// into history mode, and Init resets it to 0.
        /// </summary>
        private long lastHaveNewMessageTime = 0;
        /// <summary>
        /// Group ids whose chatroom data is still being fetched during a history sync.
        /// EndGetMessage waits for this list to be empty before starting history processing.
        /// </summary>
        private List<string> needCheckGroupList = new List<string>();
        /// <summary>
        /// Send time of the pending poll request, reset to 0 by the success callback.
        /// checkAPITimer_Tick resends while it is recent and non-zero.
        /// </summary>
        private long haveNewMessageAPITime = 0;

        /// <summary>
        /// Starts a session in a fixed order: connect MQTT, poll at once, fetch the full chatroom
        /// list, start paging, run the one-off syncs, then restart the timers. The token must
        /// already be stored, because most of these calls return early without it.
        /// </summary>
        public void StartConnection()
        {
            MqttManager.GetInstance().Connect();

            HaveNewMessage();

            // Moves the hourly marker to now so the first ticks do not repeat the sticker and
            // announce work that StartConnection is about to do.
            UpdateLastRetainedTime();

            // An empty group id requests every chatroom. The callback sets hasSyncGroup and
            // deletes local groups that are absent from the response.
            GetChatroomData(string.Empty);

            DoGetMessages();

            SyncManager.GetInstance().SyncDeleteMessage();
            SyncManager.GetInstance().SyncDeleteChatroom();

            StickerManager.GetInstance().CheckStickerInfoAndKeywords();

            AnnounceHandler.GetInstance().GetRemoteControlAndAnnounce();

            FeedbackEmojiManager.GetInstance().CheckFeedbackEmojiVersion();

            // Cleared after the fetch above so that a SetNeedRemoteControl call made before
            // connecting does not trigger a second fetch on the first tick.
            DoGetRemoteControl = false;

            StickerManager.GetInstance().GetPersonalSticker();

            // Stopping before starting restarts the 15-second countdown from now, even when the
            // timer was already running from an earlier session.
            checkNewMessagesTimer.Stop();
            checkNewMessagesTimer.Start();

            checkAPITimer.Stop();
            checkAPITimer.Start();
        }

        /// <summary>
        /// Stops MQTT and the two periodic timers. checkHaveTimer is left alone and stops itself on
        /// its next tick once no notification is pending.
        /// </summary>
        public void StopConnection()
        {
            MqttManager.GetInstance().Disconnect();
            checkNewMessagesTimer.Stop();
            checkAPITimer.Stop();
        }

        /// <summary>
        /// Runs every 15 seconds on the UI thread. An empty token means the session ended, so both
        /// timers stop and polling resumes only after another StartConnection call.
        /// </summary>
        private void checkNewMessagesTimer_Tick(object sender, EventArgs e)
        {
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty) {
                checkNewMessagesTimer.Stop();
                checkAPITimer.Stop();
                return;
            }

            // Polling comes first, and each later Check method applies its own throttle, so most
            // ticks send only a few requests.
            CheckHaveNewMessage();

            // NeedGetAllRetained returns true at most once per hour. The redo and time-sync work
            // is queued to the thread pool so the UI-thread tick is not blocked.
            if (NeedGetAllRetained())
            {
                StickerManager.GetInstance().CheckStickerInfoAndKeywords();

                // Cleared before the fetch so CheckGetRemoteControl later in this tick does not
                // fetch a second time for the same pending flag.
                DoGetRemoteControl = false;
                AnnounceHandler.GetInstance().GetRemoteControlAndAnnounce();

                ThreadPool.QueueUserWorkItem((o) => RedoHandler.GetInstance().StartRedo(true));
                ThreadPool.QueueUserWorkItem((o) => TimeUtil.StartSyncTime());
            }

            CheckGetRemoteSetting();
            CheckGetApiJwtToken();

            CheckGetMessage();

            CheckGetRemoteControl();
            CheckGetContactData();

            CheckRefreshSubToken();
        }

        /// <summary>
        /// Refreshes the session token at most once a day. A negative stored time disables the
        /// refresh, and a stored 0 forces it on the next tick because now minus 0 exceeds a day.
        /// </summary>
        private void CheckRefreshSubToken() 
        {
            long lastRefreshTokenTime = DataManager.GetInstance().GetLastRefreshTokenTime();
            if (lastRefreshTokenTime >= 0 && TimeUtil.GetCurrentMilliseconds() - lastRefreshTokenTime > TimeUtil.ONE_DAY) 
            {
                // The time is written before the request so that ticks arriving while it is in
                // flight do not send a second refresh.
                DataManager.GetInstance().SetLastRefreshTokenTime(TimeUtil.GetCurrentMilliseconds());
                AccountManager.GetInstance().RefreshSubToken((data) => 
                {
                    try 
                    {
                        JsonObject response = data as JsonObject;
                        int errorCode = CommonUtil.GetIntFromJson(response, Base64Util.BASE64DecodeForAction("KzjaMmUDR3h/rVA="), 0);
                        // Error code 1 means success, and the returned value replaces the stored
                        // token. Any other code resets the refresh time to 0 so the next tick, 15
                        // seconds later, tries again.
                        if (errorCode == 1)
                        {
                            DataManager.GetInstance().SetSetting(SettingKeys.Token, CommonUtil.GetStringFromJson(response, Base64Util.BASE64DecodeForAction("KzjaMmUDTmQ="), ""));
                        }
                        else
                        {
                            DataManager.GetInstance().SetLastRefreshTokenTime(0);
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("Fvs0H231v9w=") + errorCode.ToString());
                        }
                    } 
                    catch (Exception error)
                    {
                        // A malformed response is treated like a failed refresh: resetting to 0
                        // schedules a retry on the next tick.
                        DataManager.GetInstance().SetLastRefreshTokenTime(0);
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("BOyX/YaUreQ=") + error.Message);
                    }
                }, (Exception e) => 
                { 
                    // Network-level failures also reset the time to 0, so refresh attempts repeat
                    // every 15 seconds until one succeeds.
                    DataManager.GetInstance().SetLastRefreshTokenTime(0);
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("BOyX/YaUF/8=") + e.Message);
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), Properties.Settings.Default.DeviceID);
            }
        }
        /// <summary>
        /// The flag is cleared before the fetch, so a SetNeedRemoteControl call made while the
        /// request runs is kept and handled on the next tick.
        /// </summary>
        private void CheckGetRemoteControl()
        {
            if (DoGetRemoteControl)
            {
                DoGetRemoteControl = false;
                AnnounceHandler.GetInstance().GetRemoteControlAndAnnounce();
            }
        }

        /// <summary>
        /// Watchdog for the page loop. If a page is marked in flight but no response or error has
        /// arrived for more than 60 seconds, or the stored time lies in the future after a clock
        /// change, it calls DoGetMessages again. Example: last response at 100,000 ms and now
        /// 170,000 ms gives 160,000 &lt; 170,000, so paging restarts.
        /// </summary>
        private void CheckGetMessage()
        {
            if (IsGettingMessage)
            {
                long currTime = TimeUtil.GetCurrentMilliseconds();
                if (lastGetMessageTime + 60 * 1000 < currTime || lastGetMessageTime > currTime)
                {
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("KyDNLYmLs+6a4ax4k4hpla0qufs="));
                    DoGetMessages();
                }
            }
        }

        /// <summary>
        /// While the WebSocket is connected, polling happens only when 900,000 ms (15 minutes) have
        /// passed since the last tick-driven poll. While disconnected, every 15-second tick polls.
        /// A stored time in the future also forces a poll.
        /// </summary>
        private void CheckHaveNewMessage()
        {
            if (WebSocket.WebSocketClient.GetInstance().IsConnect())
            {
                if (lastHaveNewMessage + 900000 > TimeUtil.GetCurrentMilliseconds() && lastHaveNewMessage < TimeUtil.GetCurrentMilliseconds())
                {
                    return;
                }
            }
            // Stamped before HaveNewMessage so the 15-minute throttle counts from the attempt,
            // whatever the debounce then does with it.
            lastHaveNewMessage = TimeUtil.GetCurrentMilliseconds();

            HaveNewMessage();
        }
        
        /// <summary>
        /// Uses the same 15-minute throttle and future-time guard as CheckHaveNewMessage, and the
        /// time is written before the call.
        /// </summary>
        private void CheckGetRemoteSetting()
        {
            if (lastGetRemoteSettingTime + 900000 > TimeUtil.GetCurrentMilliseconds() && lastGetRemoteSettingTime < TimeUtil.GetCurrentMilliseconds())
            {
                return;
            }
            lastGetRemoteSettingTime = TimeUtil.GetCurrentMilliseconds();

            ServerConstant.CheckGetRemoteSetting();
        }
        /// <summary>
        /// Defers the fetch to the next 15-second tick, so several calls made before that tick
        /// cause one fetch.
        /// </summary>
        public void SetNeedRemoteControl()
        {
            DoGetRemoteControl = true;
        }

        /// <summary>
        /// Without forceUpdate, a stored time within one day of now skips the profile fetch. A
        /// missing or unparsable JwtTokenTime does not skip. This method only reads JwtTokenTime.
        /// </summary>
        public void CheckGetApiJwtToken(bool forceUpdate = false)
        {
            if (!forceUpdate)
            {
                long lastGetTimeLong = 0;
                if (long.TryParse(DataManager.GetInstance().GetSetting(SettingKeys.JwtTokenTime), out lastGetTimeLong))
                {
                    if (lastGetTimeLong + 1 * TimeUtil.ONE_DAY > TimeUtil.GetCurrentMilliseconds())
                    {
                        return;
                    }
                }
            }
            // The fetched profile is handed to ProfileHandler. On failure the error is only
            // logged, and the next tick repeats the day check.
            AccountManager.GetInstance().GetProfileV5((data) => {
                ProfileHandler.HandleSelfProfileV5(data as JsonObject);
            }, (Exception e) => {
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("KyDNP4iM/e+b4OM=") + e.Message);
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// The check and the update happen under one lock, so when two callers race only one of
        /// them gets true within the hour.
        /// </summary>
        private bool NeedGetAllRetained()
        {
            bool result = false;
            lock(lockObject)
            {
                if (lastGetRetainedTime + TimeUtil.ONE_HOUR_MILLISECONDS < TimeUtil.GetCurrentMilliseconds())
                {
                    lastGetRetainedTime = TimeUtil.GetCurrentMilliseconds();
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Moves the marker forward only, so a time later than now is kept and the next hourly
        /// refresh is pushed back, never pulled earlier.
        /// </summary>
        public void UpdateLastRetainedTime()
        {
            lock (lockObject)
            {
                if (lastGetRetainedTime < TimeUtil.GetCurrentMilliseconds()) {
                    lastGetRetainedTime = TimeUtil.GetCurrentMilliseconds();
                }
            }
        }
        
        /// <summary>
        /// Debounce tick: when a notification came in during the last second, it polls once and
        /// keeps the window open; otherwise it closes the window. Example: calls at 0, 200 and 700
        /// ms poll at 0 ms, poll again at the 1000 ms tick, and the timer stops at the 2000 ms
        /// tick.
        /// </summary>
        private void checkHaveTimer_Tick(object sender, EventArgs e)
        {
            // With no token the debounce state is fully reset, so a later HaveNewMessage after
            // login polls at once.
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                checkHaveTimer.Stop();
                waitForTime = false;
                needGetMessage = false;
                return;
            }

            if (needGetMessage) {
                needGetMessage = false;
                ChecNewMessage();
            } else {
                checkHaveTimer.Stop();
                waitForTime = false;
            }
        }

        /// <summary>
        /// Resends a poll that went out less than 3000 ms ago and has no success response yet.
        /// SendHaveNewMessage writes the send time again, so an unanswered poll is resent on each
        /// tick. If its guards return early, the field stays 0 and resending stops.
        /// </summary>
        private void checkAPITimer_Tick(object sender, EventArgs e)
        {
            long currentTime = TimeUtil.GetCurrentMilliseconds();
            // Example: send at 10,000 ms and tick at 11,000 ms: 13,000 > 11,000 and 10,000 <
            // 11,000, so it resends. A tick delayed past 13,000 ms leaves the stale value in place
            // without resending.
            if (haveNewMessageAPITime > 0 && haveNewMessageAPITime + 3000 > currentTime && haveNewMessageAPITime < currentTime)
            {
                haveNewMessageAPITime = 0;
                ChecNewMessage();
            }
        }

        /// <summary>
        /// Public notification entry. Outside a debounce window it polls immediately and opens the
        /// 1-second window; inside the window it only sets needGetMessage for the next tick.
        /// </summary>
        public void HaveNewMessage()
        {
            if (waitForTime)
            {
                needGetMessage = true;
            }
            else
            {
                needGetMessage = false;
                ChecNewMessage();
                // Set after the poll call, so the window opens whether or not SendHaveNewMessage
                // returned early.
                waitForTime = true;
                checkHaveTimer.Start();
            }
        }
         
        
        /// <summary>
        /// Every debounced and watchdog poll passes through here to SendHaveNewMessage.
        /// </summary>
        private void ChecNewMessage()
        {
            SendHaveNewMessage();
        }

        /// <summary>
        /// Asks the server for per-topic message state changed since the stored modify time. Topics
        /// are recorded in the database, new topics trigger chatroom fetches, and paging starts
        /// when anything arrived.
        /// </summary>
        private void GetMessageState()
        {
            long messageStateModifyTime = 0;
            // With no stored modify time and no completed full chatroom sync, the client has
            // nothing to compare against yet, so it waits.
            if (DataManager.GetInstance().GetMessageStateModifyTime() == 0 && !hasSyncGroup)
            {
                return;
            }
            // During a history sync the page loop is already fetching everything, so extra state
            // requests are suppressed.
            if (MessageHandler.GetInstance().IsGettingHistory())
            {
                return;
            }

            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                checkHaveTimer.Stop();
                waitForTime = false;
                needGetMessage = false;
                return;
            }

            // Marks the request as pending for the checkAPITimer watchdog. The success callback
            // resets it to 0.
            haveNewMessageAPITime = TimeUtil.GetCurrentMilliseconds();

            // Read once before the request so the callback compares against the same value that
            // was sent.
            messageStateModifyTime = DataManager.GetInstance().GetMessageStateModifyTime();

            AccountManager.GetInstance().GetMessageStateV4((data) => 
            {
                haveNewMessageAPITime = 0;
                // History mode may have started while the request was in flight. The response is
                // then dropped, because the history sync fetches everything itself.
                if (MessageHandler.GetInstance().IsGettingHistory())
                {
                    return;
                }

                JsonObject response = data as JsonObject;
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUPA+w7Xg==") + response.ToRelaxedJson() + Base64Util.BASE64DecodeForAction("dwR/i3l0FQP8SuQ=") + AccountManager.getClient_ver());
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    long stateModifyTimestamp = 0;
                    // On first run the timestamp starts at 1, so a non-zero modify time is stored
                    // even when the list is empty and later polls take the normal branch.
                    if (messageStateModifyTime == 0)
                    {
                        stateModifyTimestamp = 1;
                    }
                    else
                    {
                        // More than a day since the last successful poll switches to history mode.
                        // After Init sets lastHaveNewMessageTime to 0, the first response of this
                        // kind always starts history mode.
                        if (TimeUtil.GetCurrentMilliseconds() - lastHaveNewMessageTime > TimeUtil.ONE_DAY)
                        {
                            startTime = TimeUtil.GetCurrentMilliseconds();
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("ObQnbvfhCCtIpzNbRJxto3mmLKo=") + startTime.ToString());
                            MessageHandler.GetInstance().SetIsGettingHistory(true);
                            // Cleared so that EndGetMessage waits only for groups found during
                            // this history sync.
                            needCheckGroupList.Clear();
                            MqttEvent.GetInstance().DispatchDataSync(true);
                        }
                    }

                    lastHaveNewMessageTime = TimeUtil.GetCurrentMilliseconds();

                    JsonArray dataList = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sIS"));
                    for (int index = 0; index < dataList.Count; index++)
                    {
                        JsonObject item = dataList[index] as JsonObject;
                        long modifyStamp = CommonUtil.GetLongFromJson(item, Base64Util.BASE64DecodeForAction("e04RhJY3"), 0);
                        // Keeps the largest modify stamp in the list so the next request asks only
                        // for changes after it.
                        stateModifyTimestamp = Math.Max(stateModifyTimestamp, modifyStamp);

                        String topic = CommonUtil.GetStringFromJson(item, Base64Util.BASE64DecodeForAction("iNGIjAsS9CfTzF4=|ZYSjRnCuzWk=|8CRuOEfm"), "");
                        if (CheckIsInvalidTopic(topic)) {
                            continue;
                        }
                        long lastSequenceId = CommonUtil.GetLongFromJson(item, Base64Util.BASE64DecodeForAction("sBlWeOI="), 0);
                        // On a fresh client with no sequence id, topics are initialized to their
                        // current position and older messages are not fetched.
                        if (messageStateModifyTime == 0 && DataManager.GetInstance().GetLastSequenceID() == 0)
                        {
                            DBManager.GetInstance().InitMessageState(topic, lastSequenceId);
                        } else {
                            // Insert means the topic was unknown locally. Its chatroom data is
                            // fetched, and during history mode processing waits for it.
                            int isNew = DBManager.GetInstance().SaveMessageState(topic, lastSequenceId);
                            if (isNew == (int)DBUpdateType.Insert)
                            {
                                // Assumes the topic has at least two '/'-separated parts and takes
                                // the second as the group id.
                                string[] ids = topic.Split('/');
                                string groupId = ids[1];
                                needCheckGroupList.Add(groupId);
                                GetChatroomData(groupId);
                            }
                        }
                    }
                    
                    // Paging starts when the response listed topics, or when history mode needs
                    // the backlog, unless a page is already in flight.
                    if ((dataList.Count > 0 || MessageHandler.GetInstance().IsGettingHistory()) && !IsGettingMessage)
                    {
                        DoGetMessages();
                    } 
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("rH9YycLStTC8ExsViUODkA==") + IsGettingMessage.ToString() + Base64Util.BASE64DecodeForAction("GKa2RvzpoXrcdTd42c6n8Q==") + lastGetMessageTime.ToString());
                    }
                    // Stored only when positive. It stays 0 when the stored time was non-zero and
                    // the items carried no modify stamp.
                    if(stateModifyTimestamp > 0){
                        DataManager.GetInstance().SetMessageStateModifyTime(stateModifyTimestamp);
                    }
                }
                else {
                    // Codes 2, 3 and 4 end the session through the logout event. Other non-success
                    // codes are ignored until the next poll.
                    switch (errorCode){
                        case 2:
                        case 3:
                        case 4:
                            MqttEvent.GetInstance().DispatchLogout();
                            break;
                        default:
                            break;
                    }
                }
            }, (error) =>
            {
                // Failures are logged under the AccountManager type.
                LogUtil.GetInstance().Debug(typeof(AccountManager), Base64Util.BASE64DecodeForAction("dAtoigI14RVXA5G+DY0F7uc=") + error.Message);
                try
                {
                    // Exceptions from the status lookup are swallowed, so only a recognized HTTP
                    // 401 leads to logout.
                    int statusCode = NetUtil.GetInstance().GetHttpStatus(error as WebException);
                    if (statusCode == (int)HttpStatusCode.Unauthorized)
                    {
                        MqttEvent.GetInstance().DispatchLogout();
                    }
                }
                catch (Exception) { }
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), messageStateModifyTime);
        }
        
        /// <summary>
        /// Main poll. It sends the locally stored sequence id and receives the server's current
        /// position plus topics with newer messages. Tasks are then updated, new topics fetched and
        /// paging started.
        /// </summary>
        private void SendHaveNewMessage()
        {

            long sequence_id;
            // A client with no sequence id waits for the first full chatroom sync (hasSyncGroup)
            // before polling.
            if (DataManager.GetInstance().GetLastSequenceID() == 0 && !hasSyncGroup)
            {
                return;
            }
            if (MessageHandler.GetInstance().IsGettingHistory())
            {
                return;
            }

            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                checkHaveTimer.Stop();
                waitForTime = false;
                needGetMessage = false;
                return;
            }

            // Marks the request as pending for checkAPITimer. The empty error callback leaves it
            // set, so a failed poll is resent by the watchdog.
            haveNewMessageAPITime = TimeUtil.GetCurrentMilliseconds();

            // Snapshot taken before the request. The callback uses this value, not whatever is
            // stored when it runs.
            sequence_id = DataManager.GetInstance().GetLastSequenceID();

            AccountManager.GetInstance().HaveNewMessage((data) =>
            {
                haveNewMessageAPITime = 0;
                // Responses that arrive after history mode began are ignored, because the history
                // page loop covers the same data.
                if (MessageHandler.GetInstance().IsGettingHistory())
                {
                    return;
                }

                JsonObject response = data as JsonObject;
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUPA+w7Xg==") + response.ToRelaxedJson() + Base64Util.BASE64DecodeForAction("dwR/i3l0FQP8SuQ=") + AccountManager.getClient_ver());
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    // The server's current position. Further down it caps the sequence id stored
                    // locally.
                    long stateModifyTimestamp = long.Parse(response[Base64Util.BASE64DecodeForAction("e04RhJY3")].ToString());
                    long tempSequenceId = sequence_id;
                    // First-run branch: the client adopts the server's current position instead of
                    // fetching older messages, and lastHaveNewMessageTime is set here so this
                    // branch never starts history mode.
                    if (sequence_id == 0)
                    {
                        lastHaveNewMessageTime = TimeUtil.GetCurrentMilliseconds();
                        tempSequenceId = stateModifyTimestamp;
                        // FirstSequenceID marks where this client's history begins.
                        // CheckSIDBeforeFirst later drops page items older than it.
                        DataManager.GetInstance().SetSetting(SettingKeys.FirstSequenceID, stateModifyTimestamp.ToString());
                    }
                    else
                    {
                        if (TimeUtil.GetCurrentMilliseconds() - lastHaveNewMessageTime > TimeUtil.ONE_DAY)
                        {
                            startTime = TimeUtil.GetCurrentMilliseconds();
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("ObQnbvfhCCtIpzNbRJxto3mmLKo=") + startTime.ToString());
                            MessageHandler.GetInstance().SetIsGettingHistory(true);
                            needCheckGroupList.Clear();
                            MqttEvent.GetInstance().DispatchDataSync(true);
                        }

                        lastHaveNewMessageTime = TimeUtil.GetCurrentMilliseconds();
                    
                        JsonArray dataList = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sIS6CIR"));
                        for (int index = 0; index < dataList.Count; index++)
                        {
                            JsonObject item = dataList[index] as JsonObject;
                            string topic = CommonUtil.GetStringFromJson(item, Base64Util.BASE64DecodeForAction("iNGIjAsS9CfTzF4="), "");
                            if (CheckIsInvalidTopic(topic)) {
                                continue;
                            }
                            long serverTime = long.Parse(item[Base64Util.BASE64DecodeForAction("sBlWeOE=")].ToString());
                            // Records the topic's task from the old local sequence id up to the
                            // item's server time. Insert means the topic is new, so its chatroom
                            // is fetched.
                            int isNew = DBManager.GetInstance().UpdateTask(topic, sequence_id, serverTime);
                            if (isNew == (int)DBUpdateType.Insert)
                            {
                                string[] ids = topic.Split('/');
                                string groupId = ids[1];
                                needCheckGroupList.Add(groupId);
                                GetChatroomData(groupId);
                            }
                            // Tracks the newest server time among the valid topics as the
                            // candidate new local sequence id.
                            if (serverTime > tempSequenceId)
                            {
                                tempSequenceId = serverTime;
                            }
                        }

                        // Same paging rule as in GetMessageState: items or history mode, and no
                        // page already in flight.
                        if ((dataList.Count > 0 || MessageHandler.GetInstance().IsGettingHistory()) && !IsGettingMessage)
                        {
                            DoGetMessages();
                        } else {
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("rH9YycLStTC8ExsViUODkA==") + IsGettingMessage.ToString() + Base64Util.BASE64DecodeForAction("IPj5p4EVhc7WFpryECooKQ==") + lastGetMessageTime.ToString());
                        }
                    }

                    //set local max SequenceID
                    if (tempSequenceId > stateModifyTimestamp)
                    {
                        // The stored value may not pass the server's reported position. Example:
                        // local 500, topic times 520 and 540, server position 530 gives a
                        // candidate of 540, which is capped to 530 and saved.
                        tempSequenceId = stateModifyTimestamp;
                    }
                    // A zero result, for example a first run whose server position is 0, is not
                    // stored, so the first-run branch is taken again on the next poll.
                    if (tempSequenceId > 0)
                    {
                        DataManager.GetInstance().SetLastSequenceID(tempSequenceId);
                    }
                }
                else {
                    switch (errorCode){
                        case 2:
                        case 3:
                        case 4:
                            MqttEvent.GetInstance().DispatchLogout();
                            break;
                        default:
                            break;
                    }
                }
            }, (error) =>
            {
            }, sequence_id, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), false);
        }

        /// <summary>
        /// Topics whose tail matches the first condition are accepted only when their second
        /// '/'-separated segment equals the signed-in account. Exceptions from parsing are
        /// swallowed and leave isInvalid false, so a topic that cannot be split is processed as
        /// valid.
        /// </summary>
        private bool CheckIsInvalidTopic(string topic) {
            bool isInvalid = false;
            try{
                if (topic.EndsWith(Base64Util.BASE64DecodeForAction("iNGIjAsU")) || topic.EndsWith(Base64Util.BASE64DecodeForAction("iNGIjAsS"))) {
                    //Profile
                    string[] ids = topic.Split('/');
                    string account = ids[1];
                    isInvalid = !account.Equals(DataManager.GetInstance().GetAccount());
                } else if (topic.EndsWith(Base64Util.BASE64DecodeForAction("iNGIjAsS"))) {
                    //Group
                    string[] ids = topic.Split('/');
                    string groupId = ids[1];
                    isInvalid = groupId.StartsWith(Base64Util.BASE64DecodeForAction("iNGIjA==")) || groupId.EndsWith(Base64Util.BASE64DecodeForAction("iNGIjA=="));
                }
            }catch(Exception){}
            return isInvalid;
        }
        /// <summary>
        /// Resetting hasSyncGroup makes a client with no sequence id wait for a new full chatroom
        /// sync. Zeroing lastHaveNewMessageTime makes the next normal poll response start a history
        /// sync.
        /// </summary>
        public void Init()
        {
            hasSyncGroup = false;
            lastHaveNewMessageTime = 0;
        }

        /// <summary>
        /// Starts or continues the page loop: it takes the next task from the database and requests
        /// one page. Each page callback clears IsGettingMessage and calls back in from the thread
        /// pool, so the loop runs until GetTaskData returns null and EndGetMessage runs.
        /// </summary>
        public void DoGetMessages()
        {
            lock (messageLock)
            {
                // Without a token the loop and history mode are both switched off, so no later
                // callback waits on them.
                if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
                {
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("UNGgcb9ASaiHADK3dLbvLuKD42PS"));
                    IsGettingMessage = false;
                    MessageHandler.GetInstance().SetIsGettingHistory(false);
                    return;
                }

                // A page in flight normally blocks a second one, but after 60 seconds with no
                // response the request is treated as lost and a new one is sent. Example: last
                // response 30 s ago returns here; 75 s ago sends again. The starting value of 0
                // lets the first call through.
                if (IsGettingMessage) {
                    if (TimeUtil.GetCurrentMilliseconds() - lastGetMessageTime >= 60 * 1000)
                    {
                        // do get message again
                    } else {
                        return;
                    }
                }
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("Bcc0IP5r5Vir5xlK0urvSQ=="));
                IsGettingMessage = true;
                
                // A null result means no task needs fetching, which ends the loop.
                TaskData taskData = DBManager.GetInstance().GetTaskData(0);
                if (taskData != null)
                {
                    GetMessageApi(taskData);
                }
                else
                {
                    EndGetMessage();
                }
            }
        }

        //gettingHistory end
        private void EndGetMessage()
        {
            IsGettingMessage = false;
            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD59iJm3kKUE3HLDfxQ==") + needCheckGroupList.Count.ToString());
            if (MessageHandler.GetInstance().IsGettingHistory() && needCheckGroupList.Count == 0)
            {
                long endTime = TimeUtil.GetCurrentMilliseconds();
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsK9D8EByhTQ9K6yzwBop/cu6tU9rqhYoDxR/qmZ0=") + endTime.ToString() + Base64Util.BASE64DecodeForAction("GKa2RvzpoXrcdTd42c6n8Q==") + (endTime - startTime).ToString() + Base64Util.BASE64DecodeForAction("BOyX/YaUyL0qNuGK1IuSvMyDEdt4sJUx") + DBManager.GetInstance().GetTempMessagesCount().ToString());
                MessageHandler.GetInstance().StartHistoryMessageHandler();
            }
        }

        /// <summary>
        /// Read receipts and control messages may arrive more than once, so these types, as well as
        /// any message on a profile topic, are checked for an existing copy before storing.
        /// </summary>
        private bool IsNeedCheckSIDType(int msgType)
        {
            return msgType == Convert.ToInt32(MqttMessageType.ReceiveRead) || CommonUtil.IsControlType(msgType);
        }

        /// <summary>
        /// True when the id is older than this client's first sequence id. Example: first 1000 and
        /// id 900 gives true, and the page item is skipped.
        /// </summary>
        private bool CheckSIDBeforeFirst(long sequence_id)
        {
            return DataManager.GetInstance().GetFirstSequenceID() > sequence_id;
        }

        /// <summary>
        /// Same comparison on progress timestamps against the stored first progress timestamp.
        /// </summary>
        private bool CheckProgressTimestampBeforeFirst(long progressTimestamp)
        {
            return DataManager.GetInstance().GetFirstProgressTimestamp() > progressTimestamp;
        }

        /// <summary>
        /// Ends a processing pass: it flags the sync time for saving and, if history mode was on,
        /// switches it off, polls again at once because polls were suppressed during the sync, and
        /// queues the redo work. The finish event is dispatched in both cases.
        /// </summary>
        public void CheckFinish()
        {
            long endTime = TimeUtil.GetCurrentMilliseconds();
            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD59iJm3kKUE3HLDfxQ==") + endTime.ToString() + Base64Util.BASE64DecodeForAction("GKa2RvzpoXrcdTd42c6n8Q==") + (endTime - startTime).ToString());
            DataManager.GetInstance().SaveSyncTime = true;
            if (MessageHandler.GetInstance().IsGettingHistory())
            {
                MessageHandler.GetInstance().SetIsGettingHistory(false);
                HaveNewMessage();

                ThreadPool.QueueUserWorkItem((o) => RedoHandler.GetInstance().StartRedo(false));
            }
            MqttEvent.GetInstance().DispatchGetMessageFinish();
        }

        /// <summary>
        /// Fetches a bot's profile and merges it into the local contact. Each field is written only
        /// when it differs, and the contact is refreshed once at the end if anything changed. Error
        /// code 30 removes the bot locally and asks the server to delete the friendship.
        /// </summary>
        public void GetBotInfo(string botAccount)
        {
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                return;
            }
            AccountManager.GetInstance().GetBotInfo((data) =>
            {
                JsonObject response = data as JsonObject;
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUPA+w7Xg==") + response.ToRelaxedJson());
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    Contact botContact = DataManager.GetInstance().GetContact(botAccount, false);
                    // An unknown bot gets a placeholder contact named after its account, which the
                    // fields below then fill in.
                    if (botContact == null) {
                        botContact = DBManager.GetInstance().AddContact(botAccount, botAccount, 0, "");
                    }

                    bool needRefresh = false;
                    string displayName = CommonUtil.GetStringFromJson(response, Base64Util.BASE64DecodeForAction("iNGIjAsT4If0"), "");
                    if (displayName.Length > 0)
                    {
                        if (displayName != botContact.DisplayName)
                        {
                            needRefresh = true;
                            DBManager.GetInstance().UpdateDisplayName(botContact, displayName);
                            botContact.DisplayName = displayName;
                            MqttEvent.GetInstance().DipatchAliveChange(botAccount, displayName);
                        }
                    }
                    if (!(response[Base64Util.BASE64DecodeForAction("8sISOIUt")] == null) && response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString() != botContact.PhotoKey)
                    {
                        needRefresh = true;
                        DBManager.GetInstance().UpdatePhotoKey(botContact, response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                    }
                    if (!(response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")] == null) && !((long)response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")] == botContact.UserId))
                    {
                        needRefresh = true;
                        botContact.UserId = (long)response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")];
                        DBManager.GetInstance().UpdateUserId(botAccount, (long)response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")]);
                    }
                    // The same response value serves as the key version for both key lookups. Both
                    // key types must exist for it, or a new bot key is requested.
                    ContactKey contactKey = DataManager.GetInstance().GetContactKey(botContact.ID, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")], 1);
                    ContactKey contactKeyForSender = DataManager.GetInstance().GetContactKey(botContact.ID, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")], 2);
                    if (contactKey == null || contactKeyForSender == null)
                    {
                        GetBotKey(botContact, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")]);
                    }
                    else 
                    {
                        // With both keys present, only the stored hash id is brought in line with
                        // the server's value.
                        if (botContact.EncodeHashID != (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")])
                        {
                            botContact.EncodeHashID = (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")];
                            DBManager.GetInstance().UpdateContactEncodeHashID(botContact.ID, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")]);
                        }
                    }
                    if (needRefresh)
                    {
                        DataManager.GetInstance().RefreshContact(botContact.AccountName);
                    }
                } else if(errorCode == 30) {
                    DBManager.GetInstance().DeleteContactByAccountName(botAccount);

                    // The last argument is 0 or 1 depending on the account prefix, matching the
                    // prefix check used in GetUserProfile.
                    AccountManager.GetInstance().DeleteFriend(null, null, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), botAccount, botAccount.StartsWith(Base64Util.BASE64DecodeForAction("iNGIjA==")) ? 0 : 1);
                }
            }, (error) =>
            {
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), botAccount);
        }

        /// <summary>
        /// Same merge as GetBotInfo, but the contact is found by user id and the account name is
        /// rebuilt from the response. Only error code 1 is handled; any other code leaves local
        /// data unchanged.
        /// </summary>
        public void GetBotInfoById(long botAccountId)
        {
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                return;
            }
            AccountManager.GetInstance().GetBotInfoById((data) =>
            {
                JsonObject response = data as JsonObject;
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUPA5ptVXO8") + response.ToRelaxedJson());
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    // The account string is a fixed prefix plus a response field, and it is used
                    // for a new contact and for display-name events.
                    string botAccount = Base64Util.BASE64DecodeForAction("iNGIjA==") + response[Base64Util.BASE64DecodeForAction("sR9YedA=")].ToString();
                    Contact botContact = DBManager.GetInstance().GetContactByUserId(botAccountId, true);
                    if (botContact == null)
                    {
                        botContact = DBManager.GetInstance().AddContact(botAccount, botAccount, 0, "");
                    }

                    bool needRefresh = false;
                    string displayName = CommonUtil.GetStringFromJson(response, Base64Util.BASE64DecodeForAction("iNGIjAsT4If0"), "");
                    if (displayName.Length > 0)
                    {
                        if (displayName != botContact.DisplayName)
                        {
                            needRefresh = true;
                            DBManager.GetInstance().UpdateDisplayName(botContact, displayName);
                            botContact.DisplayName = displayName;
                            MqttEvent.GetInstance().DipatchAliveChange(botAccount, displayName);
                        }
                    }
                    if (!(response[Base64Util.BASE64DecodeForAction("8sISOIUt")] == null) && response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString() != botContact.PhotoKey)
                    {
                        needRefresh = true;
                        DBManager.GetInstance().UpdatePhotoKey(botContact, response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                    }
                    if (!(response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")] == null) && !((long)response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")] == botContact.UserId))
                    {
                        needRefresh = true;
                        botContact.UserId = (long)response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")];
                        DBManager.GetInstance().UpdateUserId(botAccount, (long)response[Base64Util.BASE64DecodeForAction("iNGIjAsR8n/+xUQ=")]);
                    }
                    ContactKey contactKey = DataManager.GetInstance().GetContactKey(botContact.ID, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")], 1);
                    ContactKey contactKeyForSender = DataManager.GetInstance().GetContactKey(botContact.ID, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")], 2);
                    if (contactKey == null || contactKeyForSender == null)
                    {
                        GetBotKey(botContact, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")]);
                    }
                    else
                    {
                        if (botContact.EncodeHashID != (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")])
                        {
                            DBManager.GetInstance().UpdateContactEncodeHashID(botContact.ID, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")]);
                        }
                    }
                    if (needRefresh)
                    {
                        DataManager.GetInstance().RefreshContact(botContact.AccountName);
                    }
                }
            }, (error) =>
            {
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), botAccountId);
        }

        /// <summary>
        /// Requests a bot's chat key. It needs a token and a stored public key, which is sent
        /// wrapped in fixed text. The returned key is decrypted with the private key, saved for
        /// both key types, and then used to retry undecrypted messages and to send queued ones.
        /// </summary>
        public void GetBotKey(Contact botContact, long keyVer)
        {
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                return;
            }
            string userPublicKey = DataManager.GetInstance().GetSetting(SettingKeys.PublicKey);
            // Without a public key the server cannot encrypt the chat key for this client, so no
            // request is made.
            if (userPublicKey == string.Empty) {
                return;
            }
            userPublicKey = Base64Util.BASE64DecodeForAction("pVDQ") + userPublicKey + Base64Util.BASE64DecodeForAction("pVDU");
            AccountManager.GetInstance().GetBotChatKey((data) =>
            {
                JsonObject response = data as JsonObject;
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUPA+sncU+iTA/9") + response.ToRelaxedJson());
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    string encodedBotChatKey = response[Base64Util.BASE64DecodeForAction("8sISPokt")].ToString();
                    string chatKey = DecodeBotChatKey(encodedBotChatKey);
                    // An empty result means decryption failed, and nothing is saved, so the next
                    // GetBotInfo call requests the key again.
                    if (chatKey.Length > 0) {
                        //SessionID問題 會導致對方和自己的Bot聊天室裡面有兩個session 解密的時候抓不到...
                        DBManager.GetInstance().SaveContactKey(botContact.ID, 1, keyVer, chatKey);
                        DBManager.GetInstance().SaveContactKey(botContact.ID, 2, keyVer, chatKey);
                        DBManager.GetInstance().UpdateContactEncodeHashID(botContact.ID, (long)response[Base64Util.BASE64DecodeForAction("8sISOIU=")]);
                        DataManager.GetInstance().RefreshContact(botContact.AccountName);

                        //解密解不開得訊息
                        CheckDecodeFailedBotMessages(chatKey, keyVer, botContact.AccountName);
                        //解密等待送出得key交換訊息
                        SendMessageManager.SendUncryptMessages(botContact);
                    }
                }
            }, (error) =>
            {
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), botContact.UserId, keyVer, userPublicKey);
        }

        /// <summary>
        /// Decrypts the chat room's stored messages that failed earlier, hands the filtered ones to
        /// handleDecodeBotMessage, and raises one message-arrived event for the room so the UI
        /// reloads once.
        /// </summary>
        private void CheckDecodeFailedBotMessages(string chatKey, long keyVer, string botAccount)
        {
            ChatRoom chatroom = DataManager.GetInstance().GetOrCreateChatRoom(botAccount);
            List<Message> decodedMessages = DBManager.GetInstance().DecodeDecodeFailBotMessage(chatKey, keyVer, chatroom.ID);
            for (int index = 0; index < decodedMessages.Count; index++)
            {
                if ((decodedMessages[index].MsgType != (int)MqttMessageType.Text || decodedMessages[index].MsgType != (int)MqttMessageType.TextV2) && decodedMessages[index].HashType != 1)
                {
                    handleDecodeBotMessage(decodedMessages[index], botAccount, chatroom);
                }
            }

            MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, chatroom, null), false);
        }

        /// <summary>
        /// Post-processing for one newly decrypted bot message. Only Picture messages continue: the
        /// local image file is created and its path stored. Other types return before any
        /// read-state update.
        /// </summary>
        private void handleDecodeBotMessage(Message message, string botAccount, ChatRoom chatRoom)
        {
            Message lastMessage = DataManager.GetInstance().GetLastMessage(chatRoom);
            string localPath = string.Empty;
            switch (message.MsgType)
            {
                case (int)MqttMessageType.Picture:
                    JsonObject messageData = JsonNode.Parse(message.Msg) as JsonObject;
                    localPath = MqttMessage.CreateLocalImageMessage(messageData);
                    DBManager.GetInstance().UpdateMessageAndHashType(message.ID, localPath, message.HashType);
                    break;

                default:
                    return;
            }

            //updateFrom Server Message Read
            if (message.Owner == DataManager.GetInstance().GetAccount())
            {
                DBManager.GetInstance().UpdateMessageStatusById(message.ID, (int)MessageStatus.MessageRead);
                DBManager.GetInstance().UpdateMessageRead(botAccount, message.ServerTime);
            }
            else
            { //多裝置同步讀取時間
                // The map key is built from the owner. A sync read time later than this message's
                // server time also covers this message.
                string syncSendMapKey = string.Format(Base64Util.BASE64DecodeForAction("sRljesajL6vmAg=="), message.Owner);
                if (DataManager.GetInstance().SyncReadMap().ContainsKey(syncSendMapKey))
                {
                    long syncMessageRead = DataManager.GetInstance().SyncReadMap()[syncSendMapKey];
                    if (syncMessageRead > message.ServerTime)
                    {
                        DBManager.GetInstance().UpdateSelfMessageRead(message.Owner, syncMessageRead);
                    }
                }
            }

            // Makes sure the media folder under the user folder exists before later writes.
            if (!Directory.Exists(DataManager.GetInstance().GetFolder() + Base64Util.BASE64DecodeForAction("E/istByw")))
            {
                Directory.CreateDirectory(DataManager.GetInstance().GetFolder() + Base64Util.BASE64DecodeForAction("E/istByw"));
            }
        }

        /// <summary>
        /// Returns an empty string when the key cannot be decrypted; the existing comment notes the
        /// value may not be encrypted. The RSA object is disposed by the using block.
        /// </summary>
        private string DecodeBotChatKey(string encodedBotChatKey)
        {
            String chatKey = "";
            try
            {
                using (RSA privateKey = SecureUtil.DecodeRSAPrivateKey(DataManager.GetInstance().GetPrivateKey()))
                {
                    chatKey = SecureUtil.DecodeAESKey(encodedBotChatKey, privateKey);
                }
            }
            catch (Exception) { } //非加密
            return chatKey;
        }

        /// <summary>
        /// Fetches chatroom data: an empty groupId requests every chatroom, otherwise one group.
        /// Processing runs on the thread pool and merges two lists, own groups and anonymous
        /// groups, into GroupInfo and the database. A full sync also deletes groups that are
        /// missing and unblocks polling through hasSyncGroup.
        /// </summary>
        public void GetChatroomData(string groupId)
        {
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                return;
            }
            AccountManager.GetInstance().GetChatrooms((data) =>
                {
                    JsonObject response = data as JsonObject;
                    int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                    if (errorCode == 1)
                    {
                        ThreadPool.QueueUserWorkItem((o) =>
                        {
                            List<long> needCheckGroupIdList = new List<long>();
                            JsonArray myGroupList = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sUO"));
                            JsonArray contactGroupList = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sIR8E++1A=="));
                            // A single-group fetch that returns no rooms means the user is no
                            // longer in that group, so its tasks and message-state rows are
                            // removed and paging stops asking for them.
                            if (groupId.Length > 0 && myGroupList.Count == 0 && contactGroupList.Count == 0)
                            {
                                String sourceTask = string.Format(Base64Util.BASE64DecodeForAction("5KZNtofxzGvI8DFkWoLXZ03bn6EJH+h2|GIe2cPQVT3rpn55KxLr8B0Ai6J9+aKi3ze|5sVihBzxB1QVGOFfxruQmvwwuGnG7p8Tcv6JO"), groupId);
                                string targetTask = string.Format(Base64Util.BASE64DecodeForAction("5KZNtofxzGvI8DFkWoLXZ03bn6EJH+h2|W/pvHH4oT8fcz8glEomt+iRB5/22Z8RKM+3pDzxiYG5o9QTxjALftww/88FZinYr00qIivLE"), groupId);
                                DBManager.GetInstance().DeleteTask(sourceTask);
                                DBManager.GetInstance().DeleteTask(targetTask);
                                DBManager.GetInstance().DeleteMessageStateData(sourceTask, targetTask);
                            }

                            Dictionary<long, long> myGroupInfo = new Dictionary<long, long>();
                            Dictionary<long, long> contactGroupInfo = new Dictionary<long, long>();
                            for (int index = 0; index < myGroupList.Count; index++)
                            {
                                JsonObject groupInfo = myGroupList[index] as JsonObject;
                                long roomId = long.Parse(groupInfo[Base64Util.BASE64DecodeForAction("8sISOIUs")].ToString());
                                String title = CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sIROIU="), "");
                                string photoKey = groupInfo[Base64Util.BASE64DecodeForAction("8sISPokt")].ToString();
                                long sendDueDate = long.Parse(groupInfo[Base64Util.BASE64DecodeForAction("8sISOIUw")].ToString());
                                long adminLevel = (long)groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")];
                                String bkImg = groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU+")] == null ? "" : groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU+")].ToString();
                                long groupNCSLevel = groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")] == null ? 0 : (long)groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")];
                                long memberModifyTime = groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")] == null ? -1 : (long)groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")];
                                int memberCount = groupInfo[Base64Util.BASE64DecodeForAction("")] == null ? 0 : (int)groupInfo[Base64Util.BASE64DecodeForAction("")];
                                int relation = groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")] == null ? 0 : (int)groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")];
                                string inviter = groupInfo[Base64Util.BASE64DecodeForAction("")] == null ? "" : CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction(""), "");
                                int isOfficial = CommonUtil.GetIntFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), 0);
                                GroupInfo localRoomInfo = DataManager.GetInstance().GetGroupInfo(roomId);
                                bool favorite = CommonUtil.GetBoolFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOA=="), false);
                                long speakingFrequency = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPoo1wdtIX+p9Vb7U"), 0);
                                long banExpiredTime = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPokR8n/+xUTK"), 0);
                                bool switchChat = CommonUtil.GetBoolFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPopM1g=="), true);
                                long disbandTime = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPotN7u+v"), 0);
                                long joinTime = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPoo="), -1);
                                bool needUploadKey = CommonUtil.GetBoolFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), false);
                                string ownChatKey = CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIUt"), "");
                                string encryptMode = CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), "");
                                long keyVer = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOA=="), 0);
                                int illegaAlert = CommonUtil.GetIntFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), 0);
                                long mainChatroomId = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), 0);
                                bool isPrivate = CommonUtil.GetBoolFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPopM1g=="), false);
                                // The parent chatroom's admin level is read only for single-group
                                // fetches. A full sync passes -1, which HandleChatroomData
                                // ignores.
                                long mainChatroomAdminLevel = groupId == string.Empty ? -1 : CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction(""), -1);

                                // A group past its disband time is left if it is known locally and
                                // skipped in both cases. It is also left out of
                                // needCheckGroupIdList, so a full sync deletes it.
                                if (disbandTime > 0 && TimeUtil.GetNowTime() >= disbandTime)
                                {
                                    //check is in group then quit
                                    if (localRoomInfo != null)
                                    {
                                        LogUtil.GetInstance().Debug(typeof(AnnounceHandler), Base64Util.BASE64DecodeForAction("qZxvfJnsH932+3y8W3vbFe0oElpB11w=") + roomId.ToString());
                                        MqttEvent.GetInstance().DispatchLeaveGroup(DataManager.GetInstance().GetGroupInfo(roomId), false);
                                    }
                                    continue;
                                }
                                bool needCheckGroup = false;
                                if (localRoomInfo == null)
                                {
                                    // CheckCreateGroup returns true when the group was created,
                                    // which is passed on as createNew. If the group still cannot
                                    // be found after creation, the room is skipped.
                                    needCheckGroup = CheckCreateGroup(roomId, relation, inviter, joinTime, false, (int)ConstantUtil.GroupType.GROUP, isOfficial, favorite);
                                    localRoomInfo = DataManager.GetInstance().GetGroupInfo(roomId);
                                    if (localRoomInfo == null)
                                    {
                                        continue;
                                    }
                                }
                                // Member modify time per room for UpdateLocalGroupMemberData, with
                                // -1 when the server sent none.
                                myGroupInfo.Add(roomId, memberModifyTime);
                                // refreshUI is true only when the list holds exactly one room, so
                                // single fetches update the UI per field while full lists reload
                                // the menu once below.
                                HandleChatroomData(localRoomInfo, title, photoKey, sendDueDate, adminLevel, bkImg, chatroomFunctionControl: groupNCSLevel, refreshUI: myGroupList.Count == 1, memberCount: memberCount, relation: relation, favorite: favorite, createNew: needCheckGroup, me: "", introduction: "", classification: 0, speakingFrequency: speakingFrequency, banExpiredTime: banExpiredTime, switchChat: switchChat, isOfficial: isOfficial, disbandTime: disbandTime, joinTime: joinTime, needUploadKey: needUploadKey, ownChatKey: ownChatKey, encryptMode: encryptMode, keyVer: keyVer, illegalAlert: illegaAlert, mainChatroomId: mainChatroomId, isPrivate: isPrivate, mainChatroomAdminLevel: mainChatroomAdminLevel);
                                // Only a full sync collects ids, because only then is the response
                                // the complete set of groups to keep.
                                if (groupId == string.Empty) {
                                    needCheckGroupIdList.Add(roomId);
                                }
                            }

                            for (int index = 0; index < contactGroupList.Count; index++)
                            {
                                JsonObject groupInfo = contactGroupList[index] as JsonObject;
                                long roomId = long.Parse(groupInfo[Base64Util.BASE64DecodeForAction("8sISOIUs")].ToString());
                                String title = CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sIROIU="), "");
                                string photoKey = groupInfo[Base64Util.BASE64DecodeForAction("8sISPokt")].ToString();
                                long sendDueDate = long.Parse(groupInfo[Base64Util.BASE64DecodeForAction("8sISOIUw")].ToString());
                                long adminLevel = (long)groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")];
                                string bkImg = groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU+")] == null ? "" : groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU+")].ToString();
                                long groupNCSLevel = groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")] == null ? 0 : (long)groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")];
                                long memberModifyTime = groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")] == null ? -1 : (long)groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")];
                                int memberCount = groupInfo[Base64Util.BASE64DecodeForAction("")] == null ? 0 : (int)groupInfo[Base64Util.BASE64DecodeForAction("")];
                                int relation = groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")] == null ? 0 : (int)groupInfo[Base64Util.BASE64DecodeForAction("8sISOA==")];
                                string introduction = groupInfo[Base64Util.BASE64DecodeForAction("")] == null ? "" : CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction(""), "");
                                int classification = groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")] == null ? 0 : (int)groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")];
                                String bio = groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")] == null ? "" : CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), "");
                                int isOfficial = CommonUtil.GetIntFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), 0);
                                GroupInfo localRoomInfo = DataManager.GetInstance().GetGroupInfo(roomId);
                                bool favorite = CommonUtil.GetBoolFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOA=="), false);
                                bool needCheckGroup = false;
                                long speakingFrequency = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPoo1wdtIX+p9Vb7U"), 0);
                                long banExpiredTime = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPokR8n/+xUTK"), 0);
                                bool switchChat = CommonUtil.GetBoolFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISPopM1g=="), true);

                                bool needUploadKey = CommonUtil.GetBoolFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), false);
                                string ownChatKey = CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIUt"), "");
                                string encryptMode = CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), "");
                                long keyVer = CommonUtil.GetLongFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOA=="), 0);
                                int illegaAlert = CommonUtil.GetIntFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU="), 0);

                                if (localRoomInfo == null)
                                {
                                    // Anonymous groups are created with no inviter and join time
                                    // -1, so HandleJoinTime never trims their messages.
                                    needCheckGroup = CheckCreateGroup(roomId, relation, "", -1, false, (int)ConstantUtil.GroupType.ANONYMOUS, isOfficial, favorite);
                                    localRoomInfo = DataManager.GetInstance().GetGroupInfo(roomId);
                                    if (localRoomInfo == null)
                                    {
                                        continue;
                                    }
                                }
                                contactGroupInfo.Add(roomId, memberModifyTime);
                                // Anonymous groups pass fixed values for official state, disband
                                // time, join time, parent chatroom and privacy, so those fields
                                // are reset for these rooms.
                                HandleChatroomData(localRoomInfo, title, photoKey, sendDueDate, adminLevel, bkImg, chatroomFunctionControl: groupNCSLevel, refreshUI: contactGroupList.Count == 1, memberCount: memberCount, relation: relation, favorite: favorite, createNew: needCheckGroup, me: bio, introduction: introduction, classification: classification, speakingFrequency: speakingFrequency, banExpiredTime: banExpiredTime, switchChat: switchChat, isOfficial: 0, disbandTime: 0, joinTime: -1, needUploadKey: needUploadKey, ownChatKey: ownChatKey, encryptMode: encryptMode, keyVer: keyVer, illegalAlert: illegaAlert, mainChatroomId: 0, isPrivate: false, mainChatroomAdminLevel: -1);
                                if (groupId == string.Empty) {
                                    needCheckGroupIdList.Add(roomId);
                                }
                            }
                            //delete local data when getChatroomV4 return empty
                            if (groupId == string.Empty)
                            {
                                // Passes the ids of every room handled above in either list.
                                // Disbanded rooms and rooms that failed to create are not among
                                // them.
                                DBManager.GetInstance().DeleteGroupsWithExceptList(needCheckGroupIdList);
                            }

                            // A full list with more than one own group reloads the main menu once,
                            // instead of the per-field events used for single fetches.
                            if (myGroupList.Count > 1)
                            {
                                WeakReferenceMessenger.Default.Send(new MainMenuAction()
                                {
                                    Type = MainMenuActionType.ReloadMenu
                                });
                            }
                            // Member lists are refreshed only for rooms the database reports as
                            // changed, and each group type uses its own endpoint.
                            UpdateLocalGroupMemberData(myGroupInfo, (int)ConstantUtil.GroupType.GROUP);
                            UpdateLocalGroupMemberData(contactGroupInfo, (int)ConstantUtil.GroupType.ANONYMOUS);

                            // Unblocks SendHaveNewMessage and GetMessageState for clients with no
                            // stored sequence id.
                            if (groupId.Equals(""))
                            {
                                hasSyncGroup = true;
                            }
                            // During history mode, this group's fetch has finished. When the last
                            // pending group is removed and no page is running, paging resumes so
                            // EndGetMessage can start the history handler.
                            if (MessageHandler.GetInstance().IsGettingHistory() && needCheckGroupList.Contains(groupId))
                            {
                                lock (needCheckGroupList)
                                {
                                    needCheckGroupList.Remove(groupId);
                                    if (!IsGettingMessage && needCheckGroupList.Count == 0)
                                    {
                                        DoGetMessages();
                                    }
                                }
                            }
                            // Written after the first successful response. HandleChatroomData
                            // flags new invites only after this setting exists, so invites found
                            // by the first sync are not marked new.
                            if (DataManager.GetInstance().GetSetting(SettingKeys.HasSyncGroup) != Base64Util.BASE64DecodeForAction("NA=="))
                            {
                                DataManager.GetInstance().SetSetting(SettingKeys.HasSyncGroup, Base64Util.BASE64DecodeForAction("NA=="));
                            }
                        });
                    }
                    else {
                        // A failed single-group response still releases the group from
                        // needCheckGroupList, so the history sync does not wait on it forever.
                        // DoGetMessages itself guards against a page already in flight.
                        if (MessageHandler.GetInstance().IsGettingHistory() && needCheckGroupList.Contains(groupId))
                        {
                            lock (needCheckGroupList)
                            {
                                needCheckGroupList.Remove(groupId);
                                if (needCheckGroupList.Count == 0)
                                {
                                    DoGetMessages();
                                }
                            }
                        }
                        if (errorCode == 3 || errorCode == 4) {
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD5pdInvvbg==") + response.ToRelaxedJson());
                        }
                    }
                },
                (error) =>
                {
                    // A failed full sync is retried after one second (Join on the current thread
                    // with a timeout blocks for that long) until hasSyncGroup becomes true. A
                    // failed single-group fetch only releases the group.
                    if (groupId.Equals(""))
                    {
                        if (!hasSyncGroup) {
                            ThreadPool.QueueUserWorkItem((o) => {
                                try
                                {
                                    Thread.CurrentThread.Join(1000);
                                    GetChatroomData(string.Empty);
                                }
                                catch (Exception) { }
                            });
                        }
                    } else {
                        if (MessageHandler.GetInstance().IsGettingHistory() && needCheckGroupList.Contains(groupId))
                        {
                            lock (needCheckGroupList)
                            {
                                needCheckGroupList.Remove(groupId);
                                if (needCheckGroupList.Count == 0)
                                {
                                    DoGetMessages();
                                }

                            }
                        }
                    }

                },
                DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId);

        }

        /// <summary>
        /// Applies one room's server values to the cached GroupInfo and the database. The helpers
        /// each write only when the value differs, then dispatch their own events. Relation-change
        /// and contact-refresh events are raised once at the end.
        /// </summary>
        public void HandleChatroomData(GroupInfo groupInfo, string title, string photoKey, long messageSurvivalLimit, long adminLevel, string backgroundImg, long chatroomFunctionControl, bool refreshUI, int memberCount, int relation, bool favorite, bool createNew, string me, string introduction, int classification, long speakingFrequency, long banExpiredTime, bool switchChat, int isOfficial, long disbandTime, long joinTime, bool needUploadKey, string ownChatKey, string encryptMode, long keyVer, int illegalAlert, long mainChatroomId, bool isPrivate, long mainChatroomAdminLevel)
        {
            HandleGroupSurvivalLimit(groupInfo, messageSurvivalLimit);
            HandleGroupTitle(groupInfo, title, refreshUI);
            HandleGroupPhotoKey(groupInfo, photoKey, refreshUI);
            HandleGroupAdminLevel(groupInfo, adminLevel);
            HandleChatroomFunctionControll(groupInfo, chatroomFunctionControl);
            HandleGroupBackgroundImg(groupInfo, backgroundImg);
            HandleGroupFavorite(groupInfo, favorite, refreshUI);
            HandleSpeakingFrequency(groupInfo, speakingFrequency);
            HandleBanExpiredTime(groupInfo, banExpiredTime);
            HandleSwitchChat(groupInfo, switchChat);
            HandleIsOfficialGroup(groupInfo, isOfficial);
            HandleDisbandTime(groupInfo, disbandTime);
            HandleJoinTime(groupInfo, joinTime);
            HandleGroupKey(groupInfo, needUploadKey, ownChatKey, encryptMode, keyVer);
            
            bool groupRelationChange = false;
            // Own groups pass an empty me, so an existing anonymous name is kept for them.
            if (me != "" && groupInfo.Me != me)
            {
                DBManager.GetInstance().UpdateAnonymousName(groupInfo.ID, me);
                groupInfo.Me = me;
                MqttEvent.GetInstance().DispatchGroupChange(MqttEvent.MqttEventFrom.GetMessageManager, MqttEvent.MqttActionType.ChangeMe, groupInfo.ID);
            }
            // Introduction and classification are overwritten with whatever is passed; own groups
            // pass an empty string and 0.
            if (groupInfo.Introduction != introduction)
            {
                DBManager.GetInstance().UpdateAnonymousIntroduction(groupInfo.ID, introduction);
                groupInfo.Introduction = introduction;
            }
            if (groupInfo.Classification != classification)
            {
                DBManager.GetInstance().UpdateAnonymousClassification(groupInfo.ID, classification);
                groupInfo.Classification = classification;
            }
            if (groupInfo != null && (groupInfo.MemberCount != memberCount || groupInfo.Relation != relation))
            {
                bool needRefreshContact = false;
                // Collects the fragments returned by the two Update calls so that both changes are
                // applied in one UpdateGroupData call.
                string updateString = "";
                if (groupInfo.MemberCount != memberCount)
                {
                    updateString += DBManager.GetInstance().UpdateGroupMemberCount(groupInfo.ID, memberCount);
                    groupInfo.MemberCount = memberCount;
                    needRefreshContact = true;
                }
                if (groupInfo.Relation != relation)
                {
                    updateString += DBManager.GetInstance().UpdateGroupRelation(groupInfo.ID, relation);
                    groupInfo.Relation = relation;
                    // An Invite relation is marked as a new invite, with a confirm time of now,
                    // only once the first chatroom sync has completed.
                    if (relation == (int)ConstantUtil.GroupRelation.Invite && DataManager.GetInstance().GetSetting(SettingKeys.HasSyncGroup) == Base64Util.BASE64DecodeForAction("NA=="))
                    {
                        groupInfo.NewInvite = true;
                        groupInfo.ConfirmDate = TimeUtil.GetCurrentMilliseconds();
                    }
                    groupRelationChange = true;
                }
                if (updateString != "")
                {
                    DBManager.GetInstance().UpdateGroupData(updateString);
                    groupInfo.MemberCount = memberCount;
                    groupInfo.Relation = relation;

                    if (refreshUI)
                    {
                        WeakReferenceMessenger.Default.Send(new MainMenuAction()
                        {
                            Type = MainMenuActionType.ReloadChatroom
                        });
                    }
                    if (needRefreshContact)
                    {
                        MqttEvent.GetInstance().DispatchTitleChange(groupInfo.ID, groupInfo.GroupName);
                    }
                }
            }

            // Turning the alert off (0) also removes the setting stored under the group id and the
            // cached alert.
            if (groupInfo != null && groupInfo.IllegalAlert != illegalAlert)
            {
                DBManager.GetInstance().UpdateGroupIllegalAlert(groupInfo.ID, illegalAlert);
                if (illegalAlert == 0)
                {
                    DBManager.GetInstance().DeleteSetting(groupInfo.ID.ToString());
                    DataManager.GetInstance().RemoveIllegalAlert(groupInfo.ID.ToString());
                }
                groupInfo.IllegalAlert = illegalAlert;
            }
            
            // A newly created group in a single fetch asks for a full contact refresh so it
            // appears in lists.
            if (refreshUI && createNew)
            {
                MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.None, MqttEvent.MqttContactChangeType.Refresh, null, null);
            }

            if (groupRelationChange) {
                MqttEvent.GetInstance().DispatchGroupRelationChange(groupInfo.ID);
            }

            // A changed parent chatroom updates the cached parent name and raises a new-subgroup
            // event so the UI can place the room under its parent.
            if (groupInfo.MainChatroomId != mainChatroomId)
            {
                DBManager.GetInstance().UpdateGroupMainChatroomId(groupInfo.ID, mainChatroomId);
                groupInfo.MainChatroomId = mainChatroomId;
                groupInfo.MainGroupName = DataManager.GetInstance().GetGroupName(mainChatroomId);
                MqttEvent.GetInstance().DispatchCreateNewItem(MqttEvent.MqttEventFrom.Server, MqttEvent.MqttActionType.NewSubGroup, groupInfo);
            }
            if (groupInfo.IsPrivate != isPrivate)
            {
                DBManager.GetInstance().UpdateGroupIsPrivate(groupInfo.ID, (isPrivate) ? 1 : 0);
                groupInfo.IsPrivate = isPrivate;
            }

            // Only single-group fetches send a non-negative level, which updates the parent
            // group's admin level when that parent is known locally.
            if (mainChatroomId > 0 && mainChatroomAdminLevel >= 0)
            {
                GroupInfo mainGroupInfo = DataManager.GetInstance().GetGroupInfo(mainChatroomId);
                if (mainGroupInfo != null && mainGroupInfo.AdminLevel != mainChatroomAdminLevel)
                {
                    DBManager.GetInstance().UpdateGroupAdminLevel(mainGroupInfo.ID, mainChatroomAdminLevel);
                    mainGroupInfo.AdminLevel = mainChatroomAdminLevel;
                }
            }
        }

        /// <summary>
        /// Keeps the group's key state in line with the server. It updates hash id and encrypt
        /// mode, decrypts and saves a key the server holds for this client, and uploads a key when
        /// the server asks for one.
        /// </summary>
        private void HandleGroupKey(GroupInfo groupInfo, bool needUploadKey, string ownChatKey, string encryptMode, long keyVer)
        {
            if (groupInfo != null && groupInfo.HashID != keyVer)
            {
                DBManager.GetInstance().UpdateGroupHashId(groupInfo.ID, keyVer);
                groupInfo.HashID = keyVer;
            }

            if (groupInfo != null && groupInfo.EncryptMode != encryptMode)
            {
                DBManager.GetInstance().UpdateGroupEncryptMode(groupInfo.ID, encryptMode);
                groupInfo.EncryptMode = encryptMode;
            }

            // Decryption runs only when no local key exists for this version. An empty result asks
            // the server to clear the group key; otherwise the key is saved and failed messages
            // are retried.
            if (groupInfo != null && keyVer > 0 && ownChatKey.Length > 0) 
            {
                GroupKey groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, keyVer);
                if (groupKey == null)
                {
                    using (RSA privateKey = SecureUtil.DecodeRSAPrivateKey(DataManager.GetInstance().GetPrivateKey()))
                    {
                        string key = SecureUtil.DecodeAESKey(ownChatKey, privateKey);
                        if (key.Length == 0) {
                            DoClearGroupKey(groupInfo.ID);
                        } else {
                            DoSaveGroupKey(groupInfo.ID, keyVer, key);
                        }
                    }
                }
            }

            // With version 0 a new key is created through the lock flow. Otherwise the local key
            // for that version is re-uploaded, and nothing happens if it is missing.
            if (groupInfo != null && needUploadKey) {
                if (keyVer == 0) {
                    DoLockUpdateKey(groupInfo.ID);
                } else {
                    GroupKey groupKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, keyVer);
                    if (groupKey != null)
                    {
                        DoGetServerPublishKey(groupInfo.ID, groupKey.Key, keyVer);
                    }
                }
            }
        }

        /// <summary>
        /// Asks the server to lock the group key for an update. On success a new AES key is
        /// generated and uploaded with the returned public key and request id. Errors are ignored,
        /// so the next chatroom sync that still sets needUploadKey tries again.
        /// </summary>
        private void DoLockUpdateKey(long groupId) {
            AccountManager.GetInstance().LockUpdateGroupKey((data) => 
            {
                JsonObject response = data as JsonObject;
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    string publicKey = response[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString();
                    string requestId = response[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString();
                    string key = SecureUtil.CreateAesKey();
                    // The version is the current time in milliseconds, so a key created later gets
                    // a larger version number.
                    long keyVer = TimeUtil.GetCurrentMilliseconds();
                    EncryptAndUploadGroupKey(groupId, key, keyVer, publicKey, requestId);
                } 
            }, (error) =>
            {
                
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, false);
        }

        /// <summary>
        /// Fetches the server's public key and request id to re-upload an existing key under its
        /// existing version.
        /// </summary>
        private void DoGetServerPublishKey(long groupId, string key, long keyVer) {
            AccountManager.GetInstance().GetServerPublicKey((data) => 
            {
                JsonObject response = data as JsonObject;
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    string publicKey = response[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString();
                    string requestId = response[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString();
                    EncryptAndUploadGroupKey(groupId, key, keyVer, publicKey, requestId);
                } 
            }, (error) =>
            {
                
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// Encrypts the group key with the server's RSA public key. Any exception leaves encryptKey
        /// empty, which is logged and stops the upload. The upload has no callbacks, so its result
        /// is not checked here.
        /// </summary>
        private void EncryptAndUploadGroupKey(long groupId, string key, long keyVer, string publicKey, string requestId) {
            string encryptKey = string.Empty;
            try {
                RSACryptoServiceProvider publicRSA = SecureUtil.DecodeRSAPublicKey(publicKey);
                encryptKey = SecureUtil.EncodeAESKey(key, publicRSA);
            } catch(Exception) {}

            if (encryptKey.Length == 0) {
                LogUtil.GetInstance().Debug(typeof(AccountManager), Base64Util.BASE64DecodeForAction("xQWCBu2usBYWtsyGf1l247cqut8="));
                return;
            }

            AccountManager.GetInstance().UploadGroupKey(null, null, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, encryptKey, keyVer, requestId, false); 
        }

        /// <summary>
        /// Caches the key, then decrypts the group's messages that failed earlier. Those that are
        /// not Text, TextV2 or File, or that have HashType 1, go to RedoHandler. Example: a picture
        /// is passed on, while a text message with HashType 0 is not.
        /// </summary>
        private void DoSaveGroupKey(long groupId, long keyVer, string key) {
            DataManager.GetInstance().SetGroupKey(groupId, keyVer, key);
            List<GroupMessage> decodedMessages = DBManager.GetInstance().DecodeDecodeFailGroupMessage(keyVer, key, groupId);
            for (int index = 0; index < decodedMessages.Count; index++)
            {
                if (!(decodedMessages[index].MsgType == (int)MqttMessageType.Text || decodedMessages[index].MsgType == (int)MqttMessageType.TextV2 || decodedMessages[index].MsgType == (int)MqttMessageType.File) || decodedMessages[index].HashType == 1)
                {
                    RedoHandler.GetInstance().handleDecodeGroupMessage(decodedMessages[index], groupId);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget request with no callbacks.
        /// </summary>
        private void DoClearGroupKey(long groupId) {
            AccountManager.GetInstance().ClearGroupKey(null, null, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, false);
        }

        /// <summary>
        /// Maps room id to member modify time, and the database returns the rooms needing a member
        /// refresh. Own groups use one batch request; anonymous groups use one request per room.
        /// Results are handled on the thread pool.
        /// </summary>
        public void UpdateLocalGroupMemberData(Dictionary<long,long> groupList, int groupType) {
            Dictionary<long, long> UpdateList = DBManager.GetInstance().CheckGroupMemberUpdate(groupList);
            if (groupType == (int)ConstantUtil.GroupType.GROUP) {
                if (UpdateList.Count > 0) {
                    JsonArray roomIdList = new JsonArray();
                    foreach (KeyValuePair<long, long> info in UpdateList)
                    {
                        roomIdList.Add(info.Key);
                    }
                    AccountManager.GetInstance().GetChatroomsMember((data) =>
                    {
                        JsonObject response = data as JsonObject;
                        int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                        if (errorCode == 1)
                        {
                            ThreadPool.QueueUserWorkItem((o) =>
                            {
                                JsonArray infoList = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sISOIU="));
                                long updateTime = 0;

                                for (int index = 0; index < infoList.Count; index++)
                                {
                                    JsonObject groupInfo = infoList[index] as JsonObject;
                                    long roomId = long.Parse(groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString());
                                    JsonArray memberlist = CommonUtil.GetJArrayFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU6"));
                                    string bots = groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU3")] == null ? "" : groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU3")].ToString();
                                    // A room missing from UpdateList gets updateTime 0, because
                                    // TryGetValue writes the default into the out value.
                                    UpdateList.TryGetValue(roomId, out updateTime);
                                    HandleGroupMemberList(roomId, memberlist, bots, updateTime);
                                }

                            });
                        }
                    }, (error) =>
                    {

                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), roomIdList);
                }
            } else {
                // One request per anonymous room. Each callback uses only the entry matching its
                // own room, then resets that room's contact map and dispatches a member-change
                // event.
                foreach (KeyValuePair<long, long> info in UpdateList)
                {
                    AccountManager.GetInstance().GetAnonymousChatroomsMember((data) =>
                    {
                        JsonObject response = data as JsonObject;
                        int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                        if (errorCode == 1)
                        {
                            ThreadPool.QueueUserWorkItem((o) =>
                            {
                                long updateTime = 0;
                                JsonArray infoList = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sISOIU="));

                                for (int index = 0; index < infoList.Count; index++)
                                {
                                    JsonObject groupInfo = infoList[index] as JsonObject;
                                    long roomId = long.Parse(groupInfo[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString());
                                    // Entries for other rooms are skipped; the return below ends
                                    // the loop after the matching room.
                                    if (roomId != info.Key) continue;
                                    JsonArray memberlist = CommonUtil.GetJArrayFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU6"));
                                    string bots = CommonUtil.GetStringFromJson(groupInfo, Base64Util.BASE64DecodeForAction("8sISOIU3"), "");
                                    updateTime = info.Value;

                                    HandleGroupMemberList(roomId, memberlist, bots, updateTime);
                                    DataManager.GetInstance().ResetAnonymousContactMap(roomId);
                                    MqttEvent.GetInstance().DispatchAnonymousMemberChange(roomId);
                                    return;
                                }
                            });
                        }
                    }, (error) =>
                    {

                    }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), info.Key);
                }
            }
        }

        /// <summary>
        /// A changed control value is stored and announced so open chat views can re-apply their
        /// limits.
        /// </summary>
        private void HandleChatroomFunctionControll(GroupInfo groupInfo, long chatroomFunctionControl)
        {
            if (groupInfo != null && groupInfo.ChatroomFunctionControl != chatroomFunctionControl)
            {
                groupInfo.ChatroomFunctionControl = chatroomFunctionControl;
                DBManager.GetInstance().UpdateGroupFunctionControl(groupInfo.ID, chatroomFunctionControl);
                MqttEvent.GetInstance().DispatchChatroomFunctionControl(groupInfo.ID);
            }
        }
        /// <summary>
        /// Compared through ProfileHandler.IsSamePhotoKey rather than plain string equality, and a
        /// new download is queued for the group only on a difference.
        /// </summary>
        private void HandleGroupBackgroundImg(GroupInfo groupInfo, string backgroundImg)
        {
            if (groupInfo != null && !ProfileHandler.IsSamePhotoKey(backgroundImg, groupInfo.BackgroundKey))
            {
                groupInfo.BackgroundKey = backgroundImg;
                DBManager.GetInstance().UpdateGroupBackgroundKey(groupInfo.ID, backgroundImg);
                HeadPortraitUtil.GetInstance().AddDownloadTask(groupInfo.ID.ToString(), backgroundImg, true, true);
            }
        }
        private void HandleGroupAdminLevel(GroupInfo groupInfo, long adminLevel)
        {
            if (groupInfo != null && groupInfo.AdminLevel != adminLevel)
            {
                groupInfo.AdminLevel = adminLevel;
                DBManager.GetInstance().UpdateGroupAdminLevel(groupInfo.ID, adminLevel);
            }
        }
        /// <summary>
        /// The old thumbnail is deleted before the new download is queued, and the expected
        /// thumbnail path is stored in the cache at once from the folder, group id and photo key.
        /// </summary>
        private void HandleGroupPhotoKey(GroupInfo groupInfo, string photoKey, bool refreshUI)
        {
            if (groupInfo != null && !ProfileHandler.IsSamePhotoKey(photoKey, groupInfo.PhotoKey))
            {
                groupInfo.PhotoKey = photoKey;
                DBManager.GetInstance().UpdateGroupPhotoKey(groupInfo.ID, photoKey);
                HeadPortraitUtil.GetInstance().DeleteThumb(groupInfo.ID.ToString());
                HeadPortraitUtil.GetInstance().AddDownloadTask(groupInfo.ID.ToString(), photoKey, true, false);
                string thumbPath = DataManager.GetInstance().GetFolder() + Base64Util.BASE64DecodeForAction("G/gybekS/adz2nDAqg==") + groupInfo.ID.ToString() + Base64Util.BASE64DecodeForAction("E/Qybw==") + photoKey + Base64Util.BASE64DecodeForAction("IzUFlQ==");
                groupInfo.ThumbPath = thumbPath;
            }
        }

        /// <summary>
        /// Ensures a contact row exists for an account other than the user's own. A new placeholder
        /// named after the account is followed by a profile fetch.
        /// </summary>
        private void checkContact(string account)
        {
            if (account == DataManager.GetInstance().GetAccount()) {
                return;
            }

            Contact contact = DataManager.GetInstance().GetContact(account, false);
            if (contact == null)
            {
                contact = DBManager.GetInstance().AddContact(account, account, 0, "");
                GetUserProfile(account);
            }
        }

        /// <summary>
        /// Stores the member list as its JSON text, plus bot ids and modify time, in the database
        /// and in the group-detail cache, then clears the group's contact cache and raises a
        /// member-list event. If a step throws, the error is logged and the steps already done stay
        /// applied.
        /// </summary>
        public void HandleGroupMemberList(long roomId, JsonArray memberList, string bots, long updateTime)
        {
            try
            {
                String memberString = memberList.ToString();
                DBManager.GetInstance().UpdateGroupMember(roomId, memberString);
                DataManager.GetInstance().SetGroupDetail(roomId, Base64Util.BASE64DecodeForAction("8sISOIU="), memberString);

                DBManager.GetInstance().UpdateGroupBotIds(roomId, bots);
                DataManager.GetInstance().SetGroupDetail(roomId, Base64Util.BASE64DecodeForAction("8sISOIU3"), bots);

                DBManager.GetInstance().UpdateGroupMemberModifyTime(roomId, updateTime);
                DataManager.GetInstance().SetGroupDetail(roomId, Base64Util.BASE64DecodeForAction("8sISOIU="), updateTime);

                DataManager.GetInstance().ClearGroupContactCache(roomId);
                MqttEvent.GetInstance().DispatchMemberListChange(roomId);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("GKa2RvzpoTviGplobwg=") + e.Message);
            }

        }
        /// <summary>
        /// The title event is raised only for single fetches; full syncs rely on the menu reload.
        /// </summary>
        private void HandleGroupTitle(GroupInfo groupInfo, string title, bool refreshUI)
        {
            if (groupInfo != null && groupInfo.GroupName != title)
            {
                DBManager.GetInstance().UpdateGroupTitle(groupInfo.ID, title);
                groupInfo.GroupName = title;
                if (refreshUI)
                {
                    MqttEvent.GetInstance().DispatchTitleChange(groupInfo.ID, groupInfo.GroupName);
                }
            }
        }
        /// <summary>
        /// Like the title, the favorite event is raised only when refreshUI is set.
        /// </summary>
        private void HandleGroupFavorite(GroupInfo groupInfo, bool favorite, bool refreshUI)
        {
            if (groupInfo != null && groupInfo.Favorite != favorite)
            {
                DBManager.GetInstance().UpdateGroupFavorite(groupInfo.ID, favorite);
                groupInfo.Favorite = favorite;
                if (refreshUI)
                {
                    MqttEvent.GetInstance().DispatchContactChange(MqttEvent.MqttEventFrom.Server, MqttEvent.MqttContactChangeType.Favorite, groupInfo, favorite);
                }
            }
        }

        /// <summary>
        /// Skips the call while a page is marked in flight. DoGetMessages still applies its own
        /// lock and stall check.
        /// </summary>
        public void StartGetMessage()
        {
            if (!IsGettingMessage)
            {
                DoGetMessages();
            }
        }

        /// <summary>
        /// Creates a local group with default values and the MsgKey encrypt mode, then starts
        /// paging for it. Any exception yields false, including one from StartGetMessage after
        /// CreateNewGroup has returned.
        /// </summary>
        public bool CheckCreateGroup(long grouopId, int relation, string inviter, long joinTime, bool selfCreate, int groupType, int isOfficial, bool favorite)
        {
            bool result = false;
            try
            {
                DBManager.GetInstance().CreateNewGroup(grouopId, relation, inviter, joinTime, "", "", (int)GroupEncryptMode.MsgKey, selfCreate, groupType, "", isOfficial, favorite, 0L, 0L, "", "", 0L, true, 0L, 0L, false, false);
                StartGetMessage();
                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// The ban end time is stored and announced through the same function-control event as
        /// other chat limits.
        /// </summary>
        private void HandleBanExpiredTime(GroupInfo groupInfo, long banExpiredTime)
        {
            if (groupInfo != null && groupInfo.BanExpiredTime != banExpiredTime)
            {
                groupInfo.BanExpiredTime = banExpiredTime;
                DBManager.GetInstance().UpdateGroupBanExpireTime(groupInfo.ID, banExpiredTime);
                MqttEvent.GetInstance().DispatchChatroomFunctionControl(groupInfo.ID);
            }
        }

        /// <summary>
        /// Same pattern as HandleBanExpiredTime for the chat switch.
        /// </summary>
        private void HandleSwitchChat(GroupInfo groupInfo, bool switchChat)
        {
            if (groupInfo != null && groupInfo.SwitchChat != switchChat)
            {
                groupInfo.SwitchChat = switchChat;
                DBManager.GetInstance().UpdateGroupSwitchChat(groupInfo.ID, switchChat);
                MqttEvent.GetInstance().DispatchChatroomFunctionControl(groupInfo.ID);
            }
        }

        /// <summary>
        /// Only a positive join time counts. A changed value deletes the group's messages from
        /// before it, and IsBeforeJoinedGroup then drops older page items for the group.
        /// </summary>
        private void HandleJoinTime(GroupInfo groupInfo, long joinTime)
        {
            if (groupInfo != null && joinTime > 0 && groupInfo.ReceiveInviteTime != joinTime)
            {
                groupInfo.ReceiveInviteTime = joinTime;
                DBManager.GetInstance().UpdateGroupReceiveInviteTime(groupInfo.ID, joinTime);
                DBManager.GetInstance().DeleteGroupMessagesBeforePeriod(groupInfo.ID, joinTime);
            }
        }

        /// <summary>
        /// A changed disband time is announced so the UI can show it. GetChatroomData's own disband
        /// check handles leaving.
        /// </summary>
        private void HandleDisbandTime(GroupInfo groupInfo, long disbandTime)
        {
            if (groupInfo != null && groupInfo.DisbandTimestamp != disbandTime)
            {
                groupInfo.DisbandTimestamp = disbandTime;
                DBManager.GetInstance().UpdateGroupDisbandTime(groupInfo.ID, disbandTime);
                MqttEvent.GetInstance().DispatchGroupChange(MqttEvent.MqttEventFrom.GetMessageManager, MqttEvent.MqttActionType.DisbandTime, groupInfo.ID);
            }
        }

        /// <summary>
        /// A changed official flag raises the get-message-finish event rather than a group-change
        /// event.
        /// </summary>
        private void HandleIsOfficialGroup(GroupInfo groupInfo, int isOfficial)
        {
            if (groupInfo != null && groupInfo.IsOfficial != isOfficial)
            {
                groupInfo.IsOfficial = isOfficial;
                DBManager.GetInstance().UpdateGroupIsOfficial(groupInfo.ID, isOfficial);
                MqttEvent.GetInstance().DispatchGetMessageFinish();
            }
        }

        private void HandleSpeakingFrequency(GroupInfo groupInfo, long speakingFrequency)
        {
            // Values at or above 37,843,200,000,000 are stored as 0. Example: 40,000,000,000,000
            // becomes 0, while 5,000 is kept.
            speakingFrequency = (speakingFrequency >= 37843200000000) ? 0 : speakingFrequency;
            if (groupInfo != null && groupInfo.SpeakingFrequency != speakingFrequency)
            {
                groupInfo.SpeakingFrequency = speakingFrequency;
                DBManager.GetInstance().UpdateGroupSpeakingFrequency(groupInfo.ID, speakingFrequency);
                MqttEvent.GetInstance().DispatchChatroomFunctionControl(groupInfo.ID);
            }
        }

        private void HandleGroupSurvivalLimit(GroupInfo groupInfo, long messageSurvivalLimit)
        {
            // Values outside 1,800,000 to 2,592,000,000 inclusive become 0. Example: 1,000,000
            // becomes 0 and 3,600,000 is kept. A change updates the messages' due dates, the
            // group's send due date and the due-date queue, then raises an event.
            messageSurvivalLimit = (messageSurvivalLimit >= 1800000 && messageSurvivalLimit <= 2592000000) ? messageSurvivalLimit : 0;
            if (groupInfo != null && groupInfo.SendDueDate != messageSurvivalLimit)
            {
                groupInfo.SendDueDate = messageSurvivalLimit;
                DBManager.GetInstance().UpdateGroupMessageDuedateWithgroupId(groupInfo.ID, messageSurvivalLimit);
                DataManager.GetInstance().SetDuedateQueue();
                DBManager.GetInstance().UpdateGroupSendDueDate(groupInfo.ID, messageSurvivalLimit);
                MqttEvent.GetInstance().DispatchSendDuedateChange(true, groupInfo.ID, "");
            }
        }

        /// <summary>
        /// Invalid names are ignored, names with the bot prefix go to GetBotInfo, and the rest are
        /// fetched as a batch of one.
        /// </summary>
        public void GetUserProfile(string account)
        {
            if (CommonUtil.IsInvalidGetProfileName(account)) {
                return;
            }
            if (account.StartsWith(Base64Util.BASE64DecodeForAction("iNGIjA=="))) {
                GetBotInfo(account);
                return;
            }

            List<string> userNames = new List<string>();
            userNames.Add(account);
            GetUserProfiles(userNames);
        }

        /// <summary>
        /// Requests profiles in batches of at most 1000 names. The caller's list is changed in
        /// place: it is cut to its first 1000 names, and a copy holding the rest is processed
        /// recursively first. Example: 2500 names give requests of 1000, 1000 and 500.
        /// </summary>
        public void GetUserProfiles(List<string> userNames)
        {
            if (DataManager.GetInstance().GetSetting(SettingKeys.Token) == string.Empty)
            {
                return;
            }

            if (userNames.Count > 1000)
            {
                List<string> remainingUserNames = new List<string>(userNames);

                userNames.RemoveRange(1000, userNames.Count - 1000);
                remainingUserNames.RemoveRange(0, 1000);

                GetUserProfiles(remainingUserNames);
            }

            // Walks backwards so RemoveAt does not shift names that have not been checked yet.
            // Invalid names and bot names are removed.
            for (int index = userNames.Count - 1; index >= 0; index--)
            {
                if (CommonUtil.IsInvalidGetProfileName(userNames[index]) || userNames[index].StartsWith(Base64Util.BASE64DecodeForAction("iNGIjA=="))) {
                    userNames.RemoveAt(index);
                }
            }
            if (userNames.Count == 0) {
                return;
            }

            AccountManager.GetInstance().GetProfileByUserName((data) =>
            {
                JsonObject response = data as JsonObject;
                // On error codes 2, 3 and 4 the session ends; other failures are ignored.
                int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                if (errorCode == 1)
                {
                    JsonArray datas = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sISOQ=="));
                    ProfileHandler.GetInstance().HandleMessage(datas);
                } else if (errorCode == 2 || errorCode == 3 || errorCode == 4)
                {
                    MqttEvent.GetInstance().DispatchLogout();
                }
            }, (error) =>
            {

            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), userNames);
        }

        public void CheckGetProfile(String accountName)
        {
            if (DataManager.GetInstance().NeedGetProfile(accountName))
            {
                GetUserProfile(accountName);
            }
        }

        /// <summary>
        /// Fetches remote settings whose payload field is Base64 text holding JSON and passes the
        /// parsed object to ServerConstant. Any exception, and any request error, is ignored.
        /// </summary>
        private void GetRemoteSetting()
        {
            AccountManager.GetInstance().GetRemoteSetting((data) =>
            {
                try
                {
                    JsonObject response = data as JsonObject;
                    int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString());
                    if (errorCode == 1)
                    {
                        string jsonString = response[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString();
                        jsonString = SecureUtil.DecodeBase64(jsonString);
                        JsonObject json = JsonNode.Parse(jsonString) as JsonObject;
                        ServerConstant.HandleRemoteSetting(json);
                    }
                }
                catch (Exception) { }
            }, (e) =>
            {
            });
        }

        private void CheckGetContactData() //檢查聯絡人
        {
            // Fetches contacts when more than six hours have passed since the last handled fetch.
            // GetContactTime is updated only on success, so until a response is handled each
            // 15-second tick sends another request.
            long CurrentMilliseconds = TimeUtil.GetCurrentMilliseconds();
            if (CurrentMilliseconds - GetContactTime > 6 * TimeUtil.ONE_HOUR)
            {//抓取時間太短，可能因為伺服器傳完t_data:{}資料還沒存好，所以會導致資料不同步問題，所以增長時間
                AccountManager.GetInstance().GetContact((data) =>
                {
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        try
                        {
                            JsonObject response = data as JsonObject;
                            int errorCode = CommonUtil.GetIntFromJson(response, Base64Util.BASE64DecodeForAction("8sISOIUt"), 0);
                            // Codes 3 and 4 end the session; any other non-success code is dropped
                            // until the next due check.
                            if (errorCode == 3 || errorCode == 4)
                            {
                                MqttEvent.GetInstance().DispatchLogout();
                                return;
                            }
                            if (errorCode != 1)
                            {
                                return;
                            }
                            
                            if (ProfileHandler.HandleContactData(response)) {
                                GetContactTime = TimeUtil.GetCurrentMilliseconds();

                                DataManager.GetInstance().SetSetting(SettingKeys.HasGetContact, Base64Util.BASE64DecodeForAction("NA=="));
                                WeakReferenceMessenger.Default.Send(new MainMenuAction()
                                {
                                    Type = MainMenuActionType.ReloadContact
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sISOVF+QHevc/7fmq/k3tUEXkfzuR7v") + e.Message);
                        }
                    });
                }, (error) =>
                {
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sISOVF+QHevc/7fmq/k3tUEXkfzuR7v") + error.Message);
                }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), 0);
            }
        }

        /// <summary>
        /// Page request for a message-state topic. Items up to the state's target progress are
        /// kept, filtered and saved as temporary messages, and the topic's progress is moved
        /// forward. Like GetMessageApi, it ends by re-entering DoGetMessages from the thread pool.
        /// </summary>
        private void GetMessageApiV4(MessageStateData messageStateData)
        {
            AccountManager.GetInstance().GetMessageV4((data) =>
            {
                lastGetMessageTime = TimeUtil.GetCurrentMilliseconds();
                try
                {
                    JsonObject response = data as JsonObject;
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsB+9iEGa3KU9E3C2pw6r4n3WA3F6CjYsSzGxqgVjDuuapAginzgdSkGADvRJpEmWJ") + response.ToRelaxedJson());
                    int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                    if (errorCode == 1)
                    {
                        JsonArray messageData = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sISOIU4"));
                        
                        long taskServerTime = 0;
                        string lastSourceId = "";
                        string senderCheckTopic = string.Format(Base64Util.BASE64DecodeForAction("5KZNtofxzGvI8DFkWoLXZ03bn6EJH+h2|0uYEtRjQf9vTZ2Q="), DataManager.GetInstance().GetAccount());
                        List<GetMessageData> tempMessageList = new List<GetMessageData>();
                        bool isProfileTopic = messageStateData.GetTopic().EndsWith(Base64Util.BASE64DecodeForAction("iNGIjAsS"));
                        for (int index = 0; index < messageData.Count; index++)
                        {
                            try
                            {
                                JsonObject item = messageData[index] as JsonObject;
                                lastSourceId = item[Base64Util.BASE64DecodeForAction("iNGIjAsR8n4=")].ToString();// sourceTopic
                                long sequenceId = CommonUtil.GetLongFromJson(item, Base64Util.BASE64DecodeForAction("iNGIjAsR"), 0); //sequenceID
                                long progressTimestamp = CommonUtil.GetLongFromJson(item, Base64Util.BASE64DecodeForAction("sBlWeOIV7ryP"), 0);
                                // Items past the target end the page, and progress is set to the
                                // target. Example: target 5000 with items at 4800, 4900 and 5100
                                // breaks at 5100 with taskServerTime 5000.
                                if (progressTimestamp > messageStateData.GetTargetSequenceID())
                                {
                                    taskServerTime = messageStateData.GetTargetSequenceID();
                                    break;
                                }
                                taskServerTime = Math.Max(taskServerTime, progressTimestamp);

                                long serverTime = CommonUtil.GetLongFromJson(item, Base64Util.BASE64DecodeForAction("sBlWeOE="), 0);
                                // Messages sent before the user joined the group are dropped, but
                                // their progress still counts.
                                if (IsBeforeJoinedGroup(lastSourceId, serverTime))
                                {
                                    continue;
                                }
                                JsonObject innerMessage = CommonUtil.GetJsonObjectFromJson(item, Base64Util.BASE64DecodeForAction("sRliUw=="));
                                // Possible duplicates, meaning profile-topic messages and the
                                // types from IsNeedCheckSIDType, are skipped when the same topic
                                // and progress were already handled.
                                if ((isProfileTopic || IsNeedCheckSIDType(CommonUtil.GetIntFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRljf/9s"), 0))) && DBManager.GetInstance().CheckIsProcessed(lastSourceId, progressTimestamp)) {
                                    continue;
                                }
                                // The item's ids and times are copied into the inner message so
                                // the stored JSON carries them. If a key already exists, Add
                                // throws and the per-item catch logs and skips the item.
                                innerMessage.Add(Base64Util.BASE64DecodeForAction("sBljZw=="), sequenceId);
                                innerMessage.Add(Base64Util.BASE64DecodeForAction("sBlWeOIV7ryP"), progressTimestamp);
                                innerMessage.Add(Base64Util.BASE64DecodeForAction("sBlWeOE="), serverTime);
                                if (CommonUtil.GetIntFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRljf/9s"), 0) == (int)MqttMessageType.Forward)
                                { //是轉傳訊息
                                    string forwardTopic = CommonUtil.GetStringFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRliWQ=="), "");
                                    if (forwardTopic.Length > 0)
                                    {
                                        lastSourceId = forwardTopic;
                                    }
                                }

                                string targetTopic = lastSourceId;
                                // Messages on the user's own sender-check topic are skipped when
                                // they carry no sender or come from the user, and otherwise go to
                                // a topic built from the sender.
                                if (lastSourceId.Equals(senderCheckTopic))
                                {
                                    string sender = CommonUtil.GetStringFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRliWQ=="), "");
                                    if (sender.Equals("")) { //沒有sender tag 應該不會走到這邊
                                        continue;
                                    } else if (sender.Equals(DataManager.GetInstance().GetAccount())) {
                                        continue;
                                    }
                                    targetTopic = string.Format(Base64Util.BASE64DecodeForAction("5KZNtofxzGvI8DFkWoLXZ03bn6EJH+h2|W/pvHH4oT8fcz8glEomt+g=="), sender);
                                }

                                tempMessageList.Add(new GetMessageData(lastSourceId, innerMessage.ToRelaxedJson(), targetTopic, serverTime));
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD59iFWGhO91Nwx5DCusOi810ghsdsrU=") + e.Message + Base64Util.BASE64DecodeForAction("") + messageData[index].ToRelaxedJson());
                            }
                        }
                        if (tempMessageList.Count > 0) {
                            // A failed batch save keeps the task's progress unchanged and restarts
                            // the loop, so the same page is requested again.
                            if (!DBManager.GetInstance().SaveTempMessageDatas(tempMessageList)) {
                                ThreadPool.QueueUserWorkItem((o) =>
                                {
                                    IsGettingMessage = false;
                                    DoGetMessages();
                                });
                                return;
                            }
                        }
                        // An empty page marks the topic's priority as Having instead of moving
                        // progress forward.
                        if (messageData.Count == 0)
                        {
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsDYlPN6ewsLxNlPSw51YIdw==") + messageStateData.GetTargetSequenceID().ToString());
                            DBManager.GetInstance().SetMessageStatePriority(messageStateData.GetTopic(), (int)MessageStatePriority.Having);
                        }
                        else if (taskServerTime > 0)
                        {
                            DBManager.GetInstance().UpdateMessageState(messageStateData.GetTopic(), taskServerTime);
                        }
                        // Outside history mode messages are processed at once. During history mode
                        // EndGetMessage starts the history handler when paging finishes.
                        if (!MessageHandler.GetInstance().IsGettingHistory())
                        {
                            MessageHandler.GetInstance().StartMessageHandler();
                        }
                    }
                    else if (errorCode == 702)
                    {
                        // Code 702 removes the message-state row for this topic so the loop stops
                        // asking for it.
                        DBManager.GetInstance().DeleteMessageStateData(messageStateData.GetTopic(), "");
                    }
                    else if (errorCode == 2 || errorCode == 3 || errorCode == 4)
                    {
                        IsGettingMessage = false;
                        MqttEvent.GetInstance().DispatchLogout();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD5pdFnzyO9VLwulN9NOAYIj44F12") + ex.Message);

                }
                // The loop continues on the thread pool so the callback thread returns.
                // IsGettingMessage is cleared first, because lastGetMessageTime was just set and
                // DoGetMessages would otherwise return.
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    IsGettingMessage = false;
                    DoGetMessages();
                });
            }, (error) =>
            {
                // A request error waits one second, by joining the current thread with a timeout,
                // and then retries the same task.
                lastGetMessageTime = TimeUtil.GetCurrentMilliseconds();
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD5pdFmXdO9VfwulN9NOAYIj44F12") + error.Message);
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        Thread.CurrentThread.Join(1000);
                        IsGettingMessage = false;
                        DoGetMessages();
                    }
                    catch (Exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUP") + error.Message);
                        IsGettingMessage = false;
                    }
                });
            }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), messageStateData.GetSequenceID(), messageStateData.GetTopic());
        }

        /// <summary>
        /// Page request for a task, used by DoGetMessages. It asks for up to 1000 items from the
        /// task's start id, stores the filtered items as temporary messages, and moves the task's
        /// sequence id and progress time forward.
        /// </summary>
        private void GetMessageApi(TaskData taskData)
        {
            long taskServerTime = 0;
            AccountManager.GetInstance().GetMessage((data) =>
            {
                lastGetMessageTime = TimeUtil.GetCurrentMilliseconds();
                try
                {
                    JsonObject response = data as JsonObject;
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUPA64dXD59") + response.ToRelaxedJson());
                    int errorCode = int.Parse(response[Base64Util.BASE64DecodeForAction("8sISOIUt")].ToString());
                    if (errorCode == 1)
                    {
                        JsonArray messageData = CommonUtil.GetJArrayFromJson(response, Base64Util.BASE64DecodeForAction("8sISOIU6"));
                        String topic = "";
                        long sid = 0;
                        long sequenceId = 0;
                        long serverTime = 0;
                        long minSequenceId = 0;

                        long miniProgressTimestamp = 0;
                        long maxProgressTimestamp = 0;

                        string senderCheckTopic = string.Format(Base64Util.BASE64DecodeForAction("5KZNtofxzGvI8DFkWoLXZ03bn6EJH+h2|0uYEtRjQf9vTZ2Q="), DataManager.GetInstance().GetAccount());
                        bool isProfileTopic = taskData.GetTopic().EndsWith(Base64Util.BASE64DecodeForAction("iNGIjAsS"));
                        List<GetMessageData> tempMessageList = new List<GetMessageData>();
                        for (int index = 0; index < messageData.Count; index++)
                        {
                            try
                            {
                                JsonObject item = messageData[index] as JsonObject;
                                topic = item[Base64Util.BASE64DecodeForAction("iNGIjAsR8n4=")].ToString();

                                sid = Convert.ToInt64(item[Base64Util.BASE64DecodeForAction("")].ToString());
                                sequenceId = Convert.ToInt64(item[Base64Util.BASE64DecodeForAction("iNGIjAsR")].ToString());
                                long progressTimestamp = CommonUtil.GetLongFromJson(item, Base64Util.BASE64DecodeForAction("sBlWeOIV7ryP"), 0);
                                maxProgressTimestamp = Math.Max(maxProgressTimestamp, progressTimestamp);
                                // The first item past the task's target ends the page, and the
                                // task's target becomes the recorded position. Example: target 800
                                // with items 1 to 1000 breaks at 801 and records 800.
                                if (sequenceId > taskData.GetSequenceID())
                                {
                                    minSequenceId = taskData.GetSequenceID();
                                    break;
                                }
                                // Despite its name, minSequenceId keeps the highest id reached,
                                // which becomes the task's new position.
                                if (sequenceId > minSequenceId)
                                {
                                    minSequenceId = sequenceId;
                                }
                                // Items older than this client's first sequence id are skipped but
                                // still move the position forward.
                                if (CheckSIDBeforeFirst(sequenceId))
                                {
                                    continue;
                                }

                                serverTime = Convert.ToInt64(item[Base64Util.BASE64DecodeForAction("sBlWeOE=")].ToString());
                                // The server time of the last item that reached this point becomes
                                // the stored progress time.
                                miniProgressTimestamp = serverTime;
                                if (IsBeforeJoinedGroup(topic, serverTime))
                                {
                                    continue;
                                }

                                JsonObject innerMessage = CommonUtil.GetJsonObjectFromJson(item, Base64Util.BASE64DecodeForAction("sRliUw=="));
                                // Duplicate check for profile topics and the types from
                                // IsNeedCheckSIDType, by whether the sequence id already exists
                                // locally.
                                if ((isProfileTopic || IsNeedCheckSIDType(CommonUtil.GetIntFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRljf/9s"), 0))) && DBManager.GetInstance().CheckSIDExists(sequenceId)) {
                                    continue;
                                }
                                innerMessage.Add(Base64Util.BASE64DecodeForAction("sBljZw=="), sid);
                                innerMessage.Add(Base64Util.BASE64DecodeForAction("sBlWeOIV7ryP"), progressTimestamp);
                                innerMessage.Add(Base64Util.BASE64DecodeForAction("sBlWeOE="), serverTime);
                                if (CommonUtil.GetIntFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRljf/9s"), 0) == (int)MqttMessageType.Forward) { //是轉傳訊息
                                    string forwardTopic = CommonUtil.GetStringFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRliWQ=="), "");
                                    if (forwardTopic.Length > 0) {
                                        topic = forwardTopic;
                                    }
                                }
                                string targetTopic = topic;
                                if (topic.Equals(senderCheckTopic)) {
                                    string sender = CommonUtil.GetStringFromJson(innerMessage, Base64Util.BASE64DecodeForAction("sRliWQ=="), "");
                                    if (sender.Equals("")) { //沒有sender tag 應該不會走到這邊
                                        continue;
                                    } else if (sender.Equals(DataManager.GetInstance().GetAccount())) {
                                        continue;
                                    }
                                    targetTopic = string.Format(Base64Util.BASE64DecodeForAction("5KZNtofxzGvI8DFkWoLXZ03bn6EJH+h2|W/pvHH4oT8fcz8glEomt+g=="), sender);
                                }

                                tempMessageList.Add(new GetMessageData(topic, innerMessage.ToRelaxedJson(), targetTopic, miniProgressTimestamp));
                                
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD59iFWGhO91Nwx5DCusOi810ghsdsrU=") + e.Message + Base64Util.BASE64DecodeForAction("") + messageData[index].ToRelaxedJson());
                            }
                        }
                        if (tempMessageList.Count > 0) {
                            if (!DBManager.GetInstance().SaveTempMessageDatas(tempMessageList)) {
                                ThreadPool.QueueUserWorkItem((o) =>
                                {
                                    IsGettingMessage = false;
                                    DoGetMessages();
                                });
                                return;
                            }
                        }
                        // A page shorter than the 1000-item limit means the task has caught up, so
                        // its position jumps to the target. Example: 300 items ending at id 4300
                        // with target 5000 record 5000.
                        if (messageData.Count < 1000)
                        {
                            LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsDYlPN6ewsLxNlPSw51YIdw==") + taskData.GetSequenceID().ToString());
                            minSequenceId = taskData.GetSequenceID();
                            miniProgressTimestamp = taskServerTime;
                        }
                        // The newest progress timestamp on the page also initializes the message
                        // state for this topic.
                        if (maxProgressTimestamp > 0)
                        {
                            DBManager.GetInstance().InitMessageState(taskData.GetTopic(), maxProgressTimestamp);
                        }
                        DBManager.GetInstance().SetLastSequenceID(taskData.GetTopic(), minSequenceId, miniProgressTimestamp);
                        DBManager.GetInstance().UpdateTaskDone(taskData.GetTopic(), minSequenceId);
                        if (!MessageHandler.GetInstance().IsGettingHistory())
                        {
                            MessageHandler.GetInstance().StartMessageHandler();
                        }
                    }
                    else if (errorCode == 0)
                    {
                        String error = response[Base64Util.BASE64DecodeForAction("8sISOIU=")].ToString();
                        // One specific server error marks the task done at the client's global
                        // last sequence id, so the loop moves on to the next task.
                        if (error == Base64Util.BASE64DecodeForAction("lvtNBPNIJmeVtIh3RzSLLbIgW4nHDSRY"))
                        {
                            DBManager.GetInstance().UpdateTaskDone(taskData.GetTopic(), DataManager.GetInstance().GetLastSequenceID());
                        }
                    }
                    else if (errorCode == 2 || errorCode == 3 || errorCode == 4)
                    {
                        // Logout codes stop the loop without re-entering DoGetMessages.
                        IsGettingMessage = false;
                        MqttEvent.GetInstance().DispatchLogout();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD5pdFnzyO9VLwulN9NOAYIj44F12") + ex.Message);
                }
                // Same continuation as in GetMessageApiV4: clear the flag, then fetch the next
                // page or the next task.
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    IsGettingMessage = false;
                    DoGetMessages();
                });
            }, (error) =>
            {
                lastGetMessageTime = TimeUtil.GetCurrentMilliseconds();
                LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("8sIsD5pdFnzyO9VLwulN9NOAYIj44F12") + error.Message);
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        Thread.CurrentThread.Join(1000);
                        IsGettingMessage = false;
                        DoGetMessages();
                    }
                    catch (Exception)
                    {
                        LogUtil.GetInstance().Debug(typeof(GetMessageManager), Base64Util.BASE64DecodeForAction("sMeZPKnXu4ssM5pOy8HH3cuhXL6y7mx4xi8o6w41w+LFoc/wxyrhco4BfJUP") + error.Message);
                        IsGettingMessage = false;
                    }
                });
            }, taskData.GetTopic(), taskData.GetStartSID(), 1000, taskServerTime, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        /// <summary>
        /// True when the message's server time is before the time the user joined the group, as set
        /// by HandleJoinTime. A non-numeric group id or an unknown group throws inside the try and
        /// leaves false, so the message is kept. Example: join time 1000 and server time 900 give
        /// true.
        /// </summary>
        private bool IsBeforeJoinedGroup(String topic, long server_time)
        {
            bool isBefore = false;
            try
            {
                if (topic.StartsWith(Base64Util.BASE64DecodeForAction("iNGIjA==")))
                {
                    string[] ids = topic.Split('/');
                    long groupId = long.Parse(ids[1]);
                    var groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
                    isBefore = groupInfo.ReceiveInviteTime > server_time;
                }
            }
            catch (Exception) { }
            return isBefore;
        }
    }
}
