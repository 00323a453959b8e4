/*
 * Runs incoming kanban events one at a time on a single background worker and passes each one on
 * as a kanban-changed notification. AddKanbanEvent queues the event from a thread-pool item and
 * starts a worker thread when none is alive. The worker drains the shared queue until it is empty,
 * cancelled, or the stored token setting is empty. The payload type of each event decides whether
 * it goes to MqttEvent, along with the board, organization, team and card ids read from the
 * payload. StopThread cancels the current worker by replacing the shared cancellation source, so
 * the next event starts a fresh worker with the new token.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using LetsCalendar.Model;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Mqtt.Event;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Constants.ActionConstants;
using LorraRex.Mqtt.Public;
using LorraRex.Util;
using LorraRex.Views.Control;
using Microsoft.VisualBasic.Logging;
using QRCoder;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using static ICSharpCode.SharpZipLib.Zip.ExtendedUnixData;
using static LetsCalendar.Calendar;
using static LorraRex.Main;
using static LorraRex.Mqtt.MqttMessage;
using static LorraRex.Mqtt.MqttMessage.RemoteControlData;
using static LorraRex.Mqtt.Subscribe.Constants.ChatRoomConstants;
using static LorraRex.Mqtt.Subscribe.Constants.OrganizationRealTimeConstants;
using static LorraRex.Mqtt.Subscribe.Constants.TeamRealTimeConstants;
using static LorraRex.Mqtt.SubscribeManager;
using static LorraRex.Popups.Controls.PopupCalendar;
using static LorraRex.UCVideoPlayer;
using IContainer = System.ComponentModel.IContainer;

namespace LorraRex.Mqtt.Handler
{
  internal class KanbanEventHandler
  {
    /// <summary>
    /// Created lazily by GetInstance; StopThread does nothing until it exists.
    /// </summary>
    private static KanbanEventHandler instance;
    /// <summary>
    /// The current worker thread. It is started only under lockObj and set to null by the worker,
    /// under the same lock, when it finds the queue empty.
    /// </summary>
    private Thread messageThread;

    public object MqttMessge { get; private set; }

    private KanbanEventHandler()
    {

    }

    public static KanbanEventHandler GetInstance()
    {
      if (instance == null)
      {
        instance = new KanbanEventHandler();
      }
      return instance;
    }

    /// <summary>
    /// Guards messageThread and the empty-queue check together, so a worker cannot exit just as
    /// AddKanbanEvent decides that a live worker will pick up its event.
    /// </summary>
    private object lockObj = new object();

    /// <summary>
    /// Each worker takes the token when it starts. Replacing this source in StopThread leaves the
    /// old worker cancelled and gives later workers a token that is not cancelled.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();
    private ConcurrentQueue<JsonObject> kanbanEventQueue = new ConcurrentQueue<JsonObject>();


    public static void StopThread()
    {
      if (instance != null)
      {
        // Cancellation is checked only at the top of the worker loop, so an event already being
        // handled finishes first.
        instance._cts.Cancel();
        instance._cts = new CancellationTokenSource();
      }
    }

    public void AddKanbanEvent(JsonObject jObject)
    {
      // Enqueueing and the worker check run on a pool thread, so the caller returns at once, and
      // the queue order follows the order in which the pool items run.
      ThreadPool.QueueUserWorkItem(o =>
      {
        kanbanEventQueue.Enqueue(jObject);
        lock (lockObj)
        {
          // The event is enqueued before this check, so either the live worker will see it or a
          // new worker is started here.
          if (messageThread == null || !messageThread.IsAlive)
          {
            var ct = _cts.Token;
            messageThread = new Thread(() => HandleKanbanEventQueue(ct));
            messageThread.IsBackground = true;
            messageThread.Start();
          }

        }

      });
    }

    private void HandleKanbanEventQueue(CancellationToken ct)
    {
      while (!ct.IsCancellationRequested)
      {
        lock (lockObj)
        {
          // Checking for an empty queue under the same lock as AddKanbanEvent means that an event
          // enqueued after this point finds no live worker and starts one.
          if (kanbanEventQueue.Count == 0)
          {
            messageThread = null;
            return;
          }
        }
        // When the token setting is empty, the worker exits and leaves queued events in place. The
        // thread is then no longer alive, so the next AddKanbanEvent starts a new worker that
        // drains the backlog.
        if (DataManager.GetInstance().GetSetting(SettingKeys.Token).Equals(string.Empty))
        {
          return;
        }
        try
        {
          JsonObject kanbanEvent;
          if (kanbanEventQueue.TryDequeue(out kanbanEvent))
          {
            HandleKanbanEvent(kanbanEvent);
          }

        }
        catch (Exception)
        {
          // Any exception while handling drops that one event, and the loop moves on to the next.
          continue;
        }
      }
    }
    private void HandleKanbanEvent(JsonObject kanbanEvent)
    {
      LogUtil.GetInstance().Debug(typeof(KanbanEventHandler), "KanbanEvent:" + kanbanEvent.ToRelaxedJson());
      JsonObject payloadObject = CommonUtil.GetJsonObjectFromJson(kanbanEvent, Payload.Constants.Payload);

      // The payload's type field is read as an int and cast to the enum. A missing payload or type
      // field throws, and the worker loop catches it.
      RemoteControlType remoteControlType = (RemoteControlType)(int)payloadObject[RemoteControlData.Constants.TYPE];
      switch (remoteControlType)
      {
        case RemoteControlType.TYPE_CARD_ARCHIVE:
        case RemoteControlType.TYPE_DELETE_KANBAN_VIEWER:
        case RemoteControlType.TYPE_BROAD_TITLE:
        case RemoteControlType.TYPE_CREATE_REPLY:
        case RemoteControlType.TYPE_CARD_UNARCHIVE:
        case RemoteControlType.TYPE_TAG_CHANGE:
        case RemoteControlType.TYPE_KANBAN_UPDATE:
        case RemoteControlType.TYPE_BOARD_POSITION_CHANGE:
        case RemoteControlType.TYPE_SET_ALL_CARD_ARCHIEVE:
        case RemoteControlType.TYPE_SET_CHECKLIST_ITEM:
        case RemoteControlType.TYPE_DELETE_BOARD:
        case RemoteControlType.TYPE_DELETE_CARD:
        case RemoteControlType.TYPE_DELETE_CARD_REPLY:
        case RemoteControlType.TYPE_DELETE_CARD_FILE:
        case RemoteControlType.TYPE_DELETE_TAG:
        case RemoteControlType.TYPE_CARD_TAG_CHANGE:
        case RemoteControlType.TYPE_DELETE_CARD_CHECKLIST_ITEM:
        case RemoteControlType.TYPE_ADD_CARD_FILE:
        case RemoteControlType.TYPE_CREATE_CARD_TAG:
        case RemoteControlType.TYPE_SORT_BOARD:
        case RemoteControlType.TYPE_CREATE_CHECKLIST_ITEM:
        case RemoteControlType.TYPE_CREATE_BOARD:
        case RemoteControlType.TYPE_ADD_KANBAN_VIEWER:
        case RemoteControlType.TYPE_SET_CARD:
        case RemoteControlType.TYPE_CREATE_CARD:
        case RemoteControlType.TYPE_COPY_CARD:
        case RemoteControlType.TYPE_SET_CARD_POSITION:
        case RemoteControlType.TYPE_SET_CARD_DELEGATE:
          // All these types share one path and forward the raw int type so that receivers can tell
          // them apart.
          HandleSetCardUserKanbanEvent(payloadObject, (int)payloadObject[RemoteControlData.Constants.TYPE]);
          break;
        // Tag creation and any type not listed above are ignored.
        case RemoteControlType.TYPE_CREATE_TAG:
          break;

      }
    }
    private void HandleSetCardUserKanbanEvent(JsonObject payloadObject, int remoteControlType)
    {
      try
      {
        // Missing ids default to 0, so a receiver sees 0 for an absent card, board, team or
        // organization.
        long cardId = CommonUtil.GetLongFromJson(payloadObject, "targetCardId", 0);
        long boardId = CommonUtil.GetLongFromJson(payloadObject, Board.Constants.BOARD_ID, 0);
        long teamId = CommonUtil.GetLongFromJson(payloadObject, "fromTeamId", 0);
        long organizationId = CommonUtil.GetLongFromJson(payloadObject, "toOrganizationId", 0);
        MqttEvent.GetInstance().DispatchKanbanChanged(boardId,organizationId,teamId,cardId,remoteControlType, payloadObject);

      }
      catch (Exception)
      {
        return;
      }

    }
  }
}
