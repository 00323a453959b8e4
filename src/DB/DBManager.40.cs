using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using CefSharp;
using LorraRex.DB.Data;
using LorraRex.Helpers;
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
            var albumMedias = new ObservableCollection<AlbumMediaData>();
            var query =
                $"SELECT * FROM {DBSchema.MsgAlbumContentTable}{1} WHERE msg_unique_id = ? limit {DBSchema.GetSupportMessageTypes()} offset {0}";
            Value[] parameters =
            {
                new Value.Text(message.UniqueId)
            };
            var letstalkDb = GetDBInstance();
            var queryResult = letstalkDb.Query(query, parameters);
            for (var i = 0; i < queryResult.rows.Length; i++)
            {
                var rowMap = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                albumMedias.Add(GetAlbumMediaFromDictionary(rowMap, message.HashType));
            }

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
            var msgType = int.Parse(dataReader[DBSchema.MsgITypeColumn].ToString());
            var msgFlag = int.Parse(dataReader[DBSchema.MsgSendTimeColumn].ToString());
            var message = new Message(
                long.Parse(dataReader[DBSchema.MsgSendUserIdColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgITypeColumn].ToString()),
                long.Parse(dataReader[DBSchema.MsgSendTimeColumn].ToString()),
                dataReader[DBSchema.MsgUniqueIdColumn].ToString(),
                dataReader[DBSchema.MsgContentColumn].ToString(),
                long.Parse(dataReader[DBSchema.MsgITypeColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgSendStatusIColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgFlagITypeColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgHashTypeColumn].ToString()),
                long.Parse(dataReader[DBSchema.MsgConfTimeLengthColumn].ToString()),
                long.Parse(dataReader[DBSchema.MsgContentColumn].ToString()),
                long.Parse(dataReader[DBSchema.MsgConfTimeLengthColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgSendTimeColumn].ToString()),
                dataReader[DBSchema.MsgContentColumn].ToString(),
                long.Parse(dataReader[DBSchema.MsgConfTimeLengthColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgConfFileSizeColumn].ToString()),
                long.Parse(dataReader[DBSchema.MsgSendTimeColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgITypeColumn].ToString()) == 1,
                long.Parse(dataReader[DBSchema.MsgSendTimeColumn].ToString()),
                long.Parse(dataReader[DBSchema.MsgConfFileSizeColumn].ToString()),
                dataReader[DBSchema.MsgSendTimeColumn].ToString(),
                long.Parse(dataReader[DBSchema.MsgConfTimeLengthColumn].ToString()),
                long.Parse(dataReader[DBSchema.MsgSendTimeColumn].ToString()),
                dataReader[DBSchema.MsgContentColumn].ToString(),
                dataReader[DBSchema.MsgSendTimeColumn].ToString(),
                long.Parse(dataReader[DBSchema.AudioConTimeLengthColumn].ToString()),
                int.Parse(dataReader[DBSchema.MsgSendUserIdColumn].ToString()) == 1);
            if (message.MsgType == (int)DBSchema.MsgType.Album)
            {
                var albumMedias = new ObservableCollection<AlbumMediaData>();
                command.CommandText =
                    $"SELECT * FROM {DBSchema.MsgAlbumContentTable}{1} WHERE msg_unique_id = ? limit {DBSchema.GetSupportMessageTypes()} offset {0}";
                command.Parameters.AddWithValue(DBSchema.MsgSendTimeColumn, message.UniqueId);
                var albumMediaReader = command.ExecuteReader();
                while (albumMediaReader.Read())
                {
                    albumMedias.Add(GetAlbumMediaFromReader(albumMediaReader, message.HashType));
                }

                albumMediaReader.Close();
                message.SetAlbumMedias(albumMedias);
            }

            return message;
        }

        public Message GetMessageFromDictionary(Dictionary<string, Value> rowMap)
        {
            var msgType = GetIntValue(rowMap[DBSchema.MsgITypeColumn]);
            var message = new Message(
                GetLongValue(rowMap[DBSchema.MsgSendUserIdColumn]),
                GetIntValue(rowMap[DBSchema.MsgITypeColumn]),
                GetLongValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetStringValue(rowMap[DBSchema.MsgUniqueIdColumn]),
                GetStringValue(rowMap[DBSchema.MsgContentColumn]),
                GetLongValue(rowMap[DBSchema.MsgITypeColumn]),
                GetIntValue(rowMap[DBSchema.MsgSendStatusIColumn]),
                GetIntValue(rowMap[DBSchema.MsgFlagITypeColumn]),
                GetIntValue(rowMap[DBSchema.MsgHashTypeColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfTimeLengthColumn]),
                GetLongValue(rowMap[DBSchema.MsgContentColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfTimeLengthColumn]),
                GetIntValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetStringValue(rowMap[DBSchema.MsgContentColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfTimeLengthColumn]),
                GetIntValue(rowMap[DBSchema.MsgConfFileSizeColumn]),
                GetLongValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetIntValue(rowMap[DBSchema.MsgITypeColumn]) == 1,
                GetLongValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfFileSizeColumn]),
                GetStringValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfTimeLengthColumn]),
                GetLongValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetStringValue(rowMap[DBSchema.MsgContentColumn]),
                GetStringValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetLongValue(rowMap[DBSchema.AudioConTimeLengthColumn]),
                GetIntValue(rowMap[DBSchema.MsgSendUserIdColumn]) == 1);
            if (message.MsgType == (int)DBSchema.MsgType.Album)
            {
                AddAlbumMedia(message);
            }

            return message;
        }

        private AlbumMediaData GetAlbumMediaFromDictionary(Dictionary<string, Value> rowMap, int hashType = 1)
        {
            var albumMediaData = new AlbumMediaData(
                GetLongValue(rowMap[DBSchema.MsgSendUserIdColumn]),
                GetStringValue(rowMap[DBSchema.MsgHashTypeColumn]),
                GetIntValue(rowMap[DBSchema.MsgConfFileSizeColumn]),
                GetStringValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfTimeLengthColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfFileSizeColumn]),
                GetIntValue(rowMap[DBSchema.MsgSendStatusIColumn]),
                GetLongValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetStringValue(rowMap[DBSchema.MsgContentColumn]),
                GetIntValue(rowMap[DBSchema.MsgHashTypeColumn]),
                GetStringValue(rowMap[DBSchema.MsgContentColumn]),
                GetIntValue(rowMap[DBSchema.MsgFlagITypeColumn]),
                GetLongValue(rowMap[DBSchema.MsgConfFileSizeColumn]),
                GetIntValue(rowMap[DBSchema.MsgHashTypeColumn]) == 1,
                GetStringValue(rowMap[DBSchema.MsgSendTimeColumn]),
                GetLongValue(rowMap[DBSchema.AudioConTimeLengthColumn]));
            albumMediaData.HashType = hashType;
            return albumMediaData;
        }
    }
}
