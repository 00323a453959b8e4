namespace LorraRex.DB
{
    partial class DBSchema
    {
        public static string GetCreateGroupMessageTable()
        {
            string query = "";
            return query;
        }

        public static string GetCreateGroupKey()
        {
            string query = "";
            return query;
        }


        public static string GetCreateContactKey()
        {
            string query = "";
            return query;
        }

        public static string GetCreateTempMessage()
        {
            string query = "";
            return query;
        }

        public static string GetCreateSetting_New()
        {
            string query = "";


            return query;
        }

        public static string GetEnterpriseList()
        {
            string query = "";
            return query;
        }

        public static string GetCreateSendingTable()
        {
            string query = "";
            return query;
        }

        public static string GetCreateSequenceIdTable()
        {
            string query = "";
            return query;
        }
        public static string GetCreateGroupReadTable()
        {
            string query = "";


            return query;
        }


        public static string GetCreateTaskTable()
        {
            string query = "";
            return query;
        }

        public static string GetCreateSIDTable()
        {
            string query = "";
            return query;
        }


        public static string GetCreateAskKeyTable()
        {
            string query = "";

            return query;
        }

        public static string GetCreateScheduleMessgeTable()
        {
            string query = "";
            return query;
        }

        public static string GetCreateScheduleGroupMessgeTable()
        {
            
            string query =
                            @"CREATE TABLE IF NOT EXISTS "+ SCHEDULE_GROUP_MESSAGE_TABLE_NAME + @"(" +
                                SCHEDULE_GROUP_MESSAGE_TASK_ID+ @" INTEGER NOT NULL DEFAULT 0, " +
                                SCHEDULE_GROUP_MESSAGE_GROUP_ID + @" TEXT NOT NULL DEFAULT '', " +
                                SCHEDULE_GROUP_MESSAGE_TYPE + @" INTEGER NOT NULL DEFAULT 0, " +
                                SCHEDULE_GROUP_MESSAGE_MSG + @" TEXT NOT NULL DEFAULT '', " +
                                SCHEDULE_GROUP_MESSAGE_CREATE_TIME + @"  INTEGER NOT NULL DEFAULT 0, " +
                                SCHEDULE_GROUP_MESSAGE_TASK_TIME + @"  INTEGER NOT NULL DEFAULT 0, " +
                                "PRIMARY KEY("+ SCHEDULE_GROUP_MESSAGE_TASK_ID + ")" +
                            ");";
            
            return query;
        }

        public static string GetCreateRtcCallTable()
        {
            string query =
                @"CREATE TABLE IF NOT EXISTS " + RTC_CALL_TABLE_NAME + @"(" +
                RTC_CALL_KEY + @" TEXT NOT NULL DEFAULT '', " +
                RTC_CALL_SAVE_TIME + @" INTEGER NOT NULL DEFAULT 0, " +
                "PRIMARY KEY(" + RTC_CALL_KEY + ")" +
                "); ";

            return query;
        }

        public static string GetCreatePostCacheTable()
        {
            string query =
    @"CREATE TABLE IF NOT EXISTS " + POST_TABLE_NAME + @"(" +
    POST_ROOM_ID + @" TEXT NOT NULL DEFAULT '', " +
    POST_DATA + @" TEXT NOT NULL DEFAULT '', " +
    POST_UPDATE_TIME + @" INTEGER NOT NULL DEFAULT 0, " +
    "PRIMARY KEY(" + POST_ROOM_ID + ")" +
    "); ";

            return query;
        }
    }
}
