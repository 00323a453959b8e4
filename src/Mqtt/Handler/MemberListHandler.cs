/*
 * Merges member-list MQTT messages by topic and refreshes chatroom data on a background worker.
 * HandleMessage keeps only the latest message for each topic in a shared dictionary and starts a
 * worker when none is alive. The worker repeatedly takes and clears the whole dictionary, handles
 * each entry, and stops once no new messages have arrived in the meantime. StopThread cancels the
 * worker by swapping the shared cancellation source.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Messages;
using static LorraRex.Mqtt.MqttTopics;
using LorraRex.Util;
using System.Text.Json.Nodes;

namespace LorraRex.Mqtt.Handler
{
  class MemberListHandler : MqttHandler
  {
    private static MemberListHandler instance;

    private MemberListHandler()
    {
    }

    public static MemberListHandler GetInstance()
    {
      if (instance == null)
      {
        instance = new MemberListHandler();
      }
      return instance;
    }

    /// <summary>
    /// Keyed by topic, so a burst of messages on one topic leads to a single chatroom refresh;
    /// guarded by pendingLock.
    /// </summary>
    private static Dictionary<string, TempMessage> pendingMessages = new Dictionary<string, TempMessage>();
    private static object pendingLock = new object();
    private static Thread? memberThread;
    private static CancellationTokenSource _memberCts = new CancellationTokenSource();

    public static void StopThread()
    {


      _memberCts.Cancel();
      _memberCts = new CancellationTokenSource();
    }

    private static Dictionary<string, List<long>> groupSetKeyMap = new Dictionary<string, List<long>>();
    public override void HandleMessage(String topic, string message)
    {
      lock (pendingLock)
      {
        if (pendingMessages.ContainsKey(topic))
        {
          try
          {
            // A repeated topic overwrites the earlier pending message, so only the newest one is
            // handled.
            pendingMessages[topic] = new TempMessage(0, topic, message, typeof(TopicType).ToString(), 0);
          }
          catch (Exception e)
          {
            LogUtil.GetInstance().Debug(typeof(MemberListHandler), e.Message);
          }
        }
        else
        {
          try
          {
            pendingMessages.Add(topic, new TempMessage(0, topic, message, typeof(TopicType).ToString(), 0));
          }
          catch (Exception e)
          {
            LogUtil.GetInstance().Debug(typeof(MemberListHandler), e.Message);
          }
        }
      }


      // The message is stored before this check, so a worker that is still running picks it up on
      // its next pass.
      if (memberThread == null || !memberThread.IsAlive)
      {
        var ct = _memberCts.Token;
        memberThread = new Thread(() => HandleMemberListQueue(ct));
        memberThread.IsBackground = true;
        memberThread.Start();

      }
    }
    private static void HandleMemberListQueue(CancellationToken ct)
    {

      while (!ct.IsCancellationRequested)
      {

        var TempMessages = new List<TempMessage>();
        lock (pendingLock)
        {
          // Taking a snapshot and clearing under the lock lets handling run without holding it,
          // while new messages collect for the next pass.
          TempMessages = pendingMessages.Values.ToList();
          pendingMessages.Clear();
        }
        for (int i = 0; i < TempMessages.Count; i++)
        {
          var cursor = TempMessages[i];

          HandleMemberList(cursor.Topic, cursor.Message);
        }
        lock (pendingLock)
        {
          // Messages that arrived during handling keep the loop going. Otherwise the worker clears
          // its slot and ends.
          if (pendingMessages.Count == 0)
          {
            memberThread = null;
            break;
          }
        }
      }

    }

    private static void HandleMemberList(String topic, string message)
    {
      // The chatroom id is the second '/'-separated segment of the topic; for example, "a/b/c"
      // gives "b". A topic with no '/' throws.
      string uuid = topic.Split('/')[1];
      GetMessageManager.GetInstance().GetChatroomData(uuid);
    }

    /// <summary>
    /// Returns true only if some userId in newList is missing from oldList, so removals alone do
    /// not count as a change. For example, old [1,2] and new [2] gives false, while new [1,3] gives
    /// true. Elements that are not JSON objects are skipped.
    /// </summary>
    private static bool CheckMemberChanged(JsonArray oldList, JsonArray newList)
    {
      bool memberChanged = false;
      List<string> beforeMembers = new List<string>();
      foreach (JsonObject item in oldList.OfType<JsonObject>())
      {
        beforeMembers.Add(item[Constants.userId].ToString());
      }
      foreach (JsonObject item in newList.OfType<JsonObject>())
      {
        string userId = item[Constants.userId].ToString();
        if (!beforeMembers.Contains(userId))
        {
          memberChanged = true;
          break;
        }
      }
      return memberChanged;
    }
  }
}
