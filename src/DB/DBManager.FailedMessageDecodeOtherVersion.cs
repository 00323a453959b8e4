/*
 * Retries decryption of stored one-to-one and group messages that had failed to decrypt, and
 * writes any recovered text back to the local database. Each public entry point checks
 * ConstantUtil.USE_LETSTALK_STORE; when it is set, the call goes to the V2 counterpart, which runs
 * one bound UPDATE through GetDBInstance. Otherwise rows are edited through a System.Data.SQLite
 * adapter while holding dbLock. Every path runs the same steps for each message: shuffle the key
 * with HashContentKey, decrypt OriMsg, require JSON, restore the original type, and persist only
 * the types on a fixed list. The shared isBusy flag is raised around each write and cleared in
 * finally.
 */
using WelsaLin;
using LorraRex.DB.Data;
using LorraRex.Util;
using Microsoft.VisualBasic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Value = WelsaLin.Value;
using static System.Net.Mime.MediaTypeNames;
using System.Security.Cryptography.Xml;
using System.Windows.Input;
using System.Reflection.PortableExecutable;
using static LorraRex.Event.ChatEvent;
using LorraRex.View.Main;
using System.Windows.Interop;
using static LorraRex.WebSocket.WebSocketClient;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Fetches the failed one-to-one messages for keyId, hashType, the room ID and fromSelf,
        /// and retries each one with contactKey. The returned list holds every fetched message,
        /// whether or not it was recovered, so callers must check Show or Msg rather than assume
        /// success.
        /// </summary>
        public List<Message> DecodeDecodeFailMessage(long keyId,
            ContactKey contactKey,
            int hashType, ChatRoom chatRoom, bool fromSelf)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                // When the store flag is set, the V2 path does all the work and nothing below
                // runs.
                return DecodeDecodeFailMessageV2(keyId, contactKey, hashType, chatRoom, fromSelf);
            }
            else
            {
                //If there is a message that could not be decrypted before due to the key not being generated, it is decrypted here.
                List<Message> decodeFailMessageList = GetDecodeFailMessages(keyId, hashType, chatRoom.ID, fromSelf);

                // The count is logged before the loop, so the log shows how many rows were
                // retried, not how many succeeded.
                LogUtil.GetInstance().Debug(typeof(DBManager), "DecodeDecodeFailMessage : size = " + decodeFailMessageList.Count);
                for (int i = 0; i < decodeFailMessageList.Count; i++)
                {
                    Message decodeFailMessage = decodeFailMessageList[i];
                    try
                    {
                        // For hash type 10 the key is regenerated from this message's
                        // HashContentKey before shuffling. contactKey is the same object on every
                        // iteration, so whatever GenerateKey changes carries over to later
                        // messages in the list.
                        if (decodeFailMessage.HashType == 10)
                        {
                            contactKey.GenerateKey(decodeFailMessage.HashContentKey);
                        }
                        // KeyShuffle returns at least two hex strings, which are converted to
                        // bytes below and passed as the two AES inputs.
                        string[] keySet = SecureUtil.KeyShuffle(contactKey.Key, decodeFailMessage.HashContentKey);

                        // resMsg starts as the stored ciphertext. If decryption throws but
                        // CheckContentDecoded accepts this raw text for the message type, the raw
                        // text goes on as if it were plaintext.
                        string resMsg = decodeFailMessage.OriMsg;
                        try
                        {
                            resMsg = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(keySet[0])
                                , SecureUtil.ConvertHexStringToByte(keySet[1]), resMsg);

                        }
                        catch (Exception e)
                        {
                            if (!CommonUtil.CheckContentDecoded(resMsg, decodeFailMessage.MsgType))
                            {
                                LogUtil.GetInstance().Debug(typeof(DBManager),
                                    "OriMsgType : " + decodeFailMessage.MsgType
                                    + " Fail to decrypt :" + resMsg);
                                // This continue also skips SetMsgTypeTemplate at the end of the
                                // loop. The message stays in the returned list with its fields
                                // unchanged.
                                continue;
                            }
                        }

                        // The parsed object is not used later, but Parse throws on text that is
                        // not JSON. The outer catch then logs the error, no database write
                        // happens, and SetMsgTypeTemplate still runs.
                        JsonObject messageJson = JsonNode.Parse(resMsg) as JsonObject;
                        decodeFailMessage.Msg = resMsg;

                        // The ratchet hash type is changed to dynamic only on the in-memory
                        // message.
                        if (decodeFailMessageList[i].HashType == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
                        {
                            decodeFailMessageList[i].HashType = ConstantUtil.SEND_MESSAGE_HASH_TYPE_DYNAMIC;
                        }

                        // MsgType is restored from OriMsgType, and the filter below checks the
                        // restored type.
                        decodeFailMessageList[i].MsgType = decodeFailMessageList[i].OriMsgType;
                        decodeFailMessageList[i].Msg = resMsg;
                        // Only the listed types are shown and persisted. For any other type, the
                        // in-memory changes to Msg, MsgType and HashType stay, but nothing is
                        // written and SetMsgTypeTemplate is skipped.
                        if (decodeFailMessageList[i].MsgType != ConstantUtil.SEND_MESSAGE
                            && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_KEEP
                            && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_NULL
                            && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_MESSAGE_MSG
                            && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_FILE_MSG
                            && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_ENCODE_FILE_MSG
                            && decodeFailMessageList[i].MsgType != (int)MsgType.ImojiFile)
                        {
                            continue;
                        }

                        // Show is set before the database work, so it stays 1 even if the update
                        // below throws.
                        decodeFailMessageList[i].Show = 1;
                        System.Data.SQLite.SQLiteConnection slConnection = CreateConnection(true);
                        string selectQuerry = "SELECT * FROM chat_log WHERE _id = @_id ;";
                        // dbLock serialises this adapter edit with the other legacy database
                        // writers, and isBusy tells other code that a write is in progress.
                        lock (dbLock)
                        {
                            try
                            {
                                isBusy = true;
                                System.Data.SQLite.SQLiteDataAdapter adapter = new System.Data.SQLite.SQLiteDataAdapter(selectQuerry, slConnection);
                                adapter.SelectCommand.Parameters.AddWithValue("@_id", decodeFailMessage.ID);
                                // Creating the command builder attaches it to the adapter, and it
                                // generates the UPDATE that adapter.Update uses. The variable is
                                // never read, but the builder must exist.
                                System.Data.SQLite.SQLiteCommandBuilder scb = new System.Data.SQLite.SQLiteCommandBuilder(adapter);
                                DataTable dtGeneral = new DataTable();
                                adapter.Fill(dtGeneral);
                                if (dtGeneral.Columns.Contains("_id"))
                                {
                                    // Marking _id read-only prevents any edit to the key column
                                    // that the generated UPDATE matches on.
                                    dtGeneral.Columns["_id"].ReadOnly = true;
                                }



                                // The select is by _id, so this normally loops over one row. With
                                // zero rows, Update writes nothing, yet the message is still
                                // returned with Show set to 1.
                                for (int j = 0; j < dtGeneral.Rows.Count; j++)
                                {
                                    DataRow dataRow = dtGeneral.Rows[j];
                                    dataRow["msg"] = resMsg;
                                    dataRow["show_msg"] = 1;


                                    if (decodeFailMessageList[i].HashType
                                        == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
                                    {
                                        dataRow["ratchetMemo"] = 1;
                                    }

                                    // The status is set on both the row and the in-memory message,
                                    // so the caller sees the same value that is stored.
                                    dataRow["status"] = ConstantUtil.VERIFY;
                                    decodeFailMessageList[i].Status = ConstantUtil.VERIFY;

                                    // Read-count syncing applies only to messages whose Owner is
                                    // not the current account.
                                    if (decodeFailMessageList[i].Owner != LorraRex.Data.DataManager.GetInstance().GetAccount())
                                    {
                                        dataRow["status"] = ConstantUtil.VERIFY;
                                        decodeFailMessageList[i].Status = ConstantUtil.VERIFY;


                                        //readContackId
                                        String keyName = string.Format(ConstantUtil.SYNC_READ_MAP_KEY, decodeFailMessageList[i].Owner);
                                        if (LorraRex.Data.DataManager.GetInstance().SyncReadMap().ContainsKey(keyName))
                                        {
                                            long serverTime = LorraRex.Data.DataManager.GetInstance().SyncReadMap()[keyName];

                                            // A message counts as read when the stored read time
                                            // for the owner is strictly later than the message's
                                            // ServerTime. For example, a stored 1700 against a
                                            // ServerTime of 1500 sets read_count to 1. With equal
                                            // values, read_count keeps its existing value.
                                            if (serverTime > decodeFailMessageList[i].ServerTime)
                                            {
                                                dataRow["read_count"] = 1;
                                                decodeFailMessageList[i].ReadCount = 1;
                                            }
                                        }
                                    }
                                }
                                // The modified rows are written in one call using the builder's
                                // generated UPDATE.
                                adapter.Update(dtGeneral);
                            }
                            catch (Exception e)
                            {
                                // A failed database write is only logged. The in-memory message
                                // keeps the decrypted text and the new status.
                                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                            }
                            finally { isBusy = false; }

                        }
                    }
                    catch (Exception e)
                    {
                        // Any other exception for this message, including a JSON parse failure, is
                        // logged, and the loop moves on to the next message.
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    // SetMsgTypeTemplate runs after success or a caught exception, but not after
                    // either continue above.
                    decodeFailMessageList[i].SetMsgTypeTemplate();
                }

                return decodeFailMessageList;
            }
        }



        /// <summary>
        /// Runs the same decrypt, JSON and type-filter steps as the legacy path, then persists with
        /// one UPDATE through GetDBInstance. No dbLock is taken here.
        /// </summary>
        public List<Message> DecodeDecodeFailMessageV2(long keyId,
            ContactKey contactKey,
            int hashType, ChatRoom chatRoom, bool fromSelf)
        {
            List<Message> decodeFailMessageList = GetDecodeFailMessages(keyId, hashType, chatRoom.ID, fromSelf);
            LogUtil.GetInstance().Debug(typeof(DBManager), "DecodeDecodeFailMessage : size = " + decodeFailMessageList.Count);
            for (int i = 0; i < decodeFailMessageList.Count; i++)
            {
                Message decodeFailMessage = decodeFailMessageList[i];
                try
                {
                    // For hash type 10 the key is regenerated from this message's HashContentKey;
                    // the change persists on contactKey for later iterations.
                    if (decodeFailMessage.HashType == 10)
                    {
                        contactKey.GenerateKey(decodeFailMessage.HashContentKey);
                    }
                    string[] keySet = SecureUtil.KeyShuffle(contactKey.Key, decodeFailMessage.HashContentKey);

                    string resMsg = decodeFailMessage.OriMsg;
                    try
                    {
                        resMsg = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(keySet[0])
                            , SecureUtil.ConvertHexStringToByte(keySet[1]), resMsg);

                    }
                    catch (Exception e)
                    {
                        if (!CommonUtil.CheckContentDecoded(resMsg, decodeFailMessage.MsgType))
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager),
                                "OriMsgType : " + decodeFailMessage.MsgType
                                + " Fail to decrypt :" + resMsg);
                            // Undecryptable text that CheckContentDecoded rejects is skipped
                            // before any field is changed. SetMsgTypeTemplate is skipped too.
                            continue;
                        }
                    }

                    // A non-JSON result throws here, so the outer catch logs it and nothing is
                    // written.
                    JsonObject messageJson = JsonNode.Parse(resMsg) as JsonObject;
                    decodeFailMessage.Msg = resMsg;

                    if (decodeFailMessageList[i].HashType == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
                    {
                        decodeFailMessageList[i].HashType = ConstantUtil.SEND_MESSAGE_HASH_TYPE_DYNAMIC;
                    }

                    decodeFailMessageList[i].MsgType = decodeFailMessageList[i].OriMsgType;

                    decodeFailMessageList[i].Msg = resMsg;

                    if (decodeFailMessageList[i].MsgType != ConstantUtil.SEND_MESSAGE
                        && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_KEEP
                        && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_NULL
                        && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_MESSAGE_MSG
                        && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_FILE_MSG
                        && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_ENCODE_FILE_MSG
                        && decodeFailMessageList[i].MsgType != (int)MsgType.ImojiFile)
                    {
                        // Types outside this list keep their in-memory changes but are neither
                        // persisted nor templated.
                        continue;
                    }

                    decodeFailMessageList[i].Show = 1;

                    decodeFailMessageList[i].Status = ConstantUtil.VERIFY;

                    try
                    {
                        isBusy = true;
                        // readCount defaults to 0, and the UPDATE writes it for every message. A
                        // read_count already stored as 1 is overwritten with 0 unless the sync
                        // check below confirms the message was read.
                        int readCount = 0;
                        if (decodeFailMessageList[i].Owner != LorraRex.Data.DataManager.GetInstance().GetAccount())
                        {
                            //readContackId
                            String keyName = string.Format(ConstantUtil.SYNC_READ_MAP_KEY, decodeFailMessageList[i].Owner);
                            if (LorraRex.Data.DataManager.GetInstance().SyncReadMap().ContainsKey(keyName))
                            {
                                long serverTime = LorraRex.Data.DataManager.GetInstance().SyncReadMap()[keyName];

                                // The message is read only when the owner's stored read time is
                                // strictly later than the message's ServerTime; for example, 1700
                                // against 1500 gives 1.
                                if (serverTime > decodeFailMessageList[i].ServerTime)
                                {
                                    readCount = 1;
                                    decodeFailMessageList[i].ReadCount = 1;
                                }
                            }
                        }
                        // The hashType column gets the in-memory hash type, with ratchet mapped to
                        // dynamic.
                        int updateHashType = decodeFailMessageList[i].HashType;
                        if (updateHashType == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
                        {
                            updateHashType = ConstantUtil.SEND_MESSAGE_HASH_TYPE_DYNAMIC;
                        }

                        // The placeholders are bound by position, in the same order as the Value
                        // array below.
                        String updateQuerry = "UPDATE chat_log SET "
                            + "msg = @msg,"
                            + "show_msg = @show_msg,"
                            + "ratchetMemo = @ratchetMemo,"
                            + "status = @status,"
                            + "hashType = @hashType,"
                            + "read_count = @read_count"
                            + " WHERE _id = @_id ;";
                        // The values are, in order: decrypted text, show_msg 1, ratchetMemo 1, the
                        // verified status, the hash type, the read count, and the row _id from the
                        // fetched message.
                        Value[] bindArgsGeneral = {
                            new Value.Text(resMsg),
                            new Value.Integer(1),
                            new Value.Integer(1),
                            new Value.Integer(ConstantUtil.VERIFY),
                            new Value.Integer(updateHashType),
                            new Value.Integer(readCount),
                            new Value.Integer(decodeFailMessage.ID)
                        };

                        LetstalkDb lDB = GetDBInstance();
                        lDB.Execute(updateQuerry, bindArgsGeneral);
                    }
                    catch (Exception e)
                    {
                        // Only the exception message is logged. The in-memory Show, Status and
                        // ReadCount keep their new values.
                        LogUtil.GetInstance().Debug(typeof(DBManager),
                            "DecodeDecodeFailMessage : " + e.Message);
                    }
                    finally { isBusy = false; }

                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                // SetMsgTypeTemplate runs after success or a caught exception, but not after the
                // continue statements.
                decodeFailMessageList[i].SetMsgTypeTemplate();
            }

            return decodeFailMessageList;
        }

        /// <summary>
        /// Retries failed group messages for keyId and groupId with a shared aesKey string. No key
        /// regeneration or read-count sync is done for groups, and the list is returned whatever
        /// the outcome.
        /// </summary>
        public List<GroupMessage> DecodeDecodeFailGroupMessage(long keyId, string aesKey, long groupId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return DecodeDecodeFailGroupMessageV2(keyId, aesKey, groupId);
            }
            else
            {
                //If there is a message that could not be decrypted before due to the key not being generated, it is decrypted here.
                List<GroupMessage> decodeFailMessageList = GetDecodeFailGroupMessagesByHashID(keyId, groupId);
                LogUtil.GetInstance().Debug(typeof(DBManager), "DecodeDecodeFailGroupMessage : size = " + decodeFailMessageList.Count);
                for (int i = 0; i < decodeFailMessageList.Count; ++i)
                {
                    GroupMessage decodeFailMessage = decodeFailMessageList[i];
                    try
                    {
                        // The group key is shuffled with each message's own HashContentKey, so
                        // every message gets its own pair of AES inputs.
                        string[] keySet = SecureUtil.KeyShuffle(aesKey, decodeFailMessage.HashContentKey);

                        string resMsg = decodeFailMessage.OriMsg;
                        try
                        {
                            resMsg = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(keySet[0])
                                , SecureUtil.ConvertHexStringToByte(keySet[1]), resMsg);

                        }
                        catch (Exception e)
                        {
                            // The raw text is accepted when CheckContentDecoded passes for the
                            // message type. Otherwise the message is skipped, and
                            // SetMsgTypeTemplate is skipped with it.
                            if (!CommonUtil.CheckContentDecoded(resMsg, decodeFailMessage.MsgType))
                            {
                                LogUtil.GetInstance().Debug(typeof(DBManager),
                                    "OriMsgType : " + decodeFailMessage.MsgType
                                    + " Fail to decrypt :" + resMsg);
                                continue;
                            }
                        }

                        // Non-JSON text throws here. The outer catch logs it, and the row is not
                        // updated.
                        JsonObject messageJson = JsonNode.Parse(resMsg) as JsonObject;
                        decodeFailMessage.Msg = resMsg;

                        if (decodeFailMessageList[i].HashType == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
                        {
                            decodeFailMessageList[i].HashType = ConstantUtil.SEND_MESSAGE_HASH_TYPE_DYNAMIC;
                        }

                        decodeFailMessageList[i].MsgType = decodeFailMessageList[i].OriMsgType;
                        decodeFailMessageList[i].Msg = resMsg;
                        // Group messages use the same type list as chat messages. Other types are
                        // changed in memory only.
                        if (decodeFailMessageList[i].MsgType != ConstantUtil.SEND_MESSAGE
                            && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_KEEP
                            && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_NULL
                            && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_MESSAGE_MSG
                            && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_FILE_MSG
                            && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_ENCODE_FILE_MSG
                            && decodeFailMessageList[i].MsgType != (int)MsgType.ImojiFile)
                        {
                            continue;
                        }

                        decodeFailMessageList[i].Show = 1;
                        System.Data.SQLite.SQLiteConnection slConnection = CreateConnection(true);
                        // Rows are taken from group_msg by _id and edited through the same
                        // adapter-and-builder pattern as the chat path.
                        string selectQuerry = "SELECT * FROM group_msg WHERE _id = @_id ;";
                        lock (dbLock)
                        {
                            try
                            {
                                isBusy = true;
                                System.Data.SQLite.SQLiteDataAdapter adapter = new System.Data.SQLite.SQLiteDataAdapter(selectQuerry, slConnection);
                                adapter.SelectCommand.Parameters.AddWithValue("@_id", decodeFailMessage.ID);
                                // The builder supplies the UPDATE that adapter.Update runs, even
                                // though the variable is not read.
                                System.Data.SQLite.SQLiteCommandBuilder scb = new System.Data.SQLite.SQLiteCommandBuilder(adapter);
                                DataTable dtGeneral = new DataTable();
                                adapter.Fill(dtGeneral);
                                if (dtGeneral.Columns.Contains("_id"))
                                {
                                    dtGeneral.Columns["_id"].ReadOnly = true;
                                }

                                // Normally one row. If no row matches, nothing is written, but
                                // Show and the returned message are still updated.
                                for (int j = 0; j < dtGeneral.Rows.Count; j++)
                                {
                                    DataRow dataRow = dtGeneral.Rows[j];
                                    dataRow["msg"] = resMsg;
                                    dataRow["show_msg"] = 1;


                                    if (decodeFailMessageList[i].HashType
                                        == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
                                    {
                                        dataRow["ratchetMemo"] = 1;
                                    }
                                    dataRow["status"] = ConstantUtil.VERIFY;
                                    decodeFailMessageList[i].Status = ConstantUtil.VERIFY;
                                }
                                // The edited msg, show_msg, ratchetMemo and status values are
                                // written back in one call.
                                adapter.Update(dtGeneral);
                            }
                            catch (Exception e)
                            {
                                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                            }
                            finally { isBusy = false; }

                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                    }
                    // SetMsgTypeTemplate runs after success or a caught exception, but not after a
                    // continue.
                    decodeFailMessageList[i].SetMsgTypeTemplate();
                }
                return decodeFailMessageList;
            }
        }

        /// <summary>
        /// Group equivalent of the V2 chat path: decrypt with the shuffled aesKey, validate as
        /// JSON, filter by type, then run one UPDATE on group_msg without dbLock.
        /// </summary>
        public List<GroupMessage> DecodeDecodeFailGroupMessageV2(long keyId, string aesKey, long groupId)
        {
            //If there is a message that could not be decrypted before due to the key not being generated, it is decrypted here.
            List<GroupMessage> decodeFailMessageList = GetDecodeFailGroupMessagesByHashID(keyId, groupId);
            LogUtil.GetInstance().Debug(typeof(DBManager), "DecodeDecodeFailGroupMessage : size = " + decodeFailMessageList.Count);
            for (int i = 0; i < decodeFailMessageList.Count; ++i)
            {
                GroupMessage decodeFailMessage = decodeFailMessageList[i];
                try
                {
                    string[] keySet = SecureUtil.KeyShuffle(aesKey, decodeFailMessage.HashContentKey);

                    string resMsg = decodeFailMessage.OriMsg;
                    try
                    {
                        resMsg = SecureUtil.DecryptAESMessage(SecureUtil.ConvertHexStringToByte(keySet[0])
                            , SecureUtil.ConvertHexStringToByte(keySet[1]), resMsg);

                    }
                    catch (Exception e)
                    {
                        // The raw text is accepted when CheckContentDecoded passes for the message
                        // type. Otherwise the loop moves on without templating.
                        if (!CommonUtil.CheckContentDecoded(resMsg, decodeFailMessage.MsgType))
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager),
                                "OriMsgType : " + decodeFailMessage.MsgType
                                + " Fail to decrypt :" + resMsg);
                            continue;
                        }
                    }

                    // A JSON parse failure falls through to the outer catch, so the row stays
                    // untouched.
                    JsonObject messageJson = JsonNode.Parse(resMsg) as JsonObject;
                    decodeFailMessage.Msg = resMsg;

                    if (decodeFailMessageList[i].HashType == ConstantUtil.SEND_MESSAGE_HASH_TYPE_RATCHET)
                    {
                        decodeFailMessageList[i].HashType = ConstantUtil.SEND_MESSAGE_HASH_TYPE_DYNAMIC;
                    }
                    decodeFailMessageList[i].MsgType = decodeFailMessageList[i].OriMsgType;

                    decodeFailMessageList[i].Msg = resMsg;
                    // Only these restored types are persisted. Other messages keep their in-memory
                    // edits unsaved.
                    if (decodeFailMessageList[i].MsgType != ConstantUtil.SEND_MESSAGE
                        && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_KEEP
                        && decodeFailMessageList[i].MsgType != ConstantUtil.MESSAGE_NULL
                        && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_MESSAGE_MSG
                        && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_FILE_MSG
                        && decodeFailMessageList[i].MsgType != ConstantUtil.SELF_DESTRUCTION_ENCODE_FILE_MSG
                        && decodeFailMessageList[i].MsgType != (int)MsgType.ImojiFile)
                    {
                        continue;
                    }

                    decodeFailMessageList[i].Show = 1;
                    decodeFailMessageList[i].Status = ConstantUtil.VERIFY;
                    try
                    {
                        isBusy = true;
                        // Unlike the chat UPDATE, this one writes neither hashType nor read_count,
                        // so those columns keep their stored values.
                        String updateQuerry = "UPDATE group_msg SET "
                            + "msg = @msg,"
                            + "show_msg = @show_msg,"
                            + "ratchetMemo = @ratchetMemo,"
                            + "status = @status"
                            + " WHERE _id = @_id ;";

                        // The values are, in order: decrypted text, show_msg 1, ratchetMemo 1, the
                        // verified status, and the row _id.
                        Value[] bindArgsGeneral = {
                            new Value.Text(resMsg),
                            new Value.Integer(1),
                            new Value.Integer(1),
                            new Value.Integer(ConstantUtil.VERIFY),
                            new Value.Integer(decodeFailMessage.ID)
                        };
                        LetstalkDb lDB = GetDBInstance();
                        lDB.Execute(updateQuerry, bindArgsGeneral);
                    }
                    catch (Exception e)
                    {
                        // Only e.Message is logged. Show and Status stay set in memory even when
                        // the write fails.
                        LogUtil.GetInstance().Debug(typeof(DBManager),
                            "DecodeDecodeFailGroupMessageV2 : " + e.Message);
                    }
                    finally { isBusy = false; }

                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
                }
                // SetMsgTypeTemplate runs after success or a caught exception, but not after a
                // continue.
                decodeFailMessageList[i].SetMsgTypeTemplate();
            }
            return decodeFailMessageList;
        }

    }
}
