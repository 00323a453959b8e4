/*
 * Process-wide static fields: an account ID, null until assigned, and two flags that start false.
 */
namespace LorraRex.Bean
{
    public static class StaticRef
    {
        public static string AccountID;
        public static bool hasShowVersionInfo = false;

        //用户退出是否需要删除本地数据库记录
        public static bool needDeleteData=false;
    }
}
