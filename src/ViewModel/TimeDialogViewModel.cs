using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The time dialog: Done is enabled once a valid time is picked.
    /// </summary>
    public class TimeDialogViewModel : BindableBase
    {
        private bool enabledDone = false;

        public bool EnabledDone { get => enabledDone; set => SetProperty(ref enabledDone, value); }
    }
}
