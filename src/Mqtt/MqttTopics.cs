/*
 * Defines MQTT topic templates, where {0} is filled with an id such as a user or chatroom key, and
 * maps incoming topic strings back to a TopicType. HandleTopic looks only at the shape of the
 * string. It tests one prefix, then a chain of suffix checks, some of which split further by the
 * leading segment, and returns UnKnown when nothing matches.
 */
using System;

namespace LorraRex.Mqtt
{
    internal class MqttTopics
    {
        /// <summary>
        /// Templates containing {0} are meant for string.Format; for example, formatting
        /// TOPIC_ALIVE with 42 gives "user/42/Alive", which HandleTopic maps to UserAlive.
        /// </summary>
        public const string TOPIC_SERVER_LOGOUT = "user/{0}/DesktopLogout";
        public const string TOPIC_ALIVE         = "user/{0}/Alive";
        public const string TOPIC_DESKTOP_ALIVE = "user/{0}/DesktopAlive";
        public const string TOPIC_USER_PROFILE  = "user/{0}/UserProfile";

        public const string TOPIC_ANNOUNCE = "sys/Announce";
        public const string TOPIC_MESSAGEBOX = "user/{0}/MessageBox";
        public const string TOPIC_BOT_MESSAGEBOX = "bot/{0}/MessageBox";
        public const string TOPIC_SECURE_MESSAGEBOX = "user/{0}/SecureMessageBox";

        public const string TOPIC_PERSON_ANNOUNCE = "user/{0}/Announce";

        public const string TOPIC_GROUP_TITLE       = "chatroom/{0}/Title";
        public const string TOPIC_GROUP_MEMBERLIST  = "chatroom/{0}/Memberlist";
        public const string TOPIC_GROUP_MESSAGEBOX  = "chatroom/{0}/MessageBox";
        public const string TOPIC_GROUP_ANNOUNCE    = "chatroom/{0}/Announce";
        public const string TOPIC_DATA_TRANSFER = "user/{0}/DataTransfer";

        public const string TOPIC_REMOTE_CONTROL = "user/{0}/RemoteControl";
        public const string TOPIC_SYS_REMOTE_CONTROL = "sys/RemoteControl";

        public const string TOPIC_DESKTOP_SEARCH = "user/{0}/searchDesktop";

        /// <summary>
        /// Unlike the other templates this one has no slashes, so HandleTopic recognises it by its
        /// "userNotify_" prefix rather than by a suffix.
        /// </summary>
        public const string TOPIC_USER_NOTIFY       = "userNotify_{0}";

        public const string TOPIC_CALL_INVITE = "user/{0}/CallInvite";    // 통화 초대

        public const string TOPIC_SECRET_BASE = "user/{0}/SecretBase";    

        public const string TOPIC_ANONYMOUS = "anonymous/{0}/MessageBox";    // 익명

        public const string TOPIC_ANNOUNCEMENT = "user/{0}/Announcement";    // 공지


        /// <summary>
        /// Values returned by HandleTopic; UnKnown is the result for any topic that no branch
        /// matches.
        /// </summary>
        public enum TopicType
        {
            ServerLogout,
            UserAlive,
            UserProfile,
            Announce,
            MessageBox,
            SecureMessageBox,
            PersonalAnnounce,
            GroupTitle,
            GroupMemberList,
            GroupMessagebox,
            GroupAnnounce,
            DataTransfer,
            RemoteControl,
            SysRemoteControl,
            DesktopAlive,
            UserNotify,
            UnKnown,
            CallInvite,
            SecretBase,
            Anonymous,
            Announcement,

        }

        /// <summary>
        /// Checks run in order and the first match wins; every comparison is case-sensitive, and a
        /// null topic throws on the first StartsWith call.
        /// </summary>
        public static TopicType HandleTopic(string topic)
        {
            // Tested first, so a notify topic is classified by its prefix even if it also ends
            // with one of the suffixes below.
            if (topic.StartsWith("userNotify_"))
                return TopicType.UserNotify;
            else if(topic.EndsWith("/DesktopLogout"))
            {
                return TopicType.ServerLogout;
            }
            else if (topic.EndsWith("/Alive"))
            {
                return TopicType.UserAlive;
            }
            else if (topic.EndsWith("/DesktopAlive"))
            {
                return TopicType.DesktopAlive;
            }
            else if (topic.EndsWith("/UserProfile"))
            {
                return TopicType.UserProfile;
            }
            else if (topic.EndsWith("/Announce"))
            {
                // Three templates share the "/Announce" suffix, so the first segment decides:
                // "sys/Announce" gives Announce, "user/7/Announce" gives PersonalAnnounce and
                // "chatroom/3/Announce" gives GroupAnnounce.
                if (topic.StartsWith("sys/")) return TopicType.Announce;
                else if (topic.StartsWith("user/")) return TopicType.PersonalAnnounce;
                else if (topic.StartsWith("chatroom/")) return TopicType.GroupAnnounce;
                else return TopicType.UnKnown;
            }
            else if (topic.EndsWith("/SecureMessageBox"))
            { 
                return TopicType.SecureMessageBox;
            }
            else if (topic.EndsWith("/MessageBox"))
            {

                // User and bot mailboxes both map to MessageBox, so callers cannot tell them apart
                // from the type alone; chatroom and anonymous prefixes get their own types.
                if (topic.StartsWith("user/") || topic.StartsWith("bot/"))
                    return TopicType.MessageBox;
                else if (topic.StartsWith("chatroom/"))
                    return TopicType.GroupMessagebox;
                else if (topic.StartsWith("anonymous/"))
                    return TopicType.Anonymous;
                else return TopicType.UnKnown;
            }
            else if (topic.EndsWith("<unreadable>"))
            {
                // A further suffix that is also treated as a plain MessageBox.
                return TopicType.MessageBox;
            }
            else if(topic.EndsWith("/Title"))
            {
                return TopicType.GroupTitle;
            }
            else if (topic.EndsWith("/Memberlist"))
            {
                return TopicType.GroupMemberList;
            }
            else if (topic.EndsWith("/DataTransfer"))
            {
                return TopicType.DataTransfer;
            }
            else if( topic == "sys/RemoteControl")
            {

                return TopicType.SysRemoteControl;
            }
             else if (topic.EndsWith("/RemoteControl"))
            {
                return TopicType.RemoteControl;
            }
            else if (topic.EndsWith("/CallInvite"))
            {
                return TopicType.CallInvite;
            }
            else if (topic.EndsWith("/SecretBase"))
            {
                return TopicType.SecretBase;
            }
            else if (topic.EndsWith("/Announcement"))
            {
                return TopicType.Announcement;
            }

            // Reached for unmatched topics, such as one built from TOPIC_DESKTOP_SEARCH, whose
            // "searchDesktop" ending has no branch.
            return TopicType.UnKnown;
        }
    }
}
