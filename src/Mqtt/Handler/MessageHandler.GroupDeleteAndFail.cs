/*
 * Handles two kinds of incoming group MQTT payloads: deletion events, and messages or edits that
 * could not be decrypted on arrival. handleGroupDELETE goes through a list of deleted items. It
 * matches each global ID first against group messages and then against single album media, marks
 * the rows deleted through DBManager, and raises MqttEvent notifications so the view updates. A
 * shared flag delays any last-message reset until the loop ends. handleGroupFailMessage stores the
 * still-encoded payload, then either asks for the group key or, when the key for its hash is
 * cached, decodes every waiting row for that hash and replays the results through RedoHandler.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using static LorraRex.DB.DBSchema;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.Mqtt.Handler {
   internal partial class MessageHandler {

      /// <summary>
      /// Each element of the data array describes one deleted message: it is matched to a group
      /// message, else to an album media item, else recorded as a pending delete. isAdminDelete is
      /// read once from the envelope and applies to every element, while isLastMsgDelete collects
      /// whether any handled deletion touched the group's last message.
      /// </summary>
      private void handleGroupDELETE(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string myUserName) {
         JsonArray idList = CommonUtil.GetJArrayFromJson(messageJObject, ConstantUtil.MESSAGE_DATA_KEY);
         var isLastMsgDelete = false;
         var isAdminDelete = CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MESSAGE_IS_ADMIN_DELETE, 0) == 1;
         foreach (JsonObject item in idList) {
            // -1 means no stored group message was matched, which is also the case when the item
            // has no global ID key or nothing is found in either table.
            long groupMessageID = -1;

            #region 判斷事件變成刪除的是哪個訊息
            // 先用 global ID 篩去 is_text 及 album
            if (item[ConstantUtil.MESSAGE_LOCAL_ID] != null) {
               var globalID = CommonUtil.GetLongFromJson(item, ConstantUtil.MESSAGE_LOCAL_ID, 0);

               // 先在 groups schema 找相對應 global id
               GroupMessage deleteMessage = DBManager.GetInstance().GetGroupMessageByGlobalID(globalID);

               if (deleteMessage != null) {
                  #region groupMessage 的 is_text 刪除
                  groupMessageID = deleteMessage.ID;
                  // The admin flag is passed both as an int and as a bool, and the item's global
                  // ID is written with it.
                  DBManager.GetInstance().SetGroupMessageDelete(groupMessageID, isAdminDelete ? 1 : 0, globalID, isAdminDelete);
                  // Ownership is compared against the anonymous name for GroupType 1 and against
                  // the logged-in account for other groups, so only other users' messages lose
                  // their notification history.
                  if (groupInfo.GroupType == 1) {
                     if (deleteMessage.Owner != groupInfo.AnonymousName) // 自己發的不要刪除
                        SystemTrayUtil.RemoveSystemNotiHistory(deleteMessage);
                  } else {
                     if (deleteMessage.Owner != DataManager.GetInstance().GetAccount())
                        SystemTrayUtil.RemoveSystemNotiHistory(deleteMessage);
                  }
                  CommonUtil.CheckDeleteFiles(deleteMessage); // media local 刪除功能
                  #endregion

               } else {
                  // 先在 album_medias schema 找相對應 global id
                  AlbumMediaData? deleteAlbumMedia = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(globalID);
                  // Only the one media item is deleted here; the album message itself is deleted
                  // only when the check below finds no media left.
                  if (deleteAlbumMedia != null) {
                     #region album 刪除是刪除單一多媒體檔
                     DBManager.GetInstance().SetAlbumMediaDelete(deleteAlbumMedia.ID, isAdminDelete ? 1 : 0, deleteAlbumMedia.GlobalID, isAdminDelete);

                     // media local 刪除功能
                     CommonUtil.CheckDeleteFiles(deleteAlbumMedia);

                     // 是否該群組沒有相簿訊息
                     GroupMessage? groupMessage = DBManager.GetInstance().GetGroupMessageByUniqueID(deleteAlbumMedia.AlbumId);
                     if (groupMessage != null) {
                        // An empty AlbumMedias list on the reloaded album message marks the whole
                        // album message deleted, keeping its own admin-delete flag and passing 0
                        // as global ID; a non-empty list only refreshes the album in the view.
                        if (groupMessage.AlbumMedias.Count == 0) {
                           // 沒有的話，就直接將該相簿訊息修改
                           DBManager.GetInstance().SetGroupMessageDelete(groupMessage.ID,
                              groupMessage.IsAdminDelete ? 1 : 0, 0, groupMessage.IsAdminDelete);

                           // 通知畫面刪除
                           if (groupMessage.IsAdminDelete) {
                              // Admin deletions stay on screen as a changed message, while
                              // ordinary deletions are removed from the view.
                              MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, groupMessage, true);
                           } else {
                              MqttEvent.GetInstance().DipatchGroupMessageDelete(groupMessage.GroupID, groupMessage.ID);
                           }

                           // 更新群組中 Last message
                           if (groupInfo.LastMsgID == groupMessage.ID) {
                              // The album path refreshes the last message directly and does not
                              // set isLastMsgDelete, so the reset after the loop is not triggered
                              // by it.
                              MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupMessage.GroupID);
                           }

                        } else {
                           // 還有的話，就刷新這個 UI
                           MqttEvent.GetInstance().DispatchGroupMessageChange(groupMessage.GroupID, groupMessage, false);
                        }
                     }

                     // Skips the group-message handling below even when the album message was not
                     // found, so a matched album item never produces a pending-delete record.
                     continue;
                     #endregion
                  }
               }
            }

            #endregion 
            // Reached only for a matched group message; as with albums, admin deletes raise a
            // change event and ordinary ones a delete event.
            if (groupMessageID != -1) {
               #region 接著再刪除 groups 自己的 event 相對應 id
               if (isAdminDelete) {
                  // Re-reads the row after the update above so the change event carries the stored
                  // delete state.
                  GroupMessage deleteMessage = DBManager.GetInstance().GetGroupMessageByID(groupMessageID);
                  if (deleteMessage != null) {
                     MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, deleteMessage, true);
                     if (groupInfo.LastMsgID == groupMessageID) {
                        isLastMsgDelete = true;
                     }
                  }
               } else {
                  MqttEvent.GetInstance().DipatchGroupMessageDelete(groupInfo.ID, groupMessageID);
                  if (groupInfo.LastMsgID == groupMessageID) {
                     isLastMsgDelete = true;
                  }
               }
               #endregion
            } else {
               //將對方刪除的訊息記錄起來，但不記錄通知，因為通知流水號沒算到它
               var localId = CommonUtil.GetLongFromJson(item, ConstantUtil.MESSAGE_LOCAL_ID, 0);
               // Records a deletion for a message not stored locally; msg ID, send time and
               // pin-decode count are parsed straight from the item's text, so those three keys
               // must be present and numeric, while the local ID falls back to 0.
               DBManager.GetInstance().SaveGroupDeleteMessage(messageFrom,
                  ConstantUtil.KEY_NAME_TYPE, long.Parse(item[ConstantUtil.KEY_NAME_MSG_ID].ToString()), long.Parse(item[ConstantUtil.KEY_NAME_SEND_TIME].ToString()),
                  int.Parse(item[ConstantUtil.KEY_NAME_PIN_DECODE_TIMES].ToString()), groupInfo.ID, localId, CommonUtil.GetStringFromJson(item, ConstantUtil.KEY_NAME_PIN_DECODE_TIMES, ""),
                  isAdminDelete ? 1 : 0, false);
               // Unlike the matched path, this sets isLastMsgDelete whenever a row with that
               // global ID is found, without comparing it to LastMsgID.
               if (isAdminDelete) { //要顯示管理員刪除的字，要秀出來
                  GroupMessage deleteMessage = DBManager.GetInstance().GetGroupMessageByGlobalID(localId);
                  if (deleteMessage != null) {
                     MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, deleteMessage);
                     isLastMsgDelete = true;
                  }
               }
            }
         }
         // Skipped for the user's own deletions and for an empty list; the stored notification
         // keeps the raw item list as text along with the envelope's local ID and data value.
         if (messageFrom != myUserName && idList.Count > 0) {
            //將通知記下來，因為事件close或關程式之後就無法讀取mqtt的通知了
            DBManager.GetInstance().SaveNotificationMsg(messageFrom, groupInfo.ID, true,
                CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_LOCAL_ID, 0),
                70, CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_DATA_KEY, 0),
                1, idList.ToString(), 0);
         }
         // Runs once after all items, so several deletions hitting the last message cause a single
         // reset and refresh.
         if (isLastMsgDelete == true) {
            DBManager.GetInstance().ResetGroupLastMessage(groupInfo.ID);
            MqttEvent.GetInstance().DipatchRefreshGroupLastMessage(groupInfo.ID);
         }
      }

      /// <summary>
      /// tempId names a temporary row for this payload; it is deleted on the first duplicate check
      /// and at the end, while the returns inside the edit path and the second duplicate check
      /// leave before that final deletion.
      /// </summary>
      private void handleGroupFailMessage(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, long tempId, MqttMessage.MessageType type, long hash_id, string uuid, string myUserName) {
         // Non-edit payloads already stored under the same sender, send time and msg ID are
         // dropped; edits skip this check.
         if (type != MqttMessage.MessageType.EDIT &&
            DBManager.GetInstance().CheckGroupMessageDuplicate(messageFrom, CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.KEY_NAME_SEND_TIME, 0), CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.KEY_NAME_MSG_ID, 0)) != ConstantUtil.NO_ID) {
            DBManager.GetInstance().DeleteTempMessage(tempId);
            return;
         }
         LogUtil.GetInstance().Debug(this.GetType(), "handle decode fail message: " + CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_LOCAL_ID, 0).ToString());

         if (type == MqttMessage.MessageType.EDIT) {
            // This key carries the global ID of the message being edited; without it the edit is
            // ignored.
            if (messageJObject[ConstantUtil.PIN_DECODE_KEY] != null) {
               var pin_local_id = long.Parse(messageJObject[ConstantUtil.PIN_DECODE_KEY].ToString());
               GroupMessage? gMsg = DBManager.GetInstance().GetGroupMessageByGlobalID(pin_local_id);
               if (gMsg != null) {
                  var timestamp = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_DATA_KEY, 0);
                  // An edit whose timestamp is not newer than the stored send time is dropped; for
                  // example, SendTime 1000 against a timestamp of 900 or 1000 returns here.
                  if (gMsg.SendTime >= timestamp) {
                     //送到後才收到來源訊息(解訊失敗情形)，因為沒有編輯的 global_id，無法得知送到的編輯訊息是要哪一個
                     return;
                  }
                  // Visibility is 1 when the local-ID key is missing and otherwise takes that
                  // field's integer value.
                  int isVisible = 1;
                  if (messageJObject[ConstantUtil.MESSAGE_LOCAL_ID] != null) {
                     isVisible = CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MESSAGE_LOCAL_ID, 0);
                  }
                  LogUtil.GetInstance().Debug(this.GetType(), "save edit msg: " + CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_LOCAL_ID, 0).ToString());
                  // The edit is stored still encoded, along with its hash ID, so a later decode
                  // run for that hash picks it up.
                  DBManager.GetInstance().EditGroupMessage(gMsg.ID, isVisible, -2, CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.KEY_NAME_CONTENT, ""),
                      timestamp, messageJObject[ConstantUtil.PIN_DECODE_TIMES_KEY].ToString(), hash_id);
                  GroupKey? gKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, hash_id);
                  // With no cached key for this hash, a key fetch is started and decoding waits
                  // for it.
                  if (gKey == null) {
                     CheckGetGroupKey(groupInfo.ID);
                  } else {
                     // Decodes every stored row waiting on this hash, not only this edit.
                     List<GroupMessage> decodedMsgs = DBManager.GetInstance().DecodeDecodeFailGroupMessage(hash_id, gKey.Key, groupInfo.ID);
                     for (int i = 0; i < decodedMsgs.Count; i++) {
                        // A row is skipped only when its MsgType is 0, 33 or 34 and its HashType
                        // is not 1; for example, type 33 with HashType 1 is replayed, but type 33
                        // with HashType 0 is not.
                        if (!(decodedMsgs[i].MsgType == 0 ||
                              decodedMsgs[i].MsgType == 33 ||
                              decodedMsgs[i].MsgType == 34) || decodedMsgs[i].HashType == 1) {
                           RedoHandler.GetInstance().handleDecodeGroupMessage(decodedMsgs[i], groupInfo.ID);
                        }
                     }

                     // The second argument is true only when the group is not muted and the sender
                     // is another user.
                     MqttEvent.GetInstance().DispatchMessageArrived(
                        new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo),
                        !groupInfo.Mute && messageFrom != myUserName);
                  }
               }
            }
         } else {
            MessageType dbMsgType = GetDbMessageType(type);
            // Types that map to unknown store nothing and fall through to the temp-row deletion.
            if (dbMsgType != MessageType.DB_MESSAGE_TYPE_UNKOWN) {
               // A second, type-aware duplicate check; a hit returns before the temp-row deletion.
               if (CheckGroupMessageDuplicate(type, messageFrom, messageJObject, groupInfo.ID, false))
                  return;
               var send_time = CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.KEY_NAME_SEND_TIME, 0);
               // Saved with the undecoded content, the hash ID and the pin-decode count text so a
               // later decode run can find it; the data value falls back to the send time when
               // absent.
               var saveId = DBManager.GetInstance().SaveGroupMessage(groupInfo.ID,
                   (int)dbMsgType,
                   CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.KEY_NAME_MSG_ID, 0),
                   messageFrom,
                   ConstantUtil.KEY_NAME_TYPE,
                   CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.KEY_NAME_CONTENT, ""),
                   CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.MESSAGE_LOCAL_ID, 1),
                   hash_id,
                   messageJObject[ConstantUtil.PIN_DECODE_TIMES_KEY].ToString(),
                   send_time,
                   true,
                   CommonUtil.GetIntFromJson(messageJObject, ConstantUtil.KEY_NAME_SEND_TIME, 0),
                   CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_LOCAL_ID, ConstantUtil.NO_ID),
                   CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_LOCAL_ID, 0),
                   CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_DATA_KEY, send_time),
                   uuid,
                   CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.KEY_NAME_GROUP_MESSAGE_ID, ConstantUtil.NO_ID),
                   CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.KEY_MSG_LATITUDE, 0),
                   -2,
                   CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                   CommonUtil.GetLongFromJson(messageJObject, ConstantUtil.MESSAGE_ALBUM_ID_KEY, 0),
                   -1);
               GroupKey? gKey = DataManager.GetInstance().GetGroupKey(groupInfo.ID, hash_id);
               // The test flag forces this branch even when a key exists.
               if (gKey == null || ConstantUtil.TEST_DECODE_FAIL_MODE) {
                  // Pin and feedback messages are saved but not announced; other types are read
                  // back by their new row ID and announced at once.
                  if ((dbMsgType != MessageType.DB_MESSAGE_TYPE_PIN && dbMsgType != MessageType.DB_MESSAGE_TYPE_FEEDBACK_MSG)) { //置頂訊息不用通知畫面
                                                                                                                                //解密失敗，也先存入DB、也送通知，但不改變「已讀」，等解密成功後再改「已讀」
                     GroupMessage? groupMessage = DBManager.GetInstance().GetGroupMessageByID(saveId);
                     if (groupMessage != null) {
                        MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                        MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_SINGLE, null,
                           groupInfo), !groupInfo.Mute && messageFrom != myUserName);
                     }
                  }
               } else {
                  // The same decode-and-replay step as for edits, covering the row just saved and
                  // any earlier rows with this hash.
                  List<GroupMessage> decodedMsgs = DBManager.GetInstance().DecodeDecodeFailGroupMessage(hash_id, gKey.Key, groupInfo.ID);
                  for (int i = 0; i < decodedMsgs.Count; i++) {
                     if (!(decodedMsgs[i].MsgType == 0 ||
                           decodedMsgs[i].MsgType == 33 ||
                           decodedMsgs[i].MsgType == 34) || decodedMsgs[i].HashType == 1) {
                        RedoHandler.GetInstance().handleDecodeGroupMessage(decodedMsgs[i], groupInfo.ID);
                     }
                  }

                  MqttEvent.GetInstance().DispatchMessageArrived(
                     new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo),
                     !groupInfo.Mute && messageFrom != myUserName);
               }
            }
         }
         // Reached after both branches and after an unknown type, removing the temporary row.
         DBManager.GetInstance().DeleteTempMessage(tempId);
      }


   }


}
