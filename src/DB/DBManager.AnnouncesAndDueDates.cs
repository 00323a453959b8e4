/*
 * Reads announcement rows and due-date rows. GetAnnouncesV2 first loads every announce in a
 * contact's room that its related rows have not cancelled out. It then adds older rows, either
 * from before the earliest loaded one or from before a time the caller gives. GetDueDateMessages
 * uses ConstantUtil.USE_TALLERA_STORE to choose between its own SQLite path and
 * GetDueDateMessagesV2. Both paths scan the message table and then the group_message table, and
 * append the results in that order. Each row becomes an object through the shared RowToDictionary
 * and Get...FromDictionary or Get...FromReader helpers.
 */
using LorraRex.DB.Data;
using WelsaLin;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace LorraRex.DB
{
  partial class DBManager
  {
    /// <summary>
    /// Returns announces in ascending timestamp order. Every query reads newest first, and each row
    /// is inserted at index 0, so the oldest row ends up first. A time of -1 means fill from before
    /// the earliest active announce; any other value pages back from that time. limits is written
    /// straight into LIMIT, and in SQLite a negative LIMIT sets no bound.
    /// </summary>
    public ObservableCollection<BaseMessage> GetAnnouncesV2(Contact contact, long time, int limits)
    {
      ObservableCollection<BaseMessage> announces = new ObservableCollection<BaseMessage>();
      long roomId = GetChatRoomIdByAccountName(contact.AccountName, 2);
      // An unknown room yields an empty collection, and no query runs.
      if (roomId == -1) return announces;

      // Hides an announce whose related type 10 and type 11 rows cancel out. The first SUM adds +1
      // for each type 10 row and -1 for each type 11 row. One of each gives 0, so the announce is
      // hidden. Two 10s and one 11 give 1, so it is kept. Two 11s and no 10 fail the first test
      // but meet the second clause, so it is hidden. Announces with no related rows are kept.
      // There is no LIMIT, so every such announce loads.
      string query = """
      SELECT * FROM message
      WHERE chat_room_id = ?
      AND type IN (9, 12)
      AND status != -1
      AND id NOT IN (
          SELECT related_id FROM message 
          WHERE chat_room_id = ?
          AND status != -1
          AND type IN (10, 11)
          GROUP BY related_id
          HAVING
              (
                  SUM(CASE WHEN type = 10 THEN 1 ELSE -1 END) = 0
                  OR (SUM(CASE WHEN type = 11 THEN 1 ELSE 0 END) >= 1 AND SUM(CASE WHEN type = 10 THEN 1 ELSE 0 END) <= 0)
              )
              AND related_id != -1
      )
      ORDER BY timestamp DESC
      """;
      // The query has two plain ? markers, so roomId is passed once for each.
      Value[] pars = {new Value.Integer(roomId), new Value.Integer(roomId)};
      WelsaLin.TalleraDb dBInstance = GetDBInstance();
      WelsaLin.QueryResult result = dBInstance.Query(query, pars);
      for (int i = 0; i < result.rows.Length; i++)
      {
        Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[i]);
        announces.Insert(0, GetAnnounceFromDictionary(row));
      }
      if (time == -1)
      {
        // With no active announce, falls back to type 9 rows that have no live type 10 or 11 row
        // pointing at them at all.
        if (announces.Count == 0)
        {
          query = 
          $"""
          SELECT * FROM message
          WHERE chat_room_id = ?1
          AND type = 9
          AND status != -1
          AND id NOT IN (
              SELECT related_id FROM message 
              WHERE chat_room_id = ?1
              AND status != -1
              AND type IN (10, 11)
          )
          ORDER BY timestamp DESC
          LIMIT {limits};
          """;
        }
        else
        {
          // After the reversed inserts, announces[0] is the oldest row, so this loads rows older
          // than its StartDate. The cast relies on GetAnnounceFromDictionary having returned an
          // Announce.
          query = 
          $"""
          SELECT * FROM message
          WHERE chat_room_id = ?1
          AND type IN (9, 12)
          AND status != -1
          AND id NOT IN (
              SELECT related_id FROM message 
              WHERE chat_room_id = ?1
              AND status != -1
              AND type IN (10, 11)
              GROUP by related_id
              HAVING
                  (
                      SUM(CASE WHEN type = 10 THEN 1 ELSE -1 END) = 0
                      OR (SUM(CASE WHEN type = 11 THEN 1 ELSE 0 END) >= 1 AND SUM(CASE WHEN type = 10 THEN 1 ELSE 0 END) <= 0)
                  )
                  AND related_id != -1
          )
          AND timestamp < {((Announce)announces[0]).StartDate}
          ORDER BY timestamp DESC
          LIMIT {limits};
          """;
        }
        // ?1 is a numbered marker used twice, so one value binds both uses.
        pars = new Value[] { new Value.Integer(roomId) };
        result = dBInstance.Query(query, pars);
        // Older rows are prepended, which keeps the whole collection in ascending order.
        for (int j = 0; j < result.rows.Length; j++)
        {
          Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[j]);
          announces.Insert(0, GetAnnounceFromDictionary(row));
        }
      }
      else
      {
        query = 
        $"""
        SELECT * FROM message
        WHERE chat_room_id = ?1
        AND type IN (9, 12)
        AND status != -1
        AND id NOT IN (
            SELECT related_id FROM message 
            WHERE chat_room_id = ?1
            AND status != -1
            AND type IN (10, 11)
            GROUP BY related_id
            HAVING
                (
                    SUM(CASE WHEN type = 10 THEN 1 ELSE -1 END) = 0
                    OR (SUM(CASE WHEN type = 11 THEN 1 ELSE 0 END) >= 1 AND SUM(CASE WHEN type = 10 THEN 1 ELSE 0 END) <= 0)
                )
                AND related_id != -1
        )
        AND timestamp < ?2
        ORDER BY timestamp DESC
        LIMIT {limits};
        """;
        // ?1 takes the room id and ?2 the cut-off time.
        pars = new Value[] { new Value.Integer(roomId), new Value.Integer(time) };
        result = dBInstance.Query(query, pars);
        for (int k = 0; k < result.rows.Length; k++)
        {
          Dictionary<string, Value> row = RowToDictionary(result.columns, result.rows[k]);
          announces.Insert(0, GetAnnounceFromDictionary(row));
        }
      }
      return announces;
    }

    public List<BaseMessage> GetDueDateMessages(long duedateMaxTime)
    {
      if (Util.ConstantUtil.USE_TALLERA_STORE) return GetDueDateMessagesV2(duedateMaxTime);
      List<BaseMessage> messages = new List<BaseMessage>();
      System.Data.SQLite.SQLiteConnection conn = CreateConnection(true);
      // Selects one-to-one messages in rooms listed in active_chat_rooms whose due_date is set and
      // no later than duedateMaxTime. It leaves out any message that has a type 41 row not marked
      // deleted (status -1) pointing at it. HAVING MAX(timestamp) keeps a group only when that
      // value is non-zero and not NULL.
      string sql = $"""
                SELECT * FROM message
                WHERE chat_room_id IN (
                    SELECT distinct chat_room_id FROM active_chat_rooms
                )
                AND type IN (1, -2, 400, 1, 401)
                AND id NOT IN (
                    SELECT rm.related_id FROM message rm
                    WHERE rm.chat_room_id = chat_room_id
                    AND rm.related_id = message.id 
                    AND rm.type = 41 
                    AND rm.status != -1
                )
                AND due_date IS NOT NULL
                AND due_date <= {duedateMaxTime}
                GROUP BY id
                HAVING MAX(timestamp)
                ORDER BY timestamp ASC;
                """;
      var sqlCommand = new System.Data.SQLite.SQLiteCommand(conn)
      {
        CommandText = sql
      };
      System.Data.SQLite.SQLiteDataReader sqlReader = sqlCommand.ExecuteReader();
      while (sqlReader.Read())
      {
        // Each row is mapped with a new command on the same connection.
        messages.Add(GetMessageFromReader(new System.Data.SQLite.SQLiteCommand(conn), sqlReader));
      }
      // The first reader is closed before the second command runs on the same connection.
      sqlReader.Close();
      sqlCommand.Cancel();

      // Applies the same filter to group_message. Its rows are appended after the one-to-one rows,
      // so the list is sorted by timestamp only within each table.
      sql = $"""
                SELECT * FROM group_message
                WHERE chat_room_id IN (
                    SELECT distinct chat_room_id FROM active_chat_rooms
                )
                AND type IN (1, -2, 400, 401)
                AND id NOT IN (
                    SELECT rm.related_id FROM group_message rm
                    WHERE rm.chat_room_id = chat_room_id
                    AND rm.related_id = group_message.id 
                    AND rm.type = 41 
                    AND rm.status != -1
                )
                AND due_date IS NOT NULL
                AND due_date <= {duedateMaxTime}
                GROUP BY id
                HAVING MAX(timestamp)
                ORDER BY timestamp ASC;
                """;
      sqlCommand = new System.Data.SQLite.SQLiteCommand(conn)
      {
        CommandText = sql
      };
      sqlReader = sqlCommand.ExecuteReader();
      while (sqlReader.Read())
      {
        messages.Add(GetGroupMessageFromReader(new System.Data.SQLite.SQLiteCommand(conn), sqlReader));
      }
      sqlReader.Close();
      return messages;
    }
    public List<BaseMessage> GetDueDateMessagesV2(long duedateMaxTime)
    {
      List<BaseMessage> messages = new List<BaseMessage>();
      // Uses the same filter as the SQLite path, but binds duedateMaxTime to ? instead of writing
      // it into the text.
      string query = $"SELECT * FROM message WHERE" +
                $" chat_room_id IN (SELECT distinct chat_room_id FROM active_chat_rooms)" +
                $" AND type IN (1, -2, 400, 401)" +
                $" AND id NOT IN (SELECT rm.related_id FROM message rm WHERE rm.chat_room_id = chat_room_id AND rm.related_id = message.id AND rm.type = 41 AND rm.status != -1)" +
                $"AND due_date IS NOT NULL" +
                $" AND due_date <= ?" +
                $" GROUP BY id HAVING MAX(timestamp)" +
                $" ORDER BY timestamp ASC;";

      Value[] parameters = {new Value.Integer(duedateMaxTime)};
      WelsaLin.TalleraDb dbInstance = GetDBInstance();
      WelsaLin.QueryResult result = dbInstance.Query(query, parameters);
      for (int i = 0; i < result.rows.Length; i++)
      {
        var row = RowToDictionary(result.columns, result.rows[i]);
        messages.Add(GetMessageFromDictionary(row));
      }
      query = $"SELECT * FROM group_message WHERE" +
                $" chat_room_id IN (SELECT distinct chat_room_id FROM active_chat_rooms)" +
                $" AND type IN (1, -2, 400, 401)" +
                $" AND id NOT IN (SELECT rm.related_id FROM group_message rm WHERE rm.chat_room_id = chat_room_id AND rm.related_id = group_message.id AND rm.type = 41 AND rm.status != -1)" +
                $"AND due_date IS NOT NULL" +
                $" AND due_date <= ?" +
                $" GROUP BY id HAVING MAX(timestamp)" +
                $" ORDER BY timestamp ASC;";
      // The one-element parameter array is reused because this query also has a single ? marker.
      result = dbInstance.Query(query, parameters);
      for (int i = 0; i < result.rows.Length; i++)
      {
        var row = RowToDictionary(result.columns, result.rows[i]);
        messages.Add(GetGroupMessageFromDictionary(row));
      }
      return messages;
    }
  }
}
