/*
 * Sends the card window's edits to the server and tells open board windows about them: each edit
 * runs in a server callback, writes lastLogTime into the card's detail
 * (viewModel.KanbanCardDetailMessages[0]), updates the view model on the UI thread, and calls
 * RemindBoardDataChange, which fills in the change's data from that detail and dispatches it
 * through MqttEvent. Refusals go to ShowEditError by status, and exceptions or failed requests to
 * OnEditFail, which for the expiry edit first restores the old value through RestoreExpireTime.
 * The delegate and archive dialogs feed the same path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;

namespace LorraRex.Views
{
    /// <summary>
    /// KanbanCardWindow members its other pieces call and no piece holds: telling the board of a change,
    /// the delegate, expiry and list edits, and the dialogs.
    /// </summary>
    public partial class KanbanCardWindow
    {
        // viewModel.Auth: 0 no view, 1 view, 2 edit
        private enum KanbanAuth
        {
            VIEW = 1,
            EDIT = 2,
        }

        // Edited: what is being edited (1 title, 2 content, as the pieces set it)
        private enum WriteRequestType
        {
            EDIT_CHECKLIST_ITEM_TITLE = 3,
            ADD_CHECKLIST_ITEM = 4,
        }

        // the answer codes the pieces compare with (31 and 311 elsewhere)
        private static class Status
        {
            public const int CommonNoPermission = 31;
            public const int CommonCusBan = 311;
        }

        private string GetResourceString(string key)
        {
            // A key missing from the resources gives an empty string rather than null, so text
            // built from it never throws.
            return Application.Current.Resources[key]?.ToString() ?? "";
        }

        /// <summary>
        /// Tells the board windows that this card changed. changeType is a MqttEvent.MqttCardChangeType;
        /// data is what the board takes for it (the card's own value when none is given).
        /// </summary>
        private void RemindBoardDataChange(int changeType, object data = null)
        {
            // Without a loaded card detail nothing is sent, since every event carries the detail's
            // LastLogTime.
            if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0)
            {
                return;
            }
            KanbanCardDetailData detail = viewModel.KanbanCardDetailMessages[0];
            MqttEvent.MqttCardChangeType type = (MqttEvent.MqttCardChangeType)changeType;
            // Room and list default to this card's own; only a copy redirects them to the copy's
            // target.
            string roomId = RoomId;
            long boardId = viewModel.BoardId;

            switch (type)
            {
                case MqttEvent.MqttCardChangeType.Title:
                    // Each case keeps data a caller passed and otherwise takes the card's current
                    // value, so callers may pass nothing.
                    data = data ?? detail.Title;
                    break;
                case MqttEvent.MqttCardChangeType.Content:
                    data = data ?? detail.DisplayContent;
                    break;
                case MqttEvent.MqttCardChangeType.File:
                    // Files are sent as an array of object id and file name pairs, built from the
                    // detail's file list.
                    if (data == null)
                    {
                        JsonArray files = new JsonArray();
                        foreach (KanbanFileData file in detail.FileList)
                        {
                            files.Add(new JsonObject { [KanbanKeys.OBJECT_ID] = file.ObjectId, [KanbanKeys.FILE_NAME] = file.FileName });
                        }
                        data = files;
                    }
                    break;
                case MqttEvent.MqttCardChangeType.Expire:
                    data = data ?? detail.Expire;
                    break;
                case MqttEvent.MqttCardChangeType.CoverObject:
                    data = data ?? detail.CoverObject;
                    break;
                case MqttEvent.MqttCardChangeType.Delegate:
                    // A new collection is sent, the view model's list taking precedence over the
                    // detail's, so the board never holds the collection this window edits.
                    data = data ?? new ObservableCollection<KanbanDelegateData>(viewModel.DelegateList ?? detail.DelegateList);
                    break;
                case MqttEvent.MqttCardChangeType.Tag:
                    data = data ?? new ObservableCollection<KanbanCardTag>(viewModel.TagList ?? detail.TagList);
                    break;
                case MqttEvent.MqttCardChangeType.AddOrRemoveCheckList:
                    data = data ?? detail.CheckItemCount;
                    break;
                case MqttEvent.MqttCardChangeType.CheckCheckList:
                    // Two numbers: the checklist's item count, then the checked count.
                    data = data ?? new List<int> { detail.CheckItemCount, detail.CheckedItem };
                    break;
                case MqttEvent.MqttCardChangeType.Unarchive:
                    data = data ?? new KanbanCardData(RoomId, detail);
                    break;
                case MqttEvent.MqttCardChangeType.CopyCard:
                    // KanbanCardCopyDialog's list: target kanban, target list, six options, target room
                    if (data is List<string> copyParamList && copyParamList.Count > 8)
                    {
                        boardId = long.Parse(copyParamList[1]);
                        roomId = copyParamList[8];
                    }
                    break;
            }

            // Relies on the enum's numeric order: Board and every type after it go to the
            // board-or-archive dispatch, all earlier types to the data-change dispatch.
            if (type >= MqttEvent.MqttCardChangeType.Board)
            {
                MqttEvent.GetInstance().DispatchCardChangeBoardOrArchive(roomId, boardId, viewModel.CardId, detail.LastLogTime, MqttEvent.MqttEventFrom.KanbanCard, type, data);
            }
            else
            {
                MqttEvent.GetInstance().DispatchCardDataChange(roomId, boardId, viewModel.CardId, detail.LastLogTime, MqttEvent.MqttEventFrom.KanbanCard, type, data);
            }
        }

        private bool ShowSetDelegateDialog(List<string> delegateList, List<long> delegateIdList, string roomId)
        {
            Window dialog = new SetDelegateDialog(delegateList, delegateIdList, roomId)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            // A dialog closed without a true result, including null, counts as not confirmed.
            return dialog.ShowDialog().GetValueOrDefault();
        }

        private void ShowConfirmArchiveDialog()
        {
            var customDialog = new CustomDialog
            {
                WindowTitle = GetResourceString("KanbanCard_ArchiveCard"),
                DialogMessage = GetResourceString("KanbanCard_ConfirmArchiveCard"),
                Button1Label = GetResourceString("Cancel"),
                Button2Label = GetResourceString("Enable"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.Button2Click = (obj, e) =>
            {
                // The card is shown archived before ArchiveKanbanCard is called, so the view
                // changes at once.
                viewModel.IsArchived = true;
                viewModel.KanbanCardDetailMessages[0].IsArchive = 1;
                SetInListTitle();
                ArchiveKanbanCard();
            };
            customDialog.ShowDialog();
        }

        /// <summary>Sets the card's delegates to the given members (adds and removes the difference).</summary>
        private void EditKanbanCardDelegate(List<string> userNames, List<long> userIds)
        {
            // The edit sends only the difference: old {1, 2} and new {2, 3} add [3] and remove
            // [1].
            ObservableCollection<KanbanDelegateData> oldDelegateList = viewModel.DelegateList ?? new ObservableCollection<KanbanDelegateData>();
            List<long> oldIds = new List<long>();
            foreach (KanbanDelegateData item in oldDelegateList)
            {
                oldIds.Add(item.UserId);
            }
            List<long> delegatesAdd = new List<long>();
            foreach (long userId in userIds)
            {
                if (!oldIds.Contains(userId))
                {
                    delegatesAdd.Add(userId);
                }
            }
            List<long> delegatesRemove = new List<long>();
            foreach (long userId in oldIds)
            {
                if (!userIds.Contains(userId))
                {
                    delegatesRemove.Add(userId);
                }
            }
            // Same members as before means no request at all.
            if (delegatesAdd.Count == 0 && delegatesRemove.Count == 0)
            {
                return;
            }

            ObservableCollection<KanbanDelegateData> newDelegateList = new ObservableCollection<KanbanDelegateData>();
            // Names and ids are paired by index; if the lists differ in length, the extra entries
            // of the longer one are left out.
            for (int i = 0; i < userNames.Count && i < userIds.Count; i++)
            {
                KanbanDelegateData delegateData = new KanbanDelegateData(userIds[i], userNames[i], "");
                delegateData.SetThumb();
                newDelegateList.Add(delegateData);
            }

            AccountManager.GetInstance().KanbanPutCardEdit(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json["status"].ToString());
                    if (status == 1)
                    {
                        // A missing lastLogTime keeps the old value; this runs on the callback's
                        // thread, before the dispatch.
                        viewModel.KanbanCardDetailMessages[0].LastLogTime = CommonUtil.GetLongFromJson(json, "lastLogTime", viewModel.KanbanCardDetailMessages[0].LastLogTime);
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            viewModel.DelegateList = newDelegateList;
                            viewModel.KanbanCardDetailMessages[0].DelegateList = newDelegateList;
                            // The board receives a copy, so it does not share the collection now
                            // bound here.
                            RemindBoardDataChange((int)MqttEvent.MqttCardChangeType.Delegate, new ObservableCollection<KanbanDelegateData>(newDelegateList));
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowEditError(status);
                        });
                    }
                }
                catch (Exception ex)
                {
                    OnEditFail("EditKanbanCardDelegate", ex);
                }
            }, ee =>
            {
                OnEditFail("EditKanbanCardDelegate", ee);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId, viewModel.CardId, null, -1, null, -1, false, delegatesAdd, delegatesRemove, null);
        }

        /// <summary>Sets the card's expiry (0: none); on failure the old one comes back.</summary>
        private void EditKanbanCardExpireTime(long newExpire, long oldExpire, KanbanCardDetailData kanbanCardDetailData, bool needCalendarMessage)
        {
            AccountManager.GetInstance().KanbanPutCardEdit(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json["status"].ToString());
                    if (status == 1)
                    {
                        // Success only updates lastLogTime and notifies the board; since the
                        // failure paths restore oldExpire, the detail holds newExpire already when
                        // this runs.
                        kanbanCardDetailData.LastLogTime = CommonUtil.GetLongFromJson(json, "lastLogTime", kanbanCardDetailData.LastLogTime);
                        RemindBoardDataChange((int)MqttEvent.MqttCardChangeType.Expire, newExpire);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            RestoreExpireTime(oldExpire, kanbanCardDetailData);
                            ShowEditError(status);
                        });
                    }
                }
                catch (Exception ex)
                {
                    OnEditFail("EditKanbanCardExpireTime", ex, () => RestoreExpireTime(oldExpire, kanbanCardDetailData));
                }
            }, ee =>
            {
                OnEditFail("EditKanbanCardExpireTime", ee, () => RestoreExpireTime(oldExpire, kanbanCardDetailData));
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId, viewModel.CardId, null, -1, null, newExpire, needCalendarMessage, null, null, null);
        }

        private void RestoreExpireTime(long oldExpire, KanbanCardDetailData kanbanCardDetailData)
        {
            // The old expiry is put back and the display text rebuilt, with the expired resource
            // text in front when the old time has passed.
            kanbanCardDetailData.Expire = oldExpire;
            kanbanCardDetailData.SetExpireTime();
            viewModel.ExpireTxt = kanbanCardDetailData.IsExpired
                ? GetResourceString("expired") + " " + kanbanCardDetailData.DisplayExpireTime
                : kanbanCardDetailData.DisplayExpireTime;
        }

        /// <summary>Moves the card to another list of its board.</summary>
        private void MoveKanbanCardBoardId(long newBoardId)
        {
            // Taken before the request, because BoardId changes on success and the board needs
            // both ids.
            long oldBoardId = viewModel.BoardId;
            AccountManager.GetInstance().KanbanPutCardPosition(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json["status"].ToString());
                    if (status == 1)
                    {
                        viewModel.KanbanCardDetailMessages[0].LastLogTime = CommonUtil.GetLongFromJson(json, "lastLogTime", viewModel.KanbanCardDetailMessages[0].LastLogTime);
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            viewModel.BoardId = newBoardId;
                            viewModel.KanbanCardDetailMessages[0].BoardId = newBoardId;
                            SetInListTitle();
                            // the board takes the list it leaves before '|' (KanbanBoardWindow_OnCardChangeBoardOrArchive)
                            RemindBoardDataChange((int)MqttEvent.MqttCardChangeType.Board, oldBoardId + "|" + newBoardId);
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowEditError(status);
                        });
                    }
                }
                catch (Exception ex)
                {
                    OnEditFail("MoveKanbanCardBoardId", ex);
                }
            }, ee =>
            {
                OnEditFail("MoveKanbanCardBoardId", ee);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            viewModel.KanbanId, newBoardId, viewModel.CardId, -1);
        }

        // An edit that failed (an exception or no answer): undo first, when given, then the log and the error dialog.
        private void OnEditFail(string method, Exception e, Action undo = null)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                undo?.Invoke();
                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), method + ": " + e.Message);
                ShowServiceErrorDialog(GetResourceString("ServiceError"));
            });
        }

        private void ShowEditError(int status)
        {
            if (status == Status.CommonNoPermission)
            {
                ShowNoEditPermission();
            }
            else if (status == Status.CommonCusBan)
            {
                ShowCusBan();
            }
            else
            {
                // The status number is appended straight after the service error text.
                ShowServiceErrorDialog(GetResourceString("ServiceError") + status.ToString());
            }
        }
    }
}
