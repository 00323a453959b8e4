/*
 * Throttles a background purge of overtime messages: each CheckOvertTime call queues work on the
 * thread pool, which deletes them through DBManager only on the first run or once the fixed
 * interval in milliseconds has passed since the last check.
 */
using System;
using System.IO;
using System.Threading;
using LorraRex.DB;
using LorraRex.Util;

namespace LorraRex.Data
{
    class DataOverTimeChecker
    {
        private long lastCheckTime = 0;
        public DataOverTimeChecker()
        {

        }
        public void CheckOvertTime()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    if (lastCheckTime == 0 || TimeUtil.GetCurrentMilliseconds() - lastCheckTime > 0x5265c00L)
                    {
                        // The time is recorded before the file check, so even when the database
                        // file is absent the next attempt waits a full interval.
                        lastCheckTime = TimeUtil.GetCurrentMilliseconds();
                        if (File.Exists(DBManager.GetInstance().DBPath))
                        {
                            DBManager.GetInstance().DeleteOverTimeMessage();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Failures are only logged, so the caller never sees them.
                    LogUtil.GetInstance().Debug(typeof(DataOverTimeChecker), exception.Message);
                }
            });
        }
    }
}
