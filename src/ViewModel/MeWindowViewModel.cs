/*
 * Turns reminder, schedule and summary records into grouped lists that the window binds to, with
 * each list paired with an empty flag and a title date. The reminder and schedule lists are built
 * from API JSON arrays, and the summary list is built from the database for one day. All three
 * builders gather items into runs per chatroom (or per topic for the summary) and mark each run's
 * first item as Header and its last as Tail. They then put whole runs in order by the latest end
 * time, newest first. ResetDisplayArea hands these Header/Tail marks on to a neighbour, based on
 * the list the item sits in.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// Each of the three sections follows the same pattern: a builder replaces the whole collection
    /// and then sets the matching Is…Empty flag, so bindings see the new list before the flag
    /// changes.
    /// </summary>
    class MeWindowViewModel : BindableBase // 我的視窗
    {
        #region 重要行程
        private bool isReminderEmpty = true; //重要行程是不是沒有
        public bool IsReminderEmpty
        {
            get { return isReminderEmpty; }
            set
            {
                if (isReminderEmpty == value)
                    return;

                isReminderEmpty = value;
                OnPropertyChanged(nameof(IsReminderEmpty));
            }
        }
        /// <summary>
        /// A fixed array of 31 entries that starts with every slot null.
        /// </summary>
        private String[] datesOfReminder = new String[31]; //重要行程日期
        public String[] DatesOfReminder
        {
            get { return datesOfReminder; }
            set
            {
                if (datesOfReminder == value)
                    return;

                datesOfReminder = value;
                OnPropertyChanged(nameof(IsReminderEmpty));
            }
        }
        private ObservableCollection<Reminder> mineReminder = new ObservableCollection<Reminder>(); // 重要行程
        /// <summary>
        /// The setter compares references, so it only notifies when a different collection instance
        /// is assigned; adds and removes inside the collection are reported by the collection
        /// itself.
        /// </summary>
        public ObservableCollection<Reminder> MineReminder
        {
            get
            {
                return mineReminder;
            }
            set
            {
                if (mineReminder != value)
                {
                    mineReminder = value;
                    OnPropertyChanged(nameof(MineReminder));
                }
            }
        }
        // 依照API回傳的資料製作重要行程列表
        public void MakeReminderByApi(JsonArray reminders, DateTime date)
        {
            // Only nodes that Reminder.MakeReminder accepts (returns true) are kept, so records it
            // rejects drop out silently; a node that is not a JsonObject reaches MakeReminder as
            // null.
            ObservableCollection<Reminder> tempList = new ObservableCollection<Reminder>();;
            foreach (JsonNode node in reminders)
            {
                Reminder reminder = new Reminder();
                if (reminder.MakeReminder(node as JsonObject))
                    tempList.Add(reminder);
            }
            // tmpOneSource gathers the run being read, tmpAllSource maps each chatroom id to its
            // finished run, and tmpChatroomEndTime holds the EndTime of the last item added to
            // each chatroom, which is used later for ordering.
            List<Reminder> tmpOneSource = new List<Reminder>();
            Dictionary<Int64, object> tmpAllSource = new Dictionary<Int64, object>();
            Dictionary<Int64, Int64> tmpChatroomEndTime = new Dictionary<Int64, Int64>();
            int cnt = 0;
            if (tempList.Count > 0)
            {
                // -1 makes the first item always start a new run, as long as no real chatroom id
                // is -1.
                Int64 lastChatroomId = -1;
                bool find = false;
                List<Reminder> tmpRoomDuedate = new List<Reminder>();
                for (int i = 0; i < tempList.Count; i++)
                {
                    // Runs are found by comparing with the previous item's chatroom, so input
                    // order decides grouping; for example ids A,A,B,A give run A=[a0,a1], run
                    // B=[b0], and a3 is then appended to run A through the branch below.
                    if (tempList[i].ChatroomId != lastChatroomId)
                    {
                        // A chatroom that has already been stored shows up again after another
                        // run, so the item is appended to the stored run instead of starting a new
                        // one.
                        if (tmpAllSource.ContainsKey(tempList[i].ChatroomId))
                        {
                            List<Reminder> reminderList_1 = tmpAllSource[tempList[i].ChatroomId] as List<Reminder>;
                            // The stored run's old last item gives up its Tail mark because the
                            // new item becomes that run's tail.
                            reminderList_1[reminderList_1.Count-1].Tail = false;
                            // If the stored run ended on a due-date item and the new item is not
                            // due, every item in the stored run gets the default background,
                            // border and font brushes from the application resources.
                            if (reminderList_1[reminderList_1.Count-1].DueDate == true && tempList[i].DueDate == false)
                            {
                                foreach (var tmp in reminderList_1)
                                {
                                    tmp.BKColor = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ReminderBorder = (Brush)App.Current.Resources["DefaultBorderBrush"];
                                    tmp.Reminder_Background = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ChatroomFontBrush = (Brush)App.Current.Resources["FontBrush"];
                                }
                            }
                            // i is at least 1 here, because a chatroom only reaches tmpAllSource
                            // once a later item has started another run; in the A,A,B,A example
                            // this marks b0 as Tail.
                            tempList[i-1].Tail = true;
                            tempList[i].Header = false;
                            tempList[i].Tail = true;
                            reminderList_1.Add(tempList[i]);
                            // The chatroom's end time moves to the appended item, so in the
                            // example run A sorts by a3.EndTime and no longer by a1.EndTime.
                            tmpChatroomEndTime[tempList[i].ChatroomId] = tempList[i].EndTime;
                        }
                        else
                        {
                            // The run being closed is copied with ToList because tmpOneSource is
                            // cleared and reused just below; storing the list itself would empty
                            // the saved run.
                            if (tmpOneSource.Count > 0)
                            {
                                tmpAllSource.Add(lastChatroomId, tmpOneSource.ToList());
                                tmpChatroomEndTime.Add(lastChatroomId, tmpOneSource[tmpOneSource.Count - 1].EndTime);
                                cnt++;
                            }
                            tmpOneSource.Clear();
                            tmpOneSource.Add(tempList[i]);
                            // Due-date tracking starts over for each new run; find stays true only
                            // while the run has seen nothing but due-date items since the last
                            // non-due item.
                            find = false;
                            lastChatroomId = tempList[i].ChatroomId;
                            // The first item of a run is the Header and gets its thumbnail set up,
                            // and the item just before it closes the previous run as Tail.
                            tempList[i].Header = true;
                            tempList[i].SetThumb();
                            if (i > 0) tempList[i - 1].Tail = true;
                            tmpRoomDuedate.Clear();
                            if (tempList[i].DueDate == true)
                            {
                                find = true;
                                tmpRoomDuedate.Add(tempList[i]);
                            }
                        }
                    }
                    else
                    {
                        // Inside a run, the due-date items collected so far go back to default
                        // brushes as soon as a non-due item follows them; a run of due-date items
                        // that lasts to the end of its chatroom keeps the brushes it already has.
                        tmpOneSource.Add(tempList[i]);
                        if (find == true)
                        {
                            if (tempList[i].DueDate == false)
                            {
                                foreach (var tmp in tmpRoomDuedate)
                                {
                                    tmp.BKColor = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ReminderBorder = (Brush)App.Current.Resources["DefaultBorderBrush"];
                                    tmp.Reminder_Background = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ChatroomFontBrush = (Brush)App.Current.Resources["FontBrush"];
                                }
                                tmpRoomDuedate.Clear();
                                find = false;
                            }
                            else
                            {
                                tmpRoomDuedate.Add(tempList[i]);
                            }
                        }
                    }
                }
                // The last item always closes its run, because no later chatroom change is left to
                // mark it.
                tempList[tempList.Count-1].Tail = true;
                if (tmpOneSource.Count > 0)
                {
                    // The last run is stored without a copy because tmpOneSource is not reused
                    // after this.
                    tmpAllSource.Add(lastChatroomId, tmpOneSource);
                    tmpChatroomEndTime.Add(lastChatroomId, tmpOneSource[tmpOneSource.Count - 1].EndTime);
                }
                // tempList is cleared and refilled so the same instance can carry the reordered
                // items.
                tempList.Clear();
                // Runs are laid out by their recorded end time, highest first; for example end
                // times A=500 and B=300 put all of A's items before B's, each run keeping its own
                // internal order.
                foreach (var item in tmpChatroomEndTime.OrderByDescending(i => i.Value))
                {
                    foreach (Reminder reminder in tmpAllSource[item.Key] as List<Reminder>)
                    {
                        tempList.Add(reminder);
                    }
                }
                // tempList is a new instance made in this call, so the assignment always raises
                // MineReminder's change notification.
                MineReminder = tempList;
                IsReminderEmpty = false;
            }
            else
            {
                // When nothing was accepted, the clear and the flag change are sent through the
                // dispatcher, and not run on the calling thread as in the non-empty path.
                DispatcherUtil.BeginInvoke(new Action(() => {
                    MineReminder.Clear();
                    IsReminderEmpty = true;
                }));
            }
        }
	// 清空存放重要行程的容器
        public void ClearReminderList()
        {
            // Runs on the calling thread and keeps the same collection instance, so bound views
            // see the items removed and no new list is assigned.
            MineReminder.Clear();
            IsReminderEmpty = true;
        }
        // 重新建立重要行程的容器
        public void LoadReminderList(ObservableCollection<Reminder> tempList)
        {
            // The empty flag is derived from the count of the list passed in, so a null argument
            // throws at Count.
            MineReminder = tempList;
            if(MineReminder.Count > 0)
                IsReminderEmpty = false;
            else
                IsReminderEmpty = true;
        }
        private String reminderTitleDate = "";
        public String ReminderTitleDate
        {
            get { return reminderTitleDate; }
            set
            {
                if (reminderTitleDate != value)
                {
                    reminderTitleDate = value;
                    OnPropertyChanged(nameof(ReminderTitleDate));
                }
            }
        }
        #endregion
        #region 我的行程
        private bool isScheduleEmpty = true; //我的行程是不是沒有
        public bool IsScheduleEmpty
        {
            get { return isScheduleEmpty; }
            set
            {
                if (isScheduleEmpty == value)
                    return;

                isScheduleEmpty = value;
                OnPropertyChanged(nameof(IsScheduleEmpty));
            }
        }
        private String[] datesOfSchedule = new String[31]; //我的行程日期
        public String[] DatesOfSchedule
        {
            get { return datesOfSchedule; }
            set
            {
                if (datesOfSchedule == value)
                    return;

                datesOfSchedule = value;
                OnPropertyChanged(nameof(IsScheduleEmpty));
            }
        }
        private ObservableCollection<Reminder> mineSchedule = new ObservableCollection<Reminder>(); // 我的行程
        public ObservableCollection<Reminder> MineSchedule
        {
            get
            {
                return mineSchedule;
            }
            set
            {
                if (mineSchedule != value)
                {
                    mineSchedule = value;
                    OnPropertyChanged(nameof(MineSchedule));
                }
            }
        }

        // 依照API回傳的資料製作我的行程列表
        public void MakeScheduleByApi(JsonArray reminders, DateTime date) 
        {
            ObservableCollection<Reminder> tempList = new ObservableCollection<Reminder>();
            foreach (JsonNode node in reminders)
            {
                Reminder reminder = new Reminder();
                // Uses Reminder.MakeSchedule with the requested date and fixed flags; only items
                // it accepts go on to the grouping below.
                if (reminder.MakeSchedule(node as JsonObject, date, true, false))
                    tempList.Add(reminder);
            }
            // The grouping that follows mirrors MakeReminderByApi step for step: consecutive runs
            // per chatroom, reappearing chatrooms appended to their stored run, due-date brush
            // resets, and runs ordered by the latest end time.
            bool tmpFind = false;
            List<Reminder> tmpOneSource = new List<Reminder>();
            List<Reminder> tmpRoomDuedate = new List<Reminder>();
            Dictionary<Int64, object> tmpAllSource = new Dictionary<Int64, object>();
            Dictionary<Int64, Int64> tmpChatroomEndTime = new Dictionary<long, long>();
            int cnt = 0;
            if (tempList.Count > 0)
            {
                Int64 lastChatroomId = -1;
                for (int i = 0; i < tempList.Count; i++)
                {
                    if (tempList[i].ChatroomId != lastChatroomId)
                    {
                        // i is at least 1 here too: a chatroom is stored only when a later item
                        // starts a different run.
                        if (tmpAllSource.ContainsKey(tempList[i].ChatroomId))
                        {
                            List<Reminder> reminderList_1 = tmpAllSource[tempList[i].ChatroomId] as List<Reminder>;
                            reminderList_1[reminderList_1.Count-1].Tail = false;
                            if (reminderList_1[reminderList_1.Count-1].DueDate == true && tempList[i].DueDate == false)
                            {
                                foreach (var tmp in reminderList_1)
                                {
                                    tmp.BKColor = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ReminderBorder = (Brush)App.Current.Resources["DefaultBorderBrush"];
                                    tmp.Reminder_Background = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ChatroomFontBrush = (Brush)App.Current.Resources["FontBrush"];
                                }
                            }
                            tempList[i-1].Tail = true;
                            tempList[i].Header = false;
                            tempList[i].Tail = true;

                            reminderList_1.Add(tempList[i]);
                            tmpChatroomEndTime[tempList[i].ChatroomId] = tempList[i].EndTime;
                        }
                        else
                        {
                            if(tmpOneSource.Count > 0)
                            {
                                // Copied because tmpOneSource is cleared and refilled for the next
                                // run.
                                tmpAllSource.Add(lastChatroomId, tmpOneSource.ToList());
                                tmpChatroomEndTime.Add(lastChatroomId, tmpOneSource[tmpOneSource.Count - 1].EndTime);
                                cnt++;
                            }
                            tmpOneSource.Clear();
                            tmpOneSource.Add(tempList[i]);
                            tmpFind = false;
                            lastChatroomId = tempList[i].ChatroomId;
                            tempList[i].Header = true;
                            tempList[i].SetThumb();
                            if (i > 0) tempList[i - 1].Tail = true;
                            tmpRoomDuedate.Clear();
                            if (tempList[i].DueDate == true)
                            {
                                tmpFind = true;
                                tmpRoomDuedate.Add(tempList[i]);
                            }
                        }
                    }
                    else
                    {
                        tmpOneSource.Add(tempList[i]);
                        if(tmpFind == true)
                        {
                            if(tempList[i].DueDate == false)
                            {
                                foreach(var tmp in tmpRoomDuedate)
                                {
                                    tmp.BKColor = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ReminderBorder = (Brush)App.Current.Resources["DefaultBorderBrush"];
                                    tmp.Reminder_Background = (Brush)App.Current.Resources["ItemBackgroundBrush"];
                                    tmp.ChatroomFontBrush = (Brush)App.Current.Resources["FontBrush"];
                                }
                                tmpRoomDuedate.Clear();
                                tmpFind = false;
                            }
                            else
                            {
                                tmpRoomDuedate.Add(tempList[i]);
                            }
                        }
                    }
                }
                // The final item always ends its run with Tail set.
                tempList[tempList.Count-1].Tail = true;
                if (tmpOneSource.Count > 0)
                {
                    // This builder also copies the last run, though the result is the same since
                    // tmpOneSource is not used again.
                    tmpAllSource.Add(lastChatroomId, tmpOneSource.ToList());
                    tmpChatroomEndTime.Add(lastChatroomId, tmpOneSource[tmpOneSource.Count - 1].EndTime);
                }
                tempList.Clear();
                // Runs with the highest recorded end time come first.
                foreach (var item in tmpChatroomEndTime.OrderByDescending(i => i.Value))
                {
                    foreach (Reminder reminder in tmpAllSource[item.Key] as List<Reminder>)
                    {
                        tempList.Add(reminder);
                    }
                }
                MineSchedule = tempList;
                IsScheduleEmpty = false;
            }
            else
            {
                // The empty case clears directly on the calling thread, unlike the reminder
                // builder, so it needs to be called on the UI thread.
                MineSchedule.Clear();
                IsScheduleEmpty = true;
            }
        }

        // 重設時間區間與emoji
        public void ResetDisplayArea(Reminder item)
        {
            // The list is chosen by DataType: 0 reads reminders and 1 reads the schedule, and any
            // other value leaves useList empty so nothing changes.
            ObservableCollection<Reminder> useList = new ObservableCollection<Reminder>();
            switch (item.DataType)
            {
                case 0:
                    // Only the collection is copied; the Reminder objects are shared, so the Tail
                    // and Header changes below land on the items that are shown.
                    useList = new ObservableCollection<Reminder>(MineReminder);
                    break;
                case 1:
                    useList = new ObservableCollection<Reminder>(MineSchedule);
                    break;
            }
            for (int i = 0; i < useList.Count; i++)
            {
                // The match is by reference, so item has to be the same object held in the chosen
                // list.
                if (useList[i] == item)
                {
                    // A tail item gives its Tail mark to the item before it when that item has the
                    // same ChatroomTitle; item keeps its own mark and the list is not changed.
                    if (item.Tail == true)
                    {
                        if (i > 0)
                        {
                            if (useList[i].ChatroomTitle == useList[i - 1].ChatroomTitle)
                            {
                                useList[i - 1].Tail = true;
                            }
                        }
                    }
                    else if (item.Header == true)
                    {
                        // A header that is not also a tail gives Header to the next item with the
                        // same title and sets up that item's thumbnail; an item that is both
                        // Header and Tail only takes the branch above.
                        if (i + 1 < useList.Count)
                        {
                            if (useList[i].ChatroomTitle == useList[i + 1].ChatroomTitle)
                            {
                                useList[i + 1].Header = true;
                                useList[i + 1].SetThumb();
                            }
                        }
                    }
                }
            }
        } 
        private String scheduleTitleDate = "";
        public String ScheduleTitleDate
        {
            get { return scheduleTitleDate; }
            set
            {
                if (scheduleTitleDate != value)
                {
                    scheduleTitleDate = value;
                    OnPropertyChanged(nameof(ScheduleTitleDate));
                }
            }
        }
        #endregion
        #region 回顧
        private bool isSummaryEmpty = true; //我的回顧是不是沒有
        public bool IsSummaryEmpty
        {
            get { return isSummaryEmpty; }
            set
            {
                if (isSummaryEmpty == value)
                    return;

                isSummaryEmpty = value;
                OnPropertyChanged(nameof(IsSummaryEmpty));
            }
        }
        private String[] datesOfSummary = new String[31]; //我的回顧日期，若要寫日期相關的要先改這裡
        public String[] DatesOfSummary
        {
            get { return datesOfSummary; }
            set
            {
                if (datesOfSummary == value)
                    return;

                datesOfSummary = value;
                OnPropertyChanged(nameof(IsSummaryEmpty));
            }
        }
        /// <summary>
        /// Maps a chatroom id to a full copy of that chatroom's summary items, including items past
        /// the first ten that MineSummary leaves out.
        /// </summary>
        public Dictionary<Int64, object> SourceSummary { get; set; } = new Dictionary<Int64, object>();
        private String summaryTitleDate = "";
        public String SummaryTitleDate
        {
            get { return summaryTitleDate; }
            set
            {
                if (summaryTitleDate != value)
                {
                    summaryTitleDate = value;
                    OnPropertyChanged(nameof(SummaryTitleDate));
                }
            }
        }
        private ObservableCollection<Reminder> mineSummary = new ObservableCollection<Reminder>(); // 回顧
        public ObservableCollection<Reminder> MineSummary
        {
            get
            {
                return mineSummary;
            }
            set
            {
                if (mineSummary != value)
                {
                    mineSummary = value;
                    OnPropertyChanged(nameof(MineSummary));
                }
            }
        }
        // 依照DB製作回顧視窗左側表格，轉換資料
        public bool MakeSummaryByDBData(DateTime selectDate)
        {
            try
            {
                ObservableCollection<Reminder> temp = new ObservableCollection<Reminder>();
                // The result of GetOneDaySummary replaces the empty collection made on the line
                // above; any exception from here on makes the method return false.
                temp = DBManager.GetInstance().GetOneDaySummary(selectDate);
                List<Reminder> reminderList_1 = new List<Reminder>();
                List<object> reminderList = new List<object>();
                // rowEndTime is keyed by the run's index in reminderList and holds that run's last
                // EndTime, which is used for ordering.
                Dictionary<int, Int64> rowEndTime = new Dictionary<int, Int64>();
                int cnt = 0;
                if (temp.Count > 0)
                {
                    String chatroomTitle = "";
                    for (int i = 0; i < temp.Count; i++)
                    {
                        // Summary runs break on a change of Topic, not of chatroom id, and a topic
                        // that comes back later starts a separate run.
                        if (temp[i].Topic != chatroomTitle)
                        {
                            if (reminderList_1.Count > 0)
                            {
                                // A run longer than 10 marks the tenth item from the end as Header
                                // with a thumbnail and its last item as OverLimitRow; for example,
                                // with 12 items index 2 becomes Header and index 11 is
                                // OverLimitRow.
                                if(reminderList_1.Count > 10)
                                {
                                    reminderList_1[reminderList_1.Count - 10].Header = true;
                                    reminderList_1[reminderList_1.Count - 10].SetThumb();
                                    reminderList_1[reminderList_1.Count - 1].OverLimitRow = true;
                                }
                                // A copy is stored because reminderList_1 is cleared and reused
                                // for the next topic.
                                reminderList.Add(reminderList_1.ToList());
                                rowEndTime.Add(cnt, reminderList_1[reminderList_1.Count - 1].EndTime);
                                cnt++;
                            }
                            reminderList_1.Clear();
                            reminderList_1.Add(temp[i]);
                            chatroomTitle = temp[i].Topic;
                            // Every run's first item is marked Header and the item before it
                            // becomes Tail, even for runs that are later cut to ten items.
                            temp[i].Header = true;
                            temp[i].SetThumb();
                            if (i > 0) temp[i - 1].Tail = true;
                        }
                        else
                            reminderList_1.Add(temp[i]);
                    }
                    // The last run is closed with the same over-10 marks; Tail is set on both
                    // temp's last item and the run's last item, which are the same object.
                    temp[temp.Count - 1].Tail = true;
                    if (reminderList_1.Count > 0)
                    {
                        if (reminderList_1.Count > 10)
                        {
                            reminderList_1[reminderList_1.Count - 1].OverLimitRow = true;
                            reminderList_1[reminderList_1.Count - 10].Header = true;
                            reminderList_1[reminderList_1.Count - 10].SetThumb();
                        }
                        reminderList_1.Last().Tail = true;
                        reminderList.Add(reminderList_1.ToList());
                        rowEndTime.Add(cnt, reminderList_1[reminderList_1.Count - 1].EndTime);
                    }
                    // The fetched collection is emptied and reused as the list that MineSummary
                    // will hold.
                    temp.Clear();
                    reminderList_1.Clear();
                    SourceSummary.Clear();
                    Int64 cid = -1;
                    // Runs are visited by end time, newest first, and only the last ten items of a
                    // longer run are added; a 12-item run puts items 2 to 11 into temp.
                    foreach (var item in rowEndTime.OrderByDescending(i => i.Value))
                    {
                        cid = -1;
                        var oneChatroom = reminderList[item.Key] as List<Reminder>;
                        for (int i=0;i<oneChatroom.Count;i++)
                        {
                            // The chatroom id comes from the first item of each run.
                            if (cid == -1)
                                cid = oneChatroom[i].ChatroomId;
                            if(oneChatroom.Count > 10)
                            {
                                if (i >= oneChatroom.Count - 10)
                                    temp.Add(oneChatroom[i]);
                            }
                            else
                                temp.Add(oneChatroom[i]);
                        }
                        // SourceSummary gets copies made with the Reminder copy constructor, so
                        // later changes to shown items do not reach it; two runs with the same
                        // chatroom id make Add throw, which ends in a false return.
                        SourceSummary.Add(cid, (reminderList[item.Key] as List<Reminder>).ConvertAll(x => new Reminder(x)));
                    }
                    reminderList.Clear();
                    MineSummary = temp;
                    IsSummaryEmpty = false;
                }
                else
                {
                    MineSummary.Clear();
                    IsSummaryEmpty = true;
                }
            }
            catch (System.Exception)
            {
                // Any failure, including the database call, is reported only as false; MineSummary
                // and IsSummaryEmpty keep whatever state they had reached.
                return false;
            }
            // True covers both a filled list and an empty day.
            return true;
        }

        /// <summary>
        /// Raises its change notification only when the value actually flips.
        /// </summary>
        private bool showAlertMsg = false;
        public bool ShowAlertMsg
        {
            get { return showAlertMsg; }
            set
            {
                if (showAlertMsg == value)
                    return;

                showAlertMsg= value;
                OnPropertyChanged(nameof(ShowAlertMsg));
            }
        }
        private String successMsg = "";
        public String SuccessMsg
        {
            get { return successMsg; }
            set
            {
                if (successMsg != value)
                {
                    successMsg = value;
                    OnPropertyChanged(nameof(SuccessMsg));
                }
            }
        }
        #endregion 回顧

        /// <summary>
        /// Does the same as the parameterless ClearReminderList; the argument is never read.
        /// </summary>
        public void ClearReminderList(int unused)
        {
            MineReminder.Clear();
            IsReminderEmpty = true;
        }
    }
}
