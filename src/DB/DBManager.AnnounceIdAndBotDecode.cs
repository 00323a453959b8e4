/*
 * Updates chat group columns and re-decrypts bot messages that earlier failed to decode, then
 * writes the results back to the local database. Each public entry point checks
 * ConstantUtil.USE_LETSTALK_STORE. When it is set, the work goes to a V2 method that issues one
 * parameterized UPDATE through GetDBInstance. Otherwise the method loads the matching rows into a
 * DataTable through a SQLiteDataAdapter under dbLock, edits them and pushes them back. All methods
 * set the shared isBusy flag while they work and clear it in a finally block, and they log and
 * swallow errors, so callers cannot tell whether a write happened.
 */
using log4net;
using log4net.Repository.Hierarchy;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Controls;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// 將專用於建立Anonymous_Clasification的方法保持在功能最單純
        /// </summary>
        public void UpdateAnonymousClassificationV2(long groupId, int classification)
        {
            // Failures are logged and swallowed, and an unknown group ID updates zero rows without
            // any error.
            try
            {
                isBusy = true;
                string sqlCommand = "UPDATE CHAT_GROUP SET ANONYMOUS_CLASSIFICATION=? WHERE ID=?";
                // The '?' placeholders bind in array order, so classification must come before
                // groupId to match SET before WHERE.
                WelsaLin.Value[] parameters =
                {
                    new Value.Integer(classification), new Value.Integer(groupId),
                };

                LetstalkDb db = this.GetDBInstance();
                db.Execute(sqlCommand, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "[CreateAnonymousClassification] " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }

        }

        public void UpdateGroupLastAnnounceID(long groupId, long anncounceId)
        {
            // The flag only selects the storage path; both branches change only LAST_ANNOUNCE_ID
            // for the group with this ID.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                this.UpdateGroupLastAnnounceIDV2(groupId, anncounceId);
            }
            else
            {

                SQLiteConnection conn = this.CreateConnection(true);
                string sqlCommand = "SELECT * FROM [CHAT_GROUP] Where ID=" + groupId + ";";

                lock (dbLock)
                {
                    try
                    {
                        isBusy = true;

                        // The command builder attached to the adapter produces the UPDATE that
                        // reader.Update runs from this SELECT, so it must exist before Update even
                        // though it is not referenced again.
                        SQLiteDataAdapter reader = new SQLiteDataAdapter(sqlCommand, conn);
                        SQLiteCommandBuilder builder = new SQLiteCommandBuilder(reader);
                        // Get update data
                        DataTable data = new DataTable();
                        reader.Fill(data);
                        if (data.Columns.Contains("ID"))
                        {
                            // Marking ID read-only keeps the key column from being changed while
                            // the rows are edited.
                            data.Columns["ID"].ReadOnly = true;
                        }
                        // If no row matches the ID, this loop and the Update below do nothing.
                        for (int i = 0; i < data.Rows.Count; ++i)
                        {
                            // Modify update data
                            DataRow row = data.Rows[i];
                            row["LAST_ANNOUNCE_ID"] = anncounceId;

                        }
                        reader.Update(data);

                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                    }
                    finally
                    {
                        isBusy = false;
                    }
                }
            }
        }

        /// <summary>
        /// 將 "讀取一個data記錄, 然後修改, 再存入DB" 的動作合併為一個指令 
        /// </summary>
        public void UpdateGroupLastAnnounceIDV2(long groupId, long anncounceId)
        {

            try
            {
                isBusy = true;
                // Parameters bind in order: the announce ID fills SET and the group ID fills
                // WHERE.
                string sqlCommand = "UPDATE CHAT_GROUP SET LAST_ANNOUNCE_ID=? WHERE ID=?";
                WelsaLin.Value[] parameters =
                {
                    new Value.Integer(anncounceId), new Value.Integer(groupId),
                };

                LetstalkDb db = this.GetDBInstance();
                db.Execute(sqlCommand, parameters);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "[UpdateGroupLastAnnounceIDV2] " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }

        }



        /// <summary>
        /// Re-decrypts the messages returned by GetDecodeFailBotMessages for this key and chatroom
        /// using the hex AES key. It returns the whole list, including entries that could not be
        /// decoded or were skipped, so callers must check each Message's fields. Only messages
        /// whose restored type is in the listed set are written to the database.
        /// </summary>
        public List<Message> DecodeDecodeFailBotMessage(string aesKey, long keyId, long chatroomId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return this.DecodeDecodeFailBotMessageV2(aesKey, keyId, chatroomId);
            }

            List<Message> datas = this.GetDecodeFailBotMessages(keyId, chatroomId);

            LogUtil.GetInstance().Debug(typeof(DBManager), "[DecodeDecodeFailBotMessage] datas count: " + datas.Count);
            for (int i = 0; i < datas.Count; ++i)
            {
                Message oriData = datas[i];
                try
                {
                    string msg = oriData.OriMsg;
                    try
                    {
                        // The key and the IV, which comes from each message's HashContentKey, are
                        // rebuilt for every message; a malformed hex key fails here and is handled
                        // like a decryption failure.
                        byte[] vKey = SecureUtil.ConvertHexStringToByte(aesKey);
                        byte[] iv = SecureUtil.GetIV(oriData.HashContentKey);
                        msg = SecureUtil.DecryptAESMessage(vKey, iv, oriData.Msg);
                    }
                    catch (Exception ex)
                    {
                        // After a failure msg still holds OriMsg. If that text already counts as
                        // decoded for its type, it is used as the content; otherwise the message
                        // is skipped, and SetMsgTypeTemplate is not called for it.
                        if (!CommonUtil.CheckContentDecoded(msg, oriData.MsgType))
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "[DecodeDecodeFailBotMessage] decode fail type " + oriData.MsgType + ": " + msg);
                            continue;
                        }
                    }

                    // Text that is not valid JSON throws here into the outer catch, which leaves
                    // the message unrestored but still lets it reach SetMsgTypeTemplate.
                    JsonObject content = JsonNode.Parse(msg) as JsonObject;
                    string contentText = msg;
                    // From here the in-memory message is restored: hash type 1, its original
                    // message type, and the decrypted text as Msg.
                    datas[i].HashType = 1;
                    datas[i].MsgType = datas[i].OriMsgType;
                    datas[i].Msg = contentText;

                    // Only these restored types are shown and persisted. Any other type continues
                    // early, so its in-memory changes remain but nothing is written and
                    // SetMsgTypeTemplate is skipped.
                    if (datas[i].MsgType == 0 || datas[i].MsgType == 33
                         || datas[i].MsgType == 34 || datas[i].MsgType == 700
                         || datas[i].MsgType == 701 || datas[i].MsgType == 702
                         || datas[i].MsgType == 800)
                    {
                        datas[i].Show = 1;

                        SQLiteConnection conn = this.CreateConnection(true);
                        // Loads the stored row for this message ID so the adapter can edit its
                        // columns and write them back.
                        string sqlCommand = "SELECT *, rowid FROM [MESSAGE] Where ID=" + oriData.ID + ";";

                        lock (dbLock)
                        {
                            try
                            {
                                isBusy = true;

                                SQLiteDataAdapter reader = new SQLiteDataAdapter(sqlCommand, conn);
                                SQLiteCommandBuilder builder = new SQLiteCommandBuilder(reader);
                                // Get update data
                                DataTable data = new DataTable();
                                reader.Fill(data);
                                if (data.Columns.Contains("ID"))
                                {
                                    data.Columns["ID"].ReadOnly = true;
                                }
                                for (int j = 0; j < data.Rows.Count; ++j)
                                {
                                    // Modify update data
                                    var row = data.Rows[j];
                                    // The database columns mirror the in-memory update: shown,
                                    // decrypted text, hash type 1 and status 11.
                                    row[KeyProto.SHOW] = 1;
                                    row[KeyProto.MESSAGE] = contentText;
                                    row[KeyProto.HASH_TYPE] = 1;
                                    row[KeyProto.STATUS] = 11;

                                    datas[i].Status = 11;

                                    // Read state is inferred only for messages from other
                                    // accounts. If SyncReadMap holds a read time for the owner
                                    // that is later than the message's ServerTime, the message is
                                    // marked read. For example, readTime 1500 with ServerTime 1200
                                    // gives READ_COUNT 1, while equal times leave the column
                                    // untouched.
                                    if (datas[i].Owner != DataManager.GetInstance().GetAccount())
                                    {
                                        string keyAccount = string.Format("{0}", oriData.Owner);
                                        if (DataManager.GetInstance().SyncReadMap().ContainsKey(keyAccount))
                                        {
                                            long readTime = DataManager.GetInstance().SyncReadMap()[keyAccount];
                                            if (readTime > datas[i].ServerTime)
                                            {
                                                row[KeyProto.READ_COUNT] = 1;
                                                datas[i].ReadCount = 1;
                                            }
                                        }
                                    }
                                }
                                // Writes the edited row through the builder's commands. An error
                                // here is logged and the loop moves on, while the in-memory
                                // Message keeps its new values.
                                reader.Update(data);
                            }
                            catch (Exception ex)
                            {
                                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                            }
                            finally
                            {
                                isBusy = false;
                            }

                        }

                    }
                    else
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }

                // Reached after success or after the outer catch, but not after any continue.
                datas[i].SetMsgTypeTemplate();
            }

            return datas;
        }

        /// <summary>
        /// Follows the same decoding flow as DecodeDecodeFailBotMessage, but persists each eligible
        /// message with one parameterized UPDATE instead of an adapter round trip.
        /// </summary>
        public List<Message> DecodeDecodeFailBotMessageV2(string aesKey, long keyId, long chatroomId)
        {
            List<Message> datas = this.GetDecodeFailBotMessages(keyId, chatroomId);
            LogUtil.GetInstance().Debug(typeof(DBManager), "[DecodeDecodeFailBotMessageV2] datas count: " + datas.Count);

            for (int i = 0; i < datas.Count; ++i)
            {
                Message oriData = datas[i];
                try
                {
                    string msg = oriData.OriMsg;
                    try
                    {
                        byte[] vKey = SecureUtil.ConvertHexStringToByte(aesKey);
                        byte[] iv = SecureUtil.GetIV(oriData.HashContentKey);
                        msg = SecureUtil.DecryptAESMessage(vKey, iv, oriData.Msg);
                    }
                    catch (Exception ex)
                    {
                        if (!CommonUtil.CheckContentDecoded(msg, oriData.MsgType))
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "[DecodeDecodeFailBotMessage] decode fail type " + oriData.MsgType + ": " + msg);
                            continue;
                        }
                    }

                    JsonObject content = JsonNode.Parse(msg) as JsonObject;
                    string contentText = msg;
                    datas[i].HashType = 1;
                    datas[i].MsgType = datas[i].OriMsgType;
                    datas[i].Msg = contentText;

                    if (datas[i].MsgType == 0 || datas[i].MsgType == 33
                         || datas[i].MsgType == 34 || datas[i].MsgType == 700
                         || datas[i].MsgType == 701 || datas[i].MsgType == 702
                         || datas[i].MsgType == 800)
                    {
                        datas[i].Show = 1;
                        // Status 11 is set in memory before the write, so the returned message
                        // keeps it even if the UPDATE fails.
                        datas[i].Status = 11;

                        try
                        {
                            isBusy = true;
                            // Unlike the adapter path, READ_COUNT is always written here, so it is
                            // stored as 0 when the read rule below does not apply.
                            int readCount = 0;

                            if (datas[i].Owner != DataManager.GetInstance().GetAccount())
                            {
                                string keyAccount = string.Format("{0}", oriData.Owner);
                                if (DataManager.GetInstance().SyncReadMap().ContainsKey(keyAccount))
                                {
                                    long readTime = DataManager.GetInstance().SyncReadMap()[keyAccount];
                                    if (readTime > datas[i].ServerTime)
                                    {
                                        readCount = 1;
                                        datas[i].ReadCount = 1;
                                    }
                                }
                            }

                            // Placeholders bind in array order: show, text, hash type, status and
                            // read count, then the message ID for WHERE.
                            string sqlCommand = "UPDATE Message SET SHOW=?, MESSAGE=?, HASH_TYPE=?, STATUS=?, READ_COUNT=? WHERE ID=?";
                            WelsaLin.Value[] parameters =
                            {
                            new Value.Integer(1), new Value.Text(contentText), new Value.Integer(1), 
                            new Value.Integer(11), new Value.Integer(readCount), new Value.Integer(oriData.ID),
                            };

                            LetstalkDb db = this.GetDBInstance();
                            db.Execute(sqlCommand, parameters);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager), "[DecodeDecodeFailBotMessageV2] " + ex.Message);
                        }
                        finally
                        {
                            isBusy = false;
                        }
                    }//  if TYPE_CHAT_TEXT
                    else
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }

                // Runs after success or after a logged failure, but not for messages skipped by
                // continue.
                datas[i].SetMsgTypeTemplate();
            }

            return datas;
        }

    }

}
