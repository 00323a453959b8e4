/*
 * Loads one page of a group's messages from the local database, starting either from the newest
 * messages or from a target message. It picks an account name, using the group's anonymous name
 * for anonymous groups, then builds a SQL query that filters by group and by fixed column
 * conditions. It adds a keyset condition on server time and then TR_TIME, and maps each row to a
 * GroupMessage. The returned list is ordered oldest to newest in every case.
 */
using LetsCalendar;
using LorraRex.DB.Data;
using LorraRex.DB.Models;
using LorraRex.Util;
using WelsaLin;
using System.Collections.Generic;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// limits caps how many rows come back. newer sets the direction from target and has no
        /// effect when target is null.
        /// </summary>
        public List<DB.Data.BaseMessage> GetGroupMessagesByTargetV2(long groupId, BaseMessage target, int limits, bool newer)
        {
            string account = Data.DataManager.GetInstance().GetAccount();
            var groupInfo = Data.DataManager.GetInstance().GetGroupInfo(groupId);
            // For groups whose GroupType is 1, the anonymous name replaces the account in the
            // bound parameters.
            if (groupInfo != null && groupInfo.GroupType == 1)
            {
                account = groupInfo.AnonymousName;
            }

            var result = new List<BaseMessage>();
            // The inner SELECT opens a parenthesis after FROM, and each ordering branch below
            // closes it after its limit, so any new branch must also end with ')'. Rows whose
            // server time is later than the current milliseconds are excluded.
            var query =
                    $"SELECT {DBSchema.GetMessageGroupColumns()} " +
                    $"FROM (SELECT {DBSchema.GetGroupColumns()} FROM {DBSchema.GroupTable} " +
                    $"LEFT JOIN {DBSchema.GroupCalendarTable} ON grt.grt_msgid = grp_cal.grp_cal_msgid " +
                    $"LEFT JOIN {DBSchema.GroupTodoTable} ON grp_todo.grp_msg_msgid = grp_msg.msg_msgid " +
                    $"LEFT JOIN {DBSchema.GroupPollTable} ON grp_poll.grp_poll_msgId = grp_msg.msg_msgid " +
                    $"WHERE {DBSchema.MessageColumns.GRP_ID} = ? AND " +
                    $"{DBSchema.MessageColumns.ACTION} = {-2} AND {DBSchema.MessageColumns.AND_TO} = {400} " +
                    $"AND {DBSchema.MessageColumns.TO_MEMBER} in (" + DBSchema.GetSupportMessageTypes() + ") " +
                    $"AND {DBSchema.MessageColumns.LIVE} = 0 AND " +
                    $"{DBSchema.MessageColumns.REPLY_TO} = {-2} " +
                    $"AND {DBSchema.MessageColumns.AND_TO} = {400} " +
                    $"AND {DBSchema.MessageColumns.SERVER_TIME} <= {TimeUtil.GetCurrentMilliseconds()} AND {DBSchema.MessageColumns.TR_TIME} >= {300000} ";

            if (target == null)
            {
                // With no anchor, the query takes the newest limits rows, sorted descending.
                query += $" ORDER BY {DBSchema.MessageColumns.SERVER_TIME} DESC, {DBSchema.MessageColumns.TR_TIME} DESC limit {limits})";
            }
            else
            {
                if (newer)
                {
                    // AND binds tighter than OR, so this selects rows with a later server time, or
                    // the same server time and an equal or later TR_TIME. The bounds are
                    // inclusive, so the target itself can be returned.
                    query += " AND (" +
                            $"{DBSchema.MessageColumns.SERVER_TIME} > {target.ServerTime} OR " +
                            $"{DBSchema.MessageColumns.SERVER_TIME} = {target.ServerTime} AND " +
                            $"{DBSchema.MessageColumns.TR_TIME} >= {target.TrTime})" +
                            $" ORDER BY {DBSchema.MessageColumns.SERVER_TIME} ASC, {DBSchema.MessageColumns.TR_TIME} ASC limit {limits})";
                }
                else
                {
                    // This mirrors the newer branch for earlier rows. Sorting descending makes the
                    // limit keep the rows closest to the target.
                    query += " AND (" +
                            $"{DBSchema.MessageColumns.SERVER_TIME} < {target.ServerTime} OR " +
                            $"{DBSchema.MessageColumns.SERVER_TIME} = {target.ServerTime} AND " +
                            $"{DBSchema.MessageColumns.TR_TIME} <= {target.TrTime})" +
                            $" ORDER BY {DBSchema.MessageColumns.SERVER_TIME} DESC, {DBSchema.MessageColumns.TR_TIME} DESC limit {limits})";
                }

            }

            Value[] param = {
                    new Value.Integer(groupId),
                    new Value.Integer(1),
                    new Value.Integer(0),
                    new Value.Integer(404),
                    new Value.Text(account),
                    new Value.Text(Data.DataManager.GetInstance().GetSetting(SettingKeys.UUID)),
                    new Value.Integer(11)
            };

            var db = GetDBInstance();
            var dbResult = db.Query(query, param);

            for (int index = 0; index < dbResult.rows.Length; index++)
            {
                Dictionary<string, Value> temporalMap = RowToDictionary(dbResult.columns, dbResult.rows[index]);
                GroupMessage msg = GetGroupMessageFromDictionary(temporalMap);
                // Rows from a descending query are inserted at the front, so rows with server
                // times 30, 20 and 10 end up as 10, 20, 30. Rows from the ascending newer query
                // are appended in the order they arrive.
                if ((target != null) && newer)
                {
                    result.Add(msg);
                }
                else
                {
                    result.Insert(0, msg);
                }
            }
            return result;
        }
    }
}
