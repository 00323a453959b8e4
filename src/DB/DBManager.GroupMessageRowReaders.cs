/*
 * Builds in-memory message objects from database rows, taking either a live SQLite reader
 * positioned on a row or a dictionary mapping column names to values. Each method passes the row's
 * columns, in a fixed order, to the model's constructor and turns integer flag columns into
 * booleans by comparing them with 1. For group messages whose type is 9, both group paths also
 * attach album media: the reader path runs its own query on the caller's command, while the
 * dictionary path calls AddAlbumMedia.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LorraRex.DB.Data;
using WelsaLin;
using log4net;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq.Expressions;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Looks up fixed literal column names rather than DBSchema constants, so each key must be
        /// present in rowMap; a missing key makes the Dictionary indexer throw KeyNotFoundException
        /// before any object is built.
        /// </summary>
        public BroadcastMessage GetBroadcastMessageFromDictionary(Dictionary<string, Value> rowMap)
        {
            // Arguments are positional, so their order must match the BroadcastMessage constructor
            // exactly; several columns are read more than once and handed to different parameters.
            // The only boolean argument is true only when relation_msg_time converts to exactly 1.
            return new BroadcastMessage(GetLongValue(rowMap["idx"]),
                GetLongValue(rowMap["chanidx"]),
                GetStringValue(rowMap["msg_id"]),
                GetStringValue(rowMap["sender_id"]),
                GetStringValue(rowMap["from_id"]),
                GetStringValue(rowMap["relation_msg_id"]),
                GetStringValue(rowMap["data"]),
                GetLongValue(rowMap["time"]),
                GetIntValue(rowMap["fid"]),
                GetIntValue(rowMap["from_type"]),
                GetIntValue(rowMap["msg_type"]),
                GetLongValue(rowMap["serial"]),
                GetLongValue(rowMap["relation_serial"]),
                GetLongValue(rowMap["serial"]),
                GetIntValue(rowMap["send_type"]),
                GetLongValue(rowMap["serial"]),
                GetStringValue(rowMap["path"]),
                GetIntValue(rowMap["reg_date"]),
                GetLongValue(rowMap["send_type"]),
                GetIntValue(rowMap["relation_msg_time"]) == 1,
                GetLongValue(rowMap["send_type"]),
                GetLongValue(rowMap["reg_date"]),
                GetStringValue(rowMap["send_type"]),
                GetLongValue(rowMap["msgidx"]),
                GetLongValue(rowMap["send_type"]));
        }

        /// <summary>
        /// The caller must already have called Read() on dataReader, because every column is read
        /// from its current row and this method never advances it. The command is the caller's, and
        /// for type 9 it is reused, so its CommandText and parameters are changed when this
        /// returns.
        /// </summary>
        public GroupMessage GetGroupMessageFromReader(SQLiteCommand command, SQLiteDataReader dataReader)
        {
            // Each column is converted with ToString and then parsed. A NULL column gives DBNull,
            // whose ToString is an empty string, so int.Parse or long.Parse throws FormatException
            // on it; text columns become an empty string instead. The edit and checked-keyword
            // flags are true only for the value 1, so 0, 2 or any other value gives false.
            GroupMessage message = new GroupMessage(long.Parse(dataReader[DBSchema.COMMON_ID].ToString()),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_SHOW].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_GROUP_ID].ToString()),
                dataReader[DBSchema.GROUP_MESSAGE_MSG].ToString(),
                dataReader[DBSchema.GROUP_MESSAGE_OWNER].ToString(),
                dataReader[DBSchema.GROUP_MESSAGE_RECEIVER].ToString(),
                dataReader[DBSchema.GROUP_MESSAGE_RECEIVED_MEMBER].ToString(),
                dataReader[DBSchema.GROUP_MESSAGE_READ_MEMBER].ToString(),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_TIME].ToString()),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_STATUS].ToString()),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_READ_COUNT].ToString()),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_TYPE].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_DUEDATE].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_TR_ID].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_TR_TIME].ToString()),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_HASH_TYPE].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_HASH_ID].ToString()),
                dataReader[DBSchema.GROUP_MESSAGE_HASH_CONTENT_KEY].ToString(),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_FROM_DEVICE].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_SEND_TIME].ToString()),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_EDIT].ToString()) == 1,
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_GLOBAL_ID].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_SERVER_TIME].ToString()),
                dataReader[DBSchema.GROUP_MESSAGE_FROM_UUID].ToString(),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_READ_TO_DELETE_MILLISEC].ToString()),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_BURN_TIME].ToString()),
                dataReader[DBSchema.GROUP_MESSAGE_FEEDBACK_RECORD].ToString(),
                dataReader[DBSchema.GROUP_MESSAGE_UNIQUE_ID].ToString(),
                long.Parse(dataReader[DBSchema.GROUP_MESSAGE_TOPIC_SEQUENCE_ID].ToString()),
                int.Parse(dataReader[DBSchema.GROUP_MESSAGE_IS_CHECKED_KEYWORD].ToString()) == 1);

            if (message.MsgType == 9)
            {
                // 앨범이면 미디어 정보 조회
                ObservableCollection<AlbumMediaData> albumMedias = new ObservableCollection<AlbumMediaData>();
                // Rows are sorted by the media index column so the collection keeps the stored
                // media order. They are matched by the message's UniqueId, not by its row id.
                command.CommandText = $"SELECT * FROM {DBSchema.ALBUM_MEDIA_TABLE_NAME} WHERE {DBSchema.ALBUM_MEDIA_ID} = @uid ORDER BY {DBSchema.ALBUM_MEDIA_INDEX}";
                // The value is bound as a parameter instead of being put into the SQL text, so a
                // UniqueId holding quotes cannot change the query.
                command.Parameters.AddWithValue("@uid", message.UniqueId);
                // A second reader is opened while the caller's dataReader stays open on its row,
                // so the caller can keep reading after this returns.
                SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The message's HashType is passed to every media row, so all items in one
                    // album are read with the same hash type.
                    albumMedias.Add(GetAlbumMediaFromReader(reader, message.HashType));
                }
                // Closing the reader frees the command so the caller can run it again. If
                // ExecuteReader or a row read throws, this line is skipped and the reader stays
                // open.
                reader.Close();
                // Attaches the media list only after all rows are read; an album with no matching
                // rows still gets an empty collection.
                message.SetAlbumMedias(albumMedias);
            }

            return message;
        }

        /// <summary>
        /// The dictionary keys are the same DBSchema column names the reader path uses, so the two
        /// methods build the same message from the same row. Every key must exist, or the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public GroupMessage GetGroupMessageFromDictionary(Dictionary<string, Value> rowMap)
        {
            // The arguments follow the same order as in GetGroupMessageFromReader, so a change to
            // the GroupMessage constructor must be made in both places. The conversion helpers
            // stand in for the reader path's ToString and Parse pairs.
            GroupMessage message = new GroupMessage(GetLongValue(rowMap[DBSchema.COMMON_ID]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_SHOW]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_GROUP_ID]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_MSG]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_OWNER]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_RECEIVER]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_RECEIVED_MEMBER]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_READ_MEMBER]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_TIME]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_STATUS]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_READ_COUNT]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_TYPE]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_DUEDATE]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_TR_ID]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_TR_TIME]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_HASH_TYPE]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_HASH_ID]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_HASH_CONTENT_KEY]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_FROM_DEVICE]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_SEND_TIME]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_EDIT]) == 1,
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_GLOBAL_ID]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_SERVER_TIME]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_FROM_UUID]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_READ_TO_DELETE_MILLISEC]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_BURN_TIME]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_FEEDBACK_RECORD]),
                GetStringValue(rowMap[DBSchema.GROUP_MESSAGE_UNIQUE_ID]),
                GetLongValue(rowMap[DBSchema.GROUP_MESSAGE_TOPIC_SEQUENCE_ID]),
                GetIntValue(rowMap[DBSchema.GROUP_MESSAGE_IS_CHECKED_KEYWORD]) == 1);

            // Album media are loaded through AddAlbumMedia instead of an inline query, because
            // this overload has no command to reuse.
            if (message.MsgType == 9)
            {
                // 앨범이면 mediaList 조회
                AddAlbumMedia(message);
            }

            // Messages of any type other than 9 are returned with only the row's own columns
            // filled in.
            return message;
        }
    }
}
