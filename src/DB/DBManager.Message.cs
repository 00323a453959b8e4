/*
 * Reads and deletes group chat messages, with each store-backed method choosing between a local
 * SQLite connection and a WelsaLin TalleraDb instance according to ConstantUtil.USE_TALLERA_STORE.
 * The pin methods select or delete rows by group_serial and info_type conditions. GetGroupMessages
 * and GetGroupMessagesByTargetMsg build a window around an anchor message: an older batch, the
 * anchor, a newer batch, and then failed sends when the newer batch came back shorter than the
 * limit. GetGroupMessagesByTarget returns each batch oldest first, so these pieces join into one
 * chronological list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text.Json;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.DB;

partial class DBManager
{
    public ObservableCollection<BaseMessage> GetGroupPinMessages(GroupInfo groupInfo)
    {
        // The flag is read on every call, so the legacy SQLite query below runs only when the
        // Tallera store is off.
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetGroupPinMessagesV2(groupInfo);
        }

        var list = new ObservableCollection<BaseMessage>();
        SQLiteConnection conn = CreateConnection(true);
        string sql = "SELECT "
                    + "server_time, tr_time, group_id, group_serial, "
                    + "is_anonymous, msg_type, account, message, display_type, support_type, "
                    + "info_type, info_sub_type, data1, data2, data3, "
                    + "reply_msg_type, reply_serial, reply_text, reply_item_id, "
                    + "reply_item_original_text, reply_account, reply_nickname, reply_tr_time, reply_server_time, "
                    + "default_thumbnail_info, thumbnail_info, file_info, extern_data "
                    + $"FROM {DBSchema.TABLE_GROUPMSG} "
                    + $"WHERE group_id = {groupInfo.ID} "
                    + $"AND ({DBSchema.COLUMN_GROUP_SERIAL}/{DBSchema.MessageSerialWrapper} = {1} "
                    + $"AND display_type = {0} )"
                    + $"OR group_serial = {30} "
                    + $"OR group_serial = {5} "
                    + "AND info_type = 500 AND info_sub_type = 10 "
                    + $"ORDER BY {DBSchema.COLUMN_SERVER_TIME} DESC";
        SQLiteCommand cmd = new SQLiteCommand(conn);
        cmd.CommandText = sql;
        SQLiteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {

            // For each row, a new command on the same connection is passed to the row mapper
            // together with the reader.
            list.Add(GetGroupMessageFromReader(new SQLiteCommand(conn), reader));
        }
        reader.Close();

        return list;
    }

    public ObservableCollection<BaseMessage> GetGroupPinMessagesV2(GroupInfo groupInfo)
    {
        var list = new ObservableCollection<BaseMessage>();

        string sql = """
SELECT 
    server_time, tr_time, group_id, group_serial, 
    is_anonymous, msg_type, account, message, display_type, support_type, 
    info_type, info_sub_type, data1, data2, data3, 
    reply_msg_type, reply_serial, reply_text, reply_item_id, 
    reply_item_original_text, reply_account, reply_nickname, reply_tr_time, reply_server_time, 
    default_thumbnail_info, thumbnail_info, file_info, extern_data 
FROM messages 
WHERE group_id = ? 
AND ((group_serial / 100000000000 = ? 
AND display_type = ?) 
OR group_serial = -1000 
OR group_serial = -2000 
OR (info_type = 500 AND info_sub_type = 10)) 
ORDER BY server_time DESC
""";

        // Values bind by position to the three placeholders: the group id, 1 for the group_serial
        // quotient test, and 0 for display_type.
        WelsaLin.Value[] param =
        [
            new WelsaLin.Value.Integer(groupInfo.ID),
            new WelsaLin.Value.Integer(1),
            new WelsaLin.Value.Integer(0),
        ];

        WelsaLin.TalleraDb dbInstance = GetDBInstance();
        WelsaLin.QueryResult result = dbInstance.Query(sql, param);

        for (int i = 0; i < result.rows.Length; i++)
        {
            // Each row is paired with the result's column list into a name-keyed dictionary before
            // it is mapped to a message.
            Dictionary<string, WelsaLin.Value> row = RowToDictionary(result.columns, result.rows[i]);
            list.Add(GetGroupMessageFromDictionary(row));
        }

        return list;
    }

    /// <summary>
    /// Deletes pin-related rows of the group with display_type 0: rows matching the group_serial
    /// offset-and-modulo test, rows with serial -1000 or -2000 and server_time at or before
    /// serverTime, and info 500/10 rows with server_time at or before serverTime or tr_time before
    /// trTime.
    /// </summary>
    public void DeleteOlderGroupPinMessages(GroupInfo groupInfo, long serverTime, long trTime)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            DeleteOlderGroupPinMessagesV2(groupInfo, serverTime, trTime);
            return;
        }
        SQLiteConnection conn = CreateConnection(true);
        string sql = "DELETE FROM " + DBSchema.TABLE_GROUPMSG + " where "
                                    + "(display_type = @display and group_id = @groupId"
                                    + $" and ({DBSchema.COLUMN_GROUP_SERIAL}-{400} <= @groupSerial"
                                    + " and group_serial % " + 30 + " = @groupSerialMod))"
                                    + " or (display_type = @display and group_id = @groupId and group_serial in (-1000, -2000) and server_time <= @serverTime)"
                                    + " or (display_type = @display and group_id = @groupId and (info_type = 500 and info_sub_type = 10) and server_time <= @serverTime) "
                                    + " or (display_type = @display and group_id = @groupId and (info_type = 500 and info_sub_type = 10) and tr_time < @trTime)";
        SQLiteCommand cmd = new SQLiteCommand(conn);
        // Parameters bind by name to the @ placeholders, so the order in which they are added does
        // not matter here; groupSerial is bound to DBNull.
        cmd.Parameters.AddWithValue("display", 0);
        cmd.Parameters.AddWithValue("groupId", groupInfo.ID);
        cmd.Parameters.AddWithValue("groupSerial", DBNull.Value);
        cmd.Parameters.AddWithValue("groupSerialMod", 1);
        cmd.Parameters.AddWithValue("serverTime", serverTime);
        cmd.Parameters.AddWithValue("serverTime", serverTime);
        cmd.Parameters.AddWithValue("trTime", trTime);
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void DeleteOlderGroupPinMessagesV2(GroupInfo groupInfo, long serverTime, long trTime)
    {
        string sql = """
DELETE FROM messages 
where 
    (display_type = ? 
     AND group_id = ? 
     AND (group_serial - ? <= ? 
          AND group_serial % ? = ?))
    OR 
    (display_type = ? 
     AND group_id = ? 
     AND group_serial IN (-1000, -2000) 
     AND server_time <= ?)
    OR 
    (display_type = ? 
     AND group_id = ? 
     AND (info_type = 500 AND info_sub_type = 10) 
     AND server_time <= ?)
    OR 
    (display_type = ? 
     AND group_id = ? 
     AND (info_type = 500 AND info_sub_type = 10) 
     AND tr_time < ?);
""";
        // The 15 values bind by position and must follow the placeholder order. The first clause
        // takes display 0, group id, 400, null, 30 and 1; each of the three later clauses takes
        // display 0, the group id, and then serverTime, serverTime or trTime.
        WelsaLin.Value[] param =
        [
            new WelsaLin.Value.Integer(0),
            new WelsaLin.Value.Integer(groupInfo.ID),
            new WelsaLin.Value.Integer(400),
            new WelsaLin.Value.Null(),
            new WelsaLin.Value.Integer(30),
            new WelsaLin.Value.Integer(1),
            new WelsaLin.Value.Integer(0),
            new WelsaLin.Value.Integer(groupInfo.ID),
            new WelsaLin.Value.Integer(serverTime),
            new WelsaLin.Value.Integer(0),
            new WelsaLin.Value.Integer(groupInfo.ID),
            new WelsaLin.Value.Integer(serverTime),
            new WelsaLin.Value.Integer(0),
            new WelsaLin.Value.Integer(groupInfo.ID),
            new WelsaLin.Value.Integer(trTime),
        ];
 
        WelsaLin.TalleraDb dbInstance = GetDBInstance();
        dbInstance.Execute(sql, param);
    }



    public ObservableCollection<BaseMessage> GetGroupMessagesByTargetMsg(long groupId, BaseMessage target, int limits, out int index)
    {
        List<BaseMessage> list = GetGroupMessagesByTarget(groupId, target, limits, false);
        // index is the position the target will take in the returned collection. For example, with
        // limits 20 and 20 older rows found, the target sits at index 20.
        index = list.Count;
        // The caller's target object is flagged before it is inserted between the older and newer
        // batches.
        target.IsPinSelected = true;
        list.Add(target);
        List<BaseMessage> list2 = GetGroupMessagesByTarget(groupId, target, limits, true);
        list.AddRange(list2);
        // A newer batch shorter than limits means the query ran out of newer rows, so failed sends
        // are appended after the newest stored messages.
        if (list2.Count < limits)
        {
            List<BaseMessage> list3 = GetSendFailGroupMessages(groupId);
            list.AddRange(list3);
        }

        ObservableCollection<BaseMessage> observableCollection = new ObservableCollection<BaseMessage>(list);
        return observableCollection;
    }
 
    public ObservableCollection<BaseMessage> GetGroupMessages(GroupInfo groupInfo, int limits, out bool fUnreadEmpty)
    {
        long tickCount = TimeUtil.GetCurrentMilliseconds();

        ObservableCollection<BaseMessage> observableCollection = new ObservableCollection<BaseMessage>();
        // When there is no unread message, the window is simply the latest page plus failed sends.
        // Otherwise the first unread message becomes the anchor.
        GroupMessage firstUnreadGroupMessage = GetFirstUnreadGroupMessage(groupInfo);
        if (firstUnreadGroupMessage == null)
        {
            List<BaseMessage> list = GetGroupMessagesByTarget(groupInfo.ID, null, limits, false);
            List<BaseMessage> list2 = GetSendFailGroupMessages(groupInfo.ID);
            list.AddRange(list2);
            observableCollection = new ObservableCollection<BaseMessage>(list);
            fUnreadEmpty = true;
        }
        else
        {
            List<BaseMessage> list3 = GetGroupMessagesByTarget(groupInfo.ID, firstUnreadGroupMessage, limits, false);
            list3.Add(firstUnreadGroupMessage);
            List<BaseMessage> list4 = GetGroupMessagesByTarget(groupInfo.ID, firstUnreadGroupMessage, limits, true);
            list3.AddRange(list4);
            if (list4.Count < limits)
            {
                List<BaseMessage> list5 = GetSendFailGroupMessages(groupInfo.ID);
                list3.AddRange(list5);
                // fUnreadEmpty is true when there is no unread anchor or when the newer batch
                // reached the end. It is false when more newer rows may remain beyond the limit.
                fUnreadEmpty = true;
            }
            else
            {
                fUnreadEmpty = false;
            }

            observableCollection = new ObservableCollection<BaseMessage>(list3);
        }

        return observableCollection;
    }

    public List<BaseMessage> GetGroupMessagesByTarget(long groupId, BaseMessage? target, int limits, bool newer)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetGroupMessagesByTargetV2(groupId, target, limits, newer);
        }

        string account = DataManager.GetInstance().GetAccount();
        GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);
        // For GroupType 1 the account filter compares against the group's AnonymousName instead of
        // the signed-in account.
        if (groupInfo != null && groupInfo.GroupType == 1)
        {
            account = groupInfo.AnonymousName;
        }

        List<BaseMessage> list = new List<BaseMessage>();
        // The filter keeps display_type 0 rows with support_type -2 or 400 and a supported
        // msg_type. It drops rows whose group_serial quotient by 100000000000 equals the bound
        // value unless they match account, and drops info 404/11 rows. It also drops rows whose
        // adjusted time equals the UUID setting and rows from accounts listed in blind for the
        // group. The current-millisecond cutoff is fixed when the string is built.
        string sql = $"SELECT server_time, tr_time, group_id, group_serial, is_anonymous, msg_type, account, message, display_type, support_type, info_type, info_sub_type, data1, data2, data3, reply_msg_type, reply_serial, reply_text, reply_item_id, reply_item_original_text, reply_account, reply_nickname, reply_tr_time, reply_server_time, default_thumbnail_info, thumbnail_info, file_info, extern_data FROM {DBSchema.TABLE_GROUPMSG} WHERE group_id = @groupId AND aggregated_msg_type = 0 AND aggregated_display_type IN (0, 11) AND (group_serial/100000000000 != @anonymousGroupMessageSerial OR account = @account) AND display_type = {0} AND (support_type = {-2} or support_type = {400}) AND msg_type IN ({DBSchema.GetSupportMessageTypes()}) AND (info_type != {404} OR info_sub_type != {11}) AND (server_time - (info_type * 10) - info_sub_type) != @myLoginTime AND account NOT IN (SELECT account FROM blind WHERE group_id = @groupId) AND (support_type NOT IN ({-2}, {400}) OR group_serial > {TimeUtil.GetCurrentMilliseconds()} - {300000})";
        // Keyset paging around the target uses the adjusted time server_time - info_type*10 -
        // info_sub_type, with tr_time as the tie-break. For example, with target ServerTime 5000
        // and TrTime 7, older means an adjusted value below 5000, or exactly 5000 with tr_time
        // below 7.
        sql = ((target != null) ? (sql + $" AND {((!newer) ? $"(server_time - (info_type * 10) - info_sub_type < {target.ServerTime} OR (server_time - (info_type * 10) - info_sub_type = {target.ServerTime} AND tr_time < {target.TrTime}))" : $"(server_time - (info_type * 10) - info_sub_type > {target.ServerTime} OR (server_time - (info_type * 10) - info_sub_type = {target.ServerTime} AND tr_time > {target.TrTime}))")}") : sql);
        // Descending order for the latest page or an older batch, and ascending order for a newer
        // batch, make LIMIT keep the rows nearest to the anchor.
        sql += ((target == null || !newer) ? $" ORDER BY {DBSchema.COLUMN_SERVER_TIME} DESC, {DBSchema.COLUMN_TR_TIME} DESC LIMIT @limit " : $" ORDER BY {DBSchema.COLUMN_SERVER_TIME} ASC, {DBSchema.COLUMN_TR_TIME} ASC LIMIT @limit ");
        SQLiteConnection connection = CreateConnection(reader: true);
        SQLiteCommand sQLiteCommand = new SQLiteCommand(connection);
        sQLiteCommand.CommandText = sql;
        sQLiteCommand.Parameters.AddWithValue("groupId", groupId);
        sQLiteCommand.Parameters.AddWithValue("anonymousGroupMessageSerial", 1);
        sQLiteCommand.Parameters.AddWithValue("account", account);
        sQLiteCommand.Parameters.AddWithValue("myLoginTime", DataManager.GetInstance().GetSetting(SettingKeys.UUID));
        sQLiteCommand.Parameters.AddWithValue("limit", limits);
        SQLiteDataReader sQLiteDataReader = sQLiteCommand.ExecuteReader();
        while (sQLiteDataReader.Read())
        {
            GroupMessage item = GetGroupMessageFromReader(new SQLiteCommand(connection), sQLiteDataReader);
            if (target != null && newer)
            {
                list.Add(item);
            }
            else
            {
                // Descending rows are inserted at the front so that the list ends oldest first;
                // for example, rows read as 30, 20, 10 become [10, 20, 30]. Ascending rows are
                // already in that order and are appended.
                list.Insert(0, item);
            }
        }
        sQLiteDataReader.Close();
        return list;
    }
}
