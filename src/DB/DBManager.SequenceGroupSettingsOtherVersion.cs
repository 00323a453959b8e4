/*
 * Stores per-topic sequence ids and per-group settings, and maps task and message-state rows. Each
 * setter with a store switch checks ConstantUtil.USE_LETSTALK_STORE and, when it is set, hands off
 * to its V2 twin, which binds ? arguments on the instance from GetDBInstance. Otherwise it uses
 * the SQLite connection from CreateConnection(true) with @p parameters. The writers set the shared
 * isBusy flag to true while they work and back to false afterwards, and two legacy updates also
 * hold dbLock.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using log4net;
using WelsaLin;
using LorraRex.Calendar;
using LorraRex.Enums;
using LorraRex.Messages.Data;
using LorraRex.Util;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorraRex.Messages;
using System.Data.SQLite;

namespace LorraRex.DB
{
  partial class DBManager
  {
    /// <summary>
    /// Writes or overwrites the sequence id and server time for one topic. The catch logs and
    /// swallows any error, so isBusy is always reset to false afterwards.
    /// </summary>
    public void SetLastSequenceID(string topic, long sequence_id, long serverTime)
    {
      if (ConstantUtil.USE_LETSTALK_STORE)
      {
        SetLastSequenceIDV2(topic, sequence_id, serverTime);
        return;
      }

      SQLiteConnection conn = CreateConnection(true);
      try
      {
        isBusy = true;
        SQLiteCommand cmd = new SQLiteCommand(conn);
        cmd.CommandText =
          @"INSERT OR REPLACE INTO TOPIC(topic, sequence_id, server_time)
            VALUES ("
          + "@p1, "
          + "@p2, "
          + "@p3);";
        cmd.Parameters.AddWithValue("@p1", topic);
        cmd.Parameters.AddWithValue("@p2", sequence_id);
        cmd.Parameters.AddWithValue("@p3", serverTime);
        cmd.ExecuteNonQuery();
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), exc.StackTrace);
      }
      isBusy = false;
    }

    /// <summary>
    /// REPLACE INTO here behaves the same as INSERT OR REPLACE in the legacy path. The topic is
    /// bound as text and both numbers as integers.
    /// </summary>
    public void SetLastSequenceIDV2(string topic, long sequence_id, long serverTime)
    {
      try
      {
        isBusy = true;
        String replacementSql = @"REPLACE INTO TOPIC(topic, sequence_id, server_time) VALUES (?, ?, ?);";
        WelsaLin.Value[] replacementVariables = {
          new WelsaLin.Value.Text(topic),
          new WelsaLin.Value.Integer(sequence_id),
          new WelsaLin.Value.Integer(serverTime),
        };

        WelsaLin.LetstalkDb letstalkDb = GetDBInstance();
        letstalkDb.Execute(replacementSql, replacementVariables);
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), "Error DBManager.SetLastSequenceIDV2() " + exc.Message);
      }
      isBusy = false;
    }

    /// <summary>
    /// Returns the sequence id of the first matching row, or 0 when the topic has no row. This
    /// legacy path has no try, so a query or parse error reaches the caller.
    /// </summary>
    public long GetLastSequenceID(string topic)
    {
      if (ConstantUtil.USE_LETSTALK_STORE)
      {
        return GetLastSequenceIDV2(topic);
      }

      long result = (long)0;
      SQLiteConnection conn = CreateConnection(true);
      SQLiteCommand cmd = new SQLiteCommand(conn);
      cmd.CommandText = "select sequence_id from TOPIC where topic = @p1";
      cmd.Parameters.AddWithValue("@p1", topic);
      SQLiteDataReader dataReader;
      dataReader = cmd.ExecuteReader();
      while (dataReader.Read())
      {
        result = long.Parse(dataReader["sequence_id"].ToString());
        break;
      }
      dataReader.Close();
      cmd.Cancel();
      return result;
    }

    /// <summary>
    /// values[0] is sequence_id, the only column selected. An empty result leaves the default of 0.
    /// </summary>
    public long GetLastSequenceIDV2(string topic)
    {
      long result = (long)0;
      String query = "select sequence_id from TOPIC where topic = ?";
      WelsaLin.Value[] queryVariables = { new WelsaLin.Value.Text(topic) };
      WelsaLin.LetstalkDb letstalkDb = GetDBInstance();
      WelsaLin.QueryResult queryResult = letstalkDb.Query(query, queryVariables);

      if (queryResult.rows.Length != 0)
      {
        result = GetLongValue(queryResult.rows[0].values[0]);
      }

      return result;
    }

    /// <summary>
    /// TaskData takes its fields in the order ip, last_time, uid, uin.
    /// </summary>
    public TaskData GetTaskDataFromReader(SQLiteDataReader dataReader)
    {
      TaskData result = new TaskData(dataReader["ip"].ToString(), long.Parse(dataReader["last_time"].ToString()),
        long.Parse(dataReader["uid"].ToString()), int.Parse(dataReader["uin"].ToString()));
      return result;
    }

    /// <summary>
    /// Dictionary twin of GetTaskDataFromReader, with the same field order and keys.
    /// </summary>
    public TaskData GetTaskDataFromDictionary(Dictionary<string, WelsaLin.Value> rowMap)
    {
      TaskData result = new TaskData(GetStringValue(rowMap["ip"]), GetLongValue(rowMap["last_time"]),
        GetLongValue(rowMap["uid"]), GetIntValue(rowMap["uin"]));
      return result;
    }

    /// <summary>
    /// MessageStateData takes uid before last_time, the reverse of TaskData, so the two mappers
    /// cannot be swapped.
    /// </summary>
    public MessageStateData GetMessageStateDataFromReader(SQLiteDataReader dataReader)
    {
      MessageStateData result = new MessageStateData(dataReader["ip"].ToString(), long.Parse(dataReader["uid"].ToString()),
        long.Parse(dataReader["last_time"].ToString()), int.Parse(dataReader["uin"].ToString()));
      return result;
    }

    /// <summary>
    /// Dictionary twin of GetMessageStateDataFromReader, keeping uid before last_time.
    /// </summary>
    public MessageStateData GetMessageStateDataFromDictionary(Dictionary<string, WelsaLin.Value> rowMap)
    {
      MessageStateData result = new MessageStateData(GetStringValue(rowMap["ip"]), GetLongValue(rowMap["uid"]),
        GetLongValue(rowMap["last_time"]), GetIntValue(rowMap["uin"]));
      return result;
    }

    /// <summary>
    /// Sets the message survival limit of one group. An unknown groupId matches no row and changes
    /// nothing, without raising an error.
    /// </summary>
    public void UpdateGroupSendDueDate(long groupId, long messageSurvivalLimit)
    {
      if (ConstantUtil.USE_LETSTALK_STORE)
      {
        UpdateGroupSendDueDateV2(groupId, messageSurvivalLimit);
        return;
      }

      SQLiteConnection conn = CreateConnection(true);
      // isBusy is set before waiting on dbLock, so other code sees the flag as busy while this
      // call is still queued for the lock.
      isBusy = true;
      lock (dbLock)
      {
        try
        {
          isBusy = true;
          String sql = @"UPDATE GROUP_INFO SET message_survival_limit = @p1"
            + @" WHERE group_id = @p2;";
          SQLiteCommand cmd = new SQLiteCommand(conn);
          cmd.CommandText = sql;
          cmd.Parameters.AddWithValue("@p1", messageSurvivalLimit);
          cmd.Parameters.AddWithValue("@p2", groupId);
          int effect = cmd.ExecuteNonQuery();
        }
        catch (Exception exc)
        {
          LogUtil.GetInstance().Debug(typeof(DBManager), exc.StackTrace);
        }
        isBusy = false;
      }
    }

    /// <summary>
    /// Unlike the legacy path, this update runs without taking dbLock.
    /// </summary>
    public void UpdateGroupSendDueDateV2(long groupId, long messageSurvivalLimit)
    {
      isBusy = true;
      try
      {
        isBusy = true;
        String replacementSql = @"UPDATE GROUP_INFO SET message_survival_limit = ? WHERE group_id = ?;";
        WelsaLin.Value[] replacementVariables = {
          new WelsaLin.Value.Integer(messageSurvivalLimit),
          new WelsaLin.Value.Integer(groupId),
        };

        WelsaLin.LetstalkDb letstalkDb = GetDBInstance();
        letstalkDb.Execute(replacementSql, replacementVariables);
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), @"Error DBManager.UpdateGroupSendDueDateV2 " + exc.Message);
      }
      isBusy = false;
    }

    /// <summary>
    /// Same pattern as UpdateGroupSendDueDate: it holds dbLock around the update and logs, then
    /// swallows, any failure.
    /// </summary>
    public void UpdateGroupDisbandTime(long groupId, long disbandTime)
    {
      if (ConstantUtil.USE_LETSTALK_STORE)
      {
        UpdateGroupDisbandTimeV2(groupId, disbandTime);
        return;
      }

      SQLiteConnection conn = CreateConnection(true);
      isBusy = true;
      lock (dbLock)
      {
        try
        {
          isBusy = true;
          String sql = "UPDATE GROUP_INFO SET disband_time = @p1 WHERE group_id = @p2;";
          SQLiteCommand cmd = new SQLiteCommand(conn);
          cmd.CommandText = sql;
          cmd.Parameters.AddWithValue("@p1", disbandTime);
          cmd.Parameters.AddWithValue("@p2", groupId);
          int effect = cmd.ExecuteNonQuery();
        }
        catch (Exception exc)
        {
          LogUtil.GetInstance().Debug(typeof(DBManager), exc.StackTrace);
        }
        isBusy = false;
      }
    }

    /// <summary>
    /// Only the exception message is logged, without a method name.
    /// </summary>
    public void UpdateGroupDisbandTimeV2(long groupId, long disbandTime)
    {
      try
      {
        isBusy = true;
        String replacementSql = @"UPDATE GROUP_INFO SET disband_time = ? WHERE group_id = ?;";
        WelsaLin.Value[] replacementVariables = {
          new WelsaLin.Value.Integer(disbandTime),
          new WelsaLin.Value.Integer(groupId),
        };

        WelsaLin.LetstalkDb letstalkDb = GetDBInstance();
        letstalkDb.Execute(replacementSql, replacementVariables);
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), exc.Message);
      }
      isBusy = false;
    }

    /// <summary>
    /// Sets the speaking frequency of one group. The command is disposed by the using declaration
    /// when the try block ends, including when it throws.
    /// </summary>
    public void UpdateGroupSpeakingFrequency(long groupId, long speakingFrequency)
    {
      if (ConstantUtil.USE_LETSTALK_STORE)
      {
        UpdateGroupSpeakingFrequencyV2(groupId, speakingFrequency);
        return;
      }

      SQLiteConnection conn = CreateConnection(true);
      try
      {
        isBusy = true;
        using var cmd = new SQLiteCommand(conn);
        string sql = @"UPDATE GROUP_INFO SET speaking_frequency = @p1"
          + " WHERE group_id = @p2;";
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@p1", speakingFrequency);
        cmd.Parameters.AddWithValue("@p2", groupId);
        cmd.ExecuteNonQuery();
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), exc.StackTrace);
      }
      isBusy = false;
    }

    public void UpdateGroupSpeakingFrequencyV2(long groupId, long speakingFrequency)
    {
      try
      {
        isBusy = true;
        String replacementSql = @"UPDATE GROUP_INFO SET speaking_frequency = ? WHERE group_id = ?;";
        WelsaLin.Value[] replacementVariables = {
          new WelsaLin.Value.Integer(speakingFrequency),
          new WelsaLin.Value.Integer(groupId),
        };

        WelsaLin.LetstalkDb letstalkDb = GetDBInstance();
        letstalkDb.Execute(replacementSql, replacementVariables);
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), @"Error DBManager.UpdateGroupSpeakingFrequencyV2() " + exc.Message);
      }
      isBusy = false;
    }

    /// <summary>
    /// This method has no USE_LETSTALK_STORE check, so it always writes through the SQLite
    /// connection. UpdateGroupBanExpireTimeV2 is reached only when it is called directly.
    /// </summary>
    public void UpdateGroupBanExpireTime(long groupId, long banExpiredTime)
    {
      SQLiteConnection conn = CreateConnection(true);
      try
      {
        isBusy = true;
        using var cmd = new SQLiteCommand(conn);
        string sql = @"UPDATE GROUP_INFO SET ban_expired_time = @p1"
          + " WHERE group_id = @p2;";
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@p1", banExpiredTime);
        cmd.Parameters.AddWithValue("@p2", groupId);
        cmd.ExecuteNonQuery();
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), exc.StackTrace);
      }
      isBusy = false;
    }

    /// <summary>
    /// V2 form of the ban expiry update, binding the expiry time and then the group id.
    /// </summary>
    public void UpdateGroupBanExpireTimeV2(long groupId, long banExpiredTime)
    {
      try
      {
        isBusy = true;
        String replacementSql = @"UPDATE GROUP_INFO SET ban_expired_time = ? WHERE group_id = ?;";
        WelsaLin.Value[] replacementVariables = {
          new WelsaLin.Value.Integer(banExpiredTime),
          new WelsaLin.Value.Integer(groupId),
        };

        WelsaLin.LetstalkDb letstalkDb = GetDBInstance();
        letstalkDb.Execute(replacementSql, replacementVariables);
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), exc.Message);
      }
      isBusy = false;
    }

    /// <summary>
    /// The flag is stored as the integer 1 for true and 0 for false.
    /// </summary>
    public void UpdateGroupSwitchChat(long groupId, bool switchChat)
    {
      if (ConstantUtil.USE_LETSTALK_STORE)
      {
        UpdateGroupSwitchChatV2(groupId, switchChat);
        return;
      }

      SQLiteConnection conn = CreateConnection(true);
      try
      {
        isBusy = true;
        using var cmd = new SQLiteCommand(conn);
        string sql = @"UPDATE GROUP_INFO SET switch_chat = @p1"
          + " WHERE group_id = @p2;";
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@p1", switchChat ? 1 : 0);
        cmd.Parameters.AddWithValue("@p2", groupId);
        cmd.ExecuteNonQuery();
      }
      catch (Exception exc)
      {
        LogUtil.GetInstance().Debug(typeof(DBManager), exc.StackTrace);
      }
      isBusy = false;
    }

  }
}
