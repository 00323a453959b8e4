using System.Windows;

namespace LorraRex
{
    /// <summary>The information and yes/no dialogs the call windows show (RtcCallWindow, RtcCallWindowNew, NewGroupCallWindow).</summary>
    internal static class CallDialogs
    {
        public static void ShowInfo(Window owner, string textKey)
        {
            Window dialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["Call_Title"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources[textKey].ToString()
            };
            dialog.Owner = owner;
            dialog.ShowDialog();
        }

        public static bool Confirm(Window owner, string textKey)
        {
            bool result = false;
            CustomDialog dialog = new CustomDialog
            {
                DialogMessage = Application.Current.Resources[textKey].ToString(),
                Button1Label = Application.Current.Resources["Common_Cancel"].ToString(),
                Button2Label = Application.Current.Resources["Common_Confirm"].ToString(),
                Button2Click = (sender, e) => { result = true; },
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            dialog.Owner = owner;
            dialog.ShowDialog();
            return result;
        }
    }
}
