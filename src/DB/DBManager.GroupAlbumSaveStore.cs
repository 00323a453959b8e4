/*
 * Stores a group's album messages. For each album id in the map, every message is written into the
 * chatting table, and then that album's chatting_album row is created or updated. The whole batch
 * runs under dbLock inside one transaction on the store instance, which is committed only after
 * the loop over all albums finishes. Per-message values feed the album row: the first non-empty
 * filename, header, user id and user name are kept, and the largest msg_id and src_message_sid
 * seen become the album's due date and timestamp.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Properties;
using LorraRex.Util;
using WelsaLin;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Ink;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// albumList maps an album id to the raw message objects of that album; groupInfo supplies
        /// the group id written into both tables. Errors are logged here rather than thrown, so the
        /// caller gets no signal of failure.
        /// </summary>
        private void SaveHandledGroupAlbumMessages(Dictionary<String, List<JsonObject>> albumList, DB.Data.GroupInfo groupInfo)
        {
            // Holding dbLock for the whole batch keeps other code that takes the same lock from
            // running statements between BeginTransaction and CommitTransaction.
            lock (dbLock)
            {
                try
                {
                    LetstalkDb instance = GetDBInstance();
                    instance.BeginTransaction();
                    foreach (KeyValuePair<String, List<JsonObject>> item in albumList)
                    {
                        String albumId = item.Key;
                        // Both maxima start at 0, so they stay 0 unless some message carries a
                        // positive value; e.g. msg_id values 5, 9 and 7 give maxDueDate 9.
                        long maxDueDate = 0;
                        long maxTimeStamp = 0;
                        // These four start at a sentinel ("" or -1) and are filled by the first
                        // message that yields a different value, so later messages in the list
                        // never overwrite them.
                        String mainAttachName = "";
                        String latestComment = "";
                        int userId = -1;
                        String userName = "";
                        foreach (JsonObject valuePair in item.Value)
                        {
                            // An exception while reading or writing one message is swallowed, so
                            // only that message is lost and the rest of the album continues;
                            // values it had already set before the failing step are kept.
                            try
                            {
                                String headerJack = CommonUtil.GetStringFromJson(valuePair, "msg");

                                // The msg field is itself JSON text; only its flag is read from
                                // the parsed object, while the unparsed text is what gets stored
                                // and kept as latestComment.
                                JsonObject headerJson = JsonNode.Parse(headerJack) as JsonObject;

                                int flag = CommonUtil.GetIntFromJson(headerJson, "flag");
                                long msgId = CommonUtil.GetLongFromJson(valuePair, "msg_id");
                                long srcMassageSid = CommonUtil.GetLongFromJson(valuePair, "src_message_sid");
                                if (latestComment == "")
                                {
                                    latestComment = headerJack;
                                }
                                if (userId == -1)
                                {
                                    userId = CommonUtil.GetIntFromJson(valuePair, "user_id");
                                }
                                if (userName == "")
                                {
                                    userName = CommonUtil.GetStringFromJson(valuePair, "user_name");
                                }
                                if (mainAttachName == "")
                                {
                                    mainAttachName = CommonUtil.GetStringFromJson(valuePair, "filename");
                                }
                                maxTimeStamp = Math.Max(srcMassageSid, maxTimeStamp);
                                maxDueDate = Math.Max(msgId, maxDueDate);
                                // INSERT OR REPLACE makes a message that clashes with an existing
                                // chatting row on a unique key replace that row instead of
                                // failing.
                                instance.Execute("INSERT OR REPLACE INTO chatting (album_id, album_pos, header, src_message_sid, msg_sid, show_flag, uniq_id, member_id, thread_type, inline, extension, attach_num, group_id, message_type, delivery_unique_id, gift_pack_id, sticker_id, request_message_sid, request_delivery_unique_id, request_message_type, request_sticker_id, request_gift_pack_id, retry_count, saved_timestamp, hidden, request_message_id, request_thumbnail_path) VALUES ((select album_id from chatting where uniq_id = ?), ?, ?, ?, ?, ?, ?, ?, ?, ?, (select extension from chatting where uniq_id = ?), (select attach_num from chatting where uniq_id = ?), ?, ?, ?, (select gift_pack_id from chatting where uniq_id = ?), (select sticker_id from chatting where uniq_id = ?), ?, ?, ?, (select request_message_type from chatting where uniq_id = ?), (select request_sticker_id from chatting where uniq_id = ?), (select request_gift_pack_id from chatting where uniq_id = ?), 0, ?, 0, ?, (select request_thumbnail_path from chatting where uniq_id = ?))", [new Value.Text(albumId), new Value.Integer(flag), new Value.Text(headerJack), new Value.Integer(srcMassageSid), new Value.Integer(msgId), new Value.Integer(11), new Value.Integer(CommonUtil.GetLongFromJson(valuePair, "src_delete_sid")), new Value.Text(string.Empty), new Value.Integer(2), new Value.Integer(1), new Value.Text(mainAttachName), new Value.Integer(0), new Value.Integer(groupInfo.ID), new Value.Integer(1), new Value.Text(CommonUtil.GetStringFromJson(valuePair, ConstantUtil.UNIQUE_ID_KEY))]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // An album whose messages gave no filename, including an album with an
                        // empty message list, gets no chatting_album row.
                        if (mainAttachName == "")
                        {
                            continue;
                        }

                        QueryResult queryResult = instance.Query("SELECT album_id FROM chatting_album WHERE album_id = ?", [new Value.Text(albumId)]);
                        // -1 marks "not found"; only a positive stored id selects the update
                        // branch, so a found id of 0 or less also leads to the insert.
                        long old_albumId = -1;
                        if (queryResult.rows.Length != 0)
                        {
                            old_albumId = GetLongValue(queryResult.rows[0].values[0]);
                        }
                        if (old_albumId > 0)
                        {
                            // For an existing album only these four columns are refreshed; the
                            // rest of the row is left as it was.
                            instance.Execute("UPDATE chatting_album SET total_cnt = ?, update_type = ?, latest_content = ?, latest_save_duedate = ? WHERE album_id = ?", [new Value.Integer(1), new Value.Integer(9), new Value.Text(latestComment), new Value.Integer(maxDueDate), new Value.Integer(old_albumId)]);
                        }
                        else
                        {
                            // The new album's save due date is derived from the group id and the
                            // newest msg_id by GetSaveDuedate before the row is inserted.
                            long album_save_duedate = GetSaveDuedate(groupInfo.ID, maxDueDate, -1, true);
                            instance.Execute("INSERT OR REPLACE INTO chatting_album (album_type, album_owner, album_name, album_desc, album_url, latest_content, group_id, album_create, album_timestamp, update_type, latest_save_duedate, current_mode, total_cnt, read_cnt, create_share, last_history_sync, last_function_sync, last_user_id, latest_message_timestamp, latest_message_type, latest_message_duedate, latest_user_id, latest_user_name, latest_message_extension, latest_message_file_id, latest_message_hash_value, album_id) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", [new Value.Integer(11), new Value.Integer(0L), new Value.Text(mainAttachName), new Value.Text(string.Empty), new Value.Text(string.Empty), new Value.Text(latestComment), new Value.Integer(groupInfo.ID), new Value.Integer(maxTimeStamp), new Value.Integer(maxTimeStamp), new Value.Integer(9), new Value.Integer(album_save_duedate), new Value.Integer(1), new Value.Integer(-1), new Value.Integer(1), new Value.Integer(0), new Value.Text(string.Empty), new Value.Text(string.Empty), new Value.Integer(userId), new Value.Integer(maxTimeStamp), new Value.Integer(0), new Value.Integer(maxDueDate), new Value.Text(userName), new Value.Integer(0), new Value.Integer(0), new Value.Text(albumId)]);
                        }
                    }
                    // Reached only when nothing escaped the loop; an exception outside the
                    // per-message try goes straight to the catch below and skips this commit.
                    instance.CommitTransaction();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(GetType(), string.Concat("GroupManageAddItems error:", ex.Message));
                }
            }
        }
    }
}
