/*
 * Keeps an offset between the local clock and NTP time, plus helpers for converting and extending
 * times. StartSyncTime asks one NTP server, chosen by LINK_NUM, for the time through
 * GetNetworkTime and stores the difference from the local clock in timeStampDiff.
 * GetCurrentMilliseconds then adds that offset to the local Unix milliseconds, while GetNowTime
 * returns them unadjusted. If a sync fails, LINK_NUM moves on so that the next StartSyncTime call
 * tries the next server, and the earlier offset stays in effect.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LorraRex.Util
{
    /// <summary>
    /// 時間計算關連功能
    /// </summary>
    class TimeUtil
    {
        public const long ONE_SECOND_MILLISECONDS = 1000;
        public const long ONE_MINUTE_MILLISECONDS = 60000;
        public const long ONE_DAY_MILLISECONDS = 86400000;
        public const long ONE_HOUR_MILLISECONDS = 3600000;
        public const long ONE_DAY = ONE_DAY_MILLISECONDS;
        public const long ONE_HOUR = ONE_HOUR_MILLISECONDS;
        public const long ONE_MONTH_MILLISECONDS = 2592000000;
        public const long ONE_YEAR_MILLISECONDS = 31536000000;
        // 日付の書式(カレンダーの月、日、年のない日付と曜日)
        public const string FORMAT_DATE_MONTH = "yyyy-MM";
        public const string FORMAT_DATE_DAY = "yyyy-MM-dd";
        public const string FORMAT_DATE_NO_YEAR_WEEK = "MM/dd ddd";

        /// <summary>
        /// 時間戳記差異值
        /// </summary>
        private static long timeStampDiff = 0L;

        /// <summary>
        /// NTP時間伺服器
        /// </summary>
        private static string[] TIME_SERVERS = {
            ServerConnect.DefValue.TIME_SERVERS_1,
            ServerConnect.DefValue.TIME_SERVERS_2,
            ServerConnect.DefValue.TIME_SERVERS_3,
            ServerConnect.DefValue.TIME_SERVERS_3,
            ServerConnect.DefValue.TIME_SERVERS_4
        };

        private static int LINK_NUM = 0;

        /// <summary>
        /// 通訊時間比對對時
        /// </summary>
        public static void StartSyncTime()
        {
            //設定啟動時間
            LogUtil.GetInstance().Debug(typeof(TimeUtil), "StartSyncTime");

            //////////////////////////////
            // 啟動時間想辦法對時
            try
            {
                // The offset is network time minus local time: if the network reports 1,000,500 ms
                // and the local clock reads 1,000,000 ms, timeStampDiff becomes 500.
                timeStampDiff = GetNetworkTime() - ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);

                LINK_NUM = 0;
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(TimeUtil), ex.StackTrace);

                // Moves to the next server and wraps to index 0 after the last one, so repeated
                // failures cycle through the whole list.
                LINK_NUM++;
                if (LINK_NUM >= TIME_SERVERS.Length)
                {
                    LINK_NUM = 0;
                }
                LogUtil.GetInstance().Debug(typeof(TimeUtil), "Can not use NET_TIME_SERVERS " + ex.Message);

                // Returning here leaves timeStampDiff at its previous value, which is 0 if no sync
                // has ever succeeded.
                return;
            }

            LogUtil.GetInstance().Debug(typeof(TimeUtil), "StartSyncTime OK..., 時間差為:" + timeStampDiff.ToString());

        }

        /// <summary>
        /// 取得調整後的毫秒時間
        /// </summary>
        /// <returns></returns>
        public static long GetCurrentMilliseconds()
        {
            // Local Unix milliseconds corrected by the last successful NTP offset.
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds) + timeStampDiff;
        }

        /// <summary>
        /// 取得原始的毫秒時間
        /// </summary>
        /// <returns></returns>
        public static long GetNowTime()
        {
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }

        /// <summary>
        /// NTP取得正確時間、毫秒
        /// </summary>
        /// <returns></returns>
        private static long GetNetworkTime()
        {
            //連線NTP
            string ntpServer = TIME_SERVERS[LINK_NUM];

            // A 48-byte NTP packet; 0x1B in the first byte sets leap indicator 0, version 3 and
            // client mode 3, and the rest of the request stays zero.
            var ntpData = new byte[48];
            ntpData[0] = 0x1B;

            // Only the first resolved address is used, and port 123 is the NTP port.
            IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList;
            IPEndPoint ipEndPoint = new IPEndPoint(addresses[0], 123);
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            ////////////////////////////
            // 20240314 必須增加Timeout時間，不然會讀取不到
            try
            {
                socket.Connect(ipEndPoint);
                // With this timeout, a missing reply makes Receive throw after 3 seconds instead
                // of blocking, and StartSyncTime catches that exception.
                socket.ReceiveTimeout = 3000;
                socket.Send(ntpData);
                // The server's reply overwrites the request buffer in place.
                socket.Receive(ntpData);
            }
            finally
            {
                socket.Close();
            }

            // Bytes 40–47 hold the transmit timestamp: whole seconds since 1900, then a 32-bit
            // fraction of a second.
            ulong intPart = (ulong)BitConverter.ToUInt32(ntpData, 40);
            ulong fractPart = (ulong)BitConverter.ToUInt32(ntpData, 44);

            // NTP fields are big-endian, but BitConverter reads in machine order, so the bytes are
            // swapped on a little-endian machine.
            intPart = SwapEndianness(intPart);
            fractPart = SwapEndianness(fractPart);

            // The fraction counts units of 1/2^32 second, so a fraction of 0x80000000 adds 500 ms.
            var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

            var returnDateTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)milliseconds);

            // Shifts the value from the 1900 NTP epoch to Unix milliseconds since 1970.
            return ((long)(returnDateTime - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }

        /// <summary>
        /// Long轉UTC時間
        /// </summary>
        /// <returns>UTC時間</returns>
        public static DateTime LongToUTC(long time)
        {
            try
            {
                //取得UTC 1970年基數
                DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                // AddMilliseconds throws when the result falls outside the DateTime range, and the
                // catch then returns the epoch itself.
                return utc.AddMilliseconds(time);
            }
            catch
            {
                //若異常，則回傳1970年基數
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
        }


        private static uint SwapEndianness(ulong x)
        {
            // Reverses the four bytes of the low 32 bits, for example 0x11223344 becomes
            // 0x44332211.
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }


        /// <summary>
        /// 依可以指定的時間長度，取得該時間後的日期，可以以日/月/年計時
        /// </summary>
        /// <param name="count"></param>
        /// <param name="countType"></param>
        /// <returns></returns>
        public static DateTime SetDateLimit(int count, string countType = "M")
        {
            DateTime dateLimit;

            // "M" adds years, "S" and any other code add months, and "D" adds days, all from local
            // time; for example, count 2 with "M" gives two years from now.
            switch (countType)
            {
                case "M":
                    dateLimit = DateTime.Now.AddYears(count);
                    break;
                case "S":
                    dateLimit = DateTime.Now.AddMonths(count);
                    break;
                case "D":
                    dateLimit = DateTime.Now.AddDays(count);
                    break;
                default:
                    dateLimit = DateTime.Now.AddMonths(count);
                    break;
            }

            return dateLimit;
        }
    }
}
