/*
 * Shows Windows toast notifications for messages, removes them again, and brings a window forward
 * when a toast is clicked. ShowBolloon tags each toast with the message id and a group name,
 * "group" or "chat", and RemoveSystemNotiHistory removes a toast by that same pair.
 * SetNotifyWindow must run before clicks can be handled: it records the window and subscribes one
 * handler that restores it and forwards the toast arguments as a GoChat event.
 */
using System.Windows;
using LorraRex.DB.Data;
using Microsoft.Toolkit.Uwp.Notifications;

namespace LorraRex.Util
{
    // Windowsの通知(トースト)を出し、消し、押された時にウィンドウを出す
    public class SystemTrayUtil
    {
        /// <summary>
        /// The activation handler forwards every argument, so receivers get msgId together with
        /// groupId or account.
        /// </summary>
        private const string ARG_MSG_ID = "msgId";
        /// <summary>
        /// Used as the toast group; together with the message id as tag, they identify one toast.
        /// </summary>
        private const string GROUP_CHAT = "chat";
        private const string GROUP_GROUP = "group";

        private static Window notifyWindow = null;
        /// <summary>
        /// Makes the OnActivated handler be added only once. It is set before subscribing, so if
        /// subscribing throws, later calls do not try again.
        /// </summary>
        private static bool activatedRegistered = false;

        public static void SetNotifyWindow(Window window)
        {
            // Replaced on every call; the single handler reads this field on each click, so the
            // latest window is shown.
            notifyWindow = window;
            if (activatedRegistered) return;
            activatedRegistered = true;
            try
            {
                ToastNotificationManagerCompat.OnActivated += args =>
                {
                    // Toast activation can arrive off the UI thread, so the window is touched only
                    // inside this dispatcher call.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (notifyWindow == null) return;
                        // Show and Activate alone leave a minimized window minimized, so it is
                        // restored first.
                        if (notifyWindow.WindowState == WindowState.Minimized)
                        {
                            notifyWindow.WindowState = WindowState.Normal;
                        }
                        notifyWindow.Show();
                        notifyWindow.Activate();
                        // the main menu opens the toast's room ("groupId" or "account")
                        Mqtt.Event.MqttEvent.GetInstance().DispatchOnToastNotiAction(Mqtt.Event.MqttEvent.MqttEventFrom.None, Mqtt.Event.MqttEvent.MqttActionType.GoChat,
                            ToastArguments.Parse(args.Argument).ToDictionary(a => a.Key, a => a.Value));
                    });
                };
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SystemTrayUtil), "SetNotifyWindow:" + e.Message);
            }
        }

        // target: 通知元のContactかGroupInfo
        public static void ShowBolloon(int timeout, string title, string text, object target, long msgId, bool isReminder)
        {
            try
            {
                string group = target is GroupInfo ? GROUP_GROUP : GROUP_CHAT;
                // A GroupInfo target gives the argument groupId with its ID; a Contact gives
                // account with its AccountName; anything else, null included, gives account with
                // an empty value.
                new ToastContentBuilder()
                    .AddArgument(ARG_MSG_ID, msgId.ToString())
                    .AddArgument(target is GroupInfo ? "groupId" : "account", target is GroupInfo g ? g.ID.ToString() : (target as Contact)?.AccountName ?? "")
                    .AddText(title ?? "")
                    .AddText(text ?? "")
                    .Show(toast =>
                    {
                        // Tag and Group must equal what RemoveSystemNotiHistory passes, or that
                        // toast cannot be removed later.
                        toast.Tag = msgId.ToString();
                        toast.Group = group;
                        // timeout is in seconds and becomes whole minutes, with a minimum of one:
                        // 30 gives 1 and 150 gives 2. Reminders and a timeout of 0 or less get no
                        // expiration.
                        if (timeout > 0 && !isReminder)
                        {
                            toast.ExpirationTime = DateTimeOffset.Now.AddMinutes(Math.Max(timeout / 60, 1));
                        }
                    });
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SystemTrayUtil), "ShowBolloon:" + e.Message);
            }
        }

        // 消されたメッセージの通知を消す
        public static void RemoveSystemNotiHistory(BaseMessage message)
        {
            if (message == null) return;
            try
            {
                // The group chosen here must equal the one ShowBolloon used for this message's
                // toast. If they differ, the toast is looked up in the other group and stays.
                string group = message is GroupMessage ? GROUP_GROUP : GROUP_CHAT;
                ToastNotificationManagerCompat.History.Remove(message.ID.ToString(), group);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(SystemTrayUtil), "RemoveSystemNotiHistory:" + e.Message);
            }
        }
    }
}
