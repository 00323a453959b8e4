/*
 * Loads a room's kanban board from the server and shows it: the lists arrive first, then each real
 * list's cards, and only when every list reports HasLoadCards does CheckKanbanCardFinish set up
 * drag and drop, mark the board read, scroll to a requested list and open a pending new-card
 * window. Failed loads retry after a second, counting into errorCount until MAX_ERROR_COUNT brings
 * up the error dialog. Server answers arrive in callbacks that hand UI work to
 * DispatcherUtil.BeginInvoke and mostly re-check RoomId or CurrentKanbanData first, so a stale
 * answer never lands on another board. A timer tick reloads the whole board or only the lists
 * queued in needRefreshBoardList, and the remaining handlers cover search, new lists and cards,
 * copying, leaving and the tilt wheel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// KanbanBoardWindow members its other pieces call and no piece holds: loading the board,
    /// the refresh timer, the new list, the dialogs and the horizontal wheel.
    /// </summary>
    public partial class KanbanBoardWindow
    {
        // filter_mode of the card search (AccountManager.SearchKanbanCard)
        private const string FILTER_MODE_OR = "or";
        private const string FILTER_MODE_AND = "and";

        // The kinds of a FilterList entry ("kind:value")
        private enum KanbanFilterType
        {
            Label = 1,
            Owner = 2,
            /// <summary>
            /// textboxSearch_KeyDown is the only writer of a kind here: a search for "bug" becomes
            /// the FilterList entry "3:bug" with FilterType 3.
            /// </summary>
            Subtitle = 3,
        }

        // The list to show once the board is loaded (LoadBoardPostDetail's boardId)
        private long ScrollToBoardId = -1;

        /// <summary>Loads the room's board (its lists), then the cards of each list.</summary>
        private void GetKanbanData(string roomId, long boardId = -1)
        {
            // -1 means no list to scroll to. Retries call without boardId, so a pending
            // ScrollToBoardId survives them until CheckKanbanCardFinish uses and clears it.
            if (boardId != -1)
            {
                ScrollToBoardId = boardId;
            }

            // The wait cursor stays on until CheckKanbanCardFinish sets it back to null once every
            // list has its cards.
            DispatcherUtil.BeginInvoke(() =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
            });

            AccountManager.GetInstance().KanbanGetInfo(data =>
            {
                // If the window moved to another room while the request was out, the answer is
                // dropped so that room's view is not replaced.
                if (!RoomId.Equals(roomId))
                {
                    return;
                }
                JsonObject json = data as JsonObject;
                try
                {
                    // A missing or non-numeric status, or an answer that is not a JsonObject,
                    // throws here and ends in the catch below, which retries like a failed
                    // request.
                    int status = int.Parse(json["status"].ToString());
                    if (status == 1)
                    {
                        KanbanData kanbanData = new KanbanData(CommonUtil.GetJsonObjectFromJson(json, "result"));
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            // Checked again on the UI thread, because the room can change between
                            // the callback and this dispatched step.
                            if (!RoomId.Equals(roomId))
                            {
                                return;
                            }
                            SetKanbanData(kanbanData);
                        });
                    }
                    else if (status == 31)
                    {
                        // Status 31 is the one refusal that is not retried: the no-permission view
                        // is shown and the load chain stops.
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowNoEditPermission(true);
                        });
                    }
                    else
                    {
                        // Any other status is retried; its text is passed on so the final error
                        // dialog can show it once the retries run out.
                        RetryGetKanbanData(roomId, status.ToString());
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), "GetKanbanData: " + e.Message + " roomId:" + roomId);
                    // An exception in the answer's handling counts as one failure, with no status
                    // text for the dialog.
                    RetryGetKanbanData(roomId, "");
                }
            }, e =>
            {
                LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), "GetKanbanData: " + e.Message + " roomId:" + roomId);
                RetryGetKanbanData(roomId, "");
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), roomId);
        }

        private void RetryGetKanbanData(string roomId, string errorMsg)
        {
            // errorCount is shared by every load of this window and is reset only by a finished
            // load or a reload the user, the timer or a create-list answer starts, so failures
            // over successive retries add up.
            errorCount++;
            if (errorCount >= MAX_ERROR_COUNT)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    // After the cap no retry is queued, so the board stays as it was until
                    // something else starts a load.
                    ShowServiceErrorDialog(errorMsg, true);
                });
                return;
            }
            ThreadPool.QueueUserWorkItem(o =>
            {
                // Joining its own thread with a timeout just blocks this pool thread for one
                // second; the UI thread never waits.
                Thread.CurrentThread.Join(1000);
                // A window closed or switched to another room during the wait ends the retry
                // chain.
                if (!IsShow || !RoomId.Equals(roomId))
                {
                    return;
                }
                GetKanbanData(roomId);
            });
        }

        private void SetKanbanData(KanbanData kanbanData)
        {
            // CurrentKanbanData is the identity CheckKanbanCardFinish and the card refresh compare
            // against, so results of an older load are ignored.
            CurrentKanbanData = kanbanData;
            viewModel.Favorite = kanbanData.Favorite;
            // Unread when the latest board log is newer than the user's read time.
            viewModel.HasUnreadKanban = kanbanData.LastLogTime > kanbanData.ReadLogTime;
            // the board's own picture (SetKanbanCustomBG saved it under its key), else the built-in background
            string coverPath = string.IsNullOrEmpty(kanbanData.CoverObject) ? "" : DataManager.GetInstance().GetEachKanbanFilePath(kanbanData.CoverObject, kanbanData.KanbanId);
            // An empty cover shows the built-in background; a cover file already on disk is shown
            // at once; otherwise SaveFile fetches it and OnDownloadComplete writes and shows it.
            if (coverPath == "" || File.Exists(coverPath)) SetKanbanBackground(coverPath);
            else SaveFile(kanbanData.CoverObject, "");
            // The whole board is being reloaded, so lists queued for a partial refresh no longer
            // need one.
            needRefreshBoardList.Clear();

            // the list that adds a list, last (boardDragMgr.DisableLastItem)
            if (!viewModel.IsKanbanViewer)
            {
                // Only editors get this add-list entry; viewers see only real lists.
                kanbanData.Boards.Add(new KanbanBoardData(""));
            }
            // The same collection is bound, so the add-list entry appended above shows as the last
            // list.
            viewModel.KanbanBoardList = kanbanData.Boards;

            bool hasBoard = false;
            foreach (KanbanBoardData board in kanbanData.Boards)
            {
                if (board.NewBoard)
                {
                    // Marked as loaded so the completion check never waits on the add-list entry.
                    board.HasLoadCards = true;
                    continue;
                }
                hasBoard = true;
                // Each real list's cards are requested separately; CheckKanbanCardFinish goes on
                // only when all of them report HasLoadCards.
                Search(kanbanData, board, 0);
            }
            if (!hasBoard)
            {
                // With no real list (for example an editor's empty board holding only the add-list
                // entry) no card load will run, so the finish steps run now.
                CheckKanbanCardFinish(kanbanData);
            }
        }

        /// <summary>Once every list has its cards: drag and drop, the card to add, the read mark.</summary>
        private void CheckKanbanCardFinish(KanbanData kanbanData)
        {
            // A newer load has replaced CurrentKanbanData, so this older load's completion does
            // nothing.
            if (CurrentKanbanData != kanbanData)
            {
                return;
            }
            // Any list still waiting means another call of this method comes later; only the last
            // one gets past this loop.
            foreach (KanbanBoardData board in kanbanData.Boards)
            {
                if (!board.HasLoadCards)
                {
                    return;
                }
            }

            Mouse.OverrideCursor = null;
            errorCount = 0;
            hasInialized = true;
            // Drag and drop is set up on the bound list collection, which includes the add-list
            // entry for editors.
            InitDragDropManager(viewModel.KanbanBoardList);
            ReadKanban();

            if (ScrollToBoardId != -1)
            {
                foreach (KanbanBoardData board in kanbanData.Boards)
                {
                    if (board.BoardId == ScrollToBoardId)
                    {
                        // ScrollIntoView takes the list object itself, so the id is first matched
                        // against the loaded lists.
                        listBoard.ScrollIntoView(board);
                        break;
                    }
                }
                // Cleared even if no list had that id, so a later reload does not scroll again.
                ScrollToBoardId = -1;
            }

            // A pending add-to-card goes to the first list, and only when that is a real list and
            // the user can edit; a board with only the add-list entry leaves IsAddToCard set for a
            // later load.
            if (IsAddToCard && !viewModel.IsKanbanViewer && kanbanData.Boards.Count > 0 && !kanbanData.Boards[0].NewBoard)
            {
                // Cleared before the window opens, so a reload finishing meanwhile cannot open a
                // second one.
                IsAddToCard = false;
                long boardId = kanbanData.Boards[0].BoardId;
                // The multi flag picks the list-valued text, path and name fields over the single
                // ones, and is cleared the same way.
                if (IsMultiAddToCard)
                {
                    IsMultiAddToCard = false;
                    ShowCreateKanbanCardWindow(kanbanData.KanbanId, boardId, RoomId, GetBoardTitles(), GetBoardIds(), ListOfAddToCardText, ListOfAddToCardPath, ListOfAddToCardDefaultName);
                }
                else
                {
                    ShowCreateKanbanCardWindow(kanbanData.KanbanId, boardId, RoomId, GetBoardTitles(), GetBoardIds(), AddToCardText, AddToCardPath, AddToCardDefaultName);
                }
            }
        }

        /// <summary>Every minute: reloads the board, or the lists that changed meanwhile (OnKanbanChanged).</summary>
        private void CheckRefreshTimer_Tick(object sender, EventArgs e)
        {
            // Nothing is refreshed before a board has loaded or while the window is hidden.
            if (!IsShow || CurrentKanbanData == null)
            {
                return;
            }
            // A full reload wins over partial refreshes; its SetKanbanData clears the queued list
            // ids, and this tick ends.
            if (needCheckLogTime)
            {
                needCheckLogTime = false;
                errorCount = 0;
                GetKanbanData(RoomId);
                return;
            }
            if (needRefreshBoardList.Count > 0)
            {
                // Copied and cleared first, so ids queued while these refreshes run wait for the
                // next tick; duplicate ids still refresh a list only once, since each list is
                // matched once.
                List<long> boardIds = new List<long>(needRefreshBoardList);
                needRefreshBoardList.Clear();
                foreach (KanbanBoardData board in viewModel.KanbanBoardList)
                {
                    if (boardIds.Contains(board.BoardId))
                    {
                        RefreshKanbanCards(CurrentKanbanData.KanbanId, board);
                    }
                }
            }
        }

        private void OnRefreshKanbanCardsSuccess(object data, long kanbanId, KanbanBoardData board)
        {
            // An answer for a board no longer shown is dropped.
            if (CurrentKanbanData == null || CurrentKanbanData.KanbanId != kanbanId)
            {
                return;
            }
            JsonObject json = data as JsonObject;
            try
            {
                int status = int.Parse(json["status"].ToString());
                if (status == 1)
                {
                    JsonArray boardCardArray = CommonUtil.GetJArrayFromJson(json, "info");
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // A new collection replaces BoardCardList instead of editing the bound
                        // one.
                        ObservableCollection<KanbanCardData> buffer = new ObservableCollection<KanbanCardData>();
                        board.ListCard200.Clear();
                        for (int i = 0; i < boardCardArray.Count; i++)
                        {
                            KanbanCardData card = new KanbanCardData(RoomId, boardCardArray[i] as JsonObject);
                            card.BoardId = board.BoardId;
                            card.BoardPosition = board.Position;
                            // ListCard200 gets every card only when the answer is over
                            // OneTimeLoadLimit, while the shown buffer keeps the first
                            // OneTimeLoadLimit cards; with a limit of 100, an answer of 150 cards
                            // shows 100 and stores 150, and one of 80 cards shows 80 and leaves
                            // ListCard200 empty.
                            if (boardCardArray.Count > OneTimeLoadLimit)
                            {
                                board.ListCard200.Add(card);
                            }
                            if (i < OneTimeLoadLimit)
                            {
                                buffer.Add(card);
                            }
                        }
                        board.BoardCardList = buffer;
                        // The server's total_amount is used when present, so the count can exceed
                        // the cards received; otherwise the received count stands.
                        board.AmountOfCards = json["total_amount"] != null ? int.Parse(json["total_amount"].ToString()) : boardCardArray.Count;
                        // Set last, after the cards and count are in place.
                        board.HasLoadCards = true;
                    });
                }
                else
                {
                    // A refused answer leaves the list's current cards and HasLoadCards untouched.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        ShowStatusError(status);
                    });
                }
            }
            catch (Exception e)
            {
                OnRefreshKanbanCardsFail(e, kanbanId, board);
            }
        }

        private void OnRefreshKanbanCardsFail(Exception e, long kanbanId, KanbanBoardData board)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // The filter type goes into the log beside the ids, so a failure during a search
                // can be told from a plain refresh.
                LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format("KanbanBoardWindow.RefreshKanbanCards: {0} {1} {2} {3} {4}", e.Message, e.StackTrace, kanbanId, board.BoardId, FilterType));
                ShowServiceErrorDialog("", false);
            });
        }

        /// <summary>Adds the new list (the last one, typed in its title box) to the board.</summary>
        private void CreateKanbanBoard(KanbanBoardData board, string title)
        {
            if (CurrentKanbanData == null)
            {
                return;
            }
            long kanbanId = CurrentKanbanData.KanbanId;
            // A new list goes 65535 past the highest real list, or at 65535 when there is none;
            // lists at 65535 and 131070 give 196605, and the add-list entry is never counted.
            double position = 65535;
            foreach (KanbanBoardData item in CurrentKanbanData.Boards)
            {
                if (!item.NewBoard && item.Position + 65535 > position)
                {
                    position = item.Position + 65535;
                }
            }

            AccountManager.GetInstance().KanbanPostBoard(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json["status"].ToString());
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        // Reached whether or not the server accepted the list: the progress dialog
                        // closes, a refusal is shown, and the board reloads in either case while
                        // it is still the shown one.
                        CloseProgressDialog();
                        if (status != 1)
                        {
                            ShowStatusError(status);
                        }
                        if (CurrentKanbanData != null && CurrentKanbanData.KanbanId == kanbanId)
                        {
                            errorCount = 0;
                            GetKanbanData(RoomId);
                        }
                    });
                }
                catch (Exception e)
                {
                    OnCreateKanbanBoardFail(e, kanbanId);
                }
            }, e =>
            {
                OnCreateKanbanBoardFail(e, kanbanId);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), kanbanId, position, title);
        }

        /// <summary>
        /// A failed create also reloads the board after the error dialog, so the add-list entry
        /// goes back to its state from the server.
        /// </summary>
        private void OnCreateKanbanBoardFail(Exception e, long kanbanId)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                CloseProgressDialog();
                LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), "CreateKanbanBoard: " + e.Message + " kanbanId:" + kanbanId);
                ShowServiceErrorDialog("", false);
                errorCount = 0;
                // Reloads RoomId as it is now, without checking that the window still shows the
                // board the list was made for.
                GetKanbanData(RoomId);
            });
        }

        // A refused answer's status: 31 no right to edit, 311 ShowCusBan, any other the server error dialog with the status.
        private void ShowStatusError(int status)
        {
            if (status == 31)
            {
                ShowNoEditPermission(false);
            }
            else if (status == 311)
            {
                ShowCusBan();
            }
            else
            {
                ShowServiceErrorDialog(status.ToString(), false);
            }
        }

        private void OnKanbanRequestFail(string method, Exception e)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                // Logged at debug level only; the user sees the generic service error dialog.
                LogUtil.GetInstance().Debug(typeof(KanbanBoardWindow), method + ": " + e.Message);
                ShowServiceErrorDialog("", false);
            });
        }

        private void ShowProgressDialog()
        {
            // Invoke runs this synchronously on the UI thread, and ShowDialog blocks until the
            // dialog closes, so this call returns only after CloseProgressDialog or the user
            // closes it.
            DispatcherUtil.Invoke(() =>
            {
                // At most one progress dialog exists; a second request while one is open does
                // nothing.
                if (progressDialog != null)
                {
                    return;
                }
                progressDialog = new ProgressDialog();
                progressDialog.Owner = this;
                progressDialog.ShowDialog();
                // Nulled after the modal loop ends, so a later ShowProgressDialog can open a new
                // one.
                progressDialog = null;
            });
        }

        private void CloseProgressDialog()
        {
            // Works only on the UI thread; callers here call it inside DispatcherUtil.BeginInvoke.
            if (progressDialog != null)
            {
                progressDialog.Close();
                progressDialog = null;
            }
        }

        /// <summary>The custom background, downloaded (SaveFile): saved and shown.</summary>
        private void OnDownloadComplete(object result, string savePath)
        {
            try
            {
                // A result that is not a byte array makes WriteAllBytes throw; the error is logged
                // and the background is still set to savePath below.
                File.WriteAllBytes(savePath, result as byte[]);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(KanbanBoardWindow), "OnDownloadComplete: " + e.Message);
            }
            DispatcherUtil.BeginInvoke(() =>
            {
                // Runs even when the write failed, so the progress dialog always closes.
                CloseProgressDialog();
                SetKanbanBackground(savePath);
            });
        }

        private void SetSearchSelected()
        {
            viewModel.SetSearchDataDescriptions();
            // A copy, so later changes to SearchSelectedList leave SearchDataList as it is.
            viewModel.SearchSelectedList = new ObservableCollection<object>(viewModel.SearchDataList);
        }

        /// <summary>Enter in the search box: the lists show the cards whose title holds the text (FilterList "3:text", read by Search and RefreshKanbanCards); an empty box ends the search.</summary>
        private void textboxSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            // Handled so the Enter key goes no further once the search runs.
            e.Handled = true;
            string text = textboxSearch.Text.Trim();
            // An empty or all-space box ends a running search and otherwise does nothing.
            if (text.Length == 0)
            {
                if (viewModel.IsSearchMode)
                {
                    ExitSearch_MouseLeftButtonDown(sender, null);
                }
                return;
            }
            viewModel.SearchDataList = new ObservableCollection<object> { new KanbanSearchData((int)KanbanBoardViewModel.EnumSearchData.TEXT, text, text) };
            // Any earlier filter is replaced, so a search always holds exactly one entry.
            FilterList.Clear();
            FilterList.Add((int)KanbanFilterType.Subtitle + ":" + text);
            FilterType = (int)KanbanFilterType.Subtitle;
            viewModel.IsSearchMode = true;
            viewModel.ShowSearchPanel = false;
            errorCount = 0;
            // Searching reloads the whole board with the new filter, from a fresh error count.
            GetKanbanData(RoomId);
        }

        /// <summary>Enter in a list's new-card box: the new card window, titled with the name typed.</summary>
        private void txtNewCardName_KeyDown(object sender, KeyEventArgs e)
        {
            // The box's DataContext is its list; a box bound to anything else is ignored.
            KanbanBoardData board = (sender as TextBox).DataContext as KanbanBoardData;
            if (e.Key != Key.Enter || board == null)
            {
                return;
            }
            e.Handled = true;
            // The typed name is taken before the box is cleared and its edit state reset.
            string name = board.NewCardName;
            board.NewCardName = "";
            board.EnabledEditStatus();
            ShowCreateKanbanCardWindow(board.BoardId, name);
        }

        /// <summary>
        /// textboxSearch_KeyDown calls this with a null event, so e is never read.
        /// </summary>
        private void ExitSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            viewModel.IsSearchMode = false;
            viewModel.ShowSearchPanel = false;
            viewModel.SearchText = "";
            viewModel.SearchDataList.Clear();
            viewModel.SearchSelectedList.Clear();
            // FilterType 0 and an empty FilterList mean no filter for the reload below.
            FilterType = 0;
            FilterList.Clear();
            errorCount = 0;
            GetKanbanData(RoomId);
        }

        private void ShowConfirmArchiveDialog(KanbanCardData kanbanCardData)
        {
            var customDialog = new CustomDialog
            {
                WindowTitle = Application.Current.Resources["KanbanBoard_ArchiveCard"].ToString(),
                DialogMessage = Application.Current.Resources["KanbanBoard_ConfirmArchiveCard"].ToString(),
                Button1Label = Application.Current.Resources["Cancel"].ToString(),
                Button2Label = Application.Current.Resources["Enable"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.Button2Click = (obj, e) =>
            {
                // Only the second button archives; cancelling or closing the dialog changes
                // nothing.
                ArchiveCard(kanbanCardData);
            };
            customDialog.ShowDialog();
        }

        /// <summary>The copy dialog, then the copy (as the card window's Copy does).</summary>
        private void ShowCopyCardDialog(long kanbanId, KanbanCardData kanbanCardData)
        {
            // The list holds the source board id, list id and room when the dialog opens and is
            // read back once it closes: an empty list means no copy, otherwise CopyCard reads the
            // target and options from it.
            List<string> copy = new List<string>();
            copy.Add(kanbanId.ToString());
            copy.Add(kanbanCardData.BoardId.ToString());
            copy.Add(RoomId);
            KanbanCardCopyDialog copyDialog = new KanbanCardCopyDialog(copy);
            copyDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            copyDialog.Owner = DialogUtil.FindOwnerWindow(this);
            copyDialog.ShowDialog();

            if (copy.Count > 0)
            {
                CopyCard(kanbanId, kanbanCardData, copy);
            }
        }

        // copyParamList: target board's kanban id, target list id, the six copy options, target room id (KanbanCardCopyDialog)
        private void CopyCard(long kanbanId, KanbanCardData kanbanCardData, List<string> copyParamList)
        {
            long targetKanbanId = long.Parse(copyParamList[0]);
            long targetBoardId = long.Parse(copyParamList[1]);
            string targetRoomId = copyParamList[8];
            // The payload is built for the target room, not this one.
            string payload = CommonUtil.CreateKanbanContentPayload(kanbanCardData.DisplayContent, targetRoomId);

            AccountManager.GetInstance().KanbanCardCopy(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json["status"].ToString());
                    if (status == 1)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            // The target list is refreshed only when the window shows the target
                            // board; a copy to another board shows nothing here.
                            if (CurrentKanbanData == null || CurrentKanbanData.KanbanId != targetKanbanId)
                            {
                                return;
                            }
                            foreach (KanbanBoardData board in viewModel.KanbanBoardList)
                            {
                                if (board.BoardId == targetBoardId)
                                {
                                    RefreshKanbanCards(targetKanbanId, board);
                                    break;
                                }
                            }
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowStatusError(status);
                        });
                    }
                }
                catch (Exception e)
                {
                    OnKanbanRequestFail("CopyCard", e);
                }
            }, e =>
            {
                OnKanbanRequestFail("CopyCard", e);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            kanbanId, targetKanbanId, kanbanCardData.CardId, targetBoardId, payload,
            int.Parse(copyParamList[2]), int.Parse(copyParamList[3]), int.Parse(copyParamList[4]),
            int.Parse(copyParamList[5]), int.Parse(copyParamList[6]), int.Parse(copyParamList[7]));
        }

        /// <summary>A viewer leaves the board shared with them.</summary>
        private void ShowConfirmLeaveKanbanDialog()
        {
            if (CurrentKanbanData == null)
            {
                return;
            }
            // Taken before the dialog opens, so the board left is the one shown when it was asked.
            long kanbanId = CurrentKanbanData.KanbanId;
            var customDialog = new CustomDialog
            {
                WindowTitle = Application.Current.Resources["KanbanBoard_LeaveKanban"].ToString(),
                DialogMessage = Application.Current.Resources["KanbanBoard_ConfirmLeaveKanban"].ToString(),
                Button1Label = Application.Current.Resources["Cancel"].ToString(),
                Button2Label = Application.Current.Resources["Confirm"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            customDialog.Owner = this;
            customDialog.Button2Click = (obj, e) =>
            {
                LeaveKanban(kanbanId);
            };
            customDialog.ShowDialog();
        }

        private void LeaveKanban(long kanbanId)
        {
            // The kick list holds only the user's own account id, so the user removes only
            // themselves.
            AccountManager.GetInstance().KanbanPutShareKick(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json["status"].ToString());
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (status == 1)
                        {
                            // A successful leave closes this window through the close button's
                            // handler.
                            btnClose_MouseLeftButtonDown(null, null);
                        }
                        else
                        {
                            ShowServiceErrorDialog(status.ToString(), false);
                        }
                    });
                }
                catch (Exception e)
                {
                    OnKanbanRequestFail("LeaveKanban", e);
                }
            }, e =>
            {
                OnKanbanRequestFail("LeaveKanban", e);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            kanbanId, new List<long> { DataManager.GetInstance().GetAccountId() });
        }

        /// <summary>The tilt wheel (WM_MOUSEHWHEEL) scrolls the lists sideways.</summary>
        private void AddHorizontalWheelHook()
        {
            // Before the window has a native handle there is no HwndSource, and no hook is added.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source == null)
            {
                return;
            }
            // Removing first keeps repeated calls from stacking hooks, so each tilt scrolls once.
            source.RemoveHook(HorizontalWheelHook);
            source.AddHook(HorizontalWheelHook);
        }

        private IntPtr HorizontalWheelHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_MOUSEHWHEEL)
            {
                // The high word of wParam is the signed tilt amount; the short cast keeps its
                // sign, so 0x00780000 gives 120 (right) and 0xFF880000 gives -120 (left).
                int tilt = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
                ScrollViewer scrollViewer = FindScrollViewer(listBoard);
                if (scrollViewer != null)
                {
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + tilt);
                    // Marked handled only when a scroll viewer was found; otherwise the message
                    // goes on as usual.
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }
    }
}
