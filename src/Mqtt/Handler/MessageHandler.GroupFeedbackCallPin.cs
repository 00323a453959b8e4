/*
 * Turns incoming group feedback, call and pin messages into stored group messages and raises
 * client events, and decodes the encoded parts of note message text. Each handler reads its fields
 * from the message JSON and saves one row through DBManager.SaveGroupMessage. When the returned ID
 * is not -1, it reloads that row and dispatches through MqttEvent. Feedback also looks up the
 * message it targets, first among group messages and then among album media, and stores a linked
 * feedback record. DecodeNoteMsg rewrites the TEXT_KEY value of the message object in place.
 */
using log4net;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using System;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace LorraRex.Mqtt.Handler
{
    // Lớp xử lý nhận tin nhắn từ Broker
    internal partial class MessageHandler
    {
        /// <summary>
        /// Decodes the encoded objects nested in the TEXT_KEY object with DecodePost, using that
        /// object's POSTKEY string, and replaces each object with its decoded string. It then
        /// writes the whole text object back into messageJObject. Returns true once a full message
        /// or the final slide block decodes. Any exception is swallowed and the current hasData is
        /// returned; if the failure comes before the final write, messageJObject keeps its original
        /// text.
        /// </summary>
        private bool DecodeNoteMsg(JsonObject messageJObject)
        {
            bool hasData = false;
            try
            {
                JsonObject textJObject = CommonUtil.GetJsonObjectFromJson(messageJObject, Constant.TEXT_KEY);
                JsonObject fullMsgJObject = CommonUtil.GetJsonObjectFromJson(textJObject, Constant.FULL_MSG_KEY);
                // An empty or missing full-message object is skipped rather than treated as a
                // failure, so a note without one can still have its slide address decoded.
                if (fullMsgJObject.Count > 0)
                {
                    string fullMsg = CommonUtil.DecodePost(fullMsgJObject, CommonUtil.GetStringFromJson(textJObject, Constant.POSTKEY, string.Empty));
                    // An empty decode result stops the method before the write-back, so
                    // messageJObject keeps its original TEXT_KEY value and false is returned.
                    if (fullMsg.Length == 0)
                    {
                        return hasData;
                    }
                    textJObject[Constant.FULL_MSG_KEY] = fullMsg;
                    hasData = true;
                }

                // Reuses the same variable for the slide address object; a successful decode here
                // replaces the entry but leaves hasData unchanged.
                fullMsgJObject = CommonUtil.GetJsonObjectFromJson(textJObject, Constant.SLIDE_ADDR_KEY);
                if (fullMsgJObject.Count > 0)
                {
                    string slideAddr = CommonUtil.DecodePost(fullMsgJObject, CommonUtil.GetStringFromJson(textJObject, Constant.POSTKEY, string.Empty));
                    if (slideAddr.Length == 0)
                    {
                        return hasData;
                    }
                    textJObject[Constant.SLIDE_ADDR_KEY] = slideAddr;
                }

                // This block reads the same SLIDE_ADDR_KEY entry again and, unlike the previous
                // block, sets hasData when its decode succeeds.
                fullMsgJObject = CommonUtil.GetJsonObjectFromJson(textJObject, Constant.SLIDE_ADDR_KEY);
                if (fullMsgJObject.Count > 0)
                {
                    string originSlide = CommonUtil.DecodePost(fullMsgJObject, CommonUtil.GetStringFromJson(textJObject, Constant.POSTKEY, string.Empty));
                    if (originSlide.Length == 0)
                    {
                        return hasData;
                    }
                    textJObject[Constant.SLIDE_ADDR_KEY] = originSlide;
                    hasData = true;
                }

                // The text object is stored back as a serialized string, not a nested object,
                // matching the way the handlers below read TEXT_KEY with GetStringFromJson.
                messageJObject[Constant.TEXT_KEY] = textJObject.ToString();
            }
            catch (Exception)
            {
            }
            return hasData;
        }

        /// <summary>
        /// Saves a feedback message as an ordinary group message, then parses the reloaded row as
        /// FeedbackMessage. If it is valid and its target exists, it stores the link and raises
        /// both the feedback event and a change event for the affected group message.
        /// </summary>
        private void handleGroupFeedback(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid)
        {
            string text = CommonUtil.GetStringFromJson(messageJObject, Constant.TEXT_KEY, "");
            long mts = CommonUtil.GetLongFromJson(messageJObject, Constant.MTS_KEY, 0);
            // When GTS_KEY is absent, gts falls back to mts; for example, mts 1700 with no GTS_KEY
            // gives gts 1700.
            long gts = CommonUtil.GetLongFromJson(messageJObject, Constant.GTS_KEY, mts);

            // Passes HANDLE_LIST_MSG_LIMIT as the limit argument, where the call and pin handlers
            // pass fixed values of 130 and 30.
            long lastInsertId = DBManager.GetInstance().SaveGroupMessage(
                   groupInfo.ID,
                   HANDLE_LIST_MSG_LIMIT,
                   CommonUtil.GetLongFromJson(messageJObject, Constant.ID + "2", 0),
                   messageFrom,
                   Constant.TO_KEY,
                   text,
                   CommonUtil.GetIntFromJson(messageJObject, Constant.CTA_KEY, 1),
                   CommonUtil.GetLongFromJson(messageJObject, Constant.PTS_KEY, 0),
                   messageJObject[Constant.CDI_KEY].ToString(),
                   mts,
                   false,
                   CommonUtil.GetIntFromJson(messageJObject, Constant.MTS_KEY, 0),
                   CommonUtil.GetLongFromJson(messageJObject, Constant.GGRP_KEY, -1),
                   CommonUtil.GetLongFromJson(messageJObject, Constant.GGRP_KEY, 0),
                   gts,
                   uuid,
                   CommonUtil.GetLongFromJson(messageJObject, Constant.PTS_KEY, -1),
                   CommonUtil.GetLongFromJson(messageJObject, Constant.PTSE_KEY, 0),
                   -1,
                   CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                   CommonUtil.GetLongFromJson(messageJObject, Constant.ACTION_KEY, 0),
                   -1
                );

            // A result of -1 means no row was saved, so nothing is reloaded or dispatched.
            if (lastInsertId != -1)
            {
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(lastInsertId);
                FeedbackMessage feedbackMessage = new FeedbackMessage(groupMessage);
                if (feedbackMessage.IsValid)
                {
                    // The feedback target is searched among group messages first and then among
                    // album media items with the same global ID.
                    BaseMessage baseMessage = DBManager.GetInstance().GetGroupMessageByGlobalID(feedbackMessage.FeedbackGlobalId);
                    if (baseMessage == null)
                    {
                        baseMessage = DBManager.GetInstance().GetAlbumMediaDataByGlobalID(feedbackMessage.FeedbackGlobalId);
                    }

                    if (baseMessage != null)
                    {
                        string id = DBManager.GetInstance().SaveFeedbackMessage(feedbackMessage, baseMessage);
                        // For an album media target, the group message loaded is the one whose
                        // unique ID equals the item's AlbumId, so feedback on one album item
                        // refreshes the message that holds the album.
                        GroupMessage groupMsg = baseMessage is GroupMessage ? DBManager.GetInstance().GetGroupMessageByID(baseMessage.ID) :
                            DBManager.GetInstance().GetGroupMessageByUniqueID(((AlbumMediaData)baseMessage).AlbumId);
                        // The feedback row has already been saved at this point; if the group
                        // message can't be found, both events are skipped.
                        if (groupMsg != null)
                        {
                            MqttEvent.GetInstance().DispatchReceiveFeedback(feedbackMessage.FeedbackGlobalId, true, id, feedbackMessage.Owner, feedbackMessage.FeedbackValue);
                            MqttEvent.GetInstance().DispatchGroupMessageChange(groupInfo.ID, groupMsg, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores a group call message with a limit of 130, a true flag, the value 11, and an end
        /// time derived from the group timestamp. It then announces the new message and the room
        /// arrival.
        /// </summary>
        private void handleGroupCall(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid)
        {
            string text = CommonUtil.GetStringFromJson(messageJObject, Constant.TEXT_KEY, "");
            long lastInsertId = -1;
            long mts = CommonUtil.GetLongFromJson(messageJObject, Constant.MTS_KEY, 0);
            // gts feeds both the group timestamp argument and the end time below; for example, gts
            // 1000 yields an end value of 601000.
            long gts = CommonUtil.GetLongFromJson(messageJObject, Constant.GTS_KEY, mts);

            // Save database
            lastInsertId = DBManager.GetInstance().SaveGroupMessage(
                groupInfo.ID,
                130 /* muc luu toi da 130 */,
                CommonUtil.GetLongFromJson(messageJObject, Constant.ID + "2", 0),
                messageFrom,
                Constant.TO_KEY,
                text,
                CommonUtil.GetIntFromJson(messageJObject, Constant.CTA_KEY, 1),
                CommonUtil.GetLongFromJson(messageJObject, Constant.PTS_KEY, 0),
                messageJObject[Constant.CDI_KEY].ToString(),
                CommonUtil.GetLongFromJson(messageJObject, Constant.MTS_KEY, 0),
                true,
                CommonUtil.GetIntFromJson(messageJObject, Constant.MTS_KEY, 0),
                CommonUtil.GetLongFromJson(messageJObject, Constant.GGRP_KEY, -1),
                CommonUtil.GetLongFromJson(messageJObject, Constant.GGRP_KEY, 0),
                gts,
                uuid,
                gts + 600000, // 10 phut
                CommonUtil.GetLongFromJson(messageJObject, Constant.PTSE_KEY, 0),
                11,
                CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                CommonUtil.GetLongFromJson(messageJObject, Constant.ACTION_KEY, 0),
                -1
            );

            if (lastInsertId != -1)
            {
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(lastInsertId);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
                // The arrival notice carries a true alert flag only when the group is not muted
                // and the sender is not the current account; an unmuted group with its own sender
                // gives false.
                MqttEvent.GetInstance().DispatchMessageArrived(new CompoundChatRoom(CompoundChatRoom.CHATROOM_GROUP, null, groupInfo), !groupInfo.Mute && messageFrom != DataManager.GetInstance().GetAccount());
            }
        }

        /// <summary>
        /// Follows the same save path as the call handler but uses a limit of 30 and a false flag.
        /// It keeps PTS_KEY with a default of -1 instead of a fixed end time.
        /// </summary>
        private void handleGroupPIN(JsonObject messageJObject, string messageFrom, GroupInfo groupInfo, string uuid)
        {
            string text = CommonUtil.GetStringFromJson(messageJObject, Constant.TEXT_KEY, "");
            long lastInsertId = -1;
            long mts = CommonUtil.GetLongFromJson(messageJObject, Constant.MTS_KEY, 0);

            // Save database
            lastInsertId = DBManager.GetInstance().SaveGroupMessage(
                groupInfo.ID,
                30 /* muc luu toi da 30 */,
                CommonUtil.GetLongFromJson(messageJObject, Constant.ID + "2", 0),
                messageFrom,
                Constant.TO_KEY,
                text,
                CommonUtil.GetIntFromJson(messageJObject, Constant.CTA_KEY, 1),
                CommonUtil.GetLongFromJson(messageJObject, Constant.PTS_KEY, 0),
                messageJObject[Constant.CDI_KEY].ToString(),
                mts,
                false,
                CommonUtil.GetIntFromJson(messageJObject, Constant.MTS_KEY, 0),
                CommonUtil.GetLongFromJson(messageJObject, Constant.GGRP_KEY, -1),
                CommonUtil.GetLongFromJson(messageJObject, Constant.GGRP_KEY, 0),
                CommonUtil.GetLongFromJson(messageJObject, Constant.GTS_KEY, mts),
                uuid,
                CommonUtil.GetLongFromJson(messageJObject, Constant.PTS_KEY, -1),
                CommonUtil.GetLongFromJson(messageJObject, Constant.PTSE_KEY, 0),
                11,
                CommonUtil.GetStringFromJson(messageJObject, ConstantUtil.UNIQUE_ID_KEY, ""),
                CommonUtil.GetLongFromJson(messageJObject, Constant.ACTION_KEY, 0),
                -1
                );

            // Unlike calls, a pin raises only the new-message event and no arrival notification.
            if (lastInsertId != -1)
            {
                // The saved row is reloaded by its insert ID so listeners get the stored record
                // rather than the raw JSON.
                GroupMessage groupMessage = DBManager.GetInstance().GetGroupMessageByID(lastInsertId);
                MqttEvent.GetInstance().DispatchNewGroupMessage(groupInfo.ID, groupMessage);
            }
        }
    }
}
