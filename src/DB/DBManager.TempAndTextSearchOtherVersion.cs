/*
 * Reads and deletes rows of the temporary message table, and builds search results over one-to-one
 * and group messages. Each public operation checks ConstantUtil.USE_TALLERA_STORE: when it is set,
 * the call goes to a V2 method that runs positional "?" queries through GetDBInstance and maps
 * rows with RowToDictionary; otherwise it uses an SQLiteCommand on CreateConnection. Only the
 * delete methods take dbLock and raise isBusy, and the finally block resets isBusy. The load
 * methods return the highest id they read, and the delete methods remove rows up to such a bound.
 * GetSearchedCompoundChatRoom combines both search methods into display entries that carry a
 * highlighted snippet.
 */
using CommunityToolkit.Mvvm.Messaging;
using LetsCalendar.Properties;
using LorraRex.Const;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Data.SQLite;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Transactions;
using System.Windows;
using System.Windows.Threading;


namespace LorraRex.DB
{
    partial class DBManager
    {
		/// <summary>
		/// Returns one temp message when id is 0 or more, or every row when id is -1 or below,
		/// ordered by id. On an error it logs and returns whatever was already added, so the list
		/// may be partial.
		/// </summary>
		public List<TempMessage> GetTempMessagesV2(Int64 id)
        {
			var tempMessages = new List<TempMessage>();

			try
			{
				var args = new WelsaLin.Value[0];

				string whereStatement = $"";
				if (id > -1)
                {
					whereStatement += $" WHERE id=?";
					args = new WelsaLin.Value[]{
						new WelsaLin.Value.Integer(id)
					};
				}

				// The extra substr column cuts the sender verification bytes out of message, using
				// the offset and size stored in the same row, for GetTempMessageFromDictionary to
				// read.
				string selectQuery = $"SELECT *,substr(message,sender_verification_offset,sender_verification_size),signature_type FROM message"
					+ whereStatement + $" ORDER BY id";

				var queryDB = GetDBInstance();
				var queryResult = queryDB.Query(selectQuery, args);

				for (int i = 0; i < queryResult.rows.Length; ++i)
                {
					Dictionary<string, WelsaLin.Value> valueMap = RowToDictionary(queryResult.columns, queryResult.rows[i]);
					tempMessages.Add(GetTempMessageFromDictionary(valueMap));
				}
			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), "Error while loading temp msg map: " + e.Message);
			}

