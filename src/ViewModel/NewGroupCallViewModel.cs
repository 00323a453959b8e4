/*
 * Backs a group call screen with an elapsed-time string refreshed once a second and a searchable
 * member list. SetMemebers builds the full member list and a visible collection from it. Each
 * later SearchText change refills that visible collection with the members whose names contain the
 * trimmed text. SetMemebers must run before SearchText is assigned, since filtering reads the full
 * list.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace LorraRex.ViewModel
{
    public class NewGroupCallViewModel : BindableBase
    {
        // ===== 畫面顯示用（CallDuration / ParticipantCount） =====
        private string _callDuration = "00:00";
        public string CallDuration
        {
            get => _callDuration;
            set => this.SetProperty(ref _callDuration, value);
        }

        private int _participantCount;
        public int ParticipantCount
        {
            get => _participantCount;
            set => this.SetProperty(ref _participantCount, value);
        }
        private DateTime _callStartTime;
        public DateTime CallStartTime
        {
            get => _callStartTime;
            set => this.SetProperty(ref _callStartTime, value);
        }

        public ObservableCollection<GroupCallParticipant> Participants { get; }
            = new ObservableCollection<GroupCallParticipant>();

        private DispatcherTimer? _timer;
        private List<GroupCallMemberWindowItem> allMembers;              // 全部成員
        private ObservableCollection<GroupCallMemberWindowItem> visibleMembers; // 搜尋結果
        public ObservableCollection<GroupCallMemberWindowItem> VisibleMembers
        {
            get => visibleMembers;
            set => this.SetProperty(ref visibleMembers, value);
        }
        public void StartTimer()
        {
            // Writes the field rather than the property, so CallStartTime raises no change
            // notification here. Using UTC keeps the difference unaffected by daylight-saving
            // shifts of the local clock.
            _callStartTime = DateTime.UtcNow;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _timer.Tick += (s, e) =>
            {
                var diff = DateTime.UtcNow - _callStartTime;
                // The hh part is only the hours component, so 75 seconds gives "00:01:15" and the
                // display wraps after 23:59:59. Until the first tick, the display keeps its
                // initial "00:00".
                CallDuration = diff.ToString(@"hh\:mm\:ss");
            };
            _timer.Start();
        }

        public void StopTimer()
        {
            _timer?.Stop();
            _timer = null;
        }
        public void SetMemebers(IEnumerable<Bean.GroupCallMemberWindowParticipant> participants,
   string pinText, string unpinText)
        {
            allMembers = participants
                .Select(p => new GroupCallMemberWindowItem(p, pinText, unpinText))
                .ToList();

            // VisibleMembers starts with every member. Later filtering changes this same instance
            // instead of replacing it, so bindings keep pointing at one collection.
            VisibleMembers = new ObservableCollection<GroupCallMemberWindowItem>(allMembers);
        }

        private string countText = "";   // 例如 "(-4)"
        public string CountText
        {
            get => countText;
            set => this.SetProperty(ref countText, value);
        }

        private string searchText = "";
        public string SearchText
        {
            get => searchText;
            set
            {
                // Null is stored as empty text. The early return means ApplyFilter runs only when
                // the text actually changes.
                var v = value ?? "";
                if (searchText == v) return;
                this.SetProperty(ref searchText, v);
                ApplyFilter();
            }
        }

        private void ApplyFilter()
        {
            var keyword = searchText.Trim();
            // An empty or whitespace-only keyword shows every member. Otherwise the match is a
            // case-insensitive substring test, so "an" matches "Dan".
            var filtered = string.IsNullOrEmpty(keyword)
                ? allMembers
                : allMembers.Where(x => x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();

            VisibleMembers.Clear();
            foreach (var it in filtered) VisibleMembers.Add(it);
        }
    }

    public class GroupCallParticipant
    {
        public long Uid { get; set; }
        public string Name { get; set; } = "";
        public string Avatar { get; set; } = "";
        public bool HasMic { get; set; }
        public bool HasCamera { get; set; }
        public bool IsSharing { get; set; }
    }
}
