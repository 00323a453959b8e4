/*
 * Schedules outgoing chat messages for later delivery, and moves the main chat view to quoted and
 * pinned messages. A schedule request is sorted by message type on a worker thread. Text and other
 * plain types go straight to SendMessageManager. Images, videos and files are compressed or
 * converted and zipped, then get presigned upload links, are uploaded one at a time, and are
 * finally sent with the storage keys the server returned. Every failure on the media path hides
 * the progress dialog and raises a service-error action. The scroll methods find a global message
 * ID and pass it to ScrollToMessage, and DeletePin marks a pin deleted and reloads the pins of the
 * open room.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Policy;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using static LorraRex.Api.Account.AccountManager;
using Action = System.Action;
using log4net;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Message = LorraRex.DB.Data.Message;
using static LorraRex.ViewModel.EditGroupWindowViewModel;
using LorraRex.DB.Data;
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.Api.Account;
using LorraRex.Mqtt;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;
using static LorraRex.Util.NewMvvmAction.MainMenuAction;
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.Messaging;
using System.Runtime.CompilerServices;
using System.Net.Http;
using LorraRex.Messages;
using LorraRex.Data;

namespace LorraRex.ViewModel
{
    public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<Util.NewMvvmAction.MainMenuAction>,
    IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
    {
        /// <summary>
        /// Entry point for a scheduled send. The work is queued to the thread pool, so this method
        /// returns at once. Every branch that stops early must hide the progress dialog itself,
        /// because that dialog is shown here after queueing.
        /// </summary>
        private void SendScheduleMsg(string text, CompoundChatRoom room, long taskTime, int msgType, Schedule scheduleDetail)
        {
            // A null room stops the method before the dialog is shown, so no progress UI is left
            // open.
            if (room == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (msgType == Constants.MessageType.TEXT)
                {
                    // Plain text is wrapped into a JSON message body that carries the current
                    // TextFontSize. It is then sent as the schedule-message type rather than as
                    // TEXT, and the raw text is passed separately as the display text.
                    msgType = Constants.MessageType.SCHEDULE_MESSAGE;
                    string sendSingleMsg = MqttMessage.CreateJsonMessage(text, "", "", -1, false, TextFontSize);
                    if (room.Type == CompoundChatRoom.CHATROOM_SINGLE)
                    {
                        SendMessageManager.SendScheduleMessage(sendSingleMsg, room.ChatRoom.Contact, taskTime, room.ChatRoom.ID, msgType, text, scheduleDetail);
                    }
                    else if (room.Type == CompoundChatRoom.CHATROOM_GROUP)
                    {
                        SendMessageManager.SendGroupScheduleMessage(sendSingleMsg, room.GroupInfo, taskTime, msgType, text, scheduleDetail);
                    }
                }
                else if (msgType == Constants.MessageType.IMAGE_LINK)
                {
                    // The image is compressed first. Both the first and second items of the result
                    // must be non-empty to go on; otherwise the format is treated as unsupported.
                    Tuple<string, string, string> compressList = CommonUtil.CompressImageFile(text, classType);
                    if (((compressList.Item1 != string.Empty) && (compressList.Item2 != string.Empty)))
                    {
                        int witdh, height;
                        // Width and height come from the compressed image. They go into the local
                        // image message together with the key that zipMediaFile returns as its
                        // first item.
                        ImageUtil.GetImageWidthAndHeight(compressList.Item1, out witdh, out height);
                        Tuple<string, string, string, string> zipList = CommonUtil.zipMediaFile(compressList.Item1, compressList.Item2, compressList.Item3);
                        string localMessage = MqttMessage.CreateLocalImageMessage("", "", "", "", "", "", zipList.Item1, 0, "", "", "", witdh, height);
                        // The zip tuple's first item is not uploaded; only its non-empty second to
                        // fourth items become upload files in GetPresignedLinksToSchedule.
                        GetPresignedLinksToSchedule(zipList, msgType, localMessage, taskTime, room, scheduleDetail);
                    }
                    else
                    {
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowUnSupportFormat });
                    }
                }
                else if (msgType == Constants.MessageType.VIDEO)
                {
                    HandleScheduleVideo(text, room, taskTime, msgType, scheduleDetail);
                }
                else if (msgType == Constants.MessageType.FILE_LINK)
                {
                    HandleScheduleFile(text, room, taskTime, msgType, scheduleDetail);
                }
                else
                {
                    // Any other message type is sent as is, with the same string used as both the
                    // payload and the display text.
                    if (room.Type == CompoundChatRoom.CHATROOM_SINGLE)
                    {
                        SendMessageManager.SendScheduleMessage(text, room.ChatRoom.Contact, taskTime, room.ChatRoom.ID, msgType, text, scheduleDetail);
                    }
                    else if (room.Type == CompoundChatRoom.CHATROOM_GROUP)
                    {
                        SendMessageManager.SendGroupScheduleMessage(text, room.GroupInfo, taskTime, msgType, text, scheduleDetail);
                    }
                }
            });
            // Runs on the calling thread, possibly before the worker starts. Resetting the
            // schedule time to 0L clears the pending schedule and switches the icon back to off.
            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowProgressDialog });
            SetScheduleTime(0L);
        }

        /// <summary>
        /// Zips a file with a new AES key and passes it to the presigned upload path. It is also
        /// the fallback for videos that need no conversion, so msgType may be VIDEO here.
        /// </summary>
        private void HandleScheduleFile(string path, CompoundChatRoom room, long taskTime, int msgType, Schedule scheduleDetail)
        {
            FileInfo fileInfo = new FileInfo(path);
            long size = fileInfo.Length;
            // Empty files and files over 524288000 bytes (500 × 1024 × 1024) are rejected with a
            // service error.
            if (size == 0 || size > 524288000)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                return;
            }
            string nameFile = fileInfo.Name;
            string keyFile = SecureUtil.CreateAesKey();
            string zipFile = ZipUtil.DoZipFile(path, keyFile);
            // The local message records the original name, the size and the AES key. The uploaded
            // storage key is filled in later by SetScheduleFileKeys.
            string localMessage = MqttMessage.CreateLocalFileMessage(nameFile, "", "", "", size, keyFile, 0, "", "");
            // The key is placed as the first item and the zip path as the second, so only the zip
            // file is uploaded.
            Tuple<string, string, string, string> zipList = new Tuple<string, string, string, string>(keyFile, zipFile, "", "");
            GetPresignedLinksToSchedule(zipList, msgType, localMessage, taskTime, room, scheduleDetail);
        }

        /// <summary>
        /// Converts a video to MP4 when needed, builds a thumbnail and uploads both. If no
        /// conversion is needed, or the file is already MP4, it is handled as a plain file upload.
        /// </summary>
        private void HandleScheduleVideo(string path, CompoundChatRoom room, long taskTime, int msgType, Schedule scheduleDetail)
        {
            VideoConverter converter = new VideoConverter();
            int width = 0;
            int height = 0;
            bool isMp4 = false;
            bool needConvert = converter.CheckVideoFormat(path, ref width, ref height, ref isMp4);

            if (!needConvert || isMp4)
            {
                HandleScheduleFile(path, room, taskTime, msgType, scheduleDetail);
                return;
            }
            // Conversion needs at least 524288000 bytes free on the drive of the current
            // directory. Otherwise the dialog is hidden and a warning is shown.
            long freeSpace = FileManager.GetTotalFreeSpace(System.IO.Path.GetPathRoot(Environment.CurrentDirectory));
            if (freeSpace < 524288000)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                warnDialog(Application.Current.Resources[Util.Constants.RESOURCE_STRING_Insufficient_Space].ToString());
                return;
            }

            int roomType = room.Type;
            string chatID = string.Empty;
            GroupInfo groupInfo = room.GroupInfo;
            // A group room with no GroupInfo stops with a service error before any thumbnail or
            // conversion work starts.
            if (room.Type == CompoundChatRoom.CHATROOM_SINGLE)
            {
                chatID = room.ChatRoom.Contact.AccountName;
            }
            else
            {
                if (groupInfo != null)
                {
                    chatID = Constants.GROUP_PREFIX + room.GroupInfo.ID.ToString();
                }
                else
                {
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                    return;
                }
            }

            string thumbPath = converter.GetVideoThumbnail(path);
            // If the format check gave no size, the thumbnail's size is used instead. If that is
            // still zero in either dimension, the send stops.
            if (width == 0 || height == 0)
            {
                ImageUtil.GetImageSize(thumbPath, ref width, ref height);
                if (width == 0 || height == 0)
                {
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                    return;
                }
            }
            thumbPath = ImageUtil.CompressThumb(thumbPath, 20);

            // Both handlers are attached before ConvertVideoToMp4 is called, so a failure or
            // completion raised during conversion still reaches them.
            converter.ConvertFail += (bool cancel) =>
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
            };

            // On completion the compressed thumbnail and the converted video are zipped together.
            // The duration is rounded to whole milliseconds, so for example 12345.6 becomes 12346.
            converter.ConvertComplete += (string videoPath, double totalMillisecond) =>
            {
                FileInfo fileInfo = new FileInfo(videoPath);
                long size = fileInfo.Length;
                Tuple<string, string, string, string> zipList =
                    CommonUtil.zipMediaFile(thumbPath, videoPath, "");
                string localMessage =
                    MqttMessage.CreateLocalVideoMessage("", "", "", "", size, Convert.ToInt32(Math.Round(totalMillisecond)),
                        zipList.Item1, 0, "", "");
                GetPresignedLinksToSchedule(zipList, msgType, localMessage, taskTime, room, scheduleDetail);
            };
            converter.ConvertVideoToMp4(path, width, height);
        }

        /// <summary>
        /// Collects the non-empty paths from items two to four of the zip tuple, asks the account
        /// API for that many presigned links, and then starts the sequential upload at index 0.
        /// </summary>
        private void GetPresignedLinksToSchedule(Tuple<string, string, string, string> zip, int msgType, String sendText, long taskTime, CompoundChatRoom room, Schedule scheduleDetail)
        {
            List<string> fileList = new List<string>();
            if ((zip.Item2).Length > 0)
            {
                fileList.Add(zip.Item2);
            }
            if ((zip.Item3).Length > 0)
            {
                fileList.Add(zip.Item3);
            }
            if ((zip.Item4).Length > 0)
            {
                fileList.Add(zip.Item4);
            }
            // The request includes the account ID, the saved token and the file count. The server
            // response is expected to hold one entry per file, in the same order as fileList.
            AccountManager.GetInstance().GetSchedulePresignedLink(new AccountManager.OnRequestSuccessHandler(data =>
            {
                var jsonObject = data as JsonObject;
                try
                {
                    // A missing or non-numeric status throws into the catch below, which reports a
                    // service error just like a non-success status does.
                    int status = int.Parse(jsonObject?[Constants.RESPONSE_KEY_STATUS].ToString());
                    if (status == (int)Constants.HttpResponseCode.SUCCESS)
                    {
                        var listUrl = jsonObject?[Constants.GET_SCHEDULE_PRESIGNED_LINK_KEY_FILE] as JsonArray;
                        UploadFilesToSchedule(0, listUrl, fileList, msgType, sendText, taskTime, room, scheduleDetail);
                    }
                    else
                    {
                        LogUtil.GetInstance().Debug(typeof(UploadUtil), $"Cannot send file, get presigned links, status: {status}");
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                    }
                }
                catch (Exception exception)
                {
                    LogUtil.GetInstance().Debug(typeof(UploadUtil), $"Cannot send media, get presigned links, exception: {exception.Message}");
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                }
            }), new AccountManager.OnRequestFailHandler(ee =>
            {
                LogUtil.GetInstance().Debug(typeof(UploadUtil), $"Cannot send media, get presigned links, exception: {ee.Message}");
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
            }), DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), fileList.Count, "");
        }

        /// <summary>
        /// Uploads fileList[index] with jArray[index] and recurses once per file. When the index
        /// passes the last file, it sends the message with all the keys. For example, two files
        /// give the uploads 0, then 1, then the send at index 2.
        /// </summary>
        private void UploadFilesToSchedule(int index, JsonArray jArray, List<string> fileList, int msgType, String sendText, long taskTime, CompoundChatRoom room, Schedule scheduleDetail)
        {
            if (index >= fileList.Count)
            {
                SendScheduleMsgWithFiles(jArray, msgType, sendText, taskTime, room, scheduleDetail);
                return;
            }

            var jsonObject = jArray[index] as JsonObject;
            // Each upload uses the same presigned access URL. The per-file signing data comes from
            // that entry's result object.
            var accessUrl = ServerConstant.GetPresignedUrl();
            var jsonResponse = CommonUtil.GetJsonObjectFromJson(jsonObject, Constants.RESPONSE_KEY_RESULT);
            var filePath = fileList[index];
            var fileName = System.IO.Path.GetFileName(filePath);
            FileManager fileManager = new FileManager();
            fileManager.UploadFileByPresignedLink(accessUrl, jsonResponse, filePath, fileName,
                new OnCompleteHandler(result =>
                {
                    try
                    {
                        // The storage key of the file just uploaded is written into the message
                        // JSON before the next step. sendText therefore builds up keys across the
                        // chain.
                        sendText = SetScheduleFileKeys(index, msgType, sendText, jArray);
                        // The next upload is queued on the thread pool instead of being called
                        // directly from the completion callback.
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            UploadFilesToSchedule((index + 1), jArray, fileList, msgType, sendText, taskTime, room, scheduleDetail);
                        });
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(UploadUtil), $"Cannot upload file to presigned links, exception: {ex.Message}");
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                        HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                    }
                }),
                new OnCompleteHandler(result =>
                {
                    LogUtil.GetInstance().Debug(typeof(UploadUtil), $"Cannot upload file to presigned links, exception: {result?.ToString()}");
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.HideProgressDialog });
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                }));
        }

        /// <summary>
        /// Copies the storage key of upload number index into a media field of the message JSON.
        /// The field depends on the type. For IMAGE_LINK, indexes 0 and 1 write the original field
        /// and index 2 the thumbnail. For IMAGE_LINKS and FILE_LINK only index 0 is used. For
        /// VIDEO, indexes 0 and 1 write the original field. Other types return the text unchanged.
        /// </summary>
        private string SetScheduleFileKeys(int index, int msgType, string sendText, JsonArray jArray)
        {
            string result = sendText;
            JsonObject singleMessageObj = CommonUtil.GetJsonObjectFromString(sendText);
            switch (msgType)
            {
                case Constants.MessageType.IMAGE_LINK:
                    if (index == 0)
                    {
                        singleMessageObj[Constants.MEDIA_KEY_ORIGINIAL] = jArray[index][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString();
                    }
                    else if (index == 1)
                    {
                        singleMessageObj[Constants.MEDIA_KEY_ORIGINIAL] = jArray[index][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString();
                    }
                    else if (index == 2)
                    {
                        singleMessageObj[Constants.MEDIA_KEY_THUMBNAIL] = jArray[index][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString();
                    }
                    result = singleMessageObj.ToString();
                    break;
                case Constants.MessageType.IMAGE_LINKS:
                    if (index == 0)
                    {
                        singleMessageObj[Constants.MEDIA_KEY_IMAGE] = jArray[index][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString();
                    }
                    result = singleMessageObj.ToString();
                    break;
                case Constants.MessageType.VIDEO:
                    if (index == 0)
                    {
                        singleMessageObj[Constants.MEDIA_KEY_ORIGINIAL] = jArray[index][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString();
                    }
                    else if (index == 1)
                    {
                        singleMessageObj[Constants.MEDIA_KEY_ORIGINIAL] = jArray[index][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString();
                    }
                    result = singleMessageObj.ToString();
                    break;
                case Constants.MessageType.FILE_LINK:
                    if (index == 0)
                    {
                        singleMessageObj[Constants.MEDIA_KEY_PATH] = jArray[index][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString();
                    }
                    result = singleMessageObj.ToString();
                    break;
            }
            return result;
        }

        /// <summary>
        /// Builds one numbered key entry per presigned link, starting at 1, so two links give
        /// MESSAGE_FILE_KEY + "1" and + "2". It then sends with the schedule form of msgType from
        /// CommonUtil.GetScheduleMsgType.
        /// </summary>
        private void SendScheduleMsgWithFiles(JsonArray jArray, int msgType, String sendText, long taskTime, CompoundChatRoom room, Schedule scheduleDetail)
        {
            JsonObject fileKeys = new JsonObject();
            for (int i = 0; i < jArray.Count; i++)
            {
                fileKeys.Add(Constants.MESSAGE_FILE_KEY + (i + 1).ToString(),
                    jArray[i][Constants.RESPONSE_KEY_RESULT][Constants.RESPONSE_KEY_KEY].ToString());
            }

            if (room.Type == CompoundChatRoom.CHATROOM_SINGLE)
            {
                SendMessageManager.SendScheduleMessage(sendText, room.ChatRoom.Contact, taskTime,
                    room.ChatRoom.ID, CommonUtil.GetScheduleMsgType(msgType), sendText, scheduleDetail, fileKeys);
            }
            else if (room.Type == CompoundChatRoom.CHATROOM_GROUP)
            {
                SendMessageManager.SendGroupScheduleMessage(sendText, room.GroupInfo, taskTime,
                    CommonUtil.GetScheduleMsgType(msgType), sendText, scheduleDetail, fileKeys);
            }
        }
        /// <summary>
        /// Takes an object so it can be bound as a command parameter. Only a boxed long is
        /// accepted; anything else, such as a boxed int or null, fails the cast and resets the time
        /// to 0.
        /// </summary>
        public void SetScheduleTime(object obj)
        {
            try
            {
                ScheduleTime = (long)obj;
            }
            catch (Exception)
            {
                ScheduleTime = 0;
            }
            // The on icon is read from application resources, and the off icon is a constant used
            // directly.
            ScheduleIcon = ScheduleTime > 0 ? Application.Current.Resources[Constants.RESOURCE_ICON_SCHEDULE_ON].ToString() : Constants.RESOURCE_ICON_SCHEDULE_OFF;
            // A scheduled time and burn-after-read are not kept on together: setting a time turns
            // burn-after-read off in both the saved setting and the view state.
            if (ScheduleTime > 0 && burnAfterRead)
            {
                SaveBurnSetting(0);
                SwitchBurnAfterRead(0);
            }
        }

        /// <summary>
        /// Jumps to the message this one quotes. The pin panel is collapsed, and the quoting
        /// message is kept so ScrollToBackMessage can return to it. A quote ID of 0 or less does
        /// nothing beyond collapsing the panel.
        /// </summary>
        public void ScrollToQuote(object msg)
        {
            IsPinExpand = false;
            long globalId = (msg as BaseMessage).QuoteGlobalId;
            if (globalId > 0)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    BackToMessage = msg as BaseMessage;
                    ShowBackToMessage = true;
                    // Album items carry their own group flag; for other messages, group status
                    // follows from being a GroupMessage.
                    bool isGroup = msg is AlbumMediaData ? (msg as AlbumMediaData).IsGroup : msg is GroupMessage;
                    ScrollToMessage(globalId, isGroup, false);
                });
            }
        }

        /// <summary>
        /// Returns to the message saved by ScrollToQuote and hides the back button. If nothing was
        /// saved, it only hides the button.
        /// </summary>
        public void ScrollToBackMessage()
        {
            if (BackToMessage == null)
            {
                ShowBackToMessage = false;
                return;
            }
            IsPinExpand = false;
            long globalId = BackToMessage.GlobalID;
            ShowBackToMessage = false;
            ScrollToMessage(globalId, BackToMessage is GroupMessage, false);
        }

        /// <summary>
        /// Scrolls to the first pinned message. The third argument to ScrollToMessage is true for
        /// pin navigation and false for quote and back navigation.
        /// </summary>
        public void ScrollToPinFold()
        {
            if (PinMessages.Count < 1)
            {
                return;
            }
            IsPinExpand = false;
            var bm = PinMessages[0];
            // The pinned item's own ID is not used. The target ID is read from the JSON of the
            // original message it holds.
            long globalId = GetPinGlobalId(bm.OriMsg);
            if (globalId == -1)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.PinMessageNotFound });
                return;
            }
            ScrollToMessage(globalId, bm is GroupMessage, true);
        }

        /// <summary>
        /// Same as ScrollToPinFold, but for the pinned message that was clicked instead of the
        /// first one.
        /// </summary>
        public void ScrollToPin(object msg)
        {
            IsPinExpand = false;
            long globalId = GetPinGlobalId((msg as BaseMessage).OriMsg);
            if (globalId == -1)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.PinMessageNotFound });
                return;
            }
            ScrollToMessage(globalId, msg is GroupMessage, true);
        }

        /// <summary>
        /// Returns -1 when the JSON has no global ID field, or when parsing the JSON or the number
        /// throws. Callers treat -1 as a pin that was not found.
        /// </summary>
        private long GetPinGlobalId(string oriMsg)
        {
            long result = -1;
            try
            {
                JsonObject jsonObject = CommonUtil.GetJsonObjectFromString(oriMsg);
                if (jsonObject[Constants.MESSAGE_KEY_GLOBAL_ID] != null)
                {
                    result = long.Parse(jsonObject[Constants.MESSAGE_KEY_GLOBAL_ID].ToString());
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Marks the pin deleted in the database on a worker thread. It then reloads the pin list
        /// on the UI dispatcher, but only while the open room still matches the message kind and
        /// has a contact or group set.
        /// </summary>
        public void DeletePin(object msg)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (msg is Message)
                {
                    // The 0 and -2 arguments are passed to DBManager exactly as written. Single
                    // and group messages use separate DB methods with the same arguments.
                    DBManager.GetInstance().SetMessageDelete((msg as Message).ID, 0, -2);
                    if (lastRoom.Type == CompoundChatRoom.CHATROOM_SINGLE
                        && lastRoom.ChatRoom != null && lastRoom.ChatRoom.Contact != null)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            LoadPinMessages(lastRoom.ChatRoom.Contact);
                        });
                    }
                }
                else if (msg is GroupMessage)
                {
                    DBManager.GetInstance().SetGroupMessageDelete((msg as GroupMessage).ID, 0, -2);
                    if (lastRoom.Type == CompoundChatRoom.CHATROOM_GROUP && lastRoom.GroupInfo != null)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            LoadPinMessages(lastRoom.GroupInfo);
                        });
                    }
                }
            });
        }
    }
}
