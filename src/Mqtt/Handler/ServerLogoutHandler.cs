/*
 * Reacts to a server logout message received over MQTT. The JSON body's uid is compared with the
 * stored token setting, and only on a match does the numeric code choose which event is dispatched
 * through the shared MqttEvent instance. Logouts for other uids are ignored.
 */
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Mqtt.Event;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;


namespace LorraRex.Mqtt.Handler
{
    class ServerLogoutHandler : MqttHandler
    {
        /// <summary>
        /// One shared handler, created lazily on the first GetInstance call; both overloads return
        /// this same object.
        /// </summary>
        private static ServerLogoutHandler? instance;

        private ServerLogoutHandler()
        {
        }

        public static ServerLogoutHandler GetInstance()
        {
            if(instance == null)
            {
                instance = new ServerLogoutHandler();
            }
            return instance;
        }

        public override void HandleMessage(String topic, String message)
        {
            // The body is read as a JSON object holding "uid" and "code", and code is cast to int
            // below.
            JsonObject? body = JsonNode.Parse(message) as JsonObject;

            if (body["uid"].ToString() == DataManager.GetInstance().GetSetting(SettingKeys.Token))
            {
                //내 token 과 일치하는 경우에만 로그아웃. 4는 세션 타임아웃, 5는 세션로그인 오류
                if((int)body["code"] == 4)
                {
                    MqttEvent.GetInstance().DispatchTimeout();
                }
                else if((int)body["code"] == 5) {
                    MqttEvent.GetInstance().DispatchPermissionDeny();
                }
                else
                {
                    // Any code other than 4 or 5 is treated as a plain logout.
                    MqttEvent.GetInstance().DispatchLogout();
                }
            }
        }

        public static ServerLogoutHandler GetInstance(int value)
        {
            if (instance == null)
            {
                instance = new ServerLogoutHandler();
            }
            return instance;
        }
    }
}
