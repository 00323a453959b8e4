/*
 * Looks up single messages, either one-to-one or group, by unique ID or by album global ID, and
 * updates a message's status by unique ID. Each lookup checks ConstantUtil.USE_TALLERA_STORE: when
 * it is set, it hands off to its V2 twin, which binds Value parameters and runs the query through
 * GetDBInstance(); otherwise it runs the same SQL through a SQLiteCommand on
 * CreateConnection(true). Every lookup returns null when no row matches. The two paths differ on
 * multiple matches: the SQLite readers keep the last row read, while the V2 loops keep only the
 * first.
 */
using System;
using System.Data.SQLite;
using LorraRex.DB.Data;
using LorraRex.DB.OrmLiteBridge;
using LorraRex.Util;
using LorraRex.Util.Config;
using WelsaLin;

namespace LorraRex.DB;

internal partial class DBManager
{
    public void UpdateMessageStatusByUniqueIdV2(string uniqueId, int status, bool isGroup)
    {
        try
        {
            // isBusy is set before any work and cleared in finally, so it is false again after
            // both success and failure.
            isBusy = true;
            // The table is picked by isGroup, so the same call serves both message tables. Status
            // binds to the first placeholder and the unique ID to the second, matching the order
            // of rawValue.
            string sqlUpdateMessageStatusByUniqueId = $"update {(isGroup ? Message.GROUP_MESSAGE_TABLE : Message.MESSAGE_TABLE)} set msgStatus = ? where uniqueID = ?";
            Value[] rawValue = { new Value.Integer(status), new Value.Text(uniqueId) };
            var tallerastoreDB = GetDBInstance();
            tallerastoreDB.Execute(sqlUpdateMessageStatusByUniqueId, rawValue);
        }
        catch (Exception e)
        {
            // Failures are only logged at debug level and never rethrown, so callers cannot tell
            // whether the update happened.
            LogUtil.GetInstance().Debug(typeof(DBManager), "updateMessageStatusByUniqueId exception: " + e.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    public Message GetMessageByUniqueID(string uniqueId)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetMessageByUniqueIDV2(uniqueId);
        }

        // The legacy path reads from a fresh connection. The reader is closed before returning,
        // but the connection is not closed here.
        var dbcon = CreateConnection(true);
        string queryMessageByUniqueID = "select m1.mid, m1.channel, seqId, m1.mtime, m1.status, msgStatus, m1.type, m1.`from`, m1.`to`, m1.json, m1.js, m1.hiddenMsg, m1.burntMessageTime, m1.isSelf, m1.isGroup, m1.assetDownloaded, m1.bodyDownloaded, m1.quote_msgId, m1.quote_seqId, isFav, isNReplyEvent, uniqueID, m1.messageReactions, m1.totalThreadReplies, m1.globalID, m1.senderPhoneNumber, m1.replyMessageUniqueID from message as m1 where uniqueID = ?";
        var cmd1 = new SQLiteCommand(dbcon);
        cmd1.CommandText = queryMessageByUniqueID;
        // The query uses a positional ? placeholder, and the unique ID is its only parameter.
        cmd1.Parameters.AddWithValue("uniqueID", uniqueId);
        var reader = cmd1.ExecuteReader();
        Message message = null;
        // Each row read overwrites message, so with duplicate unique IDs the last row wins. With
        // no rows, the result stays null.
        if (reader.HasRows)
            while (reader.Read())
                message = GetMessageFromReader(new SQLiteCommand(dbcon), reader);

        reader.Close();
        return message;
    }

    public Message GetMessageByUniqueIDV2(string uniqueId)
    {
        Message message = null;
        var queryMessageByUniqueID = "select m1.mid, m1.channel, seqId, m1.mtime, m1.status, msgStatus, m1.type, m1.`from`, m1.`to`, m1.json, m1.js, m1.hiddenMsg, m1.burntMessageTime, m1.isSelf, m1.isGroup, m1.assetDownloaded, m1.bodyDownloaded, m1.quote_msgId, m1.quote_seqId, isFav, isNReplyEvent, uniqueID, m1.messageReactions, m1.totalThreadReplies, m1.globalID, m1.senderPhoneNumber, m1.replyMessageUniqueID from message as m1 where uniqueID = ?";
        Value[] rawValue = { new Value.Text(uniqueId) };
        var tallerastoreDB = GetDBInstance();
        var queryResult = tallerastoreDB.Query(queryMessageByUniqueID, rawValue);
        // The loop exits after the first row, so only the first match is mapped. An empty result
        // leaves message null.
        for (var i = 0; i < queryResult.rows.Length; i++)
        {
            var dict = RowToDictionary(queryResult.columns, queryResult.rows[i]);
            message = GetMessageFromDictionary(dict);
            break;
        }

        return message;
    }

    public GroupMessage GetGroupMessageByUniqueID(string uniqueId)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetGroupMessageByUniqueIDV2(uniqueId);
        }

