/*
 * Holds a list of Reminder rows for binding and adjusts two of them on construction: the
 * tenth-from-last row gets Header set to false and the last row gets OverLimitRow set to false.
 * Each property raises a change notification only when the new value differs, so assigning the
 * same value again notifies nothing.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Bean;
using LorraRex.DB.Data;
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace LorraRex.ViewModel
{
    internal class MeDetailSummaryViewModel : BindableBase
    {
        private ObservableCollection<Reminder> mineSummary;
        private int displayArea = 364;

        private bool showAlertMsg = false;
        private String successMsg="";

        /// <summary>
        /// Requires at least ten items, because with fewer the index Count - 10 is negative and the
        /// indexer throws. The flags are changed on the passed collection itself, before it is
        /// stored.
        /// </summary>
        public MeDetailSummaryViewModel(ObservableCollection<Reminder> summary)
        {

            summary[summary.Count - 10].Header = false;
            summary[summary.Count - 1].OverLimitRow = false;
            MineSummary = summary;
        }

        public ObservableCollection<Reminder> MineSummary
        {
            get => mineSummary;
            set
            {
                if (mineSummary == value) return;
                mineSummary = value;
                OnPropertyChanged();
            }
        }

        public int DisplayArea
        {
            get => displayArea;
            set
            {
                if (displayArea == value) return;
                displayArea = value;
                OnPropertyChanged();
            }
        }
        public bool ShowAlertMsg
        {
            get => showAlertMsg;
            set
            {
                if (showAlertMsg == value) return;
                showAlertMsg = value;
                OnPropertyChanged();
            }
        }
        public string SuccessMsg
        {
            get => successMsg;
            set
            {
                if (successMsg == value) return;
                successMsg = value;
                OnPropertyChanged();
            }
        }


    }
}
