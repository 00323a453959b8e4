/*
 * Backs the privacy settings page, which has three toggles (message filter, search and chat-room
 * invites) loaded from and saved to the account service. The constructor fetches the current
 * values through GetUserSetting. Each command handler then saves one changed field through
 * SetUserSetting and passes -1 for the fields it leaves alone. Every save disables the toggles and
 * shows a wait cursor until a callback re-enables them on the UI dispatcher. A failed or
 * unreadable reply rolls the touched toggle back and broadcasts a ServiceError SettingAction. The
 * server flags are 0/1, and for search and invites 0 means allowed.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.Data;
using System;
using System.Windows;
using System.Windows.Input;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.Util;
using System.Text.Json.Nodes;
using static LorraRex.SettingWindow;
using LorraRex.Model;

namespace LorraRex.ViewModel
{
    class SettingPrivacyPolicyViewModel : BindableBase
    {
        public SettingPrivacyPolicyViewModel()
        {
            LanguageUtil.SetLanguage();
            CheckBlockGroupCommand = new SimpleCommand(OnCheckBlockGroupCheck);
            CheckBlockMsgCommand = new SimpleCommand(OnCheckBlockMsgCheck);
            CheckBlockSearchCommand = new SimpleCommand(OnCheckBlockSearchCheck);
            // LoadSettings only starts an asynchronous fetch, and the toggles stay disabled
            // (BlockSettingEnabled defaults to false) until its reply succeeds.
            LoadSettings();

            // These two properties raise no change notification, so a value assigned after the
            // view has bound them would not reach it.
            PreventSearchTitle = Application.Current.Resources[LanguageUtil.MP_PREVENT_SEARCH_TITLE].ToString();
            PreventSearchDesc = Application.Current.Resources[LanguageUtil.MP_PREVENT_SEARCH_DESC].ToString();

        }

        private void LoadSettings()
        {
            GetUserSetting();
        }

        #region ICommands & ActionCommands

        /// <summary>
        /// The toggle is driven by the current IsAllowInvite value, not by the parameter. Example:
        /// IsAllowInvite true → SetIsAllowInvite(1) → IsAllowInvite becomes false and
        /// preventInviteChatroom 1 is saved. When invites are not allowed, 0 is sent instead.
        /// </summary>
        private void OnCheckBlockGroupCheck(object parameter)
        {
            if (IsAllowInvite)
            {
                SetIsAllowInvite(1);
            }
            else
            {
                SetIsAllowInvite(0);
            }

        }

        private void OnCheckBlockMsgCheck(object parameter)
        {
            // Sends IsBlockMsg as filter_message (true → 1, false → 0), and -1 leaves search and
            // invite unchanged.
            SetUserSetting(IsBlockMsg ? 1 : 0, -1, -1);
        }

        private void OnCheckBlockSearchCheck(object parameter)
        {
            // prevent_search is the inverse of IsAllowSearch, so allowed → 0 and not allowed → 1.
            SetUserSetting(-1, IsAllowSearch ? 0 : 1, -1);
        }

        /// <summary>
        /// Backing fields for the three toggles, written by the load and by rollback through their
        /// properties.
        /// </summary>
        private bool isBlockMsg;

        private bool isAllowSearch;
        private bool isAllowInvite;


        #endregion

        #region Attribute & Property

        /// <summary>
        /// 隱私權-邀請入群功能
        /// </summary>
        public void SetIsAllowInvite(int preventInviteChatroom)  
        {
            // 0 : 允許
            bool isAllowInvite = (preventInviteChatroom == 0) ? true : false;

            if (IsAllowInvite == isAllowInvite)
            {
                //勾選UI與DB同步,不需要更新
                return;
            }

            // The UI flag is flipped before the save, and SetUserSetting flips it back if the save
            // fails.
            IsAllowInvite = isAllowInvite;
            SetUserSetting(-1, -1, preventInviteChatroom);
        }

        private void GetUserSetting()
        {
            // The account name and token are read at call time and passed after both callbacks.
            string name = DataManager.GetInstance().GetAccount();
            string accessToken = DataManager.GetInstance().GetSetting(SettingKeys.Token);
            AccountManager.GetInstance().GetUserSetting(data =>
            {
                JsonObject obj = data as JsonObject;
                try
                {
                    // A missing status, data, filter_message or prevent_search field throws here
                    // or below, and the catch reports it as a ServiceError.
                    int status = int.Parse(obj[Constants.STATUS].ToString());
                    if(status == 1)
                    {
                        var json = CommonUtil.GetJsonObjectFromJson(obj, Constants.JSON_DATA_KEY);
                        int filterMessage = int.Parse(json["filter_message"].ToString());
                        int preventSearch = int.Parse(json["prevent_search"].ToString());
                        // The presence of prevent_invite_chatroom is recorded separately, because
                        // the value read next falls back to 0 (allowed) when the field is absent.
                        bool hasPreventInviteChatroom = json["prevent_invite_chatroom"] != null;
                        // 欄位防呆
                        int preventInviteChatroom = CommonUtil.GetIntFromJson(json, "prevent_invite_chatroom", 0);

                        // Bound properties and the WPF cursor are only touched through the
                        // dispatcher.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            // This is the only place the load enables the toggles, so after any
                            // failed load they stay disabled.
                            BlockSettingEnabled = true;
                            IsBlockMsg = filterMessage == 1;
                            IsAllowSearch = preventSearch == 0;
                            // Assigning through the properties only notifies the view and does not
                            // call SetUserSetting, so loading never triggers a save.
                            IsAllowInvite = preventInviteChatroom == 0;
                            HasPreventInviteChatroom = hasPreventInviteChatroom;

                            Mouse.OverrideCursor = null;
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            Mouse.OverrideCursor = null;
                        });
                        // ServiceError is sent straight from the callback rather than through the
                        // dispatcher, so it can arrive before the cursor reset runs.
                        WeakReferenceMessenger.Default.Send(new SettingAction { Type = ActionType.ServiceError });
                    }

                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(() => Mouse.OverrideCursor = null);
                    WeakReferenceMessenger.Default.Send(new SettingAction { Type = ActionType.ServiceError });

                }
            }, e =>{
                DispatcherUtil.BeginInvoke(() => Mouse.OverrideCursor = null);
                WeakReferenceMessenger.Default.Send(new SettingAction { Type = ActionType.ServiceError });

            }, name, accessToken);
        }

        /// <summary>
        /// Saves one setting, where each argument is 0 or 1 for the field being changed and -1 for
        /// a field left as it is. The cursor is set here without the dispatcher, so this is called
        /// from the UI thread. In the shown paths (success, non-1 status, exception, error
        /// callback) the toggles are always re-enabled and the cursor cleared.
        /// </summary>
        private void SetUserSetting(int filterMessage, int preventSearch, int preventInviteChatroom)
        {
            BlockSettingEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            string name = DataManager.GetInstance().GetAccount();
            string accessToken = DataManager.GetInstance().GetSetting(SettingKeys.Token);
            AccountManager.GetInstance().SetUserSetting(data =>
            {
                JsonObject obj = data as JsonObject;
                try
                {
                    int status = int.Parse(obj[Constants.STATUS].ToString());
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Rollback restores the opposite of what was sent for each field that is
                        // not -1. Example: filterMessage 1 → IsBlockMsg false, preventSearch 0 →
                        // IsAllowSearch false, and preventInviteChatroom 1 → IsAllowInvite true.
                        if(status != 1)
                        {
                            // 如果失敗，還原畫面
                            if (filterMessage != -1)
                            {
                                IsBlockMsg = filterMessage != 1;
                            }
                            if (preventSearch != -1)
                            {
                                IsAllowSearch = preventSearch != 0;
                            }
                            if (preventInviteChatroom != -1)
                            {
                                IsAllowInvite = preventInviteChatroom != 0;
                            }
                            WeakReferenceMessenger.Default.Send(new SettingAction { Type = ActionType.ServiceError });
                        }

                        BlockSettingEnabled = true;
                        Mouse.OverrideCursor = null;
                    });
                }
                catch (Exception e)
                {
                    // Performs the same rollback as a non-1 status, for a reply that could not be
                    // parsed.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (filterMessage != -1)
                        {
                            IsBlockMsg = filterMessage != 1;
                        }

                        if (preventSearch != -1)
                        {
                            IsAllowSearch = preventSearch != 0;
                        }

                        if (preventInviteChatroom != -1)
                        {
                            IsAllowInvite = preventInviteChatroom != 0;
                        }

                        BlockSettingEnabled = true;
                        Mouse.OverrideCursor = null;
                    });

                    WeakReferenceMessenger.Default.Send(new SettingAction { Type = ActionType.ServiceError });

                }
            }, e => {
                // The error callback applies the same rollback and re-enable as a failed reply.
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (filterMessage != -1)
                    {
                        IsBlockMsg = filterMessage != 1;
                    }

                    if (preventSearch != -1)
                    {
                        IsAllowSearch = preventSearch != 0;
                    }

                    if (preventInviteChatroom != -1)
                    {
                        IsAllowInvite = preventInviteChatroom != 0;
                    }

                    BlockSettingEnabled = true;
                    Mouse.OverrideCursor = null;
                });

                WeakReferenceMessenger.Default.Send(new SettingAction { Type = ActionType.ServiceError });
            }, name, accessToken, filterMessage, preventSearch, preventInviteChatroom);
        }

        public ICommand CheckBlockGroupCommand { get; set; }
        public ICommand CheckBlockMsgCommand { get; set; }
        public ICommand CheckBlockSearchCommand { get; set; }

        /// <summary>
        /// These setters raise PropertyChanged even when the value is unchanged, so the view is
        /// refreshed on every assignment, including a rollback.
        /// </summary>
        public bool IsBlockMsg
        {
            get { return isBlockMsg; }
            set
            {
                if (isBlockMsg != value)
                {
                    isBlockMsg = value;
                }
                OnPropertyChanged(nameof(IsBlockMsg));
            }
        }

        public bool IsAllowSearch
        {
            get { return isAllowSearch; }
            set
            {
                if (isAllowSearch != value)
                {
                    isAllowSearch = value;
                }
                OnPropertyChanged(nameof(IsAllowSearch));
            }
        }

        public bool IsAllowInvite
        {
            get { return isAllowInvite; }
            set
            {
                if (isAllowInvite != value)
                {
                    isAllowInvite = value;
                }
                // BlockGroupChecked is kept as the inverse of IsAllowInvite. It has no
                // notification of its own and is updated before IsAllowInvite notifies.
                BlockGroupChecked = !isAllowInvite;
                OnPropertyChanged(nameof(IsAllowInvite));
            }
        }


        public bool BlockGroupChecked { get; set; }

        private bool blockSettingEnabled;
        /// <summary>
        /// This is false while a save is in flight and before a load has succeeded.
        /// </summary>
        public bool BlockSettingEnabled
        {
            get { return blockSettingEnabled; }
            set
            {
                if (blockSettingEnabled != value)
                {
                    blockSettingEnabled = value;
                }
                OnPropertyChanged(nameof(BlockSettingEnabled));
            }
        }

        #endregion
        private bool hasPreventInviteChatroom;
        /// <summary>
        /// True when the loaded settings contained a prevent_invite_chatroom field.
        /// </summary>
        public bool HasPreventInviteChatroom
        {
            get { return hasPreventInviteChatroom; }
            set
            {
                if (hasPreventInviteChatroom != value)
                {
                    hasPreventInviteChatroom = value;
                }
                OnPropertyChanged(nameof(HasPreventInviteChatroom));
            }
        }

        public string PreventSearchTitle { get; set; }

        public string PreventSearchDesc { get; set; }
    }
}