        var dbcon = CreateConnection(true);
        // This query matches the one-to-one query but reads the groupMessage table and adds
        // agora_call_id and broadcast to the column list.
        string queryMessageByUniqueID = "select m1.mid, m1.channel, seqId, m1.mtime, m1.status, msgStatus, m1.type, m1.`from`, m1.`to`, m1.json, m1.js, m1.hiddenMsg, m1.burntMessageTime, m1.isSelf, m1.isGroup, m1.assetDownloaded, m1.bodyDownloaded, m1.quote_msgId, m1.quote_seqId, isFav, isNReplyEvent, uniqueID, m1.messageReactions, m1.totalThreadReplies, m1.globalID, m1.senderPhoneNumber, m1.replyMessageUniqueID , m1.agora_call_id, m1.broadcast  from groupMessage as m1 where uniqueID = ?";
        var cmd1 = new SQLiteCommand(dbcon);
        cmd1.CommandText = queryMessageByUniqueID;
        cmd1.Parameters.AddWithValue("uniqueID", uniqueId);
        var reader = cmd1.ExecuteReader();
        GroupMessage message = null;
        if (reader.HasRows)
            while (reader.Read())
                message = GetGroupMessageFromReader(new SQLiteCommand(dbcon), reader);
        reader.Close();
        return message;
    }

    public GroupMessage GetGroupMessageByUniqueIDV2(string uniqueId)
    {
        GroupMessage message = null;
        var queryMessageByUniqueID = "select m1.mid, m1.channel, seqId, m1.mtime, m1.status, msgStatus, m1.type, m1.`from`, m1.`to`, m1.json, m1.js, m1.hiddenMsg, m1.burntMessageTime, m1.isSelf, m1.isGroup, m1.assetDownloaded, m1.bodyDownloaded, m1.quote_msgId, m1.quote_seqId, isFav, isNReplyEvent, uniqueID, m1.messageReactions, m1.totalThreadReplies, m1.globalID, m1.senderPhoneNumber, m1.replyMessageUniqueID , m1.agora_call_id, m1.broadcast  from groupMessage as m1 where uniqueID = ?";
        Value[] rawValue = { new Value.Text(uniqueId) };
        var tallerastoreDB = GetDBInstance();
        var queryResult = tallerastoreDB.Query(queryMessageByUniqueID, rawValue);
        // Only the first row is mapped, because the loop breaks after one pass.
        for (var i = 0; i < queryResult.rows.Length; i++)
        {
            var dict = RowToDictionary(queryResult.columns, queryResult.rows[i]);
            message = GetGroupMessageFromDictionary(dict);
            break;
        }
        return message;
    }

    public Message GetMessageByAlbumGlobalID(long globalId, bool ignoreDelete = false)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetMessageByAlbumGlobalIDV2(globalId, ignoreDelete);
        }

        var dbcon = CreateConnection(true);
        // The global ID is concatenated into the SQL as decimal text. For example, 42 yields the
        // condition "=42", which is appended to the TABLE_MESSAGE prefix.
        string album_query = TABLE_MESSAGE + DBConstants.MSG_GLOBAL_ID + "=" + globalId.ToString();
        if (ignoreDelete)
        {
            // When ignoreDelete is true, rows whose status key equals 400 are excluded.
            album_query += " and " + DataRecord.STATUS_KEY + " <> " + 400.ToString();
        }

        // The terminating semicolon is added after the optional status condition, so the condition
        // is always part of the statement.
        album_query += ";";
        var cmd = new SQLiteCommand(dbcon);
        cmd.CommandText = album_query;

        var reader = cmd.ExecuteReader();
        Message message = null;
        // There is no HasRows guard here. The while loop alone handles empty results, and the last
        // matching row wins.
        while (reader.Read())
            message = GetMessageFromReader(new SQLiteCommand(dbcon), reader);

        reader.Close();
        return message;
    }

    public Message GetMessageByAlbumGlobalIDV2(long globalId, bool ignoreDelete = false)
    {
        Message message = null;
        // Unlike the legacy twin, the global ID is bound through a placeholder rather than
        // concatenated into the SQL.
        var queryMessageByAlbumQuery = TABLE_MESSAGE + DBConstants.MSG_GLOBAL_ID + "= ?";
        if (ignoreDelete)
        {
            queryMessageByAlbumQuery += " and " + DataRecord.STATUS_KEY + " <> ?";
        }

        queryMessageByAlbumQuery += ";";
        // Values bind in order: globalId to the global ID placeholder and 400 to the status
        // placeholder. Both values are built whether or not ignoreDelete added that second
        // placeholder.
        Value[] rawValue = { new Value.Integer(globalId), new Value.Integer(400) };
        var tallerastoreDB = GetDBInstance();
        var queryResult = tallerastoreDB.Query(queryMessageByAlbumQuery, rawValue);
        for (var i = 0; i < queryResult.rows.Length; i++)
        {
            var dict = RowToDictionary(queryResult.columns, queryResult.rows[i]);
            message = GetMessageFromDictionary(dict);
            break;
        }
        return message;
    }

    public GroupMessage GetGroupMessageByAlbumGlobalID(long globalId, bool ignoreDelete = false)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetGroupMessageByAlbumGlobalIDV2(globalId, ignoreDelete);
        }

        var dbcon = CreateConnection(true);
        // This is the group-table form of the concatenated query. For example, globalId 7 with
        // ignoreDelete true gives "=7 and <status key> <> 400;".
        string album_query = TABLE_GROUP_MESSAGE + DBConstants.MSG_GLOBAL_ID + "=" + globalId.ToString();
        if (ignoreDelete)
        {
            album_query += " and " + DataRecord.STATUS_KEY + " <> " + 400.ToString();
        }

        album_query += ";";
        var cmd = new SQLiteCommand(dbcon);
        cmd.CommandText = album_query;

        var reader = cmd.ExecuteReader();
        GroupMessage message = null;
        // Each row read replaces message, so the last matching group row is returned, or null if
        // none.
        while (reader.Read())
            message = GetGroupMessageFromReader(new SQLiteCommand(dbcon), reader);

        reader.Close();
        return message;
    }


    public GroupMessage GetGroupMessageByAlbumGlobalIDV2(long globalId, bool ignoreDelete = false)
    {
        GroupMessage message = null;
        // Same placeholder form as the one-to-one V2 lookup, but built on the TABLE_GROUP_MESSAGE
        // prefix.
        var queryGroupMessageByAlbumQuery = TABLE_GROUP_MESSAGE + DBConstants.MSG_GLOBAL_ID + "= ?";
        if (ignoreDelete)
        {
            queryGroupMessageByAlbumQuery += " and " + DataRecord.STATUS_KEY + " <> ?";
        }

        queryGroupMessageByAlbumQuery += ";";
        // globalId fills the first placeholder, and 400 fills the status placeholder when
        // ignoreDelete is true.
        Value[] rawValue = { new Value.Integer(globalId), new Value.Integer(400) };
        var tallerastoreDB = GetDBInstance();
        var queryResult = tallerastoreDB.Query(queryGroupMessageByAlbumQuery, rawValue);
        // The break keeps only the first returned row. No rows leaves the result null.
        for (var i = 0; i < queryResult.rows.Length; i++)
        {
            var dict = RowToDictionary(queryResult.columns, queryResult.rows[i]);
            message = GetGroupMessageFromDictionary(dict);
            break;
        }
        return message;
    }
}
