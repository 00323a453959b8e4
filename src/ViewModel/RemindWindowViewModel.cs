using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The reminder window: RemindType is true for a reminder to me (a time), false for one to others (a period
    /// and a frequency); CustomTime when the time is typed in.
    /// </summary>
    public class RemindWindowViewModel : BindableBase
    {
        private bool enabledDone = false;
        private bool customTime = false;

        public RemindWindowViewModel(bool remindType)
        {
            RemindType = remindType;
        }

        public bool RemindType { get; }

        public bool EnabledDone { get => enabledDone; set => SetProperty(ref enabledDone, value); }

        public bool CustomTime { get => customTime; set => SetProperty(ref customTime, value); }
    }
}
