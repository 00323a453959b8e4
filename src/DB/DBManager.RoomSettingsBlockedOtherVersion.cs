/*
 * Reads and writes the CHATINFO chat-room table. It updates a room's name, introduction,
 * classification and optional avatar key, maps chat room ids to display names, and lists rows with
 * HIDDEN 3 as Blocked view items. Each public method checks ConstantUtil.USE_TALLERA_STORE and,
 * when set, delegates to a V2 method that runs positional queries through GetDBInstance() and
 * reads rows via RowToDictionary. Otherwise it uses a SQLiteCommand on CreateConnection(true). The
 * legacy code names columns through constants such as CHATINFO and NAME, while the V2 reads also
 * use literal names like displayname and photokey.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using System.Data.SQLite;
using System.Linq;

using LorraRex.Util;
using LorraRex.DB.Data;

using WelsaLin;
using static LorraRex.Util.ConstantUtil;
using LorraRex.DB;
using System.Data.Common;
using System.Windows;
using System.Drawing;
using Image = System.Drawing.Image;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Updates one room's settings; when photoKey is exactly "", both the AVATARKEY assignment
        /// and its parameter are left out, so the stored avatar key is left unchanged. A null
        /// photoKey does not match "" and is bound as the new value.
        /// </summary>
        public void UpdateAnonymousRoomSetting(long roomId, string photoKey, string groupName, string introduction, int classification = 0)
        {
            // V2 데이터베이스 적용
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateAnonymousRoomSettingV2(roomId, photoKey, groupName, introduction, classification);
                return;
            }

            bool result = false;

            // The legacy path holds dbLock while it builds and runs the update, serializing it
            // with any other code that locks the same object.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;

                    SQLiteConnection conn = CreateConnection(true);

                    // With photoKey "k1", the SET list becomes name, introduction, classification,
                    // then avatar key, followed by WHERE on the chat room id.
                    string query = SQLGenerator.DBUPDATE + CHATINFO + SET;
                    string setQuery = NAME + " = @nameValue";
                    setQuery += COMMA + INTRODUCTION + " = @introductionValue";
                    setQuery += COMMA + CLASSIFICATION + " = @classificationValue";

                    if (photoKey != "")
                    {
                        setQuery += COMMA + AVATARKEY + " = @photoKeyValue";
                    }

                    query += setQuery;
                    query += WHERE + CHATROOM_ID + " = @roomIdValue";

                    using (SQLiteCommand cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = query;
                        cmd.Parameters.AddWithValue("@roomIdValue", roomId);
                        cmd.Parameters.AddWithValue("@nameValue", groupName);
                        cmd.Parameters.AddWithValue("@introductionValue", introduction);
                        cmd.Parameters.AddWithValue("@classificationValue", classification);

                        if (photoKey != "")
                        {
                            cmd.Parameters.AddWithValue("@photoKeyValue", photoKey);
                        }

                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            result = true;
                        }
                    }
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
        /// The V2 update runs without dbLock and applies the same empty-photoKey rule to the column
        /// list. The two parameter arrays keep the values in placeholder order: name, introduction,
        /// classification, the optional photo key, and the room id last for the WHERE.
        /// </summary>
        public void UpdateAnonymousRoomSettingV2(long roomId, string photoKey, string groupName, string introduction, int classification = 0)
        {
            try
            {
                isBusy = true;

                string query = "UPDATE " + CHATINFO + " SET " + NAME + " = ?, "
                    + INTRODUCTION + " = ?, "
                    + CLASSIFICATION + " = ?"
                    + (photoKey == "" ? "" : ", " + AVATARKEY + " = ?")
                    + " WHERE " + CHATROOM_ID + " = ?";

                Value[] queryParams;
                if(photoKey == "")
                {
                    queryParams = new Value[]
                    {
                        new Value.Text(groupName),
                        new Value.Text(introduction),
                        new Value.Integer(classification),
                        new Value.Integer(roomId)
                    };
                }
                else
                {
                    queryParams = new Value[]
                    {
                        new Value.Text(groupName),
                        new Value.Text(introduction),
                        new Value.Integer(classification),
                        new Value.Text(photoKey),
                        new Value.Integer(roomId)
                    };
                }

                TalleraDb db = GetDBInstance();
                db.Execute(query, queryParams);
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
        /// <summary>
        /// Builds a map from chat room id to display name over the CHATINFO rows. Dictionary.Add
        /// throws on a repeated id, and the legacy path catches nothing, so such an error reaches
        /// the caller.
        /// </summary>
        public Dictionary<string, string> GetEditDisplayNameMap()
        {
            if(ConstantUtil.USE_TALLERA_STORE)
            {
                return GetEditDisplayNameMapV2();
            }

            Dictionary<string, string> result = new Dictionary<string, string>();
            SQLiteConnection conn = CreateConnection(true);
            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = SQLGenerator.DBGET + ALL
                                  + FROM + CHATINFO;

            cmd.Parameters.AddWithValue("@mineValue", "");

            SQLiteDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                // Values become strings through ToString, so a database NULL (DBNull) turns into
                // an empty string.
                string chatId = reader[CHATROOM_ID].ToString();
                string fixName = reader[NAME].ToString();

                result.Add(chatId, fixName);
            }

            reader.Close();

            return result;
        }
        /// <summary>
        /// Selects the rows where id != ? is bound to an empty Text value, so rows with an empty id
        /// are left out. The id and displayname columns are read through GetStringValue.
        /// </summary>
        public Dictionary<string, string> GetEditDisplayNameMapV2()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            string query = SQLGenerator.DBGET + ALL
                + " From chatinfo"
                   + " Where id != ?";

            Value[] queryParams = new Value[] { new Value.Text("") };
            TalleraDb db = GetDBInstance();

            QueryResult qResult = db.Query(query, queryParams);

            // Get data from row
            for(int i = 0; i < qResult.rows.Length; i++)
            {
                Dictionary<string, Value> rowDic = RowToDictionary(qResult.columns, qResult.rows[i]);

                string chatId = GetStringValue(rowDic["id"]);
                string fixName = GetStringValue(rowDic["displayname"]);

                result.Add(chatId, fixName);
            }

            return result;
        }

        /// <summary>
        /// Returns the CHATINFO rows whose HIDDEN column is 3 as Blocked items, each marked as not
        /// a group. Any exception is logged and the method returns null.
        /// </summary>
        public ObservableCollection<Blocked> GetBlockContactList()
        {
            // V2 데이터베이스 적용
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetBlockContactListV2();
            }

            try
            {
                ObservableCollection<Blocked> list = new ObservableCollection<Blocked>();


                SQLiteConnection conn = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = SQLGenerator.DBGET + ALL
                                                   + FROM + CHATINFO + WHERE + HIDDEN + " = 3";

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Blocked blockInfo = new Blocked();

                            // 강제 1:1 대화방
                            blockInfo.IsGroup = false;

                            // 1. set display name
                            if (reader[NAME] != null && reader[NAME].ToString() != "")
                            {
                                // 2. if name is exist, then use name
                                blockInfo.DisplayName = reader[NAME].ToString();
                            }
                            else if (reader[CHATROOM_ID] != null)
                            {
                                // 3. if name is not exist, then use chatroomId
                                blockInfo.DisplayName = reader[CHATROOM_ID].ToString();
                            }

                            // 4. set thumbnail icon
                            blockInfo.PhotoKey = (reader[THUMB_PATH] != null ? reader[THUMB_PATH].ToString() : "");

                            blockInfo.ChatroomId = reader[CHATROOM_ID] != null ? reader[CHATROOM_ID].ToString() : "";

                            // An empty or non-numeric USERID makes long.Parse throw, which sends
                            // control to the catch, so the whole call returns null.
                            blockInfo.UserId = reader[USERID] != null ? long.Parse(reader[USERID].ToString()) : 0;

                            // DefaultThumbText is the first two characters of the display name:
                            // "Alpha" gives "Al", and a one-character name is used whole.
                            blockInfo.DefaultThumbText = blockInfo.DisplayName.Substring(0, Math.Min(blockInfo.DisplayName.Length, 2));
                            // The fallback avatar colour is chosen from the number
                            // CommonUtil.GetTxtNum returns for the chat room id, then copied
                            // channel by channel from the System.Drawing colour into a WPF Media
                            // colour.
                            System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(blockInfo.ChatroomId));
                            blockInfo.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

                            // CommonUtil.IsTalleraOfficial is checked first, so a matching id gets
                            // TalleraOfficial even if it starts with "@". Other ids starting with
                            // "@" get CommonOfficial, and the rest get None.
                            if (CommonUtil.IsTalleraOfficial(blockInfo.ChatroomId))
                            {
                                blockInfo.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.TalleraOfficial;
                            }
                            else if (blockInfo.ChatroomId.StartsWith("@"))
                            {
                                blockInfo.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.CommonOfficial;
                            }
                            else
                            {
                                blockInfo.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;
                            }

                            list.Add(blockInfo);
                        }
                        reader.Close();

                        return list;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Error GetBlockContactListV2 : " + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Adds chattype = 1 to the HIDDEN = 3 filter and reads literal column names. On an error
        /// it logs and returns the items gathered so far, never null.
        /// </summary>
        public ObservableCollection<Blocked> GetBlockContactListV2()
        {
            ObservableCollection<Blocked> list = new ObservableCollection<Blocked>();

            try
            {
                // Query DB
                string query = SQLGenerator.DBGET + ALL +
                    " FROM " + CHATINFO + " WHERE hidden = ? AND chattype = ?";
                Value[] queryParams = new Value[] {
                        new Value.Integer(3),
                        new Value.Integer(1)    // User only
                    };

                TalleraDb db = GetDBInstance();
                QueryResult qResult = db.Query(query, queryParams);

                // Get data from row
                for (int i = 0; i < qResult.rows.Length; i++)
                {
                    Dictionary<string, Value> rowDic = RowToDictionary(qResult.columns, qResult.rows[i]);

                    Blocked blockInfo = new Blocked();

                    // set as individual contact
                    blockInfo.IsGroup = false;

                    blockInfo.IsGroup = false;
                    // The display name falls back to the id when displayname is empty; if both are
                    // empty, DisplayName keeps whatever value Blocked gives it.
                    String  displayNamesQueryResult = GetStringValue(rowDic["displayname"]);
                    String nameQueryResult = GetStringValue(rowDic["id"]);
                    if (displayNamesQueryResult.Length > 0)
                    {
                        blockInfo.DisplayName = displayNamesQueryResult;
                    }
                    else if (nameQueryResult.Length > 0)
                    {
                        // if name is not exist, then use chatroomId
                        blockInfo.DisplayName = nameQueryResult;
                    }
                    blockInfo.PhotoKey = GetStringValue(rowDic["photokey"]);
                    blockInfo.ChatroomId = GetStringValue(rowDic["id"]);
                    // GetLongValue reads userid directly, in place of the legacy parse of the
                    // column's text.
                    blockInfo.UserId = GetLongValue(rowDic["userid"]);

                    // Thumbnail text, colour and identity icon follow the same rules as the legacy
                    // listing.
                    blockInfo.DefaultThumbText = blockInfo.DisplayName.Substring(0, Math.Min(blockInfo.DisplayName.Length, 2));
                    System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(blockInfo.ChatroomId));
                    blockInfo.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

                    if (CommonUtil.IsTalleraOfficial(blockInfo.ChatroomId))
                    {
                        blockInfo.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.TalleraOfficial;
                    }
                    else if (blockInfo.ChatroomId.StartsWith("@"))
                    {
                        blockInfo.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.CommonOfficial;
                    }
                    else
                    {
                        blockInfo.IsTalleraOfficial = ConstantUtil.IDENTITY_ICON.None;
                    }

                    list.Add(blockInfo);
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Error GetBlockContactListV2 : " + e.StackTrace);
            }

            return list;
        }
    }
}