			return tempMessages;
		}

		/// <summary>
		/// Removes every temp row whose id is at most maxTempId. A bound of 0 or less does nothing.
		/// </summary>
		public void DeleteAllTempMessages(Int64 maxTempId)
        {
			if (ConstantUtil.USE_TALLERA_STORE)
            {
                DeleteAllTempMessagesV2(maxTempId);
                return;
            }


			if (maxTempId <= 0)
				return;

			lock (dbLock)
			{
				try
				{
					isBusy = true;

					var db = CreateConnection(true);
					var command = new SQLiteCommand(db);
					// maxTempId is an Int64, so it is put straight into the SQL text.
					string selectQuery = $"DELETE FROM message WHERE id <= "+ maxTempId.ToString() + $";";
					command.CommandText = selectQuery;
					int rowUpdated = command.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
				}
				finally
				{
					isBusy = false;
				}
			}
		}

		/// <summary>
		/// Same bound rule as the legacy path (!(x &gt; 0) is x &lt;= 0). The bound is passed as a
		/// positional argument.
		/// </summary>
		public void DeleteAllTempMessagesV2(Int64 maxTempId)
        {
			if (!(maxTempId > 0))
				return;

			lock (dbLock)
			{
				try
				{
					isBusy = true;

					string query = $"DELETE FROM message WHERE id <= ?";
					var args = new WelsaLin.Value[]{
						new WelsaLin.Value.Integer(maxTempId)
					};
					var queryDB = GetDBInstance();
					queryDB.Execute(query, args);
				}
				catch (Exception e)
				{
					LogUtil.GetInstance().Debug(typeof(DBManager), "Error while deleting all temp messages: " + e.Message);
				}
				finally
				{
					isBusy = false;
				}
			}
		}

		/// <summary>
		/// Groups all temp rows by ChatroomTopic into the caller's dictionary and returns the
		/// highest id seen. A missing or null list is created first. Existing lists are appended to
		/// and never cleared. With an empty table, or when an error occurs before any row, it
		/// returns 0, which the delete methods ignore. Example: ids 3, 5 and 7 give 7.
		/// </summary>
		public Int64 LoadTempMessagesMap(Dictionary<string, List<TempMessage>> tempMessagesMap)
        {
			if (ConstantUtil.USE_TALLERA_STORE)
            {
                return LoadTempMessagesMapV2(tempMessagesMap);
            }

			Int64 maxId = 0;
			try
            {
                var db             = CreateConnection(true);
                var command        = new SQLiteCommand(db);
                string selectQuery = $"SELECT *,substr(message,sender_verification_offset,sender_verification_size),signature_type FROM message ORDER BY id";
                command.CommandText = selectQuery;
                var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    var tempMessage = GetTempMessageFromReader(reader);
                    if (!tempMessagesMap.ContainsKey(tempMessage.ChatroomTopic) ||
                        tempMessagesMap[tempMessage.ChatroomTopic] == null)
                    {
                        tempMessagesMap[tempMessage.ChatroomTopic] = new List<TempMessage>();
                    }

                    tempMessagesMap[tempMessage.ChatroomTopic].Add(tempMessage);

                    maxId = Math.Max(maxId, tempMessage.ID);
                }

                reader.Close();
			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
			}

			return maxId;
        }

		/// <summary>
		/// Same grouping and return value as the legacy loader. The rows come from the positional
		/// query API, and errors log the message text instead of the stack trace.
		/// </summary>
		public Int64 LoadTempMessagesMapV2(Dictionary<string, List<TempMessage>> tempMessagesMap)
        {
			Int64 maxId = 0;
			try
			{
				var args = new WelsaLin.Value[0];

				string selectQuery = $"SELECT *,substr(message,sender_verification_offset,sender_verification_size),signature_type FROM message ORDER BY id";

				var queryDB = GetDBInstance();
				var queryResult = queryDB.Query(selectQuery, args);

				for (int i = 0; i < queryResult.rows.Length; ++i)
                {
					Dictionary<string, WelsaLin.Value> valueMap = RowToDictionary(queryResult.columns, queryResult.rows[i]);
					var tempMessage = GetTempMessageFromDictionary(valueMap);
					if (!tempMessagesMap.ContainsKey(tempMessage.ChatroomTopic) ||
						tempMessagesMap[tempMessage.ChatroomTopic] == null)
					{
						tempMessagesMap[tempMessage.ChatroomTopic] = new List<TempMessage>();
					}

					tempMessagesMap[tempMessage.ChatroomTopic].Add(tempMessage);

					maxId = Math.Max(maxId, tempMessage.ID);
				}
			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), "Error while loading temp msg map: " + e.Message);
			}
			return maxId;
		}

		/// <summary>
		/// Turns unread text matches into CompoundChatRoom entries. One-to-one results come first
		/// and group results second, each newest first as the searches return them. The snippet is
		/// split into the text before the match, the match and the text after it.
		/// </summary>
		public ObservableCollection<CompoundChatRoom> GetSearchedCompoundChatRoom(string searchText)
        {
			ObservableCollection<CompoundChatRoom> searchedChatRooms = new ObservableCollection<CompoundChatRoom>();


			var msgList = SearchTextMessage(searchText);

			int index = 0;
			foreach (var msg in msgList)
			{
				// Line breaks are stripped before searching, so a match that spans a line break in
				// the stored text is still found by IndexOf here.
				var lastMessage = msg.Msg.Replace(Environment.NewLine, "").Replace("\r", "").Replace("\n", "").Trim();
				index = lastMessage.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase);
				if (index < 0)
					continue;

				var info = DataManager.GetInstance().GetChatRoomByID(msg.ChatRoomID);
				if (info != null)
				{
					var compoundChatRoom = new CompoundChatRoom(0, info, null);

					compoundChatRoom.MessageTime = MessageDateTimeConverter.GetOutputDateTimeString(msg.ServerTime);
					compoundChatRoom.ScrollToMessage = msg.GlobalID;

					// A snippet starts at most 10 characters before the match. Example: a match at
					// index 25 keeps text from index 15, and the "…" prefix puts the match at
					// index 11.
					if (index > 10)
					{
						compoundChatRoom.LastMessage = "…" +
							lastMessage.Substring(index - 10).Replace(Environment.NewLine, "");
					}
					else
					{
						compoundChatRoom.LastMessage = lastMessage.Replace(Environment.NewLine, "");
					}

					// The match is searched again in the trimmed snippet because the "…" prefix
					// shifts positions.
					var matchIndex = compoundChatRoom.LastMessage.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase);
					compoundChatRoom.SearchedMessage_1 = compoundChatRoom.LastMessage.Substring(0, matchIndex);
					compoundChatRoom.SearchedMessage_2 = compoundChatRoom.LastMessage.Substring(matchIndex, searchText.Length);
					compoundChatRoom.SearchedMessage_3 = compoundChatRoom.LastMessage.Substring(matchIndex + searchText.Length); ;

					searchedChatRooms.Add(compoundChatRoom);
				}
			}

			// Only groups whose Relation is IN_GROUP produce entries.
			var groupMessageList = SearchTextGroupMessage(searchText);

			foreach (var msg in groupMessageList)
			{
				var info = DataManager.GetInstance().GetGroupInfo(msg.GroupID);
				if (info != null && info.Relation == (int)LorraRex.Const.RELATION.IN_GROUP)
				{
					// Unlike the one-to-one path, the group text keeps its line breaks. The \p{Cs}
					// regex below removes UTF-16 surrogate code units from the snippet.
					index = msg.Msg.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase);
					if (index < 0)
						continue;

					var compoundChatRoom = new CompoundChatRoom(1, null, info);

					compoundChatRoom.MessageTime = MessageDateTimeConverter.GetOutputDateTimeString(msg.ServerTime);
					compoundChatRoom.ScrollToMessage = msg.GlobalID;

					if (index > 10)
					{
						compoundChatRoom.LastMessage = "…" + Regex.Replace(msg.Msg.Substring(index - 10), @"\p{Cs}", "");
					}
					else
					{
						compoundChatRoom.LastMessage = Regex.Replace(msg.Msg, @"\p{Cs}", "");
					}

					var matchIndex = compoundChatRoom.LastMessage.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase);
					compoundChatRoom.SearchedMessage_1 = compoundChatRoom.LastMessage.Substring(0, matchIndex);
					compoundChatRoom.SearchedMessage_2 = compoundChatRoom.LastMessage.Substring(matchIndex, searchText.Length);
					compoundChatRoom.SearchedMessage_3 = compoundChatRoom.LastMessage.Substring(matchIndex + searchText.Length); ;

					searchedChatRooms.Add(compoundChatRoom);
				}
			}

			return searchedChatRooms;
		}

		public List<Message> SearchTextMessage(string searchText)
        {
			if (ConstantUtil.USE_TALLERA_STORE)
            {
                return SearchTextMessageV2(searchText);
            }

			List<Message> list = new List<Message>();

			var db = CreateConnection(true);
			string selectQuery = "SELECT *,substr(message,sender_verification_offset,sender_verification_size),signature_type FROM message WHERE message LIKE @searchText" +
				" AND is_read=" + ((int)READ_STATE.NOT_READ_MESSAGE).ToString() +
				" AND local_type<>" + ((int)LOCAL_TYPE.DAMON_CHAT).ToString() +
				" ORDER BY server_time DESC";
			var command = new SQLiteCommand(db);
			command.CommandText = selectQuery;
			command.Parameters.AddWithValue("@searchText", "%" + searchText + "%");
			var reader = command.ExecuteReader();
			while (reader.Read())
			{
				// Each row gets a fresh SQLiteCommand on the same connection along with the
				// reader.
				list.Add(GetMessageFromReader(new SQLiteCommand(db), reader));
			}
			reader.Close();

			return list;
		}

		/// <summary>
		/// Unlike the legacy query, this one selects only the table columns, without the substr
		/// column. The search text goes into the SQL literal with single quotes doubled, and
		/// is_read and local_type are passed as positional values in that order.
		/// </summary>
		public List<Message> SearchTextMessageV2(string searchText)
        {
			List<Message> list = new List<Message>();
			string escapedSearchText = searchText?.Replace("'", "''");
			string selectQuery = $@"SELECT * FROM message ";
			selectQuery += $@"WHERE ";
			selectQuery += $@"message LIKE '%{escapedSearchText}%' AND ";
			selectQuery += $@"is_read = ? AND ";
			selectQuery += $@"local_type <> ? ";
			selectQuery += $@"ORDER BY server_time DESC";

			var args = new WelsaLin.Value[]{
				new WelsaLin.Value.Integer((int)READ_STATE.NOT_READ_MESSAGE),
				new WelsaLin.Value.Integer((int)LOCAL_TYPE.DAMON_CHAT)
			};

			var queryDB = GetDBInstance();
			var queryResult = queryDB.Query(selectQuery, args);

			for (int i = 0; i < queryResult.rows.Length; ++i)
            {
				var valueMap = RowToDictionary(queryResult.columns, queryResult.rows[i]);
				list.Add(GetMessageFromDictionary(valueMap));
			}

			return list;
		}
		/// <summary>
		/// Group counterpart of SearchTextMessage. It reads from group_message with the same
		/// unread, local type and ordering filters.
		/// </summary>
		public List<GroupMessage> SearchTextGroupMessage(string searchText)
        {
			if (ConstantUtil.USE_TALLERA_STORE)
            {
                return SearchTextGroupMessageV2(searchText);
            }

			List<GroupMessage> list = new List<GroupMessage>();

			var db = CreateConnection(true);
			string selectQuery = "SELECT * FROM group_message WHERE message LIKE @searchText" +
				" AND is_read=" + ((int)READ_STATE.NOT_READ_MESSAGE).ToString() +
				" AND local_type<>" + ((int)LOCAL_TYPE.DAMON_CHAT).ToString() +
				" ORDER BY server_time DESC";
			var command = new SQLiteCommand(db);
			command.CommandText = selectQuery;
			command.Parameters.AddWithValue("@searchText", "%" + searchText + "%");
			var reader = command.ExecuteReader();
			// With no rows, the loop is skipped and the reader is closed, so an empty list is
			// returned.
			if (reader.HasRows)
            {
                while (reader.Read())
                {
                    list.Add(GetGroupMessageFromReader(new SQLiteCommand(db), reader));
                }
            }
			reader.Close();

			return list;
		}
	}
}
