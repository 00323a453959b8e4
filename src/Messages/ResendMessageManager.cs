/*
 * Collects messages whose sending must be retried and hands them back to
 * SendMessageManager.SendMessageDatas in one batch. The first message added to an empty queue
 * starts a one-shot timer of ConstantUtil.RESENT_TIME, and messages added before it fires join the
 * same batch. The queue and the timer are only touched under the queue's lock.
 */
using LorraRex.Messages.Data;
using LorraRex.Util;
using System.Collections.Generic;
using System.Threading;

namespace LorraRex.Messages
{
    /// <summary>
    /// Keeps the messages the server did not take and sends them again after ConstantUtil.RESENT_TIME.
    /// </summary>
    internal static class ResendMessageManager
    {
        // the echo of a message that is not to be sent again
        public const string UnableToSendEchoPrefix = "unsent";

        private static readonly List<SendMessageData> resendQueue = new List<SendMessageData>();
        private static Timer resendTimer;

        public static void AddToResendQueue(SendMessageData messageData)
        {
            lock (resendQueue)
            {
                resendQueue.Add(messageData);
                if (resendTimer == null)
                {
                    resendTimer = new Timer(o => Resend(), null, ConstantUtil.RESENT_TIME, Timeout.Infinite);
                }
            }
        }

        private static void Resend()
        {
            List<SendMessageData> messageDatas;
            lock (resendQueue)
            {
                // Copying and clearing under the lock lets new messages queue, and start a fresh
                // timer, while this batch is being sent.
                messageDatas = new List<SendMessageData>(resendQueue);
                resendQueue.Clear();
                resendTimer?.Dispose();
                resendTimer = null;
            }
            if (messageDatas.Count > 0)
            {
                LogUtil.GetInstance().Debug(typeof(ResendMessageManager), "resend messages: " + messageDatas.Count);
                SendMessageManager.SendMessageDatas(messageDatas);
            }
        }
    }
}
