/*
 * Supplies the emoji picker of a feedback dialog: the full set from FeedbackEmojiManager and the
 * recently used ones from DataManager's history. Each emoji is wrapped in EmojiData together with
 * the caller's selected number. The constructor loads both lists once. AllEmojiList keeps the full
 * set while EmojiList is what the view shows, and both start as the same collection instance.
 * Setting RecentList also sets ShowRecent from its count, so an empty history hides the recent
 * section.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Messages;
using log4net;

namespace LorraRex.ViewModel
{
    internal class FeedbackMoreDialogViewModel : BindableBase
    {
        /// <summary>
        /// Plain field with no change notice; it keeps the full set even after EmojiList is
        /// assigned a different collection.
        /// </summary>
        public ObservableCollection<EmojiData> AllEmojiList;

        private ObservableCollection<EmojiData> emojiList = new ObservableCollection<EmojiData>();
        private ObservableCollection<EmojiData> recentList = new ObservableCollection<EmojiData>();
        private double blankWidth;
        private double blankHeight;
        private string searchText;
        private int selectedNum = 0;
        private bool showRecent = true;

        /// <summary>
        /// The selectedNum argument goes only to the EmojiData items; the SelectedNum property
        /// keeps its default of 0.
        /// </summary>
        public FeedbackMoreDialogViewModel(int selectedNum)
        {
            //전체 Emojis
            LoadEmojis(selectedNum);

            //최근 사용한 Emojis
            LoadRecentList(selectedNum);
        }

        /// <summary>
        /// 전체 Emojis
        /// </summary>
        private void LoadEmojis(int selectedNum)
        {
            ObservableCollection<EmojiData> result = new ObservableCollection<EmojiData>();

            var emojiArray = FeedbackEmojiManager.GetInstance().GetFeedbackEmojiArray();
            for (int i = 0; i < emojiArray.Count; i++)
            {
                // An element that is not a JsonObject reaches EmojiData as null, because the as
                // cast does not throw.
                result.Add(new EmojiData(emojiArray[i] as JsonObject, selectedNum));
            }

            AllEmojiList = result; 
            EmojiList = result;
        }

        /// <summary>최근 사용한 Emojis</summary>
        private void LoadRecentList(int selectedNum)
        {
            ObservableCollection<EmojiData> result = new ObservableCollection<EmojiData>();

            List<EmojiData> recentEmojis;
            recentEmojis = DataManager.GetInstance().GetEmojiHistoryList();
            foreach (var emoji in recentEmojis)
            {
                // Only history entries whose Value is 11 or less are kept; the others are dropped.
                if (emoji.Value <= 11)
                    result.Add(new EmojiData(emoji, selectedNum));
            }

            RecentList = result;
        }

        #region Properties

        //이모지 영역 비율
        public double BlankWidth
        {
            get { return blankWidth; }
            set
            {
                if (blankWidth != value)
                {
                    blankWidth = value;
                    OnPropertyChanged(nameof(BlankWidth));
                }
            }
        }
        public double BlankHeight
        {
            get { return blankHeight; }
            set
            {
                if (blankHeight != value)
                {
                    blankHeight = value;
                    OnPropertyChanged(nameof(BlankHeight));
                }
            }
        }

        //검색 텍스트
        public string SearchText
        {
            get { return searchText; }
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                }
            }
        }

        //선택된 Emoji number
        public int SelectedNum
        {
            get { return selectedNum; }
            set
            {
                if (selectedNum != value)
                {
                    selectedNum = value;
                    OnPropertyChanged(nameof(SelectedNum));
                }
            }
        }

        //검색된 Emoji
        public ObservableCollection<EmojiData> EmojiList
        {
            get { return emojiList; }
            set
            {
                emojiList = value;
                OnPropertyChanged(nameof(EmojiList));
            }
        }


        //최근 사용한 Emojis
        public ObservableCollection<EmojiData> RecentList
        {
            get { return recentList; }
            set
            {
                recentList = value;
                // An empty property name tells WPF bindings that every property may have changed,
                // not just RecentList. Assigning null makes the Count check below throw after the
                // field has already been set.
                OnPropertyChanged((String.Empty));
                if (recentList.Count > 0)
                {
                    ShowRecent = true;
                }
                else
                {
                    ShowRecent = false;
                }
            }
        }

        // 최근 사용한 이모지 View 표출 여부
        public bool ShowRecent 
        {
            get { return showRecent; }
            set
            {
                // There is no equality check here, unlike most other setters, so every assignment
                // raises a change notice.
                showRecent = value;

                OnPropertyChanged(nameof(ShowRecent));
            }
        }

        public string AppName { get; set; }
        #endregion
    }
}
