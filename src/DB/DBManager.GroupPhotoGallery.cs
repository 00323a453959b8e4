/*
 * Collects the images of a group's messages into an ObservableCollection of PhotoGalleryData,
 * ordered by message _id. GetGroupImages hands off to GetGroupImagesV2 when
 * ConstantUtil.USE_LETSTALK_STORE is set, or otherwise reads msgs through a SQLiteCommand. The V2
 * path runs the same filter with positional parameters on the store from GetDBInstance. Both take
 * the group info held by DataManager to decide which account's display-1 messages are visible,
 * using the group's anonymous name in anonymous groups.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Builds the gallery list from the msgs table of the SQLite connection, or from the store
        /// when the store flag is set.
        /// </summary>
        public ObservableCollection<PhotoGalleryData> GetGroupImages(long groupId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetGroupImagesV2(groupId);
            }

            ObservableCollection<PhotoGalleryData> list = new();
            var conn = CreateConnection(true);

            // When DataManager has no info for the group, the logged-in account is kept and the
            // query still runs; the V2 path returns an empty list in that case instead.
            GroupInfo info = LorraRex.Data.DataManager.GetInstance().GetGroupInfo(groupId);
            string account = LorraRex.Data.DataManager.GetInstance().GetAccount();
            if (info != null)
            {
                //１：匿名
                if (info.GroupType == 1)
                {
                    // GroupType 1 is an anonymous group, so the anonymous name is what gets
                    // matched against the account column.
                    account = info.AnonymousName;
                }
            }

            // Keeps messages of type 1 or 2 that are not deleted, have a non-empty photoUrl and a
            // mode other than 102, and are either display 0 or display 1 from the resolved
            // account.
            string query = "select type, photoUrl, groupId, bigPhotoId, enableReport, _id, printer, receive, extension, thunbType from msgs where type in(1,2) and enableDelete=0 and groupId=@groupId and ((display = 1 and account=@account) or (display=0)) and photoUrl is not null and photoUrl<>'' and enableDelete=0 and type <> 3 and mode <> 102 order by _id";
            var command = new SQLiteCommand(conn)
            {
                CommandText = query
            };
            command.Parameters.AddWithValue("@groupId", groupId);
            command.Parameters.AddWithValue("@account", account);

            // Rows are read one at a time, each inside its own try, so a bad row drops only that
            // image.
            var reader = command.ExecuteReader();
            SQLiteCommand cmd2 = null;
            while (reader.Read())
            {
                try
                {
                    // The column value is parsed through its text, so a NULL type gives "" and
                    // int.Parse throws, which skips the row.
                    int kind = int.Parse(reader["type"].ToString());

                    //アルバムの場合
                    if (kind == 9)
                    {
                        string hash = reader["photoUrl"].ToString();

                        if (cmd2 == null)
                        {
                            cmd2 = new SQLiteCommand(conn);
                        }
                        cmd2.CommandText = "select photoUrl, _id, groupId, receive, thunbType, extension from msgs where type in (1,2) and enableDelete = 0 and groupId = @groupId and((display = 1 and account = @account) or (display = 0)) and sendid=@sendId and enableDelete=0 and type <> 3 and mode <> 102 order by _id";
                        cmd2.Parameters.AddWithValue("@sendId", hash);
                        cmd2.Parameters.AddWithValue("@account", account);
                        var reader2 = cmd2.ExecuteReader();
                        while (reader2.Read())
                        {
                            string url = reader2["photoUrl"].ToString();
                            long photoId = long.Parse(reader2["_id"].ToString());
                            long gId = long.Parse(reader2["groupId"].ToString());
                            long receive = long.Parse(reader2["receive"].ToString());
                            string extension = reader2["extension"].ToString();
                            int thunbType = -1;
                            PhotoGalleryData data;
                            if (int.TryParse(reader2["thunbType"].ToString(), out thunbType))
                            {
                                data = new PhotoGalleryData(photoId, true, gId, url, hash, receive, extension, thunbType, "");
                            }
                            else
                            {
                                data = new PhotoGalleryData(photoId, true, gId, url, hash, receive, extension, -1, "");
                            }
                            list.Add(data);
                        }
                        reader2.Close();
                    }
                    else
                    {
                        // A plain image row keeps its printer value and an empty hash.
                        string url = reader["photoUrl"].ToString();
                        long photoId = long.Parse(reader["_id"].ToString());
                        long gId = long.Parse(reader["groupId"].ToString());
                        long receive = long.Parse(reader["receive"].ToString());
                        string extension = reader["extension"].ToString();
                        string printer = reader["printer"].ToString();
                        int thunbType = -1;
                        PhotoGalleryData data;
                        // thunbType falls back to -1 when its text is not an integer; e.g. a NULL
                        // column gives "", so the image is still listed with -1.
                        if (int.TryParse(reader["thunbType"].ToString(), out thunbType))
                        {
                            data = new PhotoGalleryData(photoId, true, gId, url, "", receive, extension, thunbType, printer);
                        }
                        else
                        {
                            data = new PhotoGalleryData(photoId, true, gId, url, "", receive, extension, -1, printer);
                        }
                        list.Add(data);
                    }
                }
                catch (Exception)
                {
                    //ignore
                }
            }
            // The reader is closed before the collection built so far is returned.
            reader.Close();
            return list;
        }

        /// <summary>
        /// Store-backed version; returns an empty list when DataManager has no info for the group.
        /// </summary>
        public ObservableCollection<PhotoGalleryData> GetGroupImagesV2(long groupId)
        {
            ObservableCollection<PhotoGalleryData> list = new();
            GroupInfo info = LorraRex.Data.DataManager.GetInstance().GetGroupInfo(groupId);
            if (info == null)
            {
                return list;
            }
            string account = LorraRex.Data.DataManager.GetInstance().GetAccount();
            //１：匿名
            if (info.GroupType == 1)
            {
                account = info.AnonymousName;
            }

            // Same filter as the SQLiteCommand query; the two positional arguments bind groupId
            // and then account in placeholder order.
            string query = "select type, photoUrl, groupId, bigPhotoId, enableReport, _id, printer, extension, receive, thunbType from msgs where type in(1,2) and enableDelete=0 and groupId=? and ((display = 1 and account=?) or (display=0)) and photoUrl is not null and photoUrl<>'' and enableDelete=0 and type <> 3 and mode <> 102 order by _id";
            WelsaLin.Value[] args = new WelsaLin.Value[] {
                new WelsaLin.Value.Integer(groupId),
                new WelsaLin.Value.Text(account)};

            WelsaLin.LetstalkDb db = GetDBInstance();
            WelsaLin.QueryResult queryResult = db.Query(query, args);

            // Each row is handled inside its own try, so a failure is logged and the loop moves on
            // to the next row.
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                try
                {
                    // RowToDictionary pairs each value with its column name, so fields are read by
                    // name regardless of column order.
                    var row = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                    int kind = GetIntValue(row["type"]);
                    //アルバムの場合
                    if (kind == 9)
                    {
                        string hash = GetStringValue(row["photoUrl"]);

                        query = "select photoUrl, _id, groupId, receive, thunbType, extension from msgs where type in (1,2) and enableDelete = 0 and groupId = ? and((display = 1 and account = ?) or (display = 0)) and sendid=? and enableDelete=0 and type <> 3 and mode <> 102 order by _id";
                        args = new WelsaLin.Value[] {
                            new WelsaLin.Value.Text(LorraRex.Data.DataManager.GetInstance().GetAccount()),
                            new WelsaLin.Value.Text(hash),
                            new WelsaLin.Value.Integer(1),
                            new WelsaLin.Value.Integer(2),
                            new WelsaLin.Value.Integer(0) };
                        var queryResult2 = db.Query(query, args);
                        for (int j = 0; j < queryResult2.rows.Length; j++)
                        {
                            var row2 = RowToDictionary(queryResult2.columns, queryResult2.rows[j]);
                            string url = GetStringValue(row2["photoUrl"]);
                            long photoId = GetLongValue(row2["_id"]);
                            long gId = GetLongValue(row2["groupId"]);
                            long receive = GetLongValue(row2["receive"]);
                            string extension = GetStringValue(row2["extension"]);
                            int thunbType = GetIntValue(row2["thunbType"]);
                            PhotoGalleryData data = new PhotoGalleryData(photoId, true, gId, url, hash, receive, extension, thunbType, "");
                            list.Add(data);
                        }
                    }
                    else
                    {
                        // A plain image row: fields come through the typed helpers, and the
                        // printer value and an empty hash are stored.
                        string url = GetStringValue(row["photoUrl"]);
                        long photoId = GetLongValue(row["_id"]);
                        long gId = GetLongValue(row["groupId"]);
                        long receive = GetLongValue(row["receive"]);
                        string extension = GetStringValue(row["extension"]);
                        string printer = GetStringValue(row["printer"]);
                        int thunbType = GetIntValue(row["thunbType"]);
                        PhotoGalleryData data = new PhotoGalleryData(photoId, true, gId, url, "", receive, extension, thunbType, printer);
                        list.Add(data);
                    }
                }
                catch(Exception e)
                {
                    // Logged at debug level; the failing row is skipped and entries already added
                    // stay in the list.
                    LogUtil.GetInstance().Debug(this.GetType(), "getGroupImages error: " + e.Message);
                }
            }
            // The list is in _id order as returned by the query, and empty when no row matched.
            return list;
        }
    }
}
