/*
 * Holds the schedule dialog's bound state: the hour and minute as text, three option lists for
 * repeat, interval and end, layout flags, and a summary text. It has no logic of its own, and the
 * view sets and reads every value.
 */
using System.Collections.ObjectModel;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The schedule dialog: time of the scheduled message, its repeat and end, and the text that sums them up.
    /// </summary>
    public class ScheduleDialogViewModel : BindableBase
    {
        /// <summary>
        /// Hour and minute are strings that start at "00" and "00". Nothing here checks that they
        /// form a valid time, so any parsing happens where they are read.
        /// </summary>
        private string scheduleH = "00";
        private string scheduleM = "00";
        /// <summary>
        /// The three option lists start empty, so the dialog's code must fill them before the combo
        /// boxes offer any choice.
        /// </summary>
        private ObservableCollection<string> repeatComboBox = new ObservableCollection<string>();
        private ObservableCollection<string> everyComboBox = new ObservableCollection<string>();
        private ObservableCollection<string> endRepeatComboBox = new ObservableCollection<string>();
        /// <summary>
        /// Custom, RepeatWidth and EndRepeatVisible are independent values. Changing one does not
        /// update the others, so the caller keeps them consistent.
        /// </summary>
        private bool custom = false;
        private int repeatWidth = 368;
        private bool endRepeatVisible = false;
        /// <summary>
        /// ScheduleSetInfo is never derived here from the time or repeat fields. It shows only what
        /// was last assigned.
        /// </summary>
        private string scheduleSetInfo = "";

        public string ScheduleH { get => scheduleH; set => SetProperty(ref scheduleH, value); }

        public string ScheduleM { get => scheduleM; set => SetProperty(ref scheduleM, value); }

        public ObservableCollection<string> RepeatComboBox { get => repeatComboBox; set => SetProperty(ref repeatComboBox, value); }

        public ObservableCollection<string> EveryComboBox { get => everyComboBox; set => SetProperty(ref everyComboBox, value); }

        public ObservableCollection<string> EndRepeatComboBox { get => endRepeatComboBox; set => SetProperty(ref endRepeatComboBox, value); }

        public bool Custom { get => custom; set => SetProperty(ref custom, value); }

        public int RepeatWidth { get => repeatWidth; set => SetProperty(ref repeatWidth, value); }

        public bool EndRepeatVisible { get => endRepeatVisible; set => SetProperty(ref endRepeatVisible, value); }

        public string ScheduleSetInfo { get => scheduleSetInfo; set => SetProperty(ref scheduleSetInfo, value); }
    }
}
