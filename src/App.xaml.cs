using System.Windows;

namespace LorraRex
{
    /// <summary>
    /// The start: opens LoginWindow (StartupUri); LoginWindow opens MainWindow after login.
    /// </summary>
    public partial class App : Application
    {
        public static string AppIcon { get; } = "/Resources/app_icon.png";

        public static void CloseApp()
        {
            Current.Shutdown();
        }
    }
}
