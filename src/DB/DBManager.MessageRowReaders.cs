/*
 * Builds Message objects from stored message rows, either from a live SQLiteDataReader or from a
 * dictionary that maps column names to Value items. Both paths copy the same message columns, in
 * the same order, into the Message constructor. When the message type is the album type, each path
 * runs a second query on the album media table, matching the album id column against the message's
 * UniqueId and ordering by media index, and then attaches the resulting collection to the message.
 * The reader path reuses the caller's SQLiteCommand for that second query, while the dictionary
 * path goes through AddAlbumMedia, which queries through GetDBInstance. Each album media item
 * takes the parent message's HashType.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using CefSharp;
using LorraRex.DB.Data;
using WelsaLin;
using Value = WelsaLin.Value;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        ///     添加相册媒体
        /// </summary>
        private void AddAlbumMedia(BaseMessage message)
        {
            // The collection is attached even when no media row matches, so an album with no
            // stored media ends up with an empty collection rather than none.
            var albumMedias = new ObservableCollection<AlbumMediaData>();
            // The single "?" placeholder is bound by position to the one Text parameter below,
            // which carries the message's UniqueId.
            var query =
                $"SELECT * FROM {DBSchema.ALBUM_MEDIA_TABLE_NAME} WHERE {DBSchema.ALBUM_MEDIA_ID} = ? ORDER BY {DBSchema.ALBUM_MEDIA_INDEX}";
            Value[] parameters =
            {
                new Value.Text(message.UniqueId)
            };
            var letstalkDb = GetDBInstance();
            // The result exposes parallel columns and rows arrays, and each row is turned into a
            // dictionary keyed by column name so the dictionary-based parser can read it.
            var queryResult = letstalkDb.Query(query, parameters);
            for (var i = 0; i < queryResult.rows.Length; i++)
            {
                var rowMap = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                // Passing the parent's HashType overrides the parser's default of 1, so every
                // media item carries the same hash type as its message.
                albumMedias.Add(GetAlbumMediaFromDictionary(rowMap, message.HashType));
            }

            // Only Message and GroupMessage receive the list, so for any other BaseMessage subtype
            // the query still runs but nothing is attached.
            if (message is Message)
            {
                (message as Message).SetAlbumMedias(albumMedias);
            }
            else if (message is GroupMessage)
            {
                (message as GroupMessage).SetAlbumMedias(albumMedias);
            }
        }

        /// <summary>
        ///     解析数据库中查询出来的数据成Message
        /// </summary>
        public Message GetMessageFromReader(SQLiteCommand command, SQLiteDataReader dataReader)
        {
            var msgType = int.Parse(dataReader[DBSchema.MESSAGE_TYPE].ToString());
            var msgFlag = int.Parse(dataReader[DBSchema.MESSAGE_STATUS].ToString());
            // Each column is read through ToString and then parsed, so every numeric column must
            // hold a parsable number. A NULL column gives an empty string, and the parse then
            // throws. The edit and checked-keyword flags become true only when the stored value is
            // exactly 1, so a stored 2 gives false.
            var message = new Message(
                long.Parse(dataReader[DBSchema.COMMON_ID].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_SHOW].ToString()),
                long.Parse(dataReader[DBSchema.MESSAGE_CHAT_ROOM_ID].ToString()),
                dataReader[DBSchema.MESSAGE_MSG].ToString(),
                dataReader[DBSchema.MESSAGE_OWNER].ToString(),
                long.Parse(dataReader[DBSchema.MESSAGE_TIME].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_STATUS].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_READ_COUNT].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_TYPE].ToString()),
                long.Parse(dataReader[DBSchema.MESSAGE_DUEDATE].ToString()),
                long.Parse(dataReader[DBSchema.MESSAGE_TR_ID].ToString()),
                long.Parse(dataReader[DBSchema.MESSAGE_TR_TIME].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_HASH_TYPE].ToString()),
                dataReader[DBSchema.MESSAGE_HASH_CONTENT_KEY].ToString(),
                long.Parse(dataReader[DBSchema.MESSAGE_HASH_ID].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_FROM_DEVICE].ToString()),
                long.Parse(dataReader[DBSchema.MESSAGE_SEND_TIME].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_EDIT].ToString()) == 1,
                long.Parse(dataReader[DBSchema.MESSAGE_GLOBAL_ID].ToString()),
                long.Parse(dataReader[DBSchema.MESSAGE_SERVER_TIME].ToString()),
                dataReader[DBSchema.MESSAGE_FROM_UUID].ToString(),
                long.Parse(dataReader[DBSchema.MESSAGE_READ_TO_DELETE_MILLISEC].ToString()),
                long.Parse(dataReader[DBSchema.MESSAGE_BURN_TIME].ToString()),
                dataReader[DBSchema.MESSAGE_FEEDBACK_RECORD].ToString(),
                dataReader[DBSchema.MESSAGE_UNIQUE_ID].ToString(),
                long.Parse(dataReader[DBSchema.MESSAGE_TOPIC_SEQUENCE_ID].ToString()),
                int.Parse(dataReader[DBSchema.MESSAGE_IS_CHECKED_KEYWORD].ToString()) == 1);
            if (message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM)
            {
                var albumMedias = new ObservableCollection<AlbumMediaData>();
                // The caller's command is reused, so after this call its CommandText and
                // Parameters no longer hold what the caller set.
                command.CommandText =
                    $"SELECT * FROM {DBSchema.ALBUM_MEDIA_TABLE_NAME} WHERE {DBSchema.ALBUM_MEDIA_ID} = @albumId ORDER BY {DBSchema.ALBUM_MEDIA_INDEX}";
                command.Parameters.AddWithValue("@albumId", message.UniqueId);
                // The media rows are read in index order while the outer dataReader stays
                // positioned on the current message row.
                var albumMediaReader = command.ExecuteReader();
                while (albumMediaReader.Read())
                {
                    albumMedias.Add(GetAlbumMediaFromReader(albumMediaReader, message.HashType));
                }

                // Only the media reader is closed here, and the outer dataReader stays open for
                // the caller.
                albumMediaReader.Close();
                message.SetAlbumMedias(albumMedias);
            }

            return message;
        }

        /// <summary>
        /// Each column is looked up by name with the dictionary indexer, so a row missing any
        /// expected column throws KeyNotFoundException before a Message is built.
        /// </summary>
        public Message GetMessageFromDictionary(Dictionary<string, Value> rowMap)
        {
            var msgType = GetIntValue(rowMap[DBSchema.MESSAGE_TYPE]);
            // The arguments follow the same order as in GetMessageFromReader, so a change to the
            // Message constructor has to be made in both methods.
            var message = new Message(
                GetLongValue(rowMap[DBSchema.COMMON_ID]),
                GetIntValue(rowMap[DBSchema.MESSAGE_SHOW]),
                GetLongValue(rowMap[DBSchema.MESSAGE_CHAT_ROOM_ID]),
                GetStringValue(rowMap[DBSchema.MESSAGE_MSG]),
                GetStringValue(rowMap[DBSchema.MESSAGE_OWNER]),
                GetLongValue(rowMap[DBSchema.MESSAGE_TIME]),
                GetIntValue(rowMap[DBSchema.MESSAGE_STATUS]),
                GetIntValue(rowMap[DBSchema.MESSAGE_READ_COUNT]),
                GetIntValue(rowMap[DBSchema.MESSAGE_TYPE]),
                GetLongValue(rowMap[DBSchema.MESSAGE_DUEDATE]),
                GetLongValue(rowMap[DBSchema.MESSAGE_TR_ID]),
                GetLongValue(rowMap[DBSchema.MESSAGE_TR_TIME]),
                GetIntValue(rowMap[DBSchema.MESSAGE_HASH_TYPE]),
                GetStringValue(rowMap[DBSchema.MESSAGE_HASH_CONTENT_KEY]),
                GetLongValue(rowMap[DBSchema.MESSAGE_HASH_ID]),
                GetIntValue(rowMap[DBSchema.MESSAGE_FROM_DEVICE]),
                GetLongValue(rowMap[DBSchema.MESSAGE_SEND_TIME]),
                GetIntValue(rowMap[DBSchema.MESSAGE_EDIT]) == 1,
                GetLongValue(rowMap[DBSchema.MESSAGE_GLOBAL_ID]),
                GetLongValue(rowMap[DBSchema.MESSAGE_SERVER_TIME]),
                GetStringValue(rowMap[DBSchema.MESSAGE_FROM_UUID]),
                GetLongValue(rowMap[DBSchema.MESSAGE_READ_TO_DELETE_MILLISEC]),
                GetLongValue(rowMap[DBSchema.MESSAGE_BURN_TIME]),
                GetStringValue(rowMap[DBSchema.MESSAGE_FEEDBACK_RECORD]),
                GetStringValue(rowMap[DBSchema.MESSAGE_UNIQUE_ID]),
                GetLongValue(rowMap[DBSchema.MESSAGE_TOPIC_SEQUENCE_ID]),
                GetIntValue(rowMap[DBSchema.MESSAGE_IS_CHECKED_KEYWORD]) == 1);
            if (message.MsgType == (int)DBSchema.MessageType.DB_MESSAGE_TYPE_ALBUM)
            {
                // Album media are loaded with a separate query rather than from rowMap, because
                // rowMap holds only the message row itself.
                AddAlbumMedia(message);
            }

            return message;
        }

        /// <summary>
        /// hashType defaults to 1 when it is not given, and AddAlbumMedia always passes the parent
        /// message's value.
        /// </summary>
        private AlbumMediaData GetAlbumMediaFromDictionary(Dictionary<string, Value> rowMap, int hashType = 1)
        {
            // The is-group flag is true only when the stored value is exactly 1.
            var albumMediaData = new AlbumMediaData(
                GetLongValue(rowMap[DBSchema.COMMON_ID]),
                GetStringValue(rowMap[DBSchema.ALBUM_MEDIA_ID]),
                GetIntValue(rowMap[DBSchema.ALBUM_MEDIA_INDEX]),
                GetStringValue(rowMap[DBSchema.ALBUM_MEDIA_MSG]),
                GetLongValue(rowMap[DBSchema.ALBUM_MEDIA_TR_TIME]),
                GetLongValue(rowMap[DBSchema.ALBUM_MEDIA_SERVER_TIME]),
                GetIntValue(rowMap[DBSchema.ALBUM_MEDIA_STATUS]),
                GetLongValue(rowMap[DBSchema.ALBUM_MEDIA_GLOBAL_ID]),
                GetStringValue(rowMap[DBSchema.ALBUM_MEDIA_FEEDBACK_RECORD]),
                GetIntValue(rowMap[DBSchema.ALBUM_MEDIA_MSG_TYPE]),
                GetStringValue(rowMap[DBSchema.ALBUM_MEDIA_OWNER]),
                GetIntValue(rowMap[DBSchema.ALBUM_MEDIA_READ_COUNT]),
                GetLongValue(rowMap[DBSchema.ALBUM_MEDIA_CHATROOM_ID]),
                GetIntValue(rowMap[DBSchema.ALBUM_MEDIA_IS_GROUP]) == 1,
                GetStringValue(rowMap[DBSchema.ALBUM_MEDIA_UNIQUE_ID]),
                GetLongValue(rowMap[DBSchema.ALBUM_MEDIA_TOPIC_SEQUENCE_ID]));
            // HashType is set after construction because it is not among the constructor's
            // arguments.
            albumMediaData.HashType = hashType;
            return albumMediaData;
        }
    }
}
