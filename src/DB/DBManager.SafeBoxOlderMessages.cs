using System.Collections.ObjectModel;
using System.Data.SQLite;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;

namespace LorraRex.DB;

internal partial class DBManager
{
    public ObservableCollection<SafeBoxMessage> GetSafeBoxMessagesByTwoTypesV2(int count, int messageType1, int messageType2)
    {
        var messages = new ObservableCollection<SafeBoxMessage>();
        var query = $@"SELECT 
                        _id,
                        number,
                        date,
                        type,
                        body,
                        read,
                        profile_name
                    FROM messages
                    WHERE (type = ? OR type = ?)
                    ORDER BY _id DESC
                    LIMIT {count};";
        var parameters = new Value[]
        {
            new Value.Integer(messageType1),
            new Value.Integer(messageType2)
        };
        var db = GetDBInstance();
        var result = db.Query(query, parameters);
        for (var i = 0; i < result.rows.Length; i++)
        {
            var dict = RowToDictionary(result.columns, result.rows[i]);
            var message = GetSafeBoxMessageFromDictionary(dict);
            messages.Add(message);
        }

        return messages;
    }

    public ObservableCollection<SafeBoxMessage> GetSafeBoxMessages(int count)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetSafeBoxMessagesV2(count);
        }
        var messages = new ObservableCollection<SafeBoxMessage>();
        var conn = CreateConnection(true);
        using (var cmd = new SQLiteCommand(conn))
        {
            cmd.CommandText = $"SELECT * FROM messages WHERE number = ? ORDER BY _id DESC LIMIT {count};";
            cmd.Parameters.AddWithValue("@number", -1);
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var message = GetSafeBoxMessageFromReader(reader);
                    messages.Add(message);
                }
            }
        }

        return messages;
    }

    public ObservableCollection<SafeBoxMessage> GetSafeBoxMessagesV2(int count)
    {
        var messages = new ObservableCollection<SafeBoxMessage>();
        var query = $@"SELECT 
                        _id,
                        number,
                        date,
                        type,
                        body,
                        read,
                        profile_name
                    FROM messages
                    WHERE number = ?
                    ORDER BY _id DESC
                    LIMIT {count};";
        var parameters = new Value[]
        {
            new Value.Integer(-1)
        };
        var db = GetDBInstance();
        var result = db.Query(query, parameters);
        for (var i = 0; i < result.rows.Length; i++)
        {
            var dict = RowToDictionary(result.columns, result.rows[i]);
            var message = GetSafeBoxMessageFromDictionary(dict);
            messages.Add(message);
        }

        return messages;
    }
    
    public ObservableCollection<SafeBoxMessage> GetOlderSafeBoxMessages(int count, long time)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetOlderSafeBoxMessagesV2(count, time);
        }
        var messages = new ObservableCollection<SafeBoxMessage>();
        var conn = CreateConnection(true);
        using (var cmd = new SQLiteCommand(conn))
        {
            cmd.CommandText = $@"
                         SELECT *
                         FROM messages 
                         WHERE _id < (
                             SELECT _id 
                                 FROM messages 
                                 WHERE (date = @date)
                                 LIMIT 1
                                 ) AND number = ?
                         ORDER BY _id DESC 
                         LIMIT {count};
                         ";
            cmd.Parameters.AddWithValue("@date", time);
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var message = GetSafeBoxMessageFromReader(reader);
                    messages.Add(message);
                }
            }
        }

        return messages;
    }

    public ObservableCollection<SafeBoxMessage> GetOlderSafeBoxMessagesV2(int count, long time)
    {
        var messages = new ObservableCollection<SafeBoxMessage>();
        #if DEBUG
        var query = $@"SELECT
                        messages._id,
                        number,
                        date,
                        type,
                        body,
                        read,
                        profile_name
                         FROM messages 
                         WHERE _id < (
                             SELECT _id 
                                 FROM messages 
                                 WHERE (date = ?)
                                 LIMIT 1
                                 ) AND number = -1
                         ORDER BY _id DESC 
                         LIMIT {count};";
        #else
        var query = $@"SELECT
                        messages._id,
                        number,
                        date,
                        type,
                        body,
                        read,
                        profile_name
                         FROM messages 
                         JOIN messages_cache cac
                         ON messages._id = cac.message_mapping_id
                         WHERE messages._id < (
                             SELECT messages._id 
                                 FROM messages 
                                 JOIN messages_cache cac2 
                                 ON messages._id = cac2.message_mapping_id
                                 WHERE (messages.date = ?)
                                 LIMIT 1
                                 ) 
                         ORDER BY messages._id DESC 
                         LIMIT {count};";
        #endif
        var parameters = new Value[]
        {
            new Value.Integer(time)
        };
        var db = GetDBInstance();
        var result = db.Query(query, parameters);
        for (var i = 0; i < result.rows.Length; i++)
        {
            var dict = RowToDictionary(result.columns, result.rows[i]);
            var message = GetSafeBoxMessageFromDictionary(dict);
            messages.Add(message);
        }
        
        return messages;
    }

    public ObservableCollection<SafeBoxMessage> GetOlderSafeBoxMessagesByType(int count, long time, int messageType)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetOlderSafeBoxMessagesByTypeV2(count, time, messageType);
        }
        var messages = new ObservableCollection<SafeBoxMessage>();
        var conn = CreateConnection(true);
        using (var cmd = new SQLiteCommand(conn))
        {
            cmd.CommandText = $@"
                         SELECT *
                         FROM messages 
                         WHERE _id < (
                             SELECT _id 
                                 FROM messages 
                                 WHERE (date = @date AND type = @type)
                                 LIMIT 1
                                 ) AND number = ?
                         ORDER BY _id DESC 
                         LIMIT {count};
                         ";
            cmd.Parameters.AddWithValue("@type", messageType);
            cmd.Parameters.AddWithValue("@date", time);
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var message = GetSafeBoxMessageFromReader(reader);
                    messages.Add(message);
                }
            }
        }

        return messages;
    }
    
    public ObservableCollection<SafeBoxMessage> GetOlderSafeBoxMessagesByTypeV2(int count, long time, int messageType)
    {
        var messages = new ObservableCollection<SafeBoxMessage>();
#if DEBUG
        var query = $@"SELECT
                            messages._id,
                            number,
                            date,
                            type,
                            body,
                            read,
                            profile_name
                         FROM messages 
                         WHERE _id < (
                             SELECT _id 
                                 FROM messages 
                                 WHERE (type = ? AND date = ?)
                                 LIMIT 1
                                 ) AND number = -1
                         ORDER BY _id DESC 
                         LIMIT {count};";
#else
        var query = $@"SELECT
                            messages._id,
                            number,
                            date,
                            type,
                            body,
                            read,
                            profile_name
                         FROM messages
                         JOIN messages_cache cac
                         ON messages._id = cac.message_mapping_id
                         WHERE messages._id < (
                             SELECT messages._id 
                                 FROM messages 
                                 JOIN messages_cache cac2
                                 ON messages._id = cac2.message_mapping_id
                                 WHERE (messages.type = ? AND messages.date = ?)
                                 LIMIT 1
                                 ) 
                         ORDER BY messages._id DESC 
                         LIMIT {count};";
#endif
        var parameters = new Value[]
        {
            new Value.Integer(messageType),
            new Value.Integer(time)
        };
        var db = GetDBInstance();
        var result = db.Query(query, parameters);
        for (var i = 0; i < result.rows.Length; i++)
        {
            var dict = RowToDictionary(result.columns, result.rows[i]);
            var message = GetSafeBoxMessageFromDictionary(dict);
            messages.Add(message);
        }
        
        return messages;
    }

    public ObservableCollection<SafeBoxMessage> GetOlderSafeBoxMessagesByTwoTypes(int count, long time, int messageType1, int messageType2)
    {
        if (ConstantUtil.USE_TALLERA_STORE)
        {
            return GetOlderSafeBoxMessagesByTwoTypesV2(count, time, messageType1, messageType2);
        }
        var messages = new ObservableCollection<SafeBoxMessage>();
        var conn = CreateConnection(true);
        using (var cmd = new SQLiteCommand(conn))
        {
            cmd.CommandText = $@"
                         SELECT *
                         FROM messages 
                         WHERE _id < (
                             SELECT _id 
                                 FROM messages 
                                 WHERE (type = @type1 OR type = @type2) AND date = @date
                                 LIMIT 1
                                 ) AND number = -1
                         ORDER BY _id DESC 
                         LIMIT {count};
                         ";
            cmd.Parameters.AddWithValue("@type1", messageType1);
            cmd.Parameters.AddWithValue("@type2", messageType2);
            cmd.Parameters.AddWithValue("@date", time);
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var message = GetSafeBoxMessageFromReader(reader);
                    messages.Add(message);
                }
            }
        }

        return messages;
    }
}
