/*
 * Loads a chat room's scheduled messages and the messages already sent from that schedule into two
 * bindable Reminder collections. LoadData records the room and derives its topic key with
 * GetTopic. It then either asks AccountManager for the server list or reads what DataManager
 * holds. GetSentScheduleList does the same fetch for sent messages and needs Topic or Room set
 * first, normally by LoadData. Both paths end in MakeScheduleList, which swaps in a whole new
 * collection. Failures are reported to listeners as an EditScheduleAction of type ServiceError
 * through WeakReferenceMessenger instead of being thrown.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LorraRex.Api;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace LorraRex.ViewModel
{
    //회의실 - 예약관리 ViewModel
    public class EditScheduleViewModel : BindableBase, IDisposable
    {
        /// <summary>
        /// Backing fields start as empty collections, so bindings see an empty list, not null,
        /// before any load finishes.
        /// </summary>
        private ObservableCollection<Reminder> scheduleMessageList = new ObservableCollection<Reminder>();
        private ObservableCollection<Reminder> sentScheduleList = new ObservableCollection<Reminder>();
        /// <summary>
        /// Exposed through ScheduleMode; nothing in this class reads it.
        /// </summary>
        private bool scheduleMode = true;
       
        /// <summary>
        /// Set by LoadData and read by GetSentScheduleList when Topic is still empty; if it is null
        /// there, GetTopic sends ServiceError and no request is made.
        /// </summary>
        public CompoundChatRoom Room = null;
        public string Topic { get; set; } = "";

        public EditScheduleViewModel() 
        {
            //언어 설정
            LanguageUtil.SetLanguage();

            AppIcon = "";
        }

        /// <summary>
        /// 초기화
        /// </summary>
        /// <param name="room"></param>
        /// <param name="topic"></param>
        public void LoadData(CompoundChatRoom room, string topic = "")
        {
            try
            {
                Room = room;
                // loadData chooses between the server fetch and the stored copy. With no topic
                // argument, the topic comes from the room and DataManager decides whether a
                // refresh is due. A non-empty topic argument only forces the fetch, and the
                // request uses the Topic property as it already stands.
                bool loadData = false;
                if (topic == "")
                {
                    Topic = GetTopic(room);
                    // An empty topic means GetTopic could not build one and has already sent
                    // ServiceError, so nothing is loaded.
                    if (Topic == "")
                        return;
                    else
                        loadData = DataManager.GetInstance().NeedRefreshRoomSchedule(Topic);
                }
                else
                {
                    loadData = true;
                }

                if (loadData)
                {
                    //서버에서 예약메시지 리스트를 가져옴
                    AccountManager.GetInstance().GetRoomScheduleMsg((data) => {
                        try
                        {
                            JsonObject response = data as JsonObject;
                            // A null or non-object response makes this line throw, and the catch
                            // below turns that into ServiceError. A result other than 1 ends the
                            // callback with no message and leaves the current list in place.
                            int result = (int)response[ResKey.RESULT];
                            if (result == 1)
                            {
                                // The rebuild is handed to DispatcherUtil.BeginInvoke, so the
                                // bound collection is replaced there rather than inside the
                                // network callback.
                                DispatcherUtil.BeginInvoke((Action)(() => {
                                    // DataManager is given the server array for this topic and
                                    // returns the JSON object whose list MakeScheduleList reads.
                                    var scheduleData = DataManager.GetInstance().GetRoomSchedule(Topic, response[ResKey.LIST] as JsonArray);
                                    bool success = MakeScheduleList(scheduleData, false);
                                    if (!(success))
                                        WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError }); }), 0); }
                            else
                                return;
                        }
                        catch (Exception ex)
                        {
                            WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError });
                        } 
                    },
                    (Exception e) =>
                    {
                        // Transport failures from the request also end as ServiceError.
                        WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError }); },
                    DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    TimeUtil.GetNowTime(),
                    Topic,
                    1/*전부 가져옴*/);
                }
                else
                {
                    // With null in place of a server array, the schedule comes from DataManager
                    // alone, with no network call.
                    var schedule = DataManager.GetInstance().GetRoomSchedule(Topic, null);
                    bool success = MakeScheduleList(schedule, false);
                    if (!(success))
                        WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError });
                }

            }
            catch (Exception ex)
            {
                // Any exception outside the callbacks, such as one raised while setting up the
                // request, is also reported as ServiceError.
                WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError });
            }
            return;
        }
      
        /// <summary>
        /// Builds the topic key as CHATROOM_PREFIX plus either the group ID or the contact's
        /// account name. It sends ServiceError and returns an empty string when the group info, the
        /// chat room or the contact is missing. Example: a group room whose GroupInfo.ID is 42
        /// gives CHATROOM_PREFIX followed by 42.
        /// </summary>
        private string GetTopic(CompoundChatRoom room)
        {
            string topic = "";
            // A null room makes this comparison false, so control falls to the else branch and
            // fails the ChatRoom check there.
            if (room?.IsGroup == CompoundChatRoom.CHATROOM_GROUP)
            {
                if (room == null || room.GroupInfo == null)
                {
                    WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError });
                    return "";
                }

                topic = string.Format(ResKey.CHATROOM_PREFIX + "{0}", room.GroupInfo.ID.ToString());
            }
            else
            {
                if (room?.ChatRoom == null)
                {
                    WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError });
                    return "";
                }

                if (room.ChatRoom.Contact == null)
                {
                    WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError });
                    return "";
                }

                string targetMemberEmail = room.ChatRoom.Contact.AccountName;
                // Account names that start with COSNT.ChatInternalPrefix lose their first 12
                // characters; other names are used whole.
                if (targetMemberEmail.StartsWith(COSNT.ChatInternalPrefix))
                    topic = string.Format(ResKey.CHATROOM_PREFIX + "{0}",
                                              targetMemberEmail.Substring(12));
                else
                    topic = string.Format(ResKey.CHATROOM_PREFIX + "{0}", targetMemberEmail);
            }
            return topic;
        }
        /// <summary>
        /// Fetches the messages already sent from this room's schedule into SentScheduleList. Topic
        /// must be set, or derivable from Room, otherwise the method returns without a request.
        /// Unlike LoadData, the response goes straight to MakeScheduleList without DataManager. The
        /// error callback is empty, so transport failures send no ServiceError.
        /// </summary>
        public void GetSentScheduleList()
        {
            if (Topic == "")
            {
                Topic = GetTopic(Room);
                if (Topic == "")
                    return;
            }
            //서버에서 보낸 메시지 예약 리스트를 가져옴
            AccountManager.GetInstance().GetRoomScheduleMsg((data) =>
            {
                try
                {
                    JsonObject response = data as JsonObject;
                    int result = (int)response[ResKey.RESULT];
                    // Only result 1 rebuilds the list; any other result is ignored with no
                    // message.
                    if (result == 1)
                    {
                        DispatcherUtil.BeginInvoke((Action)(() =>
                        {
                            bool success = MakeScheduleList(response, true);
                            if (!(success))
                                WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction() { Type = EditScheduleActionType.ServiceError });
                        }), 0);
                    }
                }
                catch (Exception ex)
                {
                    WeakReferenceMessenger.Default.Send<EditScheduleAction>(new EditScheduleAction()
                    {
                        Type = EditScheduleActionType.ServiceError
                    });
                }
            },
             (Exception e) =>
             {
             },
             DataManager.GetInstance().GetAccount(),
             DataManager.GetInstance().GetSetting(SettingKeys.Token),
             TimeUtil.GetNowTime(),
             Topic,
             -1/*보낸메시지*/);
        }



        /// <summary>
        /// 예약메시지 리스트 생성 
        /// </summary>
        /// <param name="jObj"></param>
        /// <returns></returns>
        private bool MakeScheduleList(JsonObject jObj, bool sentSchedule)
        {
            try
            {
                // A new collection is filled first and then assigned, so the setter raises one
                // change notice and the view never sees a half-built list. On failure the previous
                // list stays.
                ObservableCollection<Reminder> list = new ObservableCollection<Reminder>();
                var jArr = CommonUtil.GetJArrayFromJson(jObj, ResKey.LIST);

                // Each element must be a JsonObject, or the cast throws and the method returns
                // false. Items whose MakeSchedule returns false are skipped, not treated as
                // errors.
                foreach (JsonObject item in jArr)
                {
                    Reminder data = new Reminder();
                    if (data.MakeSchedule(item, new DateTime(), false, sentSchedule))
                        list.Add(data);
                }
                // sentSchedule picks the target collection, so this one method serves both
                // LoadData and GetSentScheduleList.
                if (sentSchedule)
                    SentScheduleList = list;
                else
                    ScheduleMessageList = list;

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }


        /// <summary>
        /// Removes the first reminder whose ReminderId text equals taskId, with the removal
        /// deferred through DispatcherUtil.BeginInvoke; no match leaves the list unchanged. The
        /// lambda reads i when it runs, and i still holds the match index because the method
        /// returns right after queueing it.
        /// </summary>
        private void DeleteFromList(string taskId)
        {
            for (int i = 0; i < ScheduleMessageList.Count; i++)
            {
                if (ScheduleMessageList[i].ReminderId.ToString() == taskId)
                {
                    DispatcherUtil.BeginInvoke((Action)(() =>
                    {
                        ScheduleMessageList.Remove(ScheduleMessageList[i]);
                    }), 0);
                    return;
                }
            }
        }

        public void Dispose()
        {
        }

        #region -- Property --
        //채팅방 예약 리스트 
        public ObservableCollection<Reminder> ScheduleMessageList
        {
            get { return scheduleMessageList; }
            set
            {
                // Reference comparison: only a new collection instance raises the change notice;
                // edits inside the collection rely on ObservableCollection's own notices.
                if (scheduleMessageList != value)
                {
                    scheduleMessageList = value;
                    OnPropertyChanged(nameof(ScheduleMessageList));
                }
            }
        }
        public ObservableCollection<Reminder> SentScheduleList
        {
            get { return sentScheduleList; }
            set
            {
                if (sentScheduleList != value)
                {
                    sentScheduleList = value;
                    OnPropertyChanged(nameof(SentScheduleList));
                }
            }
        }

        public bool ScheduleMode
        {
            get { return scheduleMode; }
            set
            {
                if (scheduleMode != value)
                {
                    scheduleMode = value;
                    OnPropertyChanged(nameof(ScheduleMode));
                }
            }
        }

        public string AppIcon { get; set; }


        #endregion

        #region -- Action Message --
        /// <summary>
        /// Message payload sent through WeakReferenceMessenger; this class only ever sends
        /// ServiceError and never sets Param.
        /// </summary>
        public class EditScheduleAction
        {
            public EditScheduleActionType Type { get; set; }
            public object Param { get; set; }
        }

        public enum EditScheduleActionType
        {
            ServiceError,
            DeleteScheduleFail
        }
        

        #endregion
    }
}
