/*
 * Reconciles user profiles that arrive over MQTT, or in a contact-sync response, with the Contact
 * objects cached by DataManager, and writes each changed field through DBManager. A single profile
 * arrives as a topic plus JSON text and is parsed on the thread pool. A batch arrives as a
 * JsonArray and is handed to one background thread at a time, guarded by a lock and a cancellation
 * token that StopThread swaps out. A profile for the signed-in account goes to HandleSelfProfile
 * instead, which updates settings and notifies view models through WeakReferenceMessenger.
 * HandleContactData applies a full contact list, syncs the secret-base contact and then calls
 * InitContactStatusAndBlock with the accounts it processed.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using static LorraRex.Api.Account.AccountManager;
using static LorraRex.Mqtt.Event.MqttEvent;
using static LorraRex.Util.CommonUtil;

namespace LorraRex.Mqtt.Handler
{   
    /// <summary>
    /// Singleton handler. The private constructor forces callers through GetInstance, so the thread
    /// slot, lock and token source below exist once per instance.
    /// </summary>
    class ProfileHandler : MqttHandler
    {
        /// <summary>
        /// Thread running the current JsonArray batch. A new one starts only when this is null or
        /// no longer alive, so a batch that arrives while another is still running is not
        /// processed.
        /// </summary>
        private Thread? profileThread;
        private static ProfileHandler? instance;
        /// <summary>
        /// Guards the check-then-start of profileThread, so two pool callbacks running at once
        /// cannot both see a dead thread and start two batch threads.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Each call to HandleMessage(JsonArray) captures this token. StopThread cancels it and
        /// installs a new source, so callbacks already queued see the cancellation and later calls
        /// get a live token. The token is never passed to HandleUserProfile, so a batch thread that
        /// is already running continues to the end of its array.
        /// </summary>
        private CancellationTokenSource _profileCts = new CancellationTokenSource();
        
        private ProfileHandler()
        {
            
        }

        /// <summary>
        /// Creates the instance lazily on the first call and returns the same object afterwards.
        /// The new modifier hides a GetInstance member inherited from MqttHandler.
        /// </summary>
        public new static ProfileHandler GetInstance()
        {
            if (instance == null)
            {
                instance = new ProfileHandler();
            }

            return instance;
        }

        /// <summary>
        /// Does nothing when no instance has been created yet.
        /// </summary>
        public static void StopThread()
        {
            if (instance != null)
            {
                instance._profileCts.Cancel();
                // Replacing the source after Cancel is required. Without it, every later
                // HandleMessage(JsonArray) call would capture an already-cancelled token, and its
                // callback would return at once.
                instance._profileCts = new CancellationTokenSource(); 
            }    
        }
          

        /// <summary>
        /// Moves the work onto the thread pool so the caller returns at once. Any exception from
        /// the handler, such as invalid JSON or a topic with no '/', is logged at debug level
        /// together with the topic and payload, and is then swallowed.
        /// </summary>
        public override void HandleMessage(string topic, string message)
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                try
                {
                    HandleUserProfile(topic, message);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(ProfileHandler), topic + "/" + message + "/" + e.Message);
                }
            });
        }

        public void HandleMessage(JsonArray jsonArray)
        {
            // The token is captured before queuing. A StopThread call that lands between this line
            // and the callback's run therefore cancels this batch.
            CancellationToken localToken = _profileCts.Token; 
            WaitCallback callback = (o) =>
                {

                    // This check runs before the lock is taken, so a batch that is already
                    // cancelled does not wait on another callback holding the lock.
                    if (localToken.IsCancellationRequested)
                        return;

                    lock (lockObj) 
                    {
                        // 在相同線程中檢查
                        if (localToken.IsCancellationRequested)
                            return;

                        // When a batch thread is still alive, this jsonArray is discarded rather
                        // than queued behind it.
                        if (profileThread == null || !profileThread.IsAlive)
                        {
                            // ParameterizedThreadStart selects the object? overload of
                            // HandleUserProfile, and Start passes jsonArray to it as that
                            // argument.
                            profileThread = new Thread(HandleUserProfile!);
                            // A background thread does not keep the process alive when the
                            // application exits.
                            profileThread.IsBackground = true;
                            profileThread.Start(jsonArray);
                        }
                    }
                };

            ThreadPool.QueueUserWorkItem(callback);
        }

        /// <summary>
        /// Walks the array and updates or creates one contact per element. Each element has its own
        /// try, so a malformed entry is logged and skipped while the rest still run. The argument
        /// must be a JsonArray: the cast result and Count are used outside that try.
        /// </summary>
        public static void HandleUserProfile(object? obj)
        {
            JsonArray? array = obj as JsonArray;
            for (int i = 0; i < array!.Count; i++)
            {
                JsonObject? profileObject = null;
                try
                {
                    profileObject = array[i] as JsonObject;
                    // If the account-name key is missing, the indexer yields null and ToString
                    // throws. The catch below then logs the entry and skips it.
                    string? accountName = profileObject![LccConst.LHP_USER_ACCOUNTNAME].ToString();
                    // An entry with an empty account name is logged and skipped. No contact is
                    // created for it.
                    if (accountName == null|| accountName == string.Empty)
                    {
                        LogUtil.GetInstance().Debug(typeof(ProfileHandler), "Invalid Token:" + profileObject.ToRelaxedJson());
                        continue;
                    }

                    // Your own profile updates settings through HandleSelfProfile. It never
                    // becomes a Contact row.
                    if (accountName == DataManager.GetInstance().GetAccount()!)
                    {
                        HandleSelfProfile(profileObject);
                        continue;
                    }

                    // The fetch time is recorded before any field work, so it is stored even when
                    // a later step throws.
                    DataManager.GetInstance().UpdateGetProfileTime(accountName, TimeUtil.GetCurrentMilliseconds());

                    Contact? contact = DataManager.GetInstance().GetContact(accountName);
                    if (contact == null)
                    {
                        // Unknown accounts are added with their display-name value and user id. If
                        // the user id is absent, the cast throws and the entry is logged and
                        // skipped.
                        contact = DBManager.GetInstance().AddContact(accountName, CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_DISPLAYNAME), (long)profileObject[LccConst.LHP_USER_ID]!, "");
                    }

                    // Set by most field branches, so that a single Refresh event is sent per
                    // contact at the end. The photo-key and favorite branches update data without
                    // setting it.
                    bool needRefresh = false;

                    // The stored value is compared with, and taken from, the LHP_USER_DISPLAYNAME
                    // field as the code reads it.
                    if (contact.CustomId != CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_DISPLAYNAME))
                    {
                        contact.CustomId = CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_DISPLAYNAME);
                        DBManager.GetInstance().UpdateCustomId(contact, contact.CustomId);
                        needRefresh = true;
                    }

                    // The key create date only moves forward. For example, with 1000 stored, an
                    // incoming 900 is ignored and an incoming 1200 is stored. Non-numeric text
                    // makes long.Parse throw, and the rest of this entry is skipped.
                    if (profileObject[LccConst.LHP_PROFILE_PKEYCREATEDATE] != null && profileObject[LccConst.LHP_PROFILE_PKEYCREATEDATE].ToString() != string.Empty)
                    {
                        long pKeyCreateDate = long.Parse(profileObject[LccConst.LHP_PROFILE_PKEYCREATEDATE]!.ToString());
                        if (pKeyCreateDate > contact.DefaultKeyCreateDate)
                        {
                            contact.DefaultKeyCreateDate = pKeyCreateDate;
                            // EncodeHashID is reset to 0 in memory and in the database together
                            // with the new date, so the two stay in step.
                            contact.EncodeHashID = 0;
                            DBManager.GetInstance().UpdatePKeyCreateDate(contact.ID, pKeyCreateDate);
                            DBManager.GetInstance().UpdateContactEncodeHashID(contact.ID, 0);
                            needRefresh = true;
                        }
                    }


                    string displayName = CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_DISPLAYNAME);
                    // Requires the key to be present, the value non-empty and different from the
                    // stored name. An empty incoming value never clears the stored display name.
                    if (profileObject[LccConst.LHP_USER_DISPLAYNAME] != null && displayName.Length > 0 && displayName != contact.DisplayName)
                    {
                        needRefresh = true;
                        DBManager.GetInstance().UpdateDisplayName(contact, displayName);
                        contact.DisplayName = displayName;
                        
                        // The alive-change event carries contact.GetDisplayName(), not the raw
                        // incoming string.
                        MqttEvent.GetInstance().DipatchAliveChange(accountName, contact.GetDisplayName());
                    }


                    // IsSamePhotoKey treats "" and "-" as the same empty key, so switching between
                    // them does not trigger a download. On a real change, the cached thumbnail is
                    // deleted before the new download is queued.
                    if (profileObject[LccConst.LHP_USER_PHOTOKEY] != null && !IsSamePhotoKey(profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString(), contact.PhotoKey))
                    {
                        string newPhotoKey = profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString();
                        DBManager.GetInstance().UpdatePhotoKey(contact, newPhotoKey);
                        contact.PhotoKey = newPhotoKey;
                        HeadPortraitUtil.GetInstance().DeleteThumb(contact.AccountName);
                        HeadPortraitUtil.GetInstance().AddDownloadTask(contact.AccountName, newPhotoKey);
                    }


                    // HaveKey only goes from false to true here: a present, non-empty
                    // key-create-date field sets it, and nothing in this method clears it.
                    if (!contact.HaveKey && profileObject[LccConst.LHP_PROFILE_PKEYCREATEDATE] != null && profileObject[LccConst.LHP_PROFILE_PKEYCREATEDATE]!.ToString()!=string.Empty)
                    {
                        needRefresh = true;
                        contact.HaveKey = true;
                        DBManager.GetInstance().UpdateHaveKey(contact);
                    }


                    if (profileObject[LccConst.LHP_USER_STATUSMESSAGE] != null && GetStringFromJson(profileObject, LccConst.LHP_USER_STATUSMESSAGE) != contact.StatusMessage)
                    {
                        needRefresh = true;
                        contact.StatusMessage = GetStringFromJson(profileObject, LccConst.LHP_USER_STATUSMESSAGE);
                        DBManager.GetInstance().UpdateStatusMessage(contact, contact.StatusMessage);
                    }

                    // The user id is filled only while the stored id is zero or negative. A
                    // positive stored id is never overwritten on this path.
                    if (contact.UserId <= 0)
                    {
                        if (profileObject[LccConst.LHP_USER_ID] != null)
                        {
                            needRefresh = true;
                            long userId = (long)profileObject[LccConst.LHP_USER_ID]!;
                            contact.UserId = userId;    
                            DBManager.GetInstance().UpdateUserId(contact.AccountName, userId);
                        }
                    }


                    // Present and different values replace EditDisplayName in memory and in the
                    // database.
                    if (profileObject[LccConst.LHP_USER_EDIT_DISPLAYNAME] != null && GetStringFromJson(profileObject, LccConst.LHP_USER_EDIT_DISPLAYNAME) != contact.EditDisplayName)
                    {
                        needRefresh = true;
                        contact.EditDisplayName = GetStringFromJson(profileObject, LccConst.LHP_USER_EDIT_DISPLAYNAME);
                        DBManager.GetInstance().UpdateEditDisplayName(contact, contact.EditDisplayName);
                    }


                    // Remark is taken from the LHP_USER_ACCOUNTNAME field as read here.
                    if (profileObject[LccConst.LHP_USER_ACCOUNTNAME] != null && GetStringFromJson(profileObject, LccConst.LHP_USER_ACCOUNTNAME) != contact.Remark)
                    {
                        needRefresh = true;
                        contact.Remark = GetStringFromJson(profileObject, LccConst.LHP_USER_ACCOUNTNAME);
                        DBManager.GetInstance().UpdateRemark(contact, contact.Remark);
                    }

                    // No null check is made here. If the bubble-color field is missing, the cast
                    // throws and the remaining updates for this contact are skipped, including the
                    // Refresh event. Database writes made above this point stay in place.
                    if (contact.TextBubbleColor != (int)profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX]!)
                    {
                        needRefresh = true;
                        contact.TextBubbleColor = (int)profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX]!;
                        DBManager.GetInstance().UpdateTextBubbleColor(contact, (int)profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX]!);
                    }

                    // The stored bool is compared with the JSON value as 0 or 1. The thumbnail
                    // path is recomputed after the flag changes, and then the nickname-change
                    // event is dispatched.
                    if (profileObject["isDelete"] != null && (contact.IsDelete ? 1 : 0) != (int)profileObject["isDelete"]!)
                    {
                        needRefresh = true;
                        contact.IsDelete = (int)profileObject["isDelete"]! == 1;
                        contact.SetThumbPath();
                        DBManager.GetInstance().UpdateContactIsDelete(contact, (int)profileObject["isDelete"]!);
                        MqttEvent.GetInstance().DispatchNickNameChange(MqttEventFrom.None, contact);
                    }


                    // The favorite flag is synced silently. A change here does not set
                    // needRefresh.
                    bool favorite = CommonUtil.GetBoolFromJson(profileObject, LccConst.LHP_USER_ACCOUNTNAME);
                    if (contact.Favorite != favorite)
                    {
                        contact.Favorite = favorite;
                        DBManager.GetInstance().UpdateContactFavorite(contact.AccountName, favorite);
                    }


                    // Official is compared and assigned from the LHP_USER_PQVERSION field.
                    // GetIntFromJson supplies the value whether or not the key exists.
                    if (contact.Official != CommonUtil.GetIntFromJson(profileObject, LccConst.LHP_USER_PQVERSION))
                    {
                        needRefresh = true;
                        contact.Official = CommonUtil.GetIntFromJson(profileObject, LccConst.LHP_USER_PQVERSION);
                        DBManager.GetInstance().UpdateContactOfficial(contact, contact.Official);
                    }

                    int status = CommonUtil.GetIntFromJson(profileObject, LccConst.LHP_USER_PQKEYVERSION);
                    bool block = CommonUtil.GetBoolFromJson(profileObject, LccConst.LHP_USER_PHOTOKEY);
                    // Status and block are written to the database together whenever either one
                    // differs.
                    if (contact.Status != status || contact.Block != block)
                    {
                        needRefresh = true;
                        DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, status, block);

                        // A contact becomes a Friend when status is 1 and it is not blocked.
                        // Friend is never set back to false here.
                        if ((!contact.Friend) && status == 1 && (!block))
                        {
                            contact.Friend = true;
                            // The contact is marked as a new friend, with a confirm time, only
                            // when the HasGetContact setting equals "1".
                            if (DataManager.GetInstance().GetSetting(SettingKeys.HasGetContact) == "1")
                            {
                                DBManager.GetInstance().UpdateNewContact(contact.AccountName, true);
                                contact.NewFriend = true;
                                contact.ConfirmDate = TimeUtil.GetCurrentMilliseconds();
                            }
                        }

                        // The in-memory values are assigned after the friend check. The check
                        // reads the local status and block, so it uses the incoming values either
                        // way.
                        contact.Status = status;
                        contact.Block = block;
                    }

                    // 檔詐
                    int illegalAlert = CommonUtil.GetIntFromJson(profileObject, "welcomeMessages");
                    // The value is read from the "welcomeMessages" key.
                    if (contact.IllegalAlert != illegalAlert)
                    {
                        needRefresh = true;
                        DBManager.GetInstance().UpdateContactIllegalAlert(contact.AccountName, illegalAlert);
                        // When the value drops to 0, the setting stored under the account name and
                        // DataManager's entry for it are both removed.
                        if (illegalAlert == 0)
                        {
                            DBManager.GetInstance().DeleteSetting(contact.AccountName);
                            DataManager.GetInstance().RemoveIllegalAlert(contact.AccountName);
                        }
                        contact.IllegalAlert = illegalAlert;
                        // IsLetstalkOfficial is set to IllegalAlert on any change, including a
                        // change to 0.
                        contact.IsLetstalkOfficial = ConstantUtil.IDENTITY_ICON.IllegalAlert;
                    }

                    // A missing "groups" field reads as 0. That replaces any non-zero stored
                    // PQVersion.
                    long pqVersion = CommonUtil.GetLongFromJson(profileObject, "groups", 0);
                    if (contact.PQVersion != pqVersion)
                    {
                        needRefresh = true;
                        contact.PQVersion = pqVersion;
                        DBManager.GetInstance().UpdateContactPQVersion(contact.ID, pqVersion);
                    }

                    // One event per contact, marked as coming from the server, passes the contact
                    // and its current Friend flag.
                    if (needRefresh)
                    {
                        MqttEvent.GetInstance().DispatchContactChange(MqttEventFrom.Server, MqttContactChangeType.Refresh, contact, contact.Friend);
                    }
                }
                catch (Exception e)
                {
                    // profileObject is still null if the cast or indexing failed, so the log
                    // prints "null" in that case.
                    LogUtil.GetInstance().Debug(typeof(ProfileHandler), "HandleUserProfile Error:" + (profileObject == null ? "null" : profileObject.ToRelaxedJson()) + "/" + e.Message);
                }
            }
        }


        /// <summary>
        /// "" and "-" both mean no photo. Traces: ("-", "") returns true, ("a", "a") returns true,
        /// and ("a", "-") returns false. Null matches neither empty form, so it is compared as an
        /// ordinary key. The test is symmetric, so argument order does not matter.
        /// </summary>
        public static bool IsSamePhotoKey(string newPhotoKey, string photoKey)
        {
            bool isNewPhotoKeyEmpty = newPhotoKey == "" || newPhotoKey == "-";
            bool isPhotoKeyEmpty = photoKey == "" || photoKey == "-";

            return isNewPhotoKeyEmpty && isPhotoKeyEmpty || (!isNewPhotoKeyEmpty) && (!isPhotoKeyEmpty) && newPhotoKey == photoKey;
        }

        /// <summary>
        /// Unlike IsSamePhotoKey, this also treats null as empty.
        /// </summary>
        public static bool IsEmptyPhotoKey(string photoKey)
        {
            if (photoKey == null || photoKey == "" || photoKey == "-")
                return true;

            return false;
        }

        /// <summary>
        /// Handles one profile pushed on a topic. The account is the second '/'-separated segment,
        /// so "a/alice/b" gives "alice". A topic with no '/' throws here, and HandleMessage's catch
        /// logs it. Only contacts already known are updated; unknown accounts are ignored, whereas
        /// the batch path creates them.
        /// </summary>
        private static void HandleUserProfile(string topic, string p)
        {
            string account = topic.Split('/')[1];
            if (account == null || account == string.Empty)
            {
                LogUtil.GetInstance().Debug(typeof(ProfileHandler), "Invalid Token:" + topic + " " + p);
            }
            else
            {
                // A payload that is valid JSON but not an object leaves userObj null. The indexing
                // below then throws into HandleMessage's catch.
                JsonNode? node = JsonNode.Parse(p);
                JsonObject? userObj = node as JsonObject;

                if (account == DataManager.GetInstance().GetAccount())
                {
                    HandleSelfProfile(userObj!);
                    return;
                }

                Contact? contact = DataManager.GetInstance().GetContact(account);

                if (contact != null)
                {
                    bool needRefresh = false;

                    if (contact.CustomId != CommonUtil.GetStringFromJson(userObj, LccConst.LHP_USER_DISPLAYNAME))
                    {
                        contact.CustomId = CommonUtil.GetStringFromJson(userObj, LccConst.LHP_USER_DISPLAYNAME);
                        DBManager.GetInstance().UpdateCustomId(contact, contact.CustomId);
                        needRefresh = true;
                    }

                    // This follows the same forward-only key-date rule as the batch path, and also
                    // resets EncodeHashID on an advance.
                    if (userObj[LccConst.LHP_PROFILE_PKEYCREATEDATE] != null && userObj[LccConst.LHP_PROFILE_PKEYCREATEDATE].ToString() != string.Empty)
                    {
                        long pKeyCreateDate = long.Parse(userObj[LccConst.LHP_PROFILE_PKEYCREATEDATE]!.ToString());
                        if (pKeyCreateDate > contact.DefaultKeyCreateDate)
                        {
                            contact.DefaultKeyCreateDate = pKeyCreateDate;
                            contact.EncodeHashID = 0;
                            DBManager.GetInstance().UpdatePKeyCreateDate(contact.ID, pKeyCreateDate);
                            DBManager.GetInstance().UpdateContactEncodeHashID(contact.ID, 0);
                            needRefresh = true;
                        }
                    }


                    // An empty or missing display name never clears the stored name. The
                    // alive-change event here sends the raw incoming name.
                    string displayName = GetStringFromJson(userObj, LccConst.LHP_USER_DISPLAYNAME);
                    if (userObj[LccConst.LHP_USER_DISPLAYNAME] != null && displayName.Length > 0 && displayName != contact.DisplayName)
                    {
                        DBManager.GetInstance().UpdateDisplayName(contact, displayName);
                        contact.DisplayName = displayName;

                        MqttEvent.GetInstance().DipatchAliveChange(account, displayName);
                        needRefresh = true;
                    }


                    // On a real key change, the thumbnail is deleted and a download is queued.
                    // This does not set needRefresh.
                    if (userObj[LccConst.LHP_USER_PHOTOKEY] != null && !IsSamePhotoKey(userObj[LccConst.LHP_USER_PHOTOKEY]!.ToString(), contact.PhotoKey))
                    {
                        string newPhotoKey = userObj[LccConst.LHP_USER_PHOTOKEY]!.ToString();
                        DBManager.GetInstance().UpdatePhotoKey(contact, newPhotoKey);
                        contact.PhotoKey = newPhotoKey;
                        HeadPortraitUtil.GetInstance().DeleteThumb(contact.AccountName);
                        HeadPortraitUtil.GetInstance().AddDownloadTask(contact.AccountName, newPhotoKey);
                    }


                    // In this path the key-create-date field is parsed with bool.Parse. That
                    // accepts only "true" or "false", ignoring case and surrounding whitespace.
                    // Any other text throws, and the remaining updates for this contact are
                    // skipped.
                    if (userObj[LccConst.LHP_PROFILE_PKEYCREATEDATE] != null && bool.Parse(userObj[LccConst.LHP_PROFILE_PKEYCREATEDATE]!.ToString()) != contact.HaveKey)
                    {
                        contact.HaveKey = bool.Parse(userObj[LccConst.LHP_PROFILE_PKEYCREATEDATE]!.ToString());
                        DBManager.GetInstance().UpdateHaveKey(contact);
                        needRefresh = true;
                    }


                    if (userObj[LccConst.LHP_USER_STATUSMESSAGE] != null && GetStringFromJson(userObj, LccConst.LHP_USER_STATUSMESSAGE) != contact.StatusMessage)
                    {
                        needRefresh = true;
                        contact.StatusMessage = GetStringFromJson(userObj, LccConst.LHP_USER_STATUSMESSAGE);
                        DBManager.GetInstance().UpdateStatusMessage(contact, contact.StatusMessage);
                    }

                    // The user id is only filled while the stored id is zero or negative, and this
                    // does not trigger a refresh.
                    if (contact.UserId <= 0)
                    {
                        if (userObj[LccConst.LHP_USER_ID] != null)
                        {
                            long userId = (long)userObj[LccConst.LHP_USER_ID]!;
                            contact.UserId = userId;
                            DBManager.GetInstance().UpdateUserId(contact.AccountName, userId);
                        }
                    }


                    // The favorite flag is synced without setting needRefresh.
                    bool favorite = CommonUtil.GetBoolFromJson(userObj, LccConst.LHP_USER_ACCOUNTNAME);
                    if (contact.Favorite != favorite)
                    {
                        contact.Favorite = favorite;
                        DBManager.GetInstance().UpdateContactFavorite(contact.AccountName, favorite);
                    }

                    if (contact.Official != CommonUtil.GetIntFromJson(userObj, LccConst.LHP_USER_PQVERSION))
                    {
                        needRefresh = true;
                        contact.Official = CommonUtil.GetIntFromJson(userObj, LccConst.LHP_USER_PQVERSION);
                        DBManager.GetInstance().UpdateContactOfficial(contact, contact.Official);
                    }

                    int status = CommonUtil.GetIntFromJson(userObj, LccConst.LHP_USER_PQKEYVERSION);
                    bool block = CommonUtil.GetBoolFromJson(userObj, LccConst.LHP_USER_PHOTOKEY);
                    // Uses the same friend-promotion rule as the batch path.
                    if (contact.Status != status || contact.Block != block)
                    {
                        needRefresh = true;
                        DBManager.GetInstance().UpdateContactStatusAndBlock(contact.AccountName, status, block);

                        if ((!contact.Friend) && status == 1 && (!block))
                        {
                            contact.Friend = true;
                            if (DataManager.GetInstance().GetSetting(SettingKeys.HasGetContact) == "1")
                            {
                                DBManager.GetInstance().UpdateNewContact(contact.AccountName, true);
                                contact.NewFriend = true;
                                contact.ConfirmDate = TimeUtil.GetCurrentMilliseconds();
                            }
                        }

                        contact.Status = status;
                        contact.Block = block;
                    }

                    if (needRefresh)
                    {
                        // Unlike the batch path, the event carries origin None and null contact
                        // and friend values.
                        MqttEvent.GetInstance().DispatchContactChange(MqttEventFrom.None, MqttContactChangeType.Refresh, null, null);
                    }
                }
            }
        }


        /// <summary>
        /// Applies your own profile to DataManager settings and notifies the main menu or chat view
        /// when something changes. The single catch swallows any failure, and every step after the
        /// failing one is skipped. For example, a missing user id means nothing at all is updated.
        /// </summary>
        private static void HandleSelfProfile(JsonObject profileObject)
        {
            try
            {
                //update Data
                long id = long.Parse(profileObject[LccConst.LHP_USER_ID]!.ToString());
                if (id != DataManager.GetInstance().GetAccountId())
                {
                    DataManager.GetInstance().SetAccountId(id);
                }

                // The CustomId setting is taken from the LHP_USER_ACCOUNTNAME field.
                if (CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_ACCOUNTNAME) != DataManager.GetInstance().GetSetting(SettingKeys.CustomId))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.CustomId, CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_ACCOUNTNAME));
                }

                string nickName = CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_DISPLAYNAME);
                // The nickname is only replaced when the key is present. The message lets the main
                // menu show the new name.
                if (profileObject[LccConst.LHP_USER_DISPLAYNAME] != null && nickName != DataManager.GetInstance().GetSetting(SettingKeys.Nickname))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.Nickname, nickName);
                    WeakReferenceMessenger.Default.Send(new MainMenuAction
                    {
                        Type = MainMenuActionType.EditNickName,
                        Param = nickName
                    });
                }

                string statusMessage = CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_STATUSMESSAGE);
                if (profileObject[LccConst.LHP_USER_STATUSMESSAGE] != null && statusMessage != DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.StatusMessage, statusMessage);

                    WeakReferenceMessenger.Default.Send(new MainMenuAction
                    {
                        Type = MainMenuActionType.EditStatus,
                        Param = statusMessage
                    });
                }


                // Runs only when the bubble-color key is present and differs from the stored
                // index.
                if (profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX] != null && (int)profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX]! != DataManager.GetInstance().GetTextBubbleColor())
                {
                    int index = (int)profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX]!;
                    // Indexes at or past the end of ColorCodeList1 are ignored. With 10 colors,
                    // index 10 is dropped and index 9 is stored.
                    if (index < ConstantUtil.ColorCodeList1.Count)
                    {
                        DataManager.GetInstance().SetTextBubbleColor(index);
                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction
                        {
                            Type = MainChatViewModel.MainChatActionType.ChangeBubbleColor
                        });
                    }
                }


                // The new key is compared with the stored PortraitKey setting. When it differs,
                // the key is saved and a download is queued.
                if (profileObject[LccConst.LHP_USER_PHOTOKEY] != null && !IsSamePhotoKey(profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString(), DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey)))
                {
                    string photoKey = profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString();
                    DataManager.GetInstance().SetSetting(SettingKeys.PortraitKey, photoKey);
                    HeadPortraitUtil.GetInstance().AddDownloadTask(DataManager.GetInstance().GetAccount()!, photoKey);
                }
                else
                {
                    // Reached when the key matches or the field is absent. If it is absent, this
                    // line throws, and the key create date below is not updated.
                    string _photoKey = profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString();
                    if (!IsEmptyPhotoKey(_photoKey))
                    {
                        // Builds the cached-image path. For folder "D", account "me" and key "k1",
                        // the result is "D" plus the platform separator plus "me/_k1.jpg_". A
                        // missing file triggers a fresh download even though the key did not
                        // change.
                        string path = DataManager.GetInstance().GetFolder() + Path.DirectorySeparatorChar + DataManager.GetInstance().GetAccount() + "/_" + _photoKey + ".jpg_";
                        if (!File.Exists(path))
                        {
                            HeadPortraitUtil.GetInstance().AddDownloadTask(DataManager.GetInstance().GetAccount()!, _photoKey);
                        }
                    }
                }

                // A missing field reads as 0, and 0 overwrites the stored date.
                long createDate = GetLongFromJson(profileObject, LccConst.LHP_PROFILE_PKEYCREATEDATE, 0);
                if (DataManager.GetInstance().GetDefaultKeyCreateDate() != createDate)
                {
                    DataManager.GetInstance().SetDefaultKeyCreateDate(createDate);
                }


            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Extended version of HandleSelfProfile. It also syncs email, phone, country code, country
        /// and the ApiJwtTokenV4 setting, and it does not re-download an unchanged photo. As with
        /// HandleSelfProfile, any failure silently skips all later steps.
        /// </summary>
        public static void HandleSelfProfileV5(JsonObject profileObject)
        {
            try
            {
                //update Data
                long id = long.Parse(profileObject[LccConst.LHP_USER_ID]!.ToString());
                if (id != DataManager.GetInstance().GetAccountId())
                {
                    DataManager.GetInstance().SetAccountId(id);
                }

                if (CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_ACCOUNTNAME) != DataManager.GetInstance().GetSetting(SettingKeys.CustomId))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.CustomId, CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_ACCOUNTNAME));
                }

                string nickName = CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_DISPLAYNAME);
                if (profileObject[LccConst.LHP_USER_DISPLAYNAME] != null && nickName != DataManager.GetInstance().GetSetting(SettingKeys.Nickname))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.Nickname, nickName);
                    WeakReferenceMessenger.Default.Send(new MainMenuAction
                    {
                        Type = MainMenuActionType.EditNickName,
                        Param = nickName
                    });
                }

                string statusMessage = CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_STATUSMESSAGE);
                if (profileObject[LccConst.LHP_USER_STATUSMESSAGE] != null && statusMessage != DataManager.GetInstance().GetSetting(SettingKeys.StatusMessage))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.StatusMessage, statusMessage);

                    WeakReferenceMessenger.Default.Send(new MainMenuAction
                    {
                        Type = MainMenuActionType.EditStatus,
                        Param = statusMessage
                    });
                }

                // Email is updated only when the key is present and differs from the stored value.
                if (profileObject["email"] != null && profileObject["email"]!.ToString() != DataManager.GetInstance().GetEmail())
                {
                    DataManager.GetInstance().SetEmail(profileObject["email"]!.ToString());
                }


                if (profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX] != null && (int)profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX]! != DataManager.GetInstance().GetTextBubbleColor())
                {
                    int index = (int)profileObject[LccConst.LHP_USER_BUBBLECOLORINDEX]!;
                    if (index < ConstantUtil.ColorCodeList1.Count)
                    {
                        DataManager.GetInstance().SetTextBubbleColor(index);
                        WeakReferenceMessenger.Default.Send(new MainChatViewModel.MainChatAction
                        {
                            Type = MainChatViewModel.MainChatActionType.ChangeBubbleColor
                        });
                    }
                }


                if (profileObject[LccConst.LHP_USER_PHOTOKEY] != null && !IsSamePhotoKey(profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString(), DBManager.GetInstance().GetSetting(SettingKeys.PortraitKey)))
                {
                    string photoKey = profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString();
                    DataManager.GetInstance().SetSetting(SettingKeys.PortraitKey, photoKey);
                    HeadPortraitUtil.GetInstance().AddDownloadTask(DataManager.GetInstance().GetAccount()!, photoKey);
                }

                // The comparison uses GetStringFromJson, but the stored value is written from the
                // raw node. If the field is missing, that write throws and the later steps are
                // skipped.
                string phone = CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_PHOTOKEY);
                if (phone != DataManager.GetInstance().GetSetting(SettingKeys.Phone))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.Phone, profileObject[LccConst.LHP_USER_PHOTOKEY]!.ToString());
                }

                string currentCountryCode = DataManager.GetInstance().GetSetting(SettingKeys.CountryCode);
                // Traces: phone "+85291234567" with no stored code calls CheckPhoneValid. The same
                // phone with stored code "+852" starts with it, so the else branch clears the code
                // to "". An empty phone also clears a stored code.
                if (phone.Length > 0 && (currentCountryCode.Length == 0 || !phone.StartsWith(currentCountryCode)))
                {
                    // The lookup is asynchronous, so the country code setting changes later, in
                    // the callback.
                    CheckPhoneValid(phone);
                }
                else
                {
                    if (currentCountryCode.Length > 0)
                        DataManager.GetInstance().SetSetting(SettingKeys.CountryCode, "");
                }

                if (profileObject["country"] != null && profileObject["country"]!.ToString() != DataManager.GetInstance().GetSetting(SettingKeys.Country))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.Country, profileObject["country"]!.ToString());
                    // The country-changed event is sent only after the new value has been stored.
                    MqttEvent.GetInstance().DispatchCountryChanged();
                }


                long createDate = GetLongFromJson(profileObject, LccConst.LHP_PROFILE_PKEYCREATEDATE, 0);
                if (DataManager.GetInstance().GetDefaultKeyCreateDate() != createDate)
                {
                    DataManager.GetInstance().SetDefaultKeyCreateDate(createDate);
                }

                // The ApiJwtTokenV4 setting is compared with the LHP_USER_STATUSMESSAGE field.
                // When they differ, both the value and the current time are stored as
                // JwtTokenTime.
                if (CommonUtil.GetStringFromJson(profileObject, LccConst.LHP_USER_STATUSMESSAGE) != DataManager.GetInstance().GetSetting(SettingKeys.ApiJwtTokenV4))
                {
                    DataManager.GetInstance().SetSetting(SettingKeys.ApiJwtTokenV4, profileObject[LccConst.LHP_USER_STATUSMESSAGE]!.ToString());
                    DataManager.GetInstance().SetSetting(SettingKeys.JwtTokenTime, TimeUtil.GetCurrentMilliseconds().ToString());
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Asks AccountManager to validate the phone number. Only a return code of 1 with a country
        /// code present changes anything: for example, a code of 852 stores "+852". Request
        /// failures and malformed replies leave the setting unchanged.
        /// </summary>
        private static void CheckPhoneValid(string phone)
        {
            AccountManager.GetInstance().CheckPhoneValid(new OnRequestSuccessHandler((data) =>
            {
                try
                {
                    JsonObject? result = data as JsonObject;
                    int returnCode = int.Parse(result![LccConst.LHP_RETURN_CODE]!.ToString());
                    if (returnCode == 1)
                    {
                        if (result![LccConst.LHP_COUNTRY_CODE] != null)
                        {
                            string countryCode = "+" + result![LccConst.LHP_COUNTRY_CODE]!.ToString();
                            DataManager.GetInstance().SetSetting(SettingKeys.CountryCode, countryCode);
                        }
                    }
                }
                catch (Exception)
                {

                }

            }),new OnRequestFailHandler((e) =>
            {
            }), phone);
        }

        
        /// <summary>
        /// Applies a full contact-list response. Each entry is matched by lower-cased account name,
        /// created if unknown, and every differing field is persisted. Returns true only if the
        /// loop, SyncSecretBase and InitContactStatusAndBlock all complete; a failure outside the
        /// per-entry try returns false. Unlike the MQTT paths, no Refresh event is sent here.
        /// </summary>
        public static bool HandleContactData(JsonObject response)
        {
            bool returnVal = false;
            try
            {
                List<string> accounts = [];
                JsonArray result = GetJArrayFromJson(response, LccConst.LHP_RESULT);
                // The sync time is stamped before processing, so it is set even if the response
                // turns out to be unusable.
                DataManager.SyncContactTime = TimeUtil.GetCurrentMilliseconds();


                for (int i = 0; i < result.Count; i++)
                {
                    try
                    {
                        JsonObject? userInfo = result[i] as JsonObject;

                        //json data
                        string accountName = GetStringFromJson(userInfo, LccConst.LHP_USER_ACCOUNTNAME).ToLower();
                        string editDisplayName = GetStringFromJson(userInfo, LccConst.LHP_USER_PHOTOKEY);
                        string status = GetStringFromJson(userInfo, LccConst.LHP_USER_DISPLAYNAME);
                        int userStatus = GetIntFromJson(userInfo, LccConst.LHP_USER_PQKEYVERSION);
                        bool userBlock = GetBoolFromJson(userInfo, LccConst.LHP_USER_PHOTOKEY);
                        bool favorite = GetBoolFromJson(userInfo, LccConst.LHP_USER_DISPLAYNAME);
                        long userId = GetLongFromJson(userInfo, LccConst.LHP_USER_ID);
                        string remark = GetStringFromJson(userInfo, LccConst.LHP_USER_ACCOUNTNAME);
                        string photoSkey = GetStringFromJson(userInfo, LccConst.LHP_USER_PHOTOKEY);
                        int textBubbleColor = GetIntFromJson(userInfo, LccConst.LHP_USER_BUBBLECOLORINDEX);
                        int isDelete = GetIntFromJson(userInfo, "isDelete", 0);
                        long defaultKeyCreateDate = GetLongFromJson(userInfo, LccConst.LHP_PROFILE_PKEYCREATEDATE);
                        string immutableStatus = GetStringFromJson(userInfo, LccConst.LHP_USER_STATUSMESSAGE);
                        int official = GetIntFromJson(userInfo, LccConst.LHP_USER_PQVERSION);
                        string customId = GetStringFromJson(userInfo, LccConst.LHP_USER_ACCOUNTNAME);
                        long pqVersion = GetLongFromJson(userInfo, "groups");

                        Contact? contact = DataManager.GetInstance().GetContact(accountName);
                        if (contact == null)
                        {
                            contact = DBManager.GetInstance().AddContact(accountName, status, userStatus, userBlock, favorite, userId, photoSkey,  remark);
                        }

                        // AddContact may return null, and such entries are skipped without being
                        // added to accounts.
                        if (contact == null)
                        {
                            continue;
                        }

                        if (contact.Status != userStatus || contact.Block != userBlock)
                        {
                            DBManager.GetInstance().UpdateContactStatusAndBlock(accountName, userStatus, userBlock);

                            if ((!contact.Friend) && userStatus == 1 && (!userBlock))
                            {
                                contact.Friend = true;
                                if (DataManager.GetInstance().GetSetting(SettingKeys.HasGetContact) == "1")
                                {
                                    DBManager.GetInstance().UpdateNewContact(contact.AccountName, true);
                                    contact.NewFriend = true;
                                    contact.ConfirmDate = TimeUtil.GetCurrentMilliseconds();
                                }
                            }

                            contact.Status = userStatus;
                            contact.Block = userBlock;
                        }

                        // Here the user id is always overwritten with the server value, unlike the
                        // MQTT paths, which only fill a missing id.
                        if (contact.UserId != userId)
                        {
                            DBManager.GetInstance().UpdateUserId(accountName, userId);
                            contact.UserId = userId;
                        }
                        if (contact.CustomId != customId)
                        {
                            DBManager.GetInstance().UpdateCustomId(contact, customId);
                            contact.CustomId = customId;
                        }
                        if (contact.EditDisplayName != editDisplayName)
                        {
                            DBManager.GetInstance().UpdateEditDisplayName(contact, editDisplayName);
                            contact.EditDisplayName = editDisplayName;
                            // The edit-display-name map is kept in step with the contact, so
                            // lookups through DataManager see the new value.
                            DataManager.GetInstance().AddToEditDisplayNameMap(contact.AccountName, contact.EditDisplayName);
                        }
                        // An empty incoming display name never clears the stored one.
                        if (status.Length > 0 && contact.DisplayName != status)
                        {
                            DBManager.GetInstance().UpdateDisplayName(contact, status);
                            contact.DisplayName = status;
                        }

                        // The argument order does not matter, because IsSamePhotoKey is symmetric.
                        // On a change, the thumbnail is deleted and then re-downloaded.
                        if (!IsSamePhotoKey(contact.PhotoKey, photoSkey))
                        {
                            DBManager.GetInstance().UpdatePhotoKey(contact, photoSkey);
                            contact.PhotoKey = photoSkey;
                            HeadPortraitUtil.GetInstance().DeleteThumb(contact.AccountName);
                            HeadPortraitUtil.GetInstance().AddDownloadTask(contact.AccountName, photoSkey);       
                        }
                       
                        if (contact.TextBubbleColor != textBubbleColor)
                        {
                            DBManager.GetInstance().UpdateTextBubbleColor(contact, textBubbleColor);
                            contact.TextBubbleColor = textBubbleColor;
                        }
                        // isDelete defaults to 0 when the key is missing. Any change recomputes
                        // the thumbnail path and dispatches a nickname-change event.
                        if ((contact.IsDelete ? 1 : 0) != isDelete)
                        {
                            DBManager.GetInstance().UpdateContactIsDelete(contact, isDelete);
                            contact.IsDelete = isDelete == 1;
                            contact.SetThumbPath();
                            MqttEvent.GetInstance().DispatchNickNameChange(MqttEventFrom.None, contact);
                        }
                        if (contact.Remark != remark)
                        {
                            DBManager.GetInstance().UpdateRemark(contact, remark);
                            contact.Remark = remark;
                        }

                        // The key date only moves forward and must be positive. EncodeHashID is
                        // reset only when it is currently above 0, which avoids a needless
                        // database write.
                        if (defaultKeyCreateDate > 0 && defaultKeyCreateDate > contact.DefaultKeyCreateDate)
                        {
                            contact.DefaultKeyCreateDate = defaultKeyCreateDate;
                            DBManager.GetInstance().UpdatePKeyCreateDate(contact.ID, defaultKeyCreateDate);
                            if (contact.EncodeHashID > 0)
                            {
                                contact.EncodeHashID = 0;
                                DBManager.GetInstance().UpdateContactEncodeHashID(contact.ID, 0);
                            }
                        }
                        if (immutableStatus != contact.StatusMessage)
                        {
                            contact.StatusMessage = immutableStatus;
                            DBManager.GetInstance().UpdateStatusMessage(contact, contact.StatusMessage);
                        }
                        if (contact.Official != official)
                        {
                            // For accounts starting with "p#", Official is only set while it is
                            // still 0. For example, stored 0 and incoming 2 gives 2, and a later
                            // incoming 3 leaves it at 2.
                            if (contact.AccountName.StartsWith("p#"))
                            {
                                if (contact.Official == 0)
                                {
                                    contact.Official = official;
                                    DBManager.GetInstance().UpdateContactOfficial(contact, contact.Official);
                                }
                            }
                            else
                            {
                                contact.Official = official;
                                DBManager.GetInstance().UpdateContactOfficial(contact, contact.Official);
                            }

                        }

                        if (contact.Favorite != favorite)
                        {
                            contact.Favorite = favorite;
                            DBManager.GetInstance().UpdateContactFavorite(contact.AccountName, favorite);
                        }

                        // A PQVersion change also resets PQKeyVersion to 0, in memory and in the
                        // database.
                        if (contact.PQVersion != pqVersion)
                        {
                            contact.PQVersion = pqVersion;
                            contact.PQKeyVersion = 0;
                            DBManager.GetInstance().UpdateContactPQVersion(contact.ID, pqVersion);
                            DBManager.GetInstance().UpdateContactPQKeyVersion(contact.ID, 0);
                        }

                        // Only entries that got through every step are listed. Skipped or failed
                        // entries are left out of what InitContactStatusAndBlock receives.
                        accounts.Add(accountName);
                    }
                    catch (Exception)
                    {
                        // A failure in one entry is silently dropped, and the loop moves on to the
                        // next.
                        continue;
                    }

                }

                // SyncSecretBase catches its own errors, so a problem there does not change the
                // return value.
                SyncSecretBase(response);
                DBManager.GetInstance().InitContactStatusAndBlock(accounts);
                returnVal = true;
            }
            catch (Exception)
            {
                
            }
            return returnVal;
        }

        /// <summary>
        /// Only the favorite flag of the secret-base contact is synced. A missing secret-base
        /// section changes nothing.
        /// </summary>
        private static void SyncSecretBase(JsonObject response)
        {
            try
            {
                JsonObject? json = GetJsonObjectFromJson(response, LccConst.LHP_RESULT_SECRETBASE);
                if (json != null)
                {
                    bool favorite = GetBoolFromJson(json, LccConst.LHP_USER_DISPLAYNAME);
                    Contact contact = DataManager.GetInstance().GetSecretBaseContact();
                    if (contact.Favorite != favorite)
                    {
                        contact.Favorite = favorite;
                        DBManager.GetInstance().UpdateContactFavorite(contact.AccountName, favorite);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public new static ProfileHandler GetInstance(int value)
        {
            if (instance != null)
            {
                instance = new ProfileHandler();
            }

            return instance;
        }
    }
}
