/*
 * Keeps one broker connection for the signed-in user. Connect sets a started flag and runs
 * DoConnect on the thread pool. DoConnect reads the account and token, builds the client once,
 * connects and subscribes to every topic in one request. Incoming payloads go as strings to
 * MqttMainHandler. When an established link drops, or a connect attempt fails, Reconnect waits
 * five seconds and calls DoConnect again, which repeats until it succeeds. Disconnect clears the
 * flag and detaches the client, and every pending retry then stops at its check under lockObj.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using MQTTnet;
using MQTTnet.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LorraRex.Mqtt
{
    /// <summary>
    /// The broker client of the signed-in user. Connect() (after login) connects to the broker named by the
    /// setting BrokerDomain ("host" or "host:port"), subscribes to the user's topics and those of the user's groups
    /// (MqttTopics; a group joined later through SubscribeGroup) and hands each message to MqttMainHandler; it
    /// reconnects until Disconnect() (logout).
    /// </summary>
    internal class MqttManager
    {
        /// <summary>
        /// Used when BrokerDomain carries no ":port" suffix.
        /// </summary>
        private const int DEFAULT_PORT = 1883;
        /// <summary>
        /// Milliseconds to wait before each reconnect attempt.
        /// </summary>
        private const int RECONNECT_DELAY = 5000;

        private static MqttManager instance;

        /// <summary>
        /// Guards started and mqttClient, which Connect, Disconnect, DoConnect and the reconnect
        /// tasks all read and write.
        /// </summary>
        private readonly object lockObj = new object();
        private readonly MqttClientFactory factory = new MqttClientFactory();
        private IMqttClient mqttClient;
        /// <summary>
        /// True from Connect until Disconnect, or until DoConnect finds no credentials; Reconnect
        /// and DoConnect give up once it is false.
        /// </summary>
        private bool started = false;

        /// <summary>
        /// The account and the UUID setting joined by "-", set again on each connect attempt.
        /// </summary>
        public string MqttClientId { get; private set; } = string.Empty;

        private MqttManager()
        {
        }

        public static MqttManager GetInstance()
        {
            if (instance == null)
            {
                instance = new MqttManager();
            }
            return instance;
        }

        public bool IsConnected()
        {
            return mqttClient != null && mqttClient.IsConnected;
        }

        public void Connect()
        {
            lock (lockObj)
            {
                // A second Connect while started is a no-op, so only one connect and retry loop
                // runs.
                if (started)
                {
                    return;
                }
                started = true;
            }
            Task.Run(DoConnect);
        }

        public void Disconnect()
        {
            IMqttClient client;
            lock (lockObj)
            {
                started = false;
                // Detaching the client under the lock makes a pending Reconnect see a different
                // client and stop.
                client = mqttClient;
                mqttClient = null;
            }
            if (client == null)
            {
                return;
            }
            // Disconnecting and disposing run off the caller's thread; Dispose is in finally, so
            // it runs even when DisconnectAsync throws.
            Task.Run(async () =>
            {
                try
                {
                    if (client.IsConnected)
                    {
                        await client.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build());
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(MqttManager), "mqtt disconnect error: " + e.Message);
                }
                finally
                {
                    client.Dispose();
                }
            });
        }

        private async Task DoConnect()
        {
            string account = DataManager.GetInstance().GetAccount();
            string token = DataManager.GetInstance().GetSetting(SettingKeys.Token);
            // Without credentials the flag is reset, so a later Connect can start again; no retry
            // is scheduled.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(token))
            {
                lock (lockObj)
                {
                    started = false;
                }
                return;
            }

            IMqttClient client;
            lock (lockObj)
            {
                // Disconnect may have run between Connect and this point.
                if (!started)
                {
                    return;
                }
                // The client and its two handlers are created once and reused by every reconnect,
                // so handlers aren't attached twice.
                if (mqttClient == null)
                {
                    mqttClient = factory.CreateMqttClient();
                    mqttClient.ApplicationMessageReceivedAsync += OnMessageReceived;
                    mqttClient.DisconnectedAsync += OnDisconnected;
                }
                client = mqttClient;
            }

            MqttClientId = account + "-" + DataManager.GetInstance().GetSetting(SettingKeys.UUID);
            string host = Properties.Settings.Default.BrokerDomain;
            int port = DEFAULT_PORT;
            // Splits at the last colon only when something precedes it and the rest parses. For
            // example, "host:8883" gives host "host" and port 8883; "host" or "host:abc" keeps the
            // whole string and port 1883.
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int settingPort))
            {
                port = settingPort;
                host = host.Substring(0, colon);
            }

            // With a clean session the broker keeps no subscriptions, so each connect subscribes
            // again below.
            MqttClientOptions options = new MqttClientOptionsBuilder()
                .WithTcpServer(host, port)
                .WithClientId(MqttClientId)
                .WithCredentials(account, token)
                .WithCleanSession(true)
                .Build();

            try
            {
                await client.ConnectAsync(options, CancellationToken.None);

                // The group ids come from the local database at each connect.
                await Subscribe(client, GetTopics(account, DBManager.GetInstance().GetGroupList().Select(group => group.ID)));
                LogUtil.GetInstance().Debug(typeof(MqttManager), "mqtt connected: " + host + ":" + port + " clientId=" + MqttClientId);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(MqttManager), "mqtt connect error: " + e.Message);
                // Only a failed connect is retried; if subscribing fails after the link is up, the
                // client stays connected and nothing is scheduled.
                if (!client.IsConnected)
                {
                    Reconnect(client);
                }
            }
        }

        /// <summary>
        /// Subscribes to the topics of a group the user joined or created after connecting (the next connect
        /// takes it from the database).
        /// </summary>
        public void SubscribeGroup(long groupId)
        {
            IMqttClient client = mqttClient;
            // Does nothing when not connected; a later connect subscribes to the group from the
            // database.
            if (client == null || !client.IsConnected)
            {
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    await Subscribe(client, GetGroupTopics(groupId));
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(MqttManager), "mqtt subscribe group error: " + e.Message);
                }
            });
        }

        private async Task Subscribe(IMqttClient client, List<string> topics)
        {
            MqttClientSubscribeOptionsBuilder subscribeOptions = factory.CreateSubscribeOptionsBuilder();
            foreach (string topic in topics)
            {
                // Every topic goes into a single subscribe request at QoS 1 (at least once), so a
                // message may arrive more than once.
                subscribeOptions.WithTopicFilter(f => f.WithTopic(topic).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce));
            }
            await client.SubscribeAsync(subscribeOptions.Build(), CancellationToken.None);
        }

        // the topics that MqttMainHandler hands to a handler: the user's and those of each of the user's groups
        internal static List<string> GetTopics(string account, IEnumerable<long> groupIds)
        {
            // Topics with a placeholder are formatted with the account; TOPIC_ANNOUNCE and
            // TOPIC_SYS_REMOTE_CONTROL are shared by all users and used as they are.
            List<string> topics = new List<string>
            {
                string.Format(MqttTopics.TOPIC_SERVER_LOGOUT, account),
                string.Format(MqttTopics.TOPIC_USER_PROFILE, account),
                MqttTopics.TOPIC_ANNOUNCE,
                string.Format(MqttTopics.TOPIC_PERSON_ANNOUNCE, account),
                string.Format(MqttTopics.TOPIC_MESSAGEBOX, account),
                string.Format(MqttTopics.TOPIC_REMOTE_CONTROL, account),
                MqttTopics.TOPIC_SYS_REMOTE_CONTROL,
                string.Format(MqttTopics.TOPIC_USER_NOTIFY, account),
                string.Format(MqttTopics.TOPIC_CALL_INVITE, account),
            };
            foreach (long groupId in groupIds)
            {
                // Each group adds three topics, so n groups give 9 + 3n topics.
                topics.AddRange(GetGroupTopics(groupId));
            }
            return topics;
        }

        // a group's title, member list and announcements
        private static List<string> GetGroupTopics(long groupId)
        {
            return new List<string>
            {
                string.Format(MqttTopics.TOPIC_GROUP_TITLE, groupId),
                string.Format(MqttTopics.TOPIC_GROUP_MEMBERLIST, groupId),
                string.Format(MqttTopics.TOPIC_GROUP_ANNOUNCE, groupId),
            };
        }

        private Task OnMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            try
            {
                MqttMainHandler.GetInstance().HandleMessage(e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString());
            }
            catch (Exception ex)
            {
                // The exception is logged here so it doesn't reach the client's event handler.
                LogUtil.GetInstance().Debug(typeof(MqttManager), "mqtt handle message error: " + ex.Message);
            }
            return Task.CompletedTask;
        }

        private Task OnDisconnected(MqttClientDisconnectedEventArgs e)
        {
            // Failed connect attempts are retried by DoConnect's catch, so only the loss of a live
            // link schedules a retry here. After Disconnect, mqttClient is null and Reconnect
            // stops.
            if (e.ClientWasConnected)
            {
                LogUtil.GetInstance().Debug(typeof(MqttManager), "mqtt disconnected: " + e.Reason);
                Reconnect(mqttClient);
            }
            return Task.CompletedTask;
        }

        private void Reconnect(IMqttClient client)
        {
            Task.Run(async () =>
            {
                await Task.Delay(RECONNECT_DELAY);
                lock (lockObj)
                {
                    // Stops if logged out, if this client was detached or replaced, or if it is
                    // already connected again.
                    if (!started || client == null || client != mqttClient || client.IsConnected)
                    {
                        return;
                    }
                }
                // DoConnect schedules another Reconnect when it fails, so retries repeat every
                // five seconds until one connects or the user logs out.
                await DoConnect();
            });
        }
    }
}
