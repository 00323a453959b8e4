/*
 * Builds one day's reminder summary from the local SQLite store, or hands the work to
 * GetOneDaySummaryV2 when ConstantUtil.USE_TALLERA_STORE is set. The main query is bound to the
 * account, the UUID setting and the day's bounds in epoch milliseconds. Rows of message type 9
 * trigger a second query on a separate command, keyed by the row's group id, which gathers the
 * group's members into one album reminder. Every other row becomes a single reminder. Any
 * exception stops reading, and the rows collected up to that point are still returned.
 */
using CommunityToolkit.Mvvm.Input;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using log4net;
using log4net.Core;
using NReco.VideoConverter;
using NReco.VideoInfo;
using QRCoder;
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Windows.Globalization.PhoneNumberFormatting;
using static LorraRex.Data.DataManager;
using static LorraRex.Util.LogUtil;
using static System.Net.WebRequestMethods;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns a new collection on each call; an empty collection means no matching rows, or a
        /// failure before the first row was added.
        /// </summary>
        public ObservableCollection<Reminder> GetOneDaySummary(DateTime date)
        {
            if (ConstantUtil.USE_TALLERA_STORE == true)
            {
                // The store flag short-circuits everything below, so none of this query logic runs
                // on that path.
                return GetOneDaySummaryV2(date);
            }

            var ret = new ObservableCollection<Reminder>();

            try
            {
                // The SQL text joins the schema's summary message-type list, the literal 11, the
                // current time in milliseconds and the literal 300000, then repeats that sequence.
                // The clock is read twice, so the two embedded times can differ.
                string sql = "";
                sql += DBSchema.GetSummaryMessageTypes() + @"";
                sql += 11 + @"";

                sql += TimeUtil.GetCurrentMilliseconds() + @"";
                sql += 300000 + " " +

                                "";
                sql += DBSchema.GetSummaryMessageTypes() + @"";
                sql += 11 + @"";

                sql += TimeUtil.GetCurrentMilliseconds() + @"";
                sql += 300000 + @"";
                string _sql = sql;

                SQLiteConnection sqliteConnection = CreateConnection(true);
                // This second command shares the connection and serves the per-group album lookups
                // while the main reader is still open.
                SQLiteCommand sqliteCommand = new SQLiteCommand(sqliteConnection);

                using (SQLiteCommand command = new SQLiteCommand(sqliteConnection))
                {
                    command.CommandText = _sql;
                    command.Parameters.AddWithValue(@"", DataManager.GetInstance().GetAccount());
                    command.Parameters.AddWithValue("", 1);

                    // The bounds run from local midnight to 23:59:59 of the given date; the time
                    // of day in the argument is ignored.
                    DateTime startTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                    DateTime endTime = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);

                    // Converting to UTC before subtracting the Unix epoch gives an absolute
                    // instant. For example, in a UTC+9 zone local midnight is 15:00 UTC on the
                    // previous day. Math.Floor drops fractional milliseconds.
                    command.Parameters.AddWithValue(@"", Math.Floor(startTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds));
                    command.Parameters.AddWithValue("", Math.Floor(endTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds));
                    command.Parameters.AddWithValue("", 1);
                    command.Parameters.AddWithValue(@"", 0);


                    command.Parameters.AddWithValue("", 404);

                    command.Parameters.AddWithValue("", DataManager.GetInstance().GetSetting(SettingKeys.UUID));
                    using (SQLiteDataReader sqliteDatareader = command.ExecuteReader())
                    {
                        while (sqliteDatareader.Read())
                        {
                            // Each numeric column goes through ToString and Parse, so a null or
                            // non-numeric value throws. The outer catch then ends the whole read.
                            long channel = long.Parse(sqliteDatareader[""].ToString());
                            int msgType = int.Parse(sqliteDatareader[""].ToString());
                            long msgId = long.Parse(sqliteDatareader[""].ToString());
                            string msg = sqliteDatareader[""].ToString();
                            string tags = sqliteDatareader[""].ToString();
                            int localAttribute = int.Parse(sqliteDatareader[""].ToString());
                            // Type 9 rows stand for a group. The group's contents come from the
                            // second query, not from this row's own columns.
                            if (msgType == 9)
                            {
                                string groupId = sqliteDatareader[""].ToString();
                                sqliteCommand.CommandText = @"" + 1 + @"" + DBSchema.GetSummaryMessageTypes() + @"" + 0 + @"";
                                sqliteCommand.Parameters.AddWithValue(@"", groupId);

                                // albumReminder is built from the first member row only;
                                // reminderList holds a separate reminder for every member, that
                                // first row included.
                                Reminder? albumReminder = null;
                                ObservableCollection<Reminder> reminderList = new ObservableCollection<Reminder>();
                                // The inner reader must be closed before the next outer row,
                                // because the same command is run again for the next group.
                                SQLiteDataReader sqliteDatareader2 = sqliteCommand.ExecuteReader();
                                while (sqliteDatareader2.Read())
                                {
                                    Reminder reminder = new Reminder();
                                    // The final true marks album-member data; standalone rows
                                    // below pass false.
                                    reminder.MakeSummaryByDBData(sqliteDatareader2[""].ToString()
                                        , sqliteDatareader2[""].ToString()
                                        , channel
                                        , int.Parse(sqliteDatareader2[""].ToString())
                                        , long.Parse(sqliteDatareader2[""].ToString())
                                        , msgId
                                        , msg
                                        , tags
                                        , localAttribute
                                        , true);
                                    reminderList.Add(reminder);
                                    if (albumReminder == null)
                                    {
                                        albumReminder = new Reminder();
                                        albumReminder.MakeSummaryByDBData(sqliteDatareader2[""].ToString()
                                            , sqliteDatareader2[""].ToString()
                                            , channel
                                            , int.Parse(sqliteDatareader2[""].ToString())
                                            , long.Parse(sqliteDatareader2[""].ToString())
                                            , msgId
                                            , msg
                                            , tags
                                            , localAttribute
                                            , true);
                                    }
                                }
                                sqliteDatareader2.Close();
                                // A group whose query returns no rows adds nothing to the result.
                                if (albumReminder != null)
                                {
                                    // Only groups with two or more members become albums. For
                                    // example, three rows give one reminder with MsgType 9 and
                                    // AlbumMedias holding all three. A single row is added with
                                    // its own type and no AlbumMedias.
                                    if (reminderList.Count > 1)
                                    {
                                        albumReminder.MsgType = 9;
                                        albumReminder.AlbumMedias = reminderList;
                                    }
                                    ret.Add(albumReminder);
                                }
                            }
                            else
                            {
                                // Non-group rows take their message type from the main query
                                // rather than the inner one.
                                Reminder reminder = new Reminder();
                                reminder.MakeSummaryByDBData(sqliteDatareader[""].ToString()
                                    , sqliteDatareader[""].ToString()
                                    , channel
                                    , msgType
                                    , long.Parse(sqliteDatareader[""].ToString())
                                    , msgId
                                    , msg
                                    , tags
                                    , localAttribute
                                    , false);
                                ret.Add(reminder);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Order follows the main reader's row order, with each group collapsed into one entry
            // at the position of its type 9 row.
            return ret;
        }        
    }
}
