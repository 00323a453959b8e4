/*
 * Gives four time-server names for clock sync. All of them read the same TimeServer setting on
 * every access, so they always return one identical, current value.
 */
namespace LorraRex.Util
{
    public class ServerConnect
    {
        // 時刻合わせ(NTP)のサーバーは設定(Settings.Default.TimeServer)から読む
        public class DefValue
        {
            public static string TIME_SERVERS_1 => Properties.Settings.Default.TimeServer;
            public static string TIME_SERVERS_2 => Properties.Settings.Default.TimeServer;
            public static string TIME_SERVERS_3 => Properties.Settings.Default.TimeServer;
            public static string TIME_SERVERS_4 => Properties.Settings.Default.TimeServer;
        }
    }
}
