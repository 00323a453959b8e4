/*
 * Writes a group's album entries into the GroupMessage table inside one SQLite transaction. For
 * each album key in albumList it inserts one row per JSON entry. Along the way it gathers the
 * first non-empty content, creator id, name and model, and the largest time and date values.
 * Albums whose entries give no creator id stop there. Otherwise it reads the highest _id for that
 * roomId: if that is positive it queries the row's albumMessageKey, and if not it inserts a
 * summary row with the gathered values and a due date. Any exception that reaches the outer catch
 * means Commit is skipped.
 */
using System.Data.SQLite;
using System.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LorraRex.DB.Data;
using System.Text.Json.Nodes;
using LorraRex.Util;
using System.Linq;
using GiphyDotNet.Model.Results;
using Google.Apis.Calendar.v3.Data;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Toolkit.Uwp.Notifications;
using LorraRex.Model;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using LorraRex.ViewModel;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Font = System.Drawing.Font;
using System.Data.Common;
using TextBox = System.Windows.Controls.TextBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.IO.Path;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// The connection must already be open, because a transaction is started on it.
        /// groupInfo.ID is written into every row this method inserts.
        /// </summary>
        private void SaveHandledGroupAlbumMessages(SQLiteConnection connection, Dictionary<string, List<JsonObject>> albumList, GroupInfo groupInfo)
        {
            try
            {
                // One command object is reused for every statement, so each use replaces its text
                // and clears its parameters.
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // All inserts for all albums share this one transaction, and nothing is
                    // committed until the loop over albumList finishes.
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        foreach (var kvp in albumList)
                        {
                            string albumKey = kvp.Key;
                            // Per-album running values, reset for each key. An empty string or -1
                            // means not yet set, and the first entry that supplies a value keeps
                            // it.
                            long lastUpdateDate = 0;
                            long lastUpdateTime = 0;
                            string creatorID = "";
                            string messageContent = "";
                            int creatorModel = -1;
                            string creatorName = "";
                            foreach (var value in kvp.Value)
                            {
                                try
                                {
                                    // An entry's "type" field holds a JSON string. It is stored
                                    // raw as the row's content and parsed below to read fileType.
                                    string type = CommonUtil.GetStringFromJson(value, "type", "");

                                    // If "type" is missing, its default empty string is not valid
                                    // JSON, so Parse throws and the per-entry catch skips the
                                    // entry before anything is inserted.
                                    JsonObject? typeJson = JsonNode.Parse(type, null, default) as System.Text.Json.Nodes.JsonObject;

                                    int messageType = CommonUtil.GetIntFromJson(typeJson, "fileType", 0);

                                    long date = CommonUtil.GetLongFromJson(value, "fileType", 0);
                                    long time = CommonUtil.GetLongFromJson(value, "date", 0);

                                    // Only the first entry with a non-empty type sets
                                    // messageContent, so later entries never change the summary
                                    // row's content.
                                    if (messageContent == "")
                                    {
                                        messageContent = type;
                                    }

                                    if (creatorModel == -1)
                                    {
                                        creatorModel = CommonUtil.GetIntFromJson(value, "date", 0);
                                    }

                                    if (creatorName == "")
                                    {
                                        creatorName = CommonUtil.GetStringFromJson(value, "date", "");
                                    }

                                    // creatorID comes from the entry's "pid" field; it decides
                                    // below whether the album gets any summary handling.
                                    if (creatorID == "")
                                    {
                                        creatorID = CommonUtil.GetStringFromJson(value, "pid", "");
                                    }

                                    // Math.Max keeps the largest value seen. For example, times of
                                    // 100, 250 and 180 across entries leave lastUpdateTime at 250.
                                    // Because both start at 0, negative values never lower them.
                                    lastUpdateTime = Math.Max(time, lastUpdateTime);
                                    lastUpdateDate = Math.Max(date, lastUpdateDate);


                                    string insertGroupQuery = "INSERT INTO GroupMessage (roomId, type, content, fileName, time, date, sender, isUnread, fileSize, etcValue, isFileDownloaded, isMinimized, etcUrl, fileDownloadPath, creatorModel, creatorName, creatorId, mTime, isMessageDeleted, isMessageMinimized, isMessageOpenGraphAccessed, isMessageEdited, isHandledMessage, groupId, mDate, uniqueID) VALUES (@roomId, @type, @content, @fileName, @time, @date, @sender, @isUnread, @fileSize, @etcValue, @isFileDownloaded, @isMinimized, @etcUrl, @fileDownloadPath, @creatorModel, @creatorName, @creatorId, @mTime, @isMessageDeleted, @isMessageMinimized, @isMessageOpenGraphAccessed, @isMessageEdited, @isHandledMessage, @groupId, @mDate, @uniqueId)";
                                    command.CommandText = insertGroupQuery;
                                    command.Parameters.Clear();

                                    // The album key becomes roomId, which the MAX(_id) lookup
                                    // below filters on.
                                    command.Parameters.AddWithValue("@roomId", albumKey);
                                    command.Parameters.AddWithValue("@type", messageType);
                                    command.Parameters.AddWithValue("@content", type);
                                    command.Parameters.AddWithValue("@date", time);
                                    command.Parameters.AddWithValue("@mDate", date);
                                    command.Parameters.AddWithValue("@sender", 11);
                                    command.Parameters.AddWithValue("@time", CommonUtil.GetLongFromJson(value, "test1", 0));
                                    command.Parameters.AddWithValue("@fileName", "");
                                    command.Parameters.AddWithValue("@isUnread", 2);
                                    command.Parameters.AddWithValue("@creatorModel", 1);
                                    command.Parameters.AddWithValue("@creatorId", creatorID);
                                    command.Parameters.AddWithValue("@mTime", 0);
                                    command.Parameters.AddWithValue("@groupId", groupInfo.ID);
                                    command.Parameters.AddWithValue("@isHandledMessage", 1);
                                    // uniqueId is read from the key in ConstantUtil.UNIQUE_ID_KEY
                                    // and is empty when the entry lacks it.
                                    command.Parameters.AddWithValue("@uniqueId", CommonUtil.GetStringFromJson(value, ConstantUtil.UNIQUE_ID_KEY, ""));
                                    // A failure anywhere in this entry's block, whether parsing or
                                    // inserting, is swallowed, so the loop goes on to the next
                                    // entry and the album's other rows still go in.
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // Albums where no entry gave a non-empty pid skip the summary step,
                            // but their per-entry rows stay in the transaction.
                            if (creatorID == "")
                            {
                                continue;
                            }

                            // Selects the highest _id among rows with this roomId. The aggregate
                            // returns one row, with NULL when nothing matches.
                            command.CommandText = "SELECT MAX(_id) as id FROM GroupMessage Where roomId = @roomId";
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@roomId", albumKey);
                            command.ExecuteNonQuery();
                            long count = -1;
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // If MAX gave NULL, the value's ToString is empty and
                                    // long.Parse throws. That exception reaches the outer catch,
                                    // so Commit is never reached for any album.
                                    count = long.Parse(reader["id"].ToString());
                                }
                            }

                            // A positive id sends control to the albumMessageKey query; otherwise,
                            // including the -1 start value, a summary row is inserted.
                            if (count > 0)
                            {
                                // The row id is joined into the SQL text, and the statement only
                                // reads albumMessageKey from that row when it is not NULL.
                                command.CommandText = "Select albumMessageKey From GroupMessage Where _id = " + count + " and albumMessageKey is not NULL";
                                command.Parameters.AddWithValue("@type", 1);
                                command.Parameters.AddWithValue("@type", 9);
                                command.Parameters.AddWithValue("@content", messageContent);
                                command.Parameters.AddWithValue("@time", lastUpdateDate);
                                command.ExecuteNonQuery();
                            }
                            else
                            {
                                // The due date is worked out from the group id and the latest
                                // gathered date, then passed as a @date value in the summary
                                // insert.
                                long dueDateTime = GetSaveDuedate(groupInfo.ID, lastUpdateDate, -1, true);
                                string insertQuery = @"INSERT INTO GroupMessage (
                                mDate, 
                                type,
                                isHandledMessage,
                                albumMessageKey,
                                content,
                                fileName,
                                time,
                                date,
                                roomId,
                                sender,
                                isEmotionAvailable,
                                creatorName,
                                    creatorId,
                                    creatorModel,
                                    isMessageDeleted,
                                    isMinimized,
                                    fileSize,
                                    fileDownloadPath,
                                fileClipScale,
                                fileMetadata,
                                etcUrl,
                                fileClipRect,
                                isMessageOpenGraphAccessed,
                                groupId,
                                isUnread,
                                isMessageEdited,
                                uniqueId
                                ) VALUES(
                                @mDate, 
                                @type,
                                @isHandledMessage,
                                @albumMessageKey,
                                @content,
                                @fileName,
                                @time,
                                @date,
                                @roomId,
                                @sender,
                                @isEmotionAvailable,
                                @creatorName,
                                    @creatorId,
                                    @creatorModel,
                                    @isMessageDeleted,
                                    @isMinimized,
                                    @fileSize,
                                    @fileDownloadPath,
                                @fileClipScale,
                                @fileMetadata,
                                @etcUrl,
                                @fileClipRect,
                                @isMessageOpenGraphAccessed,
                                @groupId,
                                @isUnread,
                                @isMessageEdited,
                                @uniqueId
                                )";

                                // Clearing first keeps values from the entry inserts and the MAX
                                // lookup out of this statement.
                                command.CommandText = insertQuery;
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@type", 11);
                                command.Parameters.AddWithValue("@type", 0);
                                command.Parameters.AddWithValue("@creatorId", creatorID);
                                command.Parameters.AddWithValue("@fileClipScale", "");
                                command.Parameters.AddWithValue("@fileName", "");
                                // The summary row's content is the raw type string of the first
                                // entry that had one.
                                command.Parameters.AddWithValue("@content", messageContent);
                                command.Parameters.AddWithValue("@groupId", groupInfo.ID);
                                command.Parameters.AddWithValue("@time", lastUpdateTime);
                                command.Parameters.AddWithValue("@date", lastUpdateTime);
                                command.Parameters.AddWithValue("@type", 9);
                                command.Parameters.AddWithValue("@date", dueDateTime);
                                command.Parameters.AddWithValue("@type", 1);
                                command.Parameters.AddWithValue("@type", -1);
                                command.Parameters.AddWithValue("@isHandledMessage", 1);
                                command.Parameters.AddWithValue("@isEmotionAvailable", 0);
                                command.Parameters.AddWithValue("@albumMessageKey", "");
                                command.Parameters.AddWithValue("@creatorName", "");
                                // The summary row gets the gathered creatorModel, while each
                                // per-entry insert above always passes 1.
                                command.Parameters.AddWithValue("@creatorModel", creatorModel);
                                command.Parameters.AddWithValue("@isMessageDeleted", lastUpdateTime);
                                command.Parameters.AddWithValue("@isMinimized", 0);
                                // mDate takes the largest date gathered over the album's entries.
                                command.Parameters.AddWithValue("@mDate", lastUpdateDate);
                                command.Parameters.AddWithValue("@creatorName", creatorName);
                                command.Parameters.AddWithValue("@isMessageOpenGraphAccessed", 0);
                                command.Parameters.AddWithValue("@fileSize", 0);
                                // roomId ties the summary row to the same album key as its entry
                                // rows.
                                command.Parameters.AddWithValue("@roomId", albumKey);
                                command.ExecuteNonQuery();
                            }
                        }
                        // Commit is reached only when no exception escaped the album loop;
                        // otherwise the transaction is disposed uncommitted and rolled back.
                        transaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, at debug level, and nothing is rethrown,
                // so the caller gets no sign that nothing was saved.
                LogUtil.GetInstance().Debug(typeof(DBManager), "Error saving handled group album messages " + ex.Message);
            }
        }
    }
}
