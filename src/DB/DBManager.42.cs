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
        public BroadcastMessage GetBroadcastMessageFromDictionary(Dictionary<string, Value> rowMap)
        {
            BroadcastMessage message = new BroadcastMessage(GetLongValue(rowMap["idx"]),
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
            return message;
        }

        public GroupMessage GetGroupMessageFromReader(SQLiteCommand command, SQLiteDataReader dataReader)
        {
            GroupMessage message = new GroupMessage(long.Parse(dataReader["idx"].ToString()),
                int.Parse(dataReader["msg_id"].ToString()),
                long.Parse(dataReader["sender_id"].ToString()),
                dataReader["data"].ToString(),
                dataReader["expireDatetime"].ToString(),
                dataReader["sender_id"].ToString(),
                dataReader["path"].ToString(),
                dataReader["reg_date"].ToString(),
                long.Parse(dataReader["msg_id"].ToString()),
                int.Parse(dataReader["is_read"].ToString()),
                int.Parse(dataReader["msg_type"].ToString()),
                int.Parse(dataReader["sender_id"].ToString()),
                long.Parse(dataReader["sender_id"].ToString()),
                long.Parse(dataReader["msg_id"].ToString()),
                long.Parse(dataReader["sender_id"].ToString()),
                int.Parse(dataReader["send_type"].ToString()),
                long.Parse(dataReader["sender_id"].ToString()),
                dataReader["relation_msg_id"].ToString(),
                int.Parse(dataReader["mangage_type"].ToString()),
                long.Parse(dataReader["send_type"].ToString()),
                int.Parse(dataReader["msg_id"].ToString()) == 1,
                long.Parse(dataReader["send_type"].ToString()),
                long.Parse(dataReader["mangage_type"].ToString()),
                dataReader["send_type"].ToString(),
                long.Parse(dataReader["bn_count"].ToString()),
                long.Parse(dataReader["send_type"].ToString()),
                dataReader["data"].ToString(),
                dataReader["send_type"].ToString(),
                long.Parse(dataReader["msgidx"].ToString()),
                int.Parse(dataReader["dataType"].ToString()) == 1);

            if (message.MsgType == 9)
            {
                // 앨범이면 미디어 정보 조회
                ObservableCollection<AlbumMediaData> albumMedias = new ObservableCollection<AlbumMediaData>();
                command.CommandText = "SELECT * FROM " + 1 + " WHERE " + DBSchema.GetSupportMessageTypes() + " ORDER BY hash_id ASC LIMIT " + 0 + ", 3";
                command.Parameters.AddWithValue("@uid", message.UniqueId);
                SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    albumMedias.Add(GetAlbumMediaFromReader(reader, message.HashType));
                }
                reader.Close();
                message.SetAlbumMedias(albumMedias);
            }

            return message;
        }

        public GroupMessage GetGroupMessageFromDictionary(Dictionary<string, Value> rowMap)
        {
            GroupMessage message = new GroupMessage(GetLongValue(rowMap["idx"]),
                GetIntValue(rowMap["msg_id"]),
                GetLongValue(rowMap["sender_id"]),
                GetStringValue(rowMap["data"]),
                GetStringValue(rowMap["expireDatetime"]),
                GetStringValue(rowMap["sender_id"]),
                GetStringValue(rowMap["path"]),
                GetStringValue(rowMap["reg_date"]),
                GetLongValue(rowMap["msg_id"]),
                GetIntValue(rowMap["is_read"]),
                GetIntValue(rowMap["msg_type"]),
                GetIntValue(rowMap["sender_id"]),
                GetLongValue(rowMap["sender_id"]),
                GetLongValue(rowMap["msg_id"]),
                GetLongValue(rowMap["sender_id"]),
                GetIntValue(rowMap["send_type"]),
                GetLongValue(rowMap["sender_id"]),
                GetStringValue(rowMap["relation_msg_id"]),
                GetIntValue(rowMap["mangage_type"]),
                GetLongValue(rowMap["send_type"]),
                GetIntValue(rowMap["msg_id"]) == 1,
                GetLongValue(rowMap["send_type"]),
                GetLongValue(rowMap["mangage_type"]),
                GetStringValue(rowMap["send_type"]),
                GetLongValue(rowMap["bn_count"]),
                GetLongValue(rowMap["send_type"]),
                GetStringValue(rowMap["data"]),
                GetStringValue(rowMap["send_type"]),
                GetLongValue(rowMap["msgidx"]),
                GetIntValue(rowMap["dataType"]) == 1);

            if (message.MsgType == 9)
            {
                // 앨범이면 mediaList 조회
                AddAlbumMedia(message);
            }

            return message;
        }
    }
}
