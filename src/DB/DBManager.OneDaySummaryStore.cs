/*
 * Builds the reminder summaries for one calendar day. It runs one SQL query over the room table,
 * joined to a time-bounded __cof table and to participant join info, and turns each returned row
 * into a Reminder. Rows whose type reads as 9 trigger a second query for records in the room named
 * by that row's data string. The earliest of those records becomes the entry and, when there are
 * several, carries all of them as album media. Any exception is logged and the reminders gathered
 * so far are returned, so callers may get a partial or empty collection but never an exception
 * from here.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Returns reminders in the order the main query yields them: marked_timestamp descending,
        /// then timestamp descending.
        /// </summary>
        public ObservableCollection<Reminder> GetOneDaySummaryV2(DateTime date)
        {
            ObservableCollection<Reminder> result = new ObservableCollection<Reminder>();
            try
            {
                // The CASE columns take values from the matching __cof row when its first aeao
                // element exists, and otherwise from the join info. The two WHERE branches differ
                // only in unread_count = 0 versus > 0, so together they keep rows whose count is
                // not negative and not NULL. The current time is concatenated into the SQL text
                // when it is built.
                string query = "SELECT room.id, room.message_type, room.unread_count, room.last_message, room.timestamp, INTEx.external_data AS join_data_string, " +
                    "(CASE WHEN element_at(OXw2.__cof.aeao, 1) IS NULL THEN INTEx.data_string ELSE json_extract(OXw2.__cof.aeao, '$.0') END) AS data_string, " +
                    "(CASE WHEN element_at(OXw2.__cof.aeao, 1) IS NULL THEN INTEx.deleted_by_message ELSE json_extract(OXw2.__cof.aeao, '$.deleted_by_message') END) AS deleted_by_message " +
                    "FROM room LEFT JOIN OXw2.__cof ON OXw2.__cof.room_id = room.id and OXw2.__cof.start_timestamp <= room.timestamp AND OXw2.__cof.expiration_timestamp >= room.timestamp " +
                    "LEFT JOIN participant_join_info INTEX ON room.id = INTEx.room_id AND INTEx.origin_id != INTEx.decoded_id " +
                    "WHERE (room.message_type IN (" + DBSchema.GetSummaryMessageTypes() + ") AND room.unread_count = 0 AND room.deleted_timestamp = 0 AND NOT (room.marked_timestamp > 0 AND room.marked_timestamp <= " + 11 + " AND (room.marked_timestamp + " + TimeUtil.GetCurrentMilliseconds() + ") >= " + 300000 + ")) OR " +
                    "(room.message_type IN (" + DBSchema.GetSummaryMessageTypes() + ") AND room.unread_count > 0 AND room.deleted_timestamp = 0 AND NOT (room.marked_timestamp > 0 AND room.marked_timestamp <= " + 11 + " AND (room.marked_timestamp + " + TimeUtil.GetCurrentMilliseconds() + ") >= " + 300000 + ")) " +
                    "ORDER BY room.marked_timestamp DESC, room.timestamp DESC;";

                // The new DateTime has unspecified kind, so ToUniversalTime treats it as local
                // time. For example, in UTC+2 the day 1970-01-02 starts at 1970-01-01 22:00 UTC,
                // which is 79,200,000 ms.
                DateTime queryStartTime = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0);
                // The end is 23:59:59 with no fraction, so times within the final second come
                // after endMilliSeconds.
                DateTime queryEndTime = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);
                Int64 startMilliSeconds = Convert.ToInt64(Math.Floor(queryStartTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds));
                Int64 endMilliSeconds = Convert.ToInt64(Math.Floor(queryEndTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds));

                // db.Query receives these values in this order. The second group repeats the first
                // after an extra account text, so both halves carry the same day bounds and UUID.
                WelsaLin.Value[] paramValues = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(LorraRex.Data.DataManager.GetInstance().GetAccount()),
                    new WelsaLin.Value.Integer(startMilliSeconds), new WelsaLin.Value.Integer(endMilliSeconds),
                    new WelsaLin.Value.Integer(1L),
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Integer(404L),
                    new WelsaLin.Value.Text(LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.UUID)), 
                    new WelsaLin.Value.Text(LorraRex.Data.DataManager.GetInstance().GetAccount()), 
                    new WelsaLin.Value.Integer(1L),
                    new WelsaLin.Value.Integer(startMilliSeconds), new WelsaLin.Value.Integer(endMilliSeconds),
                    new WelsaLin.Value.Integer(1L),
                    new WelsaLin.Value.Integer(0L),
                    new WelsaLin.Value.Integer(404L),
                    new WelsaLin.Value.Text(LorraRex.Data.DataManager.GetInstance().GetSetting(SettingKeys.UUID))
                };

                WelsaLin.TalleraDb db = GetDBInstance();
                WelsaLin.QueryResult queryResult = db.Query(query, paramValues);

                for (int j = 0; j < queryResult.rows.Length; j++)
                {
                    // The lookups below rely on the column names as keys, such as "room.id". A
                    // missing key throws, which ends the loop through the catch, and rows already
                    // added remain in result.
                    Dictionary<string, WelsaLin.Value> dicItem = RowToDictionary(queryResult.columns, queryResult.rows[j]);

                    Int64 summaryReadTime = GetLongValue(dicItem["room.id"]);
                    int msgType = GetIntValue(dicItem["room.id"]);
                    Int64 timestamp = GetLongValue(dicItem["room.timestamp"]); 

                    string deletedByMsg = GetStringValue(dicItem["deleted_by_message"]);
                    string joinDataString = GetStringValue(dicItem["join_data_string"]);
                    // int.Parse throws if the value is null or not numeric, which abandons every
                    // remaining row.
                    int unreadCount = int.Parse(GetStringValue(dicItem["room.unread_count"]));

                    if (msgType == 9)
                    {
                        string dataString = GetStringValue(dicItem["data_string"]);
                        //get all records
                        string albumQ = "SELECT __cof.room_id, __cof.data_string, __cof.message_type, __cof.deleted_by_message, __cof.timestamp, __cof.sender_id FROM __cof WHERE __cof.room_id = ? AND message_type = " + 1 + " AND __cof.message_type IN (" + DBSchema.GetSummaryMessageTypes() + ") AND deleted_level = " + 0 + " " +
                                            "ORDER BY __cof.timestamp ASC;";
                        // The data_string of the room row is used as the room_id of the second
                        // query.
                        WelsaLin.Value[] albumParams = new WelsaLin.Value[] { new WelsaLin.Value.Text(dataString) };

                        Reminder firstRec = null;
                        ObservableCollection<Reminder> reminders = new ObservableCollection<Reminder>();
                        // These rows are sorted by ascending timestamp, so the first one seen is
                        // the earliest record.
                        WelsaLin.QueryResult albumRs = db.Query(albumQ, albumParams);
                        for (int k = 0; k < albumRs.rows.Length; k++)
                        {
                            Dictionary<string, WelsaLin.Value> dicRecord = RowToDictionary(albumRs.columns, albumRs.rows[k]);
                            Reminder reminder = new Reminder();
                            reminder.MakeSummaryByDBData(GetStringValue(dicRecord["data_string"]), GetStringValue(dicRecord["__cof.room_id"]), summaryReadTime, GetIntValue(dicRecord["message_type"]), GetLongValue(dicRecord["timestamp"]), timestamp, deletedByMsg, joinDataString, unreadCount, true);
                            reminders.Add(reminder);

                            // firstRec is a separate object built from the same earliest row, so
                            // the entry added to result is not itself an element of its own
                            // AlbumMedias.
                            if (firstRec == null)
                            {
                                firstRec = new Reminder();
                                firstRec.MakeSummaryByDBData(GetStringValue(dicRecord["data_string"]), GetStringValue(dicRecord["__cof.room_id"]), summaryReadTime, GetIntValue(dicRecord["message_type"]), GetLongValue(dicRecord["timestamp"]), timestamp, deletedByMsg, joinDataString, unreadCount, true);
                            }
                        }

                        // If the second query returns no records, this room row adds nothing to
                        // the result.
                        if (firstRec != null)
                        {
                            // With exactly one record, firstRec keeps that record's own message
                            // type and gets no AlbumMedias.
                            if (reminders.Count > 1)
                            {
                                firstRec.MsgType = 9;
                                firstRec.AlbumMedias = reminders;
                            }
                            result.Add(firstRec);
                        }
                    }
                    else
                    {
                        // The final argument is false here and true in the type 9 branch.
                        Reminder reminder = new Reminder();
                        reminder.MakeSummaryByDBData(GetStringValue(dicItem["room.id"]), GetStringValue(dicItem["room.message_type"]), summaryReadTime, msgType, GetLongValue(dicItem["room.timestamp"]), timestamp, deletedByMsg, joinDataString, unreadCount, false);
                        result.Add(reminder);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the method still returns the
                // collection built before the failure.
                LogUtil.GetInstance().Error(typeof(DBManager), "[DBManager.GetOneDaySummaryV2] - " + ex.Message);
            }
            return result;
        }
}
}
