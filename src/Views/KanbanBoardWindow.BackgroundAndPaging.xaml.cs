/*
 * Lets a Kanban board window change its background, open archived cards and load more cards as a
 * list scrolls. A built-in background is applied locally first and sent to the server, and the old
 * number is restored if the server refuses or the call fails. A custom image goes through a chain:
 * ask for a presigned upload link, upload the file, keep a local copy, tell the server the stored
 * key, then show the local copy. Card paging first shows cards already buffered in ListCard200,
 * then asks the server for the next page when the last visible row is the 200th of a page. Results
 * from server callbacks are handed back to the UI through DispatcherUtil.BeginInvoke before
 * windows or dialogs are touched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using LorraRex.DB;
using LorraRex.Util;
using LorraRex.Data;
using LorraRex.ViewModel;
using LorraRex.DB.Data;
using LorraRex.Api.Account;
using LorraRex.Command;
using StringUtil = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    public partial class KanbanBoardWindow : Window
    {
        #region background
        private void More_MenuOpening(object sender, RoutedEventArgs e)
        {
            // The menu is built fresh on every opening and attached to whichever element raised
            // the event, so it always reflects the current resource strings. Marking the event
            // handled stops the element's default context menu from opening alongside it.
            var rightClick = e.Source as FrameworkElement;
            e.Handled = true;

            ContextMenu cm = new ContextMenu();

            var temp = new MenuItem();
            temp.Header = Application.Current.Resources[StringUtil.STR_CARD_ARCHIVED].ToString();
            temp.Click += (sender1, e1) =>
            {
                ShowArchivedCards();
            };
            cm.Items.Add(temp);

            temp = new MenuItem();
            temp.Header = Application.Current.Resources[StringUtil.STR_CHANGE_BACKGROUND].ToString();
            temp.Click += (sender1, e1) =>
            {
                ShowSelectBackgroundDialog();
            };
            cm.Items.Add(temp);
            // Assigning the menu and then setting IsOpen shows it right away, at the point where
            // the user clicked.
            rightClick.ContextMenu = cm;

            rightClick.ContextMenu.IsOpen = true;
        }
        private void ShowSelectBackgroundDialog()
        {
            // The dialog is queued on the dispatcher rather than shown inside the click handler,
            // so the context menu can close first; any exception thrown while building or showing
            // it is swallowed.
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Both lists are handed to the dialog, which fills them with the user's
                    // choice: a built-in background index in selectedBackgrounds or an image path
                    // in backgrounds.
                    List<int> selectedBackgrounds = new List<int>();
                    List<string> backgrounds = new List<string>();
                    // backgrounds starts out holding the current image path, if any, so the dialog
                    // can show what is in use now.
                    if (viewModel.KanbanBackground != "")
                        backgrounds.Add(viewModel.KanbanBackground);
                    BackgroundDialog dialog = new BackgroundDialog(selectedBackgrounds, backgrounds, Application.Current.Resources[StringUtil.STR_CHANGE_BACKGROUND].ToString(), false);
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dialog.Owner = DialogUtil.FindOwnerWindow(this);
                    dialog.ShowDialog();
                    // A path in backgrounds takes priority over a built-in index: its first entry
                    // is uploaded as a custom background, and only when that list is empty is
                    // selectedBackgrounds[0] applied.
                    if (selectedBackgrounds.Count > 0 || backgrounds.Count > 0)
                    {                     
                        if (backgrounds.Count > 0) UpLoadCustomBG(backgrounds[0]);
                        else SetKanbanBackground(selectedBackgrounds[0]);
                    }
                }
                catch (Exception)
                {
                }
            }), 0);
        }
        /// <summary>
        /// Applies a built-in background optimistically: the number is stored and shown at once,
        /// then sent to the server, and the previous number comes back if the update does not
        /// succeed.
        /// </summary>
        private void SetKanbanBackground(int backgroundNum)
        {
            if (CurrentKanbanData == null) return;
            // The old number is kept so each of the three failure paths below can roll back to it.
            var oldBackgroundNum = CurrentKanbanData.Background;
            CurrentKanbanData.Background = backgroundNum;
            // An empty path makes the string overload rebuild the image from the number just
            // stored.
            SetKanbanBackground("");

            AccountManager.GetInstance().KanbanPutInfo(
            data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json[ServerConstant.RESULT_CODE].ToString());

                    // Status 1 means success, and the already-shown background simply stays.
                    if (status == 1)
                    {

                    }
                    else
                    {
                        // The rollback is written before the UI refresh is queued, so the refresh
                        // reads the restored number. Status 31 shows the no-edit-permission
                        // notice, 311 shows ShowCusBan, and any other status shows a failure
                        // message that includes the code.
                        CurrentKanbanData.Background = oldBackgroundNum;
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            SetKanbanBackground("");
                            if (status == 31) ShowNoEditPermission(false, "");
                            else if (status == 311) ShowCusBan();
                            else ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL + status.ToString(), false);
                        }), 0);
                    }
                }
                catch (Exception) 
                {
                    // Reached when the reply has no result code or the code is not an integer; the
                    // background is rolled back the same way as for a refused update.
                    CurrentKanbanData.Background = oldBackgroundNum;
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        SetKanbanBackground("");
                        ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL, false);
                    }), 0); 
                }
            },
            e =>
            {
                // Transport-level failure from KanbanPutInfo gets the same rollback and generic
                // failure message.
                CurrentKanbanData.Background = oldBackgroundNum;
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    SetKanbanBackground("");
                    ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL, false);
                }), 0);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            CurrentKanbanData.KanbanId,
            CurrentKanbanData.Title,
            backgroundNum,
            "");
        }
        /// <summary>
        /// Works out viewModel.KanbanBackground from one of two sources. An empty Path means the
        /// built-in image chosen by CurrentKanbanData.Background; any other value is a local file
        /// path, used only if the file exists.
        /// </summary>
        private void SetKanbanBackground(string Path)
        {
            if (CurrentKanbanData == null) return;
            if (Path == "")
            {
                // Zero or a negative number means no built-in background. A positive number
                // indexes ConstantUtil.BG_LIST to build a pack URI; for example, with Background =
                // 2, the URI ends in BG_LIST[2] + ".png". An index past the end of the list
                // throws, and the catch then clears the background.
                if (CurrentKanbanData.Background > 0)
                {
                    try { viewModel.KanbanBackground = "pack://application:,,,/Resources/roomBackground/" + ConstantUtil.BG_LIST[CurrentKanbanData.Background] + ".png"; }
                    catch (Exception) { viewModel.KanbanBackground = ""; }
                }
                else viewModel.KanbanBackground = "";
            }
            else
            {
                if(System.IO.File.Exists(Path))
                    viewModel.KanbanBackground = Path;
                else
                    viewModel.KanbanBackground = "";
            }
            // The clean-up only runs when a background was actually set. It receives the board's
            // own background file path, built from the account folder, KANBAN_BG_STRING, the
            // KanbanId and DEFAULT_PNG, together with the image now in use.
            if (viewModel.KanbanBackground != "")
            {
                CommonUtil.DeleteFolderFile(DataManager.GetInstance().GetFolder() + ConstantUtil.KANBAN_BG_STRING + CurrentKanbanData.KanbanId.ToString() + ConstantUtil.DEFAULT_PNG, viewModel.KanbanBackground);
            }
        }

        /// <summary>
        /// First step of the custom-background chain. The server is asked for a presigned upload
        /// target, and the actual upload is moved onto a thread-pool thread so the callback returns
        /// quickly.
        /// </summary>
        private void UpLoadCustomBG(string BGPath)
        {
            AccountManager.GetInstance().GetPresignedLink(
            data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    int status = int.Parse(json[ServerConstant.RESULT_CODE].ToString());

                    if (status == 1)
                    {
                        // Only the UPLOAD_OBJECTS array is passed on. UploadPresignedKanbanFiles
                        // reads just its first element.
                        JsonArray jArray = json[ServerConstant.UPLOAD_OBJECTS] as JsonArray;
                        System.Threading.ThreadPool.QueueUserWorkItem(o =>
                        {
                            UploadPresignedKanbanFiles(jArray, BGPath);
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            // Every failure path in the upload chain closes progressDialog if one
                            // is open before showing its error, so a failed upload never leaves
                            // the progress dialog on screen.
                            if (progressDialog != null) progressDialog.Close();
                            ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL1 + status.ToString(), false);
                        }), 0);
                    }
                }
                catch (Exception)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (progressDialog != null) progressDialog.Close();
                        ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL2, false);
                    }), 0);

                }
                
            },
            ee =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    if (progressDialog != null) progressDialog.Close();
                    ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL2, false);
                }), 0);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            1
            );
        }
        /// <summary>
        /// Posts the file to the presigned URL using the form fields the server returned in the
        /// first upload object; the file name sent is the last segment of the local path.
        /// </summary>
        private void UploadPresignedKanbanFiles(JsonArray jArray, string BGPath)
        {
            JsonObject presignedLink = jArray[0] as JsonObject;
            string url = ServerConstant.GetPresignedUrl();
            var fields = CommonUtil.GetJsonObjectFromJson(presignedLink, ServerConstant.FIELDS);
            string sourcePath = BGPath;
            string fileName = System.IO.Path.GetFileName(BGPath);
            FileManager fileManager = new FileManager();
            fileManager.UploadFileByPresignedLink(
                url,
                fields,
                sourcePath,
                fileName,
                result =>
                {
                    // The storage key is read from the same fields that were posted, and it names
                    // the uploaded object in the server update that follows.
                    var key = fields[AccountConstants.KEYS].ToString();
                    System.Threading.ThreadPool.QueueUserWorkItem(o =>
                    {
                        SetKanbanCustomBG(key, BGPath);
                    });
                },
                result =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        if (progressDialog != null) progressDialog.Close();
                        ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL2 + result?.ToString(), false);
                    }), 0);
                },
                null);
        }
        /// <summary>
        /// Final step of the custom-background chain. It stores a local copy under a path derived
        /// from the key and board id, then records the key on the server while leaving the
        /// background number unchanged.
        /// </summary>
        private void SetKanbanCustomBG(string Key, string BGPath)
        {
            if (CurrentKanbanData == null) return;
            // SaveFile runs before the server call, so the local file at PicPath can already exist
            // when the success branch applies it.
            SaveFile(Key, BGPath);

            // PicPath is built from the same key and KanbanId that SaveFile uses, so it points at
            // the file that was just copied or is being downloaded.
            string PicPath = DataManager.GetInstance().GetEachKanbanFilePath(Key, CurrentKanbanData.KanbanId);
            AccountManager.GetInstance().KanbanPutInfo(
                data =>
                {
                    JsonObject json = data as JsonObject;
                    try
                    {
                        int status = int.Parse(json[ServerConstant.RESULT_CODE].ToString());
                        if (status == 1)
                        {
                            // On success the custom image is applied from the local copy. Because
                            // of the File.Exists check in the string overload, a missing copy
                            // leaves the background empty.
                            SetKanbanBackground(PicPath);
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                // On a refused or failed update, the background is rebuilt from
                                // the built-in number, which this flow never changed. Status 31
                                // and 311 get the same special handling as for built-in
                                // backgrounds.
                                SetKanbanBackground("");
                                if (status == 31) ShowNoEditPermission(false, "");
                                else if (status == 311) ShowCusBan();
                                else ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL3 + status.ToString(), false);
                            }), 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            SetKanbanBackground("");
                            LogUtil.GetInstance().Debug(typeof(KanbanBoardData), "SetScreenBackgroundFolder: " + ex.Message);
                            ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL2, false);
                        }), 0);
                    }
                },
                e =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        SetKanbanBackground("");
                        LogUtil.GetInstance().Debug(typeof(KanbanBoardData), "SetScreenBackgroundFolder: " + e.Message);
                        ShowServiceErrorDialog(StringUtil.STR_CHANGE_BACKGROUND_KANBAN_FAIL2, false);
                    }), 0);
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                CurrentKanbanData.KanbanId,
                CurrentKanbanData.Title,
                CurrentKanbanData.Background,
                Key);
        }
        /// <summary>
        /// Ensures a local copy of the custom background exists at the per-board path. An existing
        /// source file is copied over any older copy; otherwise the object is downloaded from file
        /// storage by its key.
        /// </summary>
        private void SaveFile(string Key, string BGPath)
        {
            string SavePath = DataManager.GetInstance().GetEachKanbanFilePath(Key, CurrentKanbanData.KanbanId);
            string sourcePath = BGPath;
            string fileName = System.IO.Path.GetFileName(BGPath);
            if (sourcePath != "" && System.IO.File.Exists(sourcePath))
            {
                try
                {
                    // The overwrite flag lets a new image replace an earlier one with the same
                    // key. A copy failure is only logged, so the server update in the caller still
                    // goes ahead.
                    System.IO.File.Copy(BGPath, SavePath, true);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(KanbanBoardData), "SaveFile: " + e.Message);
                }
            }
            else
            {
                string url = ServerConstant.GetFileS3Domain();
                // The storage address is built by dropping the last five characters of the
                // configured file domain and appending the key. Completion is handled by
                // OnDownloadComplete, which receives the target SavePath.
                url = url.Substring(0, url.Length - 5);
                url = url + Key;
                System.Threading.ThreadPool.QueueUserWorkItem(o =>
                {
                    FileManager fileManager = new FileManager();
                    fileManager.GetFileByUrl(
                        url,
                        result => OnDownloadComplete(result, SavePath),
                        null
                    );
                });
                // The progress dialog is shown right after queuing the download; the upload
                // chain's error paths close progressDialog when they fail.
                ShowProgressDialog();
            }
        }
        #endregion
        /// <summary>
        /// Opens the archived-cards window modally. showArchivedWindow blocks a second request
        /// while one is open, and it is cleared after the dialog closes or throws, so a failed
        /// attempt does not block later ones.
        /// </summary>
        private void ShowArchivedCards()
        {
            DispatcherUtil.BeginInvoke(new Action(() =>
            {
                if (CurrentKanbanData == null || showArchivedWindow) return;

                try
                {
                    ArchivedCardsWindow acw = new ArchivedCardsWindow(CurrentKanbanData.KanbanId, RoomId, GetBoardTitles(), GetBoardIds(),
                        viewModel.RoomTitle, viewModel.IsKanbanViewer);

                    acw.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    acw.Owner = DialogUtil.FindOwnerWindow(this);
                    showArchivedWindow = true;
                    acw.ShowDialog();
                    // errorCount is reset only after the archived window closes normally.
                    errorCount = 0;
                }
                catch (Exception) 
                {
                }
                showArchivedWindow = false;
            }), 0);
        }

        /// <summary>
        /// Pages cards into a board's list as it scrolls. Cards already held in ListCard200 are
        /// shown in chunks of OneTimeLoadLimit, and a server request follows when the list's last
        /// row is reached at a 200-card boundary.
        /// </summary>
        private void CardScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var listview = sender as ListView;
            var data = ((FrameworkElement)sender as ListView).DataContext as KanbanBoardData;
            // LastCardIndex is read before ScrollCardIndex is updated, so the second check below
            // fires only when scrolling moves past the furthest row reached so far.
            int nLastIndex = data.LastCardIndex;
            data.ScrollCardIndex = GetLastVisibleIndex(sender, listview);

            // Buffered cards are added only while some are still hidden and the last visible row
            // is within MAX_ERROR_COUNT rows of the end of what is shown.
            if (data.ListCard200.Count > data.BoardCardList.Count && 
                data.ScrollCardIndex > data.BoardCardList.Count - MAX_ERROR_COUNT)
            {
                int count = 0;
                // tmpList is the same collection as BoardCardList, so each Add shows up in the
                // bound list straight away. For example, with 50 shown and 200 buffered, one pass
                // adds buffered items 50 through 49 + OneTimeLoadLimit.
                ObservableCollection<KanbanCardData> tmpList = data.BoardCardList;

                // add loading
                Mouse.OverrideCursor = Cursors.Wait;

                try
                {
                    for (int i = data.BoardCardList.Count; i < data.ListCard200.Count; i++)
                    {
                        if (count == OneTimeLoadLimit) break;
                        count++;
                        tmpList.Add(data.ListCard200[i]);
                    }

                    if (tmpList != null)
                    {
                        data.BoardCardList = tmpList;
                        // Once every buffered card is shown, the buffer is emptied.
                        // ListCard200.Count then drops to zero, so the first check stays false
                        // until new cards are buffered.
                        if(data.BoardCardList.Count == data.ListCard200.Count)
                        {
                            data.ListCard200.Clear();
                        }
                    }
                }
                catch { }

                // remove loading
                Mouse.OverrideCursor = null;
            }

            // The server fetch needs three things: the last visible row must be the final item, it
            // must be further down than LastCardIndex, and no rows may follow it.
            if (data.ScrollCardIndex == listview.Items.Count - 1 && data.ScrollCardIndex > nLastIndex && !(listview.Items.Count > data.ScrollCardIndex + 1))
            {
                // Server pages appear to hold 200 cards, so a last index of 199, 399 and so on
                // means a full page ended. For example, with 200 cards shown and index 199
                // visible, the request asks for cards after card 199's Position. At index 150 of a
                // 151-card list, 150 % 200 is 150, so no request is made.
                if (data.ScrollCardIndex % 200 == 199)
                {
                    // This code adds the cards that have not been loaded.
                    GetMoreKanbanCard(data, data.BoardCardList[data.ScrollCardIndex].Position);
                }
                // Recording the index stops the same scroll position from starting another fetch.
                data.LastCardIndex = data.ScrollCardIndex;
            }
        }
        private void GetMoreKanbanCard(KanbanBoardData board, double afterPosition)
        {
            // Nothing is requested without a board or while KanbanId is not positive.
            if (CurrentKanbanData == null || CurrentKanbanData.KanbanId <= 0) return;

            JsonArray TypeAssignee = new JsonArray();
            JsonArray TypeDueDate = new JsonArray();
            string contents = "";
            foreach (string filter in FilterList)
            {
                // Each filter entry encodes its type in the first character and its value from the
                // third character on, skipping the second. For example, "3?abc" gives type 3 with
                // contents "abc". Type 1 adds an integer due-date value (0 if it does not parse),
                // type 2 adds an assignee string, and type 3 sets the search text, where a later
                // entry replaces an earlier one. A first character that is not a digit gives -1
                // and the entry is ignored.
                int type = CommonUtil.ParseToInt(filter.Substring(0, 1), -1);
                string data = filter.Substring(2);
                switch (type)
                {
                    case 3:
                        contents = data;
                        break;
                    case 1:
                        TypeDueDate.Add(CommonUtil.ParseToInt(data, 0));
                        break;
                    case 2:
                        TypeAssignee.Add((data));
                        break;
                }
            }

            // load card
            AccountManager.GetInstance().SearchKanbanCard
            (result =>
            {
                JsonObject json = result as JsonObject;
                try
                {
                    int status = int.Parse(json[ServerConstant.RESULT_CODE].ToString());
                    if (status == 1)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            // The fetched cards are appended on the UI thread straight onto the
                            // bound BoardCardList. Each card is stamped with its board's id and
                            // position, which the server reply apparently does not set.
                            var tmpList = board.BoardCardList;
                            JsonArray array = json[Constants.KEY_INFO] as JsonArray;
                            for (int i = 0; i < array.Count; i++)
                            {
                                KanbanCardData placeholderCard = new KanbanCardData(RoomId, array[i] as JsonObject);
                                placeholderCard.BoardId = (board.BoardId);
                                placeholderCard.BoardPosition = board.Position;

                                tmpList.Add(placeholderCard);
                            }
                            // The board total is updated only when the reply includes it. The
                            // buffer is cleared because the list has now moved past the cards it
                            // held.
                            if (json[Constants.KEY_TOTAL_AMOUNT] != null)
                                board.AmountOfCards = int.Parse(json[Constants.KEY_TOTAL_AMOUNT].ToString());
                            board.ListCard200.Clear();
                        }), 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            ShowServiceErrorDialog(StringUtil.STR_GET_DATA_FAIL_KANBANBOARD_FROM_SVR + status.ToString(), false);
                        }), 0);
                    }
                }
                catch (Exception e)
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        // The log line records the board, the paging position and the filter type,
                        // so a failed page can be traced to the request that caused it.
                        LogUtil.GetInstance().Error(typeof(KanbanBoardWindow),
                            string.Format("KanbanBoardWindow.GetMoreKanbanCard: {0} {1} {2} {3} {4} {5}",
                            e.Message, e.StackTrace, CurrentKanbanData.KanbanId, board.BoardId, afterPosition, this.FilterType));
                        ShowServiceErrorDialog(StringUtil.STR_GET_DATA_FAIL_KANBANBOARD_FROM_SVR, false);
                    }), 0);
                }
            },
            e =>
            {
                DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    LogUtil.GetInstance().Error(typeof(KanbanBoardWindow),
                            string.Format("KanbanBoardWindow.GetMoreKanbanCard: {0} {1} {2} {3} {4} {5}",
                            e.Message, e.StackTrace, CurrentKanbanData.KanbanId, board.BoardId, afterPosition, this.FilterType));
                    ShowServiceErrorDialog(StringUtil.STR_GET_DATA_FAIL_KANBANBOARD_FROM_SVR, false);
                }), 0);
            },
        DataManager.GetInstance().GetAccount(),
        CurrentKanbanData.KanbanId,
        board.BoardId,
        afterPosition,
        viewModel.FilterMode == KanbanBoardViewModel.EnumFilterMode.Union ? FILTER_MODE_OR : FILTER_MODE_AND,
        contents,
        TypeAssignee,
        TypeDueDate
        );
        }
        private void btnCloseActivity_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ShowActivity = false;
        }
    }
}
