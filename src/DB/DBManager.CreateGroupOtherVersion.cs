/*
 * Inserts one row describing a chat group into tallera_group, or, when
 * ConstantUtil.USE_TALLERA_STORE is set, forwards every argument unchanged to CreateNewGroupV2 and
 * returns its answer. On the SQLite path a single INSERT combines caller values, clock readings
 * and fixed literal defaults. It returns the caller's groupId once a row is written and -1
 * otherwise. When status is 1, it also clears and refills the task rows for that group while
 * holding taskDbLock. isBusy is set true for the whole attempt and cleared in finally.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Controls.Emoji;
using LorraRex.Model;
using LorraRex.Util;
using System;
using System.Data.SQLite;
using System.Linq.Expressions;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// The caller supplies groupId, and the same number is returned on success, so the return
        /// value is an echo of the input rather than a generated key. Optional arguments fall back
        /// to 0, false, empty strings or true (switchChat) when omitted.
        /// </summary>
        public long CreateNewGroup(long groupId, int relation, string inviter, long joinTime, string memeberList, string groupName, int status, bool selfCreate, int groupType = 0, string me = "", int isOfficial = 0, bool favorite = false, long adminLevel = 0, long speakingFrequency = 0, string photoKey = "", string backgroundImg = "",
            long senDueDate = 0, bool switchChat = true, long disbandTime = 0, long mainChatroomId = 0, bool isPrivate = false, bool isMentioned = false)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return CreateNewGroupV2(groupId, relation, inviter, joinTime, memeberList, groupName, status, selfCreate, groupType, me, isOfficial,
            favorite, adminLevel, speakingFrequency, photoKey, backgroundImg,
            senDueDate, switchChat, disbandTime, mainChatroomId, isPrivate, isMentioned);
            }
            // -1 is the failure sentinel. It stays unless ExecuteNonQuery reports at least one
            // inserted row.
            long result = -1;

            try
            {
                isBusy = true;
                SQLiteConnection conn = CreateConnection(true);
                // Columns and values are matched purely by position. Adding, removing or
                // reordering a column means editing the value list at the same index. Literal 0
                // and 1 entries write fixed defaults straight from the SQL text instead of through
                // parameters.
                String sql = "insert into tallera_group   (" +
             "local_chat_id ," +
              "user_list     ," +
              "local_chat_name ," +
              "`type`       ," +
              "read_inbox_ts  ," +
              "inviter      ," +
              "invitee_ts    ," +
              "relation     ," +
              "favorite    ," +
              "unread_count_bubble               ," +
              "deleted        ," +
              "photo_key     ," +
              "create_time                  ," +
              "read_inbox_msgID           ," +
              "tid           ," +
              "join_time                    ," +
              "pending ," +
              "updated_time                   ," +
              "last_msg_id           ," +
              "read_marker_id        ," +
              "last_message           ," +
              "after_point          ," +
              "backup_id       ," +
              "self_created     ," +
              "unread_count_counter                ," +
              "send_duedate             ," +
              "tab_updated_time              ," +
              "subscribed_tag               ," +
              "admin_level           ," +
              "room_background_img            ," +
              "unread_badge_count              ," +
              "pin_id               ," +
              "beforepoint           ," +
              "selfCreate              ," +
              "type_field             ," +
              "local_attributes                ," +
              "`room_form_character builder`               ," +
              "room_form_auto_notification              ," +
              "room_form_employee               ," +
              "speaking_frequency               ," +
            "switch_chats," +
            "disband_time," +
            "main_chatroom_id," +
            "isPrivate)" +
            " values (" +
           "@localGroupId" +
            ",@list" +
            ",@gName" +
            ",0" +
            ",@reading_msgid" +
            ",@inviter" +
            ",@currenttime" +
            ",@status" +
            ",@favo" +
            ",0" +
            ",0" +
            ",@pk" +
            ",@cike" +
            ",0" +
            ",0" +
            ",@joinT" +
            ",0" +
            ",@cuardId" +
            ",@haha" +
            ",@lxz" +
            ",@k" +
            ",@hehe" +
            ",1" +
            ",@cuardId" +
            ",@sc" +
            ",0" +
            ",@sd" +
            ",0" +
            ",0" +
            ",@adminLevel" +
            ",@BackgroundImg" +
            ",0" +
            ",0" +
            ",@8" +
            ",@selfc" +
            ",@type_field" +
            ",@local_attributes" +
            ",@isOfficial" +
            ",0" +
            ",0" +
            ",@sf" +
            ",@switchChat" +
            ",@disbandTime" +
            ",@mainChatroomId" +
            ",@isPrivate)";

                SQLiteCommand cmd = new SQLiteCommand(conn);

                cmd.CommandText = sql;

                cmd.Parameters.AddWithValue("@localGroupId", groupId);
                cmd.Parameters.AddWithValue("@list", memeberList);
                cmd.Parameters.AddWithValue("@gName", groupName);
                cmd.Parameters.AddWithValue("@reading_msgid", -1);
                cmd.Parameters.AddWithValue("@desc", "");
                cmd.Parameters.AddWithValue("@inviter", inviter);
                // The invite timestamp is the clock reading at the moment of insert in
                // milliseconds, independent of the joinTime argument.
                cmd.Parameters.AddWithValue("@currenttime", TimeUtil.GetCurrentMilliseconds());
                cmd.Parameters.AddWithValue("@status", status);
                // Boolean flags are stored as integers, with true becoming 1 and false becoming 0.
                cmd.Parameters.AddWithValue("@favo", favorite ? 1 : 0);
                cmd.Parameters.AddWithValue("@lm", -1);
                cmd.Parameters.AddWithValue("@5", 0);
                cmd.Parameters.AddWithValue("@pk", photoKey);
                cmd.Parameters.AddWithValue("@cike", -1);
                cmd.Parameters.AddWithValue("@2", 0);
                cmd.Parameters.AddWithValue("@joinT", joinTime);
                cmd.Parameters.AddWithValue("@pm", -1);
                cmd.Parameters.AddWithValue("@new group", selfCreate ? 1 : 0);

                cmd.Parameters.AddWithValue("@cuardId", 0);
                // Example: with selfCreate true, @sc carries the current millisecond clock and
                // @selfc is 1. With selfCreate false, both are 0.
                cmd.Parameters.AddWithValue("@sc", selfCreate ? TimeUtil.GetCurrentMilliseconds() : 0L);
                cmd.Parameters.AddWithValue("@sd", senDueDate);
                cmd.Parameters.AddWithValue("@hb", 0);
                cmd.Parameters.AddWithValue("@gm", "");

                cmd.Parameters.AddWithValue("@adminLevel", adminLevel);
                cmd.Parameters.AddWithValue("@BackgroundImg", backgroundImg);
                cmd.Parameters.AddWithValue("@ZEGd", 0);
                cmd.Parameters.AddWithValue("@wlc", -1);
                cmd.Parameters.AddWithValue("@selft", 0);
                cmd.Parameters.AddWithValue("@selfc", selfCreate ? 1 : 0);

                cmd.Parameters.AddWithValue("@type_field", groupType);
                cmd.Parameters.AddWithValue("@local_attributes", me);
                cmd.Parameters.AddWithValue("@hc", "");
                cmd.Parameters.AddWithValue("@cuard", 0);

                cmd.Parameters.AddWithValue("@isOfficial", isOfficial);


                cmd.Parameters.AddWithValue("@sf", speakingFrequency);
                cmd.Parameters.AddWithValue("@switchChat", switchChat);
                cmd.Parameters.AddWithValue("@disbandTime", disbandTime);
                cmd.Parameters.AddWithValue("@mainChatroomId", mainChatroomId);
                cmd.Parameters.AddWithValue("@isPrivate", isPrivate ? 1 : 0);
                cmd.Parameters.AddWithValue("@isMentioned", isMentioned ? 1 : 0);

                // The insert runs on the connection from CreateConnection(true); any SQLite error
                // jumps straight to the catch with result still -1.
                int nResult = cmd.ExecuteNonQuery();

                // Only a positive affected-row count counts as created.
                if (nResult > 0)
                {
                    result = groupId;
                    // Only status 1 triggers the task refresh; any other status returns right
                    // after the insert.
                    if (status == 1)
                    {
                        // Both task statements run inside taskDbLock, so other code that locks the
                        // same object cannot interleave its own writes between the delete and the
                        // insert.
                        lock (taskDbLock)
                        {
                            // The group's task key is the numeric id formatted through
                            // MULTI_CHAT_ID_FORMAT2, and this same string is bound as
                            // @localGroupId for both statements.
                            String groupLocalId = String.Format(MULTI_CHAT_ID_FORMAT2, result);

                            SQLiteCommand cmd2 = new SQLiteCommand(conn);
                            // Order is fixed: the delete for this key runs to completion before
                            // the insert-all for the same key.
                            cmd2.CommandText = SQL_TASK_DELETE;
                            cmd2.Parameters.AddWithValue("@localGroupId", groupLocalId);
                            cmd2.ExecuteNonQuery();
                            cmd2.Cancel();

                            cmd2.CommandText = SQL_TASK_INSERT_ALL;
                            cmd2.Parameters.AddWithValue("@localGroupId", groupLocalId);
                            cmd2.ExecuteNonQuery();
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // If a task statement throws after the insert succeeded, result already holds
                // groupId. The group is then reported as created even though its task rows were
                // not refreshed.
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            finally { isBusy = false; }

            return result;
        }
    }
}
