/*
 * Drives the create-group window. It receives window actions over the weak-reference messenger,
 * keeps the chosen contacts in an observable list, and on a create request uploads the optional
 * group photo and wallpaper before asking the account service to create the chatroom. Creating
 * runs Receive(CreateGroup), then GetPresignedLink, then, when there are images, a presigned-link
 * request and UploadImage on a pool thread with one file per callback, then CreateGroup and
 * CreateChatroomV4. The success callback of CreateChatroomV4 invites bot contacts one at a time,
 * copies image files into per-group folders, stores the group in the local database and calls
 * FinishCreateGroup. ImgKey and LocalImgPath are filled in the same order and read by position
 * together with UploadIndex, so they must be cleared and refilled as a set.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.Command;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// 建立新群組 建立新群組
    /// </summary>
	public class CreateGroupMemberListViewModel : BindableBase, IDisposable, CommunityToolkit.Mvvm.Messaging.IRecipient<CreateGroupWindowAction>
	{
        /// <summary>
        /// Paths from the CropImage action. Index 0 is copied to a .png for the preview and later
        /// into the group folder. Index 1 is the file uploaded as the group photo. Both are deleted
        /// after a create that returns a photo key.
        /// </summary>
        private string[] thumbDatas;
        /// <summary>
        /// Bound preview path, set to the ".png" copy of thumbDatas[0] when a crop arrives.
        /// </summary>
        private string thumbPath = "";
        private ObservableCollection<Contact> contactList = new();
        private string members = "";
        private string displayName = "";
        private string numberCount = "";
        private int currentHandleIndex = 0;
        private bool IsBusy = false;
        private CreateChatroomData createChatRoomData;
        private string aesKey;
        private string photoKey;
        /// <summary>
        /// Upload key per queued image type. An empty string means that image is not uploaded yet,
        /// and UploadImage relies on this to decide whether another upload remains. Entries are
        /// read by position with ElementAt, so the Nth entry pairs with the Nth presigned entry.
        /// </summary>
        private Dictionary<ImgType, string> ImgKey = new();
        /// <summary>
        /// Local file per queued image type, added in the same order as ImgKey: Photo first, then
        /// Background.
        /// </summary>
        private Dictionary<ImgType, string> LocalImgPath = new();
        /// <summary>
        /// Position of the next file to upload in both dictionaries and in the presigned array.
        /// GetPresignedLink resets it to 0 for each create attempt.
        /// </summary>
        private int UploadIndex = 0;
        /// <summary>
        /// Largest DisplayName length the setter accepts, also shown as the denominator of
        /// NumberCount, e.g. "12/60".
        /// </summary>
        public int DisplayNameLimit = 60;
        private bool showCancelSearch = false;
        private string alertMsg = "";
        private bool canQr = false;

        /// <summary>
        /// A value of 0 makes CreateRequestBody send a fixed default for msg_serv_value instead.
        /// </summary>
        private long msgServiveValue = 0;

        /// <summary>
        /// An empty string means no wallpaper. Any other value adds a Background upload and a copy
        /// into the group's chatroom_emoji folder.
        /// </summary>
        private string wallPaperPath = "";

        private ImageSource groupChatWallPaper = null;

        /// <summary>
        /// Each permission flag below is folded into admin_level by CreateRequestBody.
        /// canCreateEditPosts and canGroupCall contribute only when false; the others contribute
        /// only when true.
        /// </summary>
        private bool canEditProfilePhoto = false;
        private bool canEditGroupName = false;
        private bool canAddMembers = false; 
        private bool canRemoveMembers = false; 
        private bool canCreateEditPosts = true;
        private bool canRemindOthers = false; 
        private bool canGroupCall = true;
        private bool canChatPrivately = true;

        /// <summary>
        /// Sent unchanged as speaking_frequency and stored with the new group.
        /// </summary>
        private long speakingFrequency = 0;

        /// <summary>
        /// Sent as switch_chat and stored with the new group.
        /// </summary>
        private bool switchChat = true;

        /// <summary>
        /// Registers for CreateGroupWindowAction immediately, so the instance receives window
        /// actions from construction until Dispose unregisters it.
        /// </summary>
        public CreateGroupMemberListViewModel()
        {
            LanguageUtil.SetLanguage();
            CropImageCommand = new SimpleCommand(CropImage);
            RegisterMessenger();
        }

        private void RegisterMessenger()
        {
            // The weak-reference messenger holds the recipient weakly, so registration alone does
            // not keep this view model alive.
            WeakReferenceMessenger.Default.Register<CreateGroupWindowAction>(this);
        }

        private void UnregisterMessenger()
        {
            WeakReferenceMessenger.Default.Unregister<CreateGroupWindowAction>(this);
        }

        /// <summary>
        /// The view model also sends CreateGroupWindowAction messages itself (EnableCreateGroup,
        /// OverLimit, CreateGroupSuccess and others) and is registered for that type, so it
        /// receives its own sends as well. Any type without a case here falls through with no
        /// effect.
        /// </summary>
        public virtual void Receive(CreateGroupWindowAction obj)
        {
            switch (obj.Type)
            {
                case CreateGroupWindowActionType.LoadData:
                    // Param is expected to be a List<Contact>; the contacts are appended to the
                    // current selection.
                    LoadContact(obj.Param as List<Contact>);
                    break;
                case CreateGroupWindowActionType.CropImage:
                    // Param is expected to be a string array of at least two paths, which later
                    // steps index as [0] and [1].
                    thumbDatas = obj.Param as string[];

                    // File.Copy without overwrite throws an IOException if the ".png" target
                    // already exists. For example, "C:\tmp\crop" is copied to "C:\tmp\crop.png",
                    // and that path becomes ThumbPath.
                    File.Copy(thumbDatas[0], thumbDatas[0] + ".png");
                    ThumbPath = thumbDatas[0] + ".png";

                    break;
                case CreateGroupWindowActionType.ToggleAddMember:
                    ToggleAddMember(obj.Param as Contact);
                    break;
                case CreateGroupWindowActionType.RemoveMember:
                    RemoveMember(obj.Param as Contact);
                    break;
                // Disables the create button before any network work, so it stays off until a
                // callback re-enables it with EnableCreateGroup.
                case CreateGroupWindowActionType.CreateGroup:
                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                    {
                        Type = CreateGroupWindowActionType.EnableCreateGroup,
                        Param = false
                    });

                        // The cursor is global UI state, so it is set through the dispatcher; the
                        // success, error-code and exception paths of the create call clear it the
                        // same way.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                        });

                        // Runs synchronously inside the message handler. It either calls
                        // CreateGroup directly or starts the presigned-link request.
                        GetPresignedLink();
                    break;
                case CreateGroupWindowActionType.ShowFileWindow:
                    break;
            }
        }

        /// <summary>
        /// Builds the group name and invitee list, sends the create request, and handles the
        /// server's answer in callbacks. It expects ImgKey to already hold the uploaded keys for
        /// any queued images.
        /// </summary>
        private void CreateGroup() {
            string groupName;
            // With no name typed, the name is the user's nickname followed by each contact's
            // display name, joined with "、". Once the length reaches 60, it is cut to the first 57
            // characters plus "...", giving exactly 60. For example, a 58-character running name
            // plus "、Bob" becomes 62 characters, which is trimmed to 57 plus "...", and no more
            // names are added.
            if (DisplayName == string.Empty)
            {
                groupName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                foreach (Contact c in ContactList) 
                {
                    groupName += "、" + c.DisplayName;
                    if (groupName.Length >= 60)
                    {
                        groupName = groupName.Substring(0, 57) + "...";
                        break;
                    }
                }
            }
            else
            {
                groupName = DisplayName;
            }

            // Bot contacts are left out of invitees and are invited one by one through InviteBot
            // after the group exists.
            List<Contact> botContactList = new List<Contact>();

            JsonArray invitees = new JsonArray();
            foreach (Contact c in ContactList)
            {
                if (c.IsBotAccount())
                {
                    botContactList.Add(c);
                    continue;
                }
                invitees.Add(c.AccountName);
            }

            // An ImgKey entry exists only when that image was queued for upload. A missing entry
            // becomes "", and CreateRequestBody then leaves the field out.
            JsonObject requestBody = CreateRequestBody(
                groupName,
                invitees,
                ImgKey.ContainsKey(ImgType.Photo) ? ImgKey[ImgType.Photo] : "",
                ImgKey.ContainsKey(ImgType.Background) ? ImgKey[ImgType.Background] : "",
                SpeakingFrequency,
                SwitchChat
                );

            // The success delegate gets a JsonObject. Code 1 completes creation, code 812 makes
            // the window show its OverLimit state, and any other code, like an exception, shows
            // the service error dialog.
            AccountManager.GetInstance().CreateChatroomV4(
                delegate (object data)
                {
                    JsonObject jobjData = (JsonObject)data;
                    // Everything below uses the group id from meta_data.id in the response, not
                    // anything computed locally.
                    if (int.Parse(jobjData["code"].ToString()) == 1) {
                        JsonObject jMetaData = CommonUtil.GetJsonObjectFromJson(jobjData, "meta_data");
                        long groupId = long.Parse(jMetaData["id"].ToString());

                        // The first bot is taken off the list and the shortened list is passed on,
                        // so each InviteBot success invites the next bot. The list is emptied as
                        // it goes.
                        if (botContactList.Count > 0)
                        {
                            Contact c = botContactList[0];
                            botContactList.Remove(c);
                            InviteBot(groupId, c, botContactList);
                        }

                        var groupFolder = $"{DataManager.GetInstance().GetFolder()}\\{groupId}";
                        // This local photoKey shadows the field of the same name and holds the key
                        // the server returned. The same local value is stored by CreateNewGroup
                        // below.
                        string photoKey = CommonUtil.GetStringFromJson(jMetaData, "photo", "");
                        if (photoKey != "")
                        {
                            // The group photo is cached as "<data
                            // folder>\<groupId>\<photoKey>.png".
                            string thumbPath = System.IO.Path.Combine(groupFolder, photoKey + ".png");

                            try
                            {
                                if (!System.IO.Directory.Exists(groupFolder))
                                {
                                    System.IO.Directory.CreateDirectory(groupFolder);
                                }

                                // Copies the cropped preview source into the group folder and then
                                // deletes both temporary files. A failure here is only logged, and
                                // the photo key is still saved to the database.
                                System.IO.File.Copy(thumbDatas[0], thumbPath);
                                System.IO.File.Delete(thumbDatas[0]);
                                System.IO.File.Delete(thumbDatas[1]);

                            }
                            catch (Exception error)
                            {
                                LogUtil.GetInstance().Debug(typeof(CreateGroupMemberListViewModel), error.Message);
                            }

                            DBManager.GetInstance().UpdateGroupPhotoKey(groupId, photoKey);
                        }
                        // An empty string means the server returned no wallpaper key.
                        string wallpaperKey = CommonUtil.GetStringFromJson(jMetaData, "background_image", "");

                        try
                        {
                            // groupFolder now points at "<data folder>\chatroom_emoji\<groupId>",
                            // which is where the wallpaper goes. If this folder cannot be created,
                            // the callback logs and returns before the group is stored locally or
                            // FinishCreateGroup runs.
                            groupFolder = $"{DataManager.GetInstance().GetFolder()}\\chatroom_emoji\\{groupId}";
                            if (!System.IO.Directory.Exists(groupFolder))
                            {
                                System.IO.Directory.CreateDirectory(groupFolder);
                            }
                        }
                        catch (Exception error)
                        {
                            LogUtil.GetInstance().Debug(typeof(CreateGroupMemberListViewModel), "CreateGroup folder_error :" + error.Message);
                            return;
                        }

                        if (wallpaperKey != "")
                        {
                            // Slashes are stripped from the key to form the file name, the same
                            // way UploadImage strips them from uploaded keys.
                            string thumbPath = System.IO.Path.Combine(groupFolder, wallpaperKey.Replace("/", "") + ".png");
                            // The copy runs later on the dispatcher and swallows any error, so a
                            // missing or locked wallpaper file does not stop creation.
                            DispatcherUtil.BeginInvoke(() =>
                             {
                                 try {
                                     System.IO.File.Copy(WallPaperPath, thumbPath);
                                 }
                                 catch (Exception) { }
                             });
                        }

                        // The server's account_list is stored verbatim as a JSON string.
                        var accountList = ((JsonArray)jobjData["account_list"]).ToString();

                        // Reads back the admin_level mask that CreateRequestBody put into the
                        // request, so the stored permissions match what was sent.
                        var backgroundImgMask = CommonUtil.GetLongFromJson(requestBody, "admin_level", 0);

                        // The group must be in the database before FinishCreateGroup runs, because
                        // FinishCreateGroup reads it back with GetGroupInfoByID.
                        DBManager.GetInstance().CreateNewGroup(groupId, 1, DataManager.GetInstance().GetAccount(), -1, accountList, groupName, 1, true, 0, "", 0, false, backgroundImgMask, SpeakingFrequency, photoKey, wallpaperKey, MsgServiveValue, SwitchChat, 0, 0, false, false);
                        GetMessageManager.GetInstance().StartGetMessage();
                        FinishCreateGroup(groupId);
                    }
                    else if (int.Parse(jobjData["code"].ToString()) == 812)
                    {
                        // The 812 path restores the cursor and the button state, so the user can
                        // change the selection and try again.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            Mouse.OverrideCursor = null;
                        });

                        // The button is re-enabled only while at least one contact is still
                        // selected.
                        WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                        {
                            Type = CreateGroupWindowActionType.EnableCreateGroup,
                            Param = ContactList.Count > 0
                        });

                        WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                        {
                            Type = CreateGroupWindowActionType.OverLimit
                        });
                    }
                    else
                    {
                        // Any other server code restores the UI the same way and then asks the
                        // window for the generic service error dialog.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            Mouse.OverrideCursor = null;
                        });

                        WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                        {
                            Type = CreateGroupWindowActionType.EnableCreateGroup,
                            Param = ContactList.Count > 0
                        });

                        WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                        {
                            Type = CreateGroupWindowActionType.ShowServiceErrorDialog
                        });
                    }
                },
                delegate (Exception error)
                {
                    // A transport or parsing exception from the create call is handled exactly
                    // like an unknown server code.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        Mouse.OverrideCursor = null;
                    });

                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                    {
                        Type = CreateGroupWindowActionType.EnableCreateGroup,
                        Param = ContactList.Count > 0
                    });

                    WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
                    {
                        Type = CreateGroupWindowActionType.ShowServiceErrorDialog
                    });
                },

                DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                requestBody
                );

        }

        /// <summary>
        /// Resets the upload state and queues each image to upload. A photo is queued when
        /// thumbDatas[1] is non-empty, and a wallpaper when WallPaperPath is non-empty. With both,
        /// list_count is 2 and ImgKey becomes {Photo: "", Background: ""}, so two presigned entries
        /// are requested. With neither, the group is created at once without any upload.
        /// </summary>
        private void GetPresignedLink()
        {
            // Clearing both dictionaries and UploadIndex together keeps their positions aligned on
            // a retry.
            ImgKey.Clear();
            LocalImgPath.Clear();
            UploadIndex = 0;
            int list_count = 0;

            if (thumbDatas != null && thumbDatas.Length > 0 && thumbDatas[1] != null && thumbDatas[1] != "")
            {
                ImgKey.Add(ImgType.Photo, "");
                LocalImgPath.Add(ImgType.Photo, thumbDatas[1]);
                list_count++;
            }

            if (WallPaperPath != "")
            {
                ImgKey.Add(ImgType.Background, "");
                LocalImgPath.Add(ImgType.Background, WallPaperPath);
                list_count++;
            }

            // With nothing to upload, CreateGroup runs on the calling thread.
            if (list_count <= 0)
            {
                CreateGroup();
            }
            else
            {
                // Requests list_count presigned upload entries in one call. Their order is assumed
                // to match the insertion order of LocalImgPath.
                AccountManager.GetInstance().GetAnonymousPresignedLink(
                delegate (object data)
                {
                    var jobjData = data as JsonObject;
                    try
                    {
                        int code = int.Parse(jobjData["code"].ToString());
                        if (code == 1)
                        {
                            // On code 1, the presigned array goes to UploadImage on a thread-pool
                            // thread, so the file uploads run outside this callback.
                            JsonArray result = CommonUtil.GetJArrayFromJson(jobjData, "presigned");
                            ThreadPool.QueueUserWorkItem(o =>
                            {
                                UploadImage(result);
                            });
                            return;
                        }
                        DispatcherUtil.BeginInvoke(() =>
                        {
                        });

                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                        });
                    }
                },
                delegate (Exception ee)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                    });
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                list_count,
                ""
                );
            }
        }

        /// <summary>
        /// Uploads the file at UploadIndex with the matching presigned entry and advances one step
        /// per success callback. Uploads are strictly sequential: each next upload starts only from
        /// the previous one's success callback. Once no ImgKey value is empty, it calls
        /// CreateGroup. For two images, the first callback fills the Photo key and sets UploadIndex
        /// to 1, Background is still "", so it recurses; the second callback fills Background and
        /// triggers CreateGroup.
        /// </summary>
        private void UploadImage(JsonArray jArray)
        {
            // When the array has no entry at UploadIndex, nothing further happens and CreateGroup
            // is not called.
            if (UploadIndex < jArray.Count)
            {
                JsonObject jobj = (JsonObject)jArray[UploadIndex];
                // Every upload goes to the same server URL. The per-file destination comes from
                // the presigned entry's "fields" object.
                string url = ServerConstant.GetPresignedUrl();
                JsonObject fields = CommonUtil.GetJsonObjectFromJson(jobj, "fields");
                string path = LocalImgPath.ElementAt(UploadIndex).Value;
                string fileName = System.IO.Path.GetFileName(path);
                FileManager fileManager = new();
                fileManager.UploadFileByPresignedLink(url, fields, path, fileName, delegate (object result)
                {
                    try
                    {
                        // The stored key comes from the presigned fields, not from the upload
                        // response. Its slashes are removed, matching the file names CreateGroup
                        // builds from the returned keys.
                        string presigned_key = fields["key"].ToString();
                        ImgKey[ImgKey.ElementAt(UploadIndex).Key] = presigned_key.Replace("/", "");
                        UploadIndex++;

                        if (ImgKey.Count > 0)
                        {
                            foreach (KeyValuePair<ImgType, string> kvp in ImgKey)
                            {
                                if (kvp.Value == "")
                                {

                                    UploadImage(jArray);
                                    return;
                                }
                            }

                            CreateGroup();
                        }
                    }
                    catch (Exception)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                        });
                    }
                }, delegate (object result)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                    });
                });
            }
        }

        /// <summary>
        /// Invites one bot to the new group, and on code 1 recurses with the next bot from the
        /// shrinking list. After the last bot succeeds, it refreshes the chatroom data so the bots
        /// show up as members.
        /// </summary>
        private void InviteBot(long groupId, Contact botContact, List<Contact> botContactList)
        {
            AccountManager.GetInstance().InviteBotToChatroom(
                delegate (object data)
                {
                    JsonObject jSon = (JsonObject)data;
                    int code = int.Parse(jSon["code"].ToString());
                    if (code == 1)
                    {
                        if(botContactList.Count > 0)
                        {
                            Contact c = botContactList[0];
                            botContactList.Remove(c);
                            InviteBot(groupId, c, botContactList);
                        }
                        else
                        {
                            GetMessageManager.GetInstance().GetChatroomData(groupId.ToString());
                        }
                        
                    }
                    else
                    {
                    }
                },
                delegate(Exception e) {
                    
                },
                DataManager.GetInstance().GetAccount(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                groupId,
                botContact.AccountName.Substring(1)
            );
        }

        /// <summary>
        /// Stores the group locally with default settings and a member list built by
        /// GetMemberListStr, then uploads thumbDatas[1] as the group portrait when a crop exists.
        /// Both the success and failure callbacks end in FinishCreateGroup, so the window completes
        /// either way.
        /// </summary>
        private void CreateNewGroup(long groupId, string groupName)
        {
            var accountList = GetMemberListStr();

            DBManager.GetInstance().CreateNewGroup(groupId, 1, DataManager.GetInstance().GetAccount(), -1, accountList, groupName, 1, true, 0, "", 0, false, 0, 0, "", "", 0, true, 0, 0, false, false);
            GetMessageManager.GetInstance().StartGetMessage();
            if (thumbDatas == null || thumbDatas.Length == 0)
            {
                FinishCreateGroup(groupId);
                return;
            }

            FileManager fileManager = new();
            fileManager.UploadGroupPortrait(DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), groupId, thumbDatas[1],
                delegate (dynamic data)
                {
                    // The portrait key from the upload response names the cached file and is saved
                    // as the group's photo key.
                    var iData = JsonNode.Parse(data.ToString()) as JsonObject;
                    var key = iData["key"].ToString();

                    var groupFolder = $"{DataManager.GetInstance().GetFolder()}\\{groupId}";
                    string thumbPath = System.IO.Path.Combine(groupFolder, key + ".png");
                    try
                    {
                        if (!System.IO.Directory.Exists(groupFolder))
                        {
                            System.IO.Directory.CreateDirectory(groupFolder);
                        }

                        // Same copy-then-delete of the temporary crop files as in CreateGroup;
                        // errors are only logged.
                        System.IO.File.Copy(thumbDatas[0], thumbPath);
                        System.IO.File.Delete(thumbDatas[0]);
                        System.IO.File.Delete(thumbDatas[1]);

                    }
                    catch (Exception error)
                    {
                        LogUtil.GetInstance().Debug(typeof(CreateGroupMemberListViewModel), error.Message);
                    }

                    DBManager.GetInstance().UpdateGroupPhotoKey(groupId, key);

                    FinishCreateGroup(groupId);
                },
                delegate (dynamic data)
                {
                    FinishCreateGroup(groupId);
                });
        }

        /// <summary>
        /// Final step of every successful creation. It fetches the chatroom data, clears the
        /// cursor, reads the freshly stored group from the database, re-enables the button, and
        /// sends CreateGroupSuccess with that group record.
        /// </summary>
        private void FinishCreateGroup(long groupId) {
            GetMessageManager.GetInstance().GetChatroomData(groupId.ToString());
            DispatcherUtil.BeginInvoke(() =>
            {
                Mouse.OverrideCursor = null;
            });
            // Relies on the caller having already written the group to the database. Otherwise
            // groupInfo holds whatever GetGroupInfoByID returns for an unknown id.
            var groupInfo = DBManager.GetInstance().GetGroupInfoByID(groupId);

            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
            {
                Type = CreateGroupWindowActionType.EnableCreateGroup,
                Param = ContactList.Count > 0
            });

            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
            {
                Type = CreateGroupWindowActionType.CreateGroupSuccess,
                Param = groupInfo
            });
        }

        /// <summary>
        /// Removes only the first contact whose account matches. The break stops the loop right
        /// after Remove shifts the later items down.
        /// </summary>
        private void RemoveFromSelected(string account)
        {
            for (int i = 0; i < ContactList.Count; i++)
            {
                if (ContactList[i].AccountName == account)
                {
                    ContactList.Remove(ContactList[i]);
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a JSON array with the current account first and then each selected contact, all
        /// with group_role 1. For example, owner "me" and one contact "amy" give
        /// [{"account":"me","group_role":1},{"account":"amy","group_role":1}].
        /// </summary>
        private string GetMemberListStr()
        {
            var ownerInfo = new JsonObject()
            {
                ["account"] = DataManager.GetInstance().GetAccount(),
                ["group_role"] = 1
            };

            var jsonArray = new JsonArray
            {
                ownerInfo
            };

            foreach (var friend in ContactList)
            {
                var member = new JsonObject()
                {
                    ["account"] = friend.AccountName,
                    ["group_role"] = 1
                };

                jsonArray.Add(member);
            }

            return jsonArray.ToString();
        }

        /// <summary>
        /// Builds the create-chatroom request. display_name, msg_serv_value, invitees, admin_level,
        /// speaking_frequency and switch_chat are always present, while photo and background_image
        /// appear only when non-empty.
        /// </summary>
        private JsonObject CreateRequestBody(string groupName, JsonArray invitees, string photo, string backgroundImg, long speakingFrequency, bool switchChat)
        {
            var bodyData = new JsonObject
            {
                ["display_name"] = groupName,
                ["msg_serv_value"] = MsgServiveValue == 0 ? 1261440000000 : MsgServiveValue,
                ["invitees"] = invitees
            };

            // Each flag is combined into admin_level through CommonUtil.GetAdminLevelResult with
            // its own index. The indices used are 0 to 5 and 7 to 9.
            long admin_level = 0;

            if (CanEditProfilePhoto)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 0, CanEditProfilePhoto);
            }

            if (CanEditGroupName)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 1, CanEditGroupName);
            }

            if (CanAddMembers)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 2, CanAddMembers);
            }

            if (CanRemoveMembers)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 3, CanRemoveMembers);
            }

            // The posts and group-call flags are inverted: they contribute only when switched off.
            // With their defaults of true, they add nothing.
            if (CanCreateEditPosts == false)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 7, !CanCreateEditPosts);
            }

            if (CanRemindOthers)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 8, CanRemindOthers);
            }

            if (CanGroupCall == false)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 9, !CanGroupCall);
            }

            // CanChatPrivately defaults to true, so index 5 is included unless the user turns it
            // off.
            if (CanChatPrivately)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 5, CanChatPrivately);
            }

            if (CanQr)
            {
                admin_level = CommonUtil.GetAdminLevelResult(admin_level, 4, CanQr);
            }

            // The finished mask is also what CreateGroup reads back and stores as the group's
            // mask.
            bodyData.Add("admin_level", admin_level);

            if (photo != "")
            {
                bodyData.Add("photo", photo);
            }

            if (backgroundImg != "")
            {
                bodyData.Add("background_image", backgroundImg);
            }

            bodyData.Add("speaking_frequency", speakingFrequency);

            bodyData.Add("switch_chat", switchChat);

            return bodyData;
        }

        /// <summary>
        /// Toggles a contact by account name: it removes the first match, or appends the contact if
        /// none matched. It then refreshes the member-count text and the create button.
        /// </summary>
        private void ToggleAddMember(Contact param)
        {
            var exist = false;
            foreach (var friend in ContactList)
            {
                if (friend.AccountName == param.AccountName)
                {
                    exist = true;
                    ContactList.Remove(friend);
                    // Leaving the foreach right after Remove is required, because continuing to
                    // enumerate a modified ObservableCollection throws InvalidOperationException.
                    break;
                }
            }

            if (!exist)
            {
                ContactList.Add(param);
            }

            // The count text comes from the application resource
            // GroupDialog.CurrentMemberCountStr, with the contact count as argument {0}.
            Members = string.Format(Application.Current.Resources["GroupDialog.CurrentMemberCountStr"].ToString(), ContactList.Count);

            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
            {
                Type = CreateGroupWindowActionType.EnableCreateGroup,
                Param = ContactList.Count > 0
            });
        }

        /// <summary>
        /// Removes the first contact with a matching account and refreshes the count text only when
        /// one was found. The break has the same reason as in ToggleAddMember.
        /// </summary>
        private void RemoveMember(Contact param)
        {
            foreach (var friend in ContactList)
            {
                if (friend.AccountName == param.AccountName)
                {
                    ContactList.Remove(friend);
                    Members = string.Format(Application.Current.Resources["GroupDialog.CurrentMemberCountStr"].ToString(), ContactList.Count);
                    break;
                }
            }
        }

        public string ThumbPath
        {
            get { return thumbPath; }
            set
            {
                if (thumbPath != value)
                {
                    thumbPath = value;
                    OnPropertyChanged("ThumbPath");
                }
            }
        }
        public string Members
        {
            get { return members; }
            set
            {
                if (members != value)
                {
                    members = value;
                    OnPropertyChanged("Members");
                }
            }
        }
        public string NumberCount
        {
            get { return numberCount; }
            set
            {
                if (numberCount != value)
                {
                    numberCount = value;
                    OnPropertyChanged("NumberCount");
                }
            }
        }
        public string DisplayName
        {
            get { return displayName; }
            set
            {
                if (displayName != value)
                {
                    // A value over DisplayNameLimit is rejected and the stored name stays as it
                    // was. Assigning the current value back is a no-op because the inequality
                    // check fails.
                    if (value.Length > DisplayNameLimit)
                    {
                        // Prevent the count from exceeding 60 characters.
                        DisplayName = displayName;
                        ShowCancelSearch = (displayName.Length > 0);
                    }
                    else
                    {
                        displayName = value;
                        // An accepted name updates the clear-button flag and the counter, so
                        // "Team" gives ShowCancelSearch true and NumberCount "4/60".
                        ShowCancelSearch = (displayName.Length > 0);
                        OnPropertyChanged("NumberCount");
                        NumberCount = string.Format("{0}/{1}", DisplayName.Length, DisplayNameLimit);
                    }
                }
            }
        }
        /// <summary>
        /// Bound command that asks the window to open its file picker through CropImage.
        /// </summary>
        public ICommand CropImageCommand { get; set; }
        /// <summary>
        /// Appends the given contacts to the current selection without clearing it or checking for
        /// duplicates, then refreshes the count text and the button state.
        /// </summary>
        private void LoadContact(List<Contact> defaultContact)
        {
            foreach (Contact contact in defaultContact)
            {
                contactList.Add(contact);
            }

            Members = string.Format(Application.Current.Resources["GroupDialog.CurrentMemberCountStr"].ToString(), ContactList.Count);

            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
            {
                Type = CreateGroupWindowActionType.EnableCreateGroup,
                Param = ContactList.Count > 0
            });
        }
        /// <summary>
        /// The setter replaces the whole collection. Code that holds the old collection does not
        /// see later changes.
        /// </summary>
        public ObservableCollection<Contact> ContactList
        {
            get
            {
                return contactList;
            }
            set
            {
                if (contactList != value)
                {
                    contactList = value;
                    OnPropertyChanged("NumberCount");
                }
            }
        }

        /// <summary>
        /// A Type and Param message pair, shaped like CreateGroupWindowAction, with its own action
        /// types.
        /// </summary>
        public class CreateGroupMemberListAction
        {
            public CreateGroupMemberListActionType Type { get; set; }
            public object Param { get; set; }
        }

        public enum CreateGroupMemberListActionType
        {
            ServiceError,
            ShowServiceErrorDialog,
        }

        /// <summary>
        /// Only sends ShowFileWindow. Receive ignores that type; the cropped image paths come back
        /// in a CropImage action handled by Receive.
        /// </summary>
        private void CropImage(object value)
        {
            WeakReferenceMessenger.Default.Send(new CreateGroupWindowAction
            {
                Type = CreateGroupWindowActionType.ShowFileWindow,
            });
        }

        /// <summary>
        /// Unregistering here ends message delivery to this instance. Without Dispose, it stays
        /// registered until it is garbage collected.
        /// </summary>
        public void Dispose()
        {
            UnregisterMessenger();
        }

        /// <summary>
        /// Drives the clear button of the name box. DisplayName sets it true whenever the stored
        /// name is non-empty.
        /// </summary>
        public bool ShowCancelSearch
        {
            get { return showCancelSearch; }
            set
            {
                if (showCancelSearch != value)
                {
                    showCancelSearch = value;
                    OnPropertyChanged("ShowCancelSearch");
                }
            }
        }

        public string AlertMsg
        {
            get { return alertMsg; }
            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged("AlertMsg");
                }
            }
        }

        public bool CanQr
        {
            get { return canQr; }
            set
            {
                if (canQr != value)
                {
                    canQr = value;
                    OnPropertyChanged("CanQr");
                }
            }
        }

        /// <summary>
        /// Left at 0, it makes CreateRequestBody send its default, but the stored group still
        /// receives this property's value.
        /// </summary>
        public long MsgServiveValue
        {
            get { return msgServiveValue; }
            set
            {
                if (msgServiveValue != value)
                {
                    msgServiveValue = value;
                    OnPropertyChanged("MsgServiveValue");
                }
            }
        }

        /// <summary>
        /// Read by GetPresignedLink to queue the Background upload and by CreateGroup as the source
        /// of the wallpaper copy.
        /// </summary>
        public string WallPaperPath
        {
            get { return wallPaperPath; }
            set
            {
                if (wallPaperPath != value)
                {
                    wallPaperPath = value;
                    OnPropertyChanged("WallPaperPath");
                }
            }
        }

        public ImageSource GroupChatWallPaper
        {
            get
            {
                return groupChatWallPaper;
            }
            set
            {
                if (groupChatWallPaper != value)
                {
                    groupChatWallPaper = value;
                    OnPropertyChanged("GroupChatWallPaper");
                }
            }
        }

        public bool CanEditProfilePhoto
        {
            get { return canEditProfilePhoto; }
            set
            {
                if (canEditProfilePhoto != value)
                {
                    canEditProfilePhoto = value;
                    OnPropertyChanged("CanEditProfilePhoto");
                }
            }
        }
        public bool CanEditGroupName
        {
            get { return canEditGroupName; }
            set
            {
                if (canEditGroupName != value)
                {
                    canEditGroupName = value;
                    OnPropertyChanged("CanEditGroupName");
                }
            }
        }
        public bool CanAddMembers
        {
            get { return canAddMembers; }
            set
            {
                if (canAddMembers != value)
                {
                    canAddMembers = value;
                    OnPropertyChanged("CanAddMembers");
                }
            }
        }
        public bool CanRemoveMembers
        {
            get { return canRemoveMembers; }
            set
            {
                if (canRemoveMembers != value)
                {
                    canRemoveMembers = value;
                    OnPropertyChanged("CanRemoveMembers");
                }
            }
        }
        public bool CanCreateEditPosts
        {
            get { return canCreateEditPosts; }
            set
            {
                if (canCreateEditPosts != value)
                {
                    canCreateEditPosts = value;
                    OnPropertyChanged("CanCreateEditPosts");
                }
            }
        }
        public bool CanRemindOthers
        {
            get { return canRemindOthers; }
            set
            {
                if (canRemindOthers != value)
                {
                    canRemindOthers = value;
                    OnPropertyChanged("CanRemindOthers");
                }
            }
        }
        public bool CanGroupCall
        {
            get { return canGroupCall; }
            set
            {
                if (canGroupCall != value)
                {
                    canGroupCall = value;
                    OnPropertyChanged("CanGroupCall");
                }
            }
        }
        public bool CanChatPrivately
        {
            get { return canChatPrivately; }
            set
            {
                if (canChatPrivately != value)
                {
                    canChatPrivately = value;
                    OnPropertyChanged("CanChatPrivately");
                }
            }
        }

        /// <summary>
        /// Passed to CreateRequestBody and to the database in the same CreateGroup call, so the
        /// request and the stored group agree.
        /// </summary>
        public long SpeakingFrequency
        {
            get { return speakingFrequency; }
            set
            {
                if (speakingFrequency != value)
                {
                    speakingFrequency = value;
                    OnPropertyChanged("SpeakingFrequency");
                }
            }
        }

        /// <summary>
        /// Defaults to true and goes both into the request body and into the stored group.
        /// </summary>
        public bool SwitchChat
        {
            get { return switchChat; }
            set
            {
                if (switchChat != value)
                {
                    switchChat = value;
                    OnPropertyChanged("SwitchChat");
                }
            }
        }

        /// <summary>
        /// Keys for ImgKey and LocalImgPath. Their position in those dictionaries follows insertion
        /// order, not the order declared here.
        /// </summary>
        private enum ImgType
        {
            Photo,
            Background
        }
    }
}
