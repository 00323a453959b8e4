/*
 * Handles the card window's checklist rows and its attached-file context menu, including setting
 * or clearing the card cover. Checklist adds, checklist deletes and cover changes each send an
 * AccountManager request, and its success and failure callbacks update the view model through
 * DispatcherUtil.BeginInvoke. Deletes remove the row from the list first and put it back at the
 * same position if the request fails. The shared NowGrid field tracks the row whose title is being
 * edited: EditCheckListItemTitle sets it and the cancel handler ends that edit and clears it. The
 * first entry of viewModel.KanbanCardDetailMessages is the card whose lists, counters and cover
 * these methods change.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.Xaml;
using System.Timers;
using System.Web;
using System.Windows.Interop;
using Microsoft.Win32;
using LorraRex.Util;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.ViewModel;
using LorraRex.Api.Account;
using CefSharp;
using System.Text.Json;
using System.Windows.Shapes;
using NReco.VideoConverter;
using NReco.VideoInfo;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;

namespace LorraRex.Views
{
    public partial class KanbanCardWindow : Window, IDisposable, IRecipient<MyAtSignAction>
    {
        /// <summary>
        /// Cancel handler shared by a checklist row's title edit and the add-new-item box; which
        /// one was pressed is told apart by the button's DataContext.
        /// </summary>
        private void ButtonCheckListCancel_Click(object sender, RoutedEventArgs e)
        {
            // Any row title edit in progress is ended first, whichever cancel button was pressed,
            // and NowGrid is cleared once its edit flag is off.
            if (NowGrid != null)
            {
                CheckListItemData data = NowGrid.DataContext as CheckListItemData;
                data.IsEditingTitle = false;
                CheckRefreshDataAndFalseEdited();
                NowGrid = null;
            }
            // A null sender or a button bound to a checklist row stops here, after the edit above
            // is ended. Only a button bound to the card's KanbanCardDetailData goes on to close
            // the add-new box.
            if (sender == null || ((sender as Button).DataContext as CheckListItemData) != null)
            {
                return;
            }
            // Any exception raised while closing the add-new box is swallowed, so the handler
            // finishes quietly.
            try
            {
                KanbanCardDetailData detailData = (sender as Button).DataContext as KanbanCardDetailData;
                detailData.IsAddNewItem = false;
                CheckRefreshDataAndFalseEdited();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Enter in the new-item box submits the typed text as a new checklist item for the card
        /// bound to that box; other keys are left to the TextBox.
        /// </summary>
        private void textEditCheckListItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                KanbanCardDetailData data = (sender as TextBox).DataContext as KanbanCardDetailData;
                if (data == null)
                {
                    return;
                }
                // AddKanbanCardCheckListItem returns at once for empty text, so Enter on an empty
                // box only closes the box and runs the follow-up call below.
                AddKanbanCardCheckListItem((sender as TextBox).Text, data);
                data.IsAddNewItem = false;
                AddCheckListItem_MouseLeftButtonDown(data, null);
            }
        }

        /// <summary>
        /// Hover state is set only for checklist rows and only when viewModel.Auth is at least 2;
        /// otherwise the event is marked handled and nothing changes.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            CheckListItemData data = (sender as Grid).DataContext as CheckListItemData;
            if (data == null || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            data.IsMouseOverGrid = true;
        }

        /// <summary>
        /// Clears the hover flag set by Grid_MouseEnter; non-row grids are ignored.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            CheckListItemData data = (sender as Grid).DataContext as CheckListItemData;
            if (data == null)
            {
                return;
            }
            data.IsMouseOverGrid = false;
        }

        /// <summary>
        /// Sends a new checklist item to the server and, only after a status of 1, appends it
        /// locally using the server's item id. A wait cursor is shown for the length of the request
        /// and put back on every path.
        /// </summary>
        private void AddKanbanCardCheckListItem(string title, KanbanCardDetailData kanbanCardDetailData)
        {
            Cursor defaultCursor;
            // An empty title returns before the cursor is changed, so no request is made and no
            // cursor needs restoring.
            if (title == "")
                return;
            // The previous override cursor is kept so the failure paths can restore it; the
            // success path sets the override to null instead.
            defaultCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            AccountManager.GetInstance().KanbanCardAddCheckList(
                (data) =>
                {
                    JsonObject jsonObject = data as JsonObject;
                    try
                    {
                        // A missing or non-numeric status, itemId or lastLogTime throws into the
                        // catch below, which reports it as a generic service error.
                        int status = int.Parse(jsonObject["status"].ToString());

                        if (status == 1)
                        {
                            // lastLogTime falls back to 0 when the response lacks it, and is
                            // written to CurrentKanban when one is set and to the first detail
                            // message before any UI work is queued.
                            long lastLogTime = jsonObject["lastLogTime"] == null ? 0 : (long)jsonObject["lastLogTime"];
                            if (CurrentKanban != null)
                            {
                                CurrentKanban.LastLogTime = lastLogTime;
                            }
                            viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;
                            long itemId = long.Parse(jsonObject["itemId"].ToString());
                            // The new item uses the server's itemId as both its numeric id and its
                            // name, and its Draft starts equal to the title. CheckItemCount is
                            // recomputed from the list length, so a list holding 2 items gives a
                            // count of 3 after the add.
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                CheckListItemData check = new CheckListItemData(title, TimeUtil.GetCurrentMilliseconds().ToString());
                                check.ItemId = itemId;
                                check.ItemIdName = itemId.ToString();
                                check.IsEnabled = true;
                                check.Draft = check.Title;
                                kanbanCardDetailData.CheckItemList.Add(check);
                                kanbanCardDetailData.CheckItemCount = kanbanCardDetailData.CheckItemList.Count;
                                kanbanCardDetailData.IsAddNewItem = false;
                                AddCheckListItem_MouseLeftButtonDown(kanbanCardDetailData, null);
                                Mouse.OverrideCursor = null;
                                RemindBoardDataChange(7);
                            }));
                        }
                        else
                        {
                            // Non-success statuses restore the cursor and pick a dialog: 31 calls
                            // ShowNoEditPermission, 311 calls ShowCusBan, and any other value
                            // shows Service_error with the code appended, so status 5 shows
                            // Service_error followed by "5".
                            DispatcherUtil.BeginInvoke(new Action(() =>
                           {
                               Mouse.OverrideCursor = defaultCursor;
                               if (status == 31)
                               {
                                   ShowNoEditPermission();
                               }
                               else if (status == 311)
                               {
                                   ShowCusBan();
                               }
                               else
                               {
                                   ShowServiceErrorDialog(Properties.Resources.Service_error + status.ToString());
                               }
                               kanbanCardDetailData.IsAddNewItem = false;
                           }));
                        }
                        // Runs right after the dispatcher action is queued, for both the success
                        // and the non-success status, rather than inside that action.
                        CheckRefreshDataAndFalseEdited();
                    }
                    catch (Exception ex)
                    {
                        // Parse or cast failures restore the cursor, log the message, show the
                        // generic error and close the add-new box.
                        DispatcherUtil.BeginInvoke(new Action(() =>
                       {
                           Mouse.OverrideCursor = defaultCursor;
                           LogUtil.GetInstance().Debug(this.GetType(), Properties.Resources.Service_data_Exception + ex.Message);
                           ShowServiceErrorDialog(Properties.Resources.Service_error);
                           CheckRefreshDataAndFalseEdited();
                           kanbanCardDetailData.IsAddNewItem = false;
                       }));
                    }
                },
                (ee) =>
                {
                    // The request's error callback does the same cleanup as a parse failure,
                    // logging the error message it receives.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        Mouse.OverrideCursor = defaultCursor;
                        LogUtil.GetInstance().Debug(this.GetType(), Properties.Resources.Service_data_Exception + ee.Message);
                        ShowServiceErrorDialog(Properties.Resources.Service_error);
                        CheckRefreshDataAndFalseEdited();
                        kanbanCardDetailData.IsAddNewItem = false;
                    }));
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                viewModel.KanbanId,
                viewModel.CardId,
                title
            );
        }

        /// <summary>
        /// The row's "more" button opens its menu only for an item the server has saved (ItemId not
        /// 0) and only when viewModel.Auth is at least 2. The menu is rebuilt on each click so its
        /// handlers capture the current row and clicked element.
        /// </summary>
        private void CheckListItemMore_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckListItemData data = (sender as StackPanel).DataContext as CheckListItemData;
            if (data == null || data.ItemId == 0 || viewModel.Auth < 2)
            {
                e.Handled = true;
                return;
            }
            (sender as StackPanel).ContextMenu = BuildCheckListItemContextMenu(data, sender);
            (sender as StackPanel).ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// The clicked element is passed through to the edit entry so EditCheckListItemTitle can
        /// find the row's controls from it.
        /// </summary>
        private ContextMenu BuildCheckListItemContextMenu(CheckListItemData checkListItemData, object sender)
        {
            ContextMenu checkListItemContextMenu;

            checkListItemContextMenu = new ContextMenu();

            MenuItem editTitleMI = new MenuItem();
            editTitleMI.Header = Application.Current.Resources[Properties.Resources.editTitle].ToString();
            editTitleMI.Click += delegate (object s, RoutedEventArgs re)
            {
                EditCheckListItemTitle(checkListItemData, sender);
            };
            checkListItemContextMenu.Items.Add(editTitleMI);

            MenuItem deleteCheckListItemMI = new MenuItem();
            deleteCheckListItemMI.Header = Application.Current.Resources[Properties.Resources.Delete_CheckList_Item].ToString();
            deleteCheckListItemMI.Click += delegate (object s, RoutedEventArgs re)
            {
                DeleteCheckListItem(checkListItemData);
            };
            checkListItemContextMenu.Items.Add(deleteCheckListItemMI);

            return checkListItemContextMenu;
        }

        /// <summary>
        /// Switches a checklist row into title editing by finding its display TextBlock and its
        /// edit TextBox in the row's visual tree and copying the shown title into the box.
        /// </summary>
        private void EditCheckListItemTitle(CheckListItemData checkListItemData, object sender)
        {
            try
            {
                TextBlock textBlock = null;
                TextBox textBox = null;
                Grid Grid = null;

                // The sender is either the StackPanel "more" button or a Grid inside the row; in
                // both cases its parent Grid is the row container that is searched. Any other
                // sender type leaves things unchanged.
                if (sender is StackPanel)
                {
                    Grid = (sender as StackPanel).Parent as Grid;
                }
                else if (sender is Grid)
                {
                    Grid = (sender as Grid).Parent as Grid;
                }
                else
                {
                    return;
                }

                // If a different row is still being edited, its editing flag is turned off so only
                // one row edits at a time; the same row keeps its state.
                if (NowGrid != null)
                {
                    if (Grid != NowGrid.Parent as Grid)
                    {
                        CheckListItemData data = NowGrid.DataContext as CheckListItemData;
                        if (data.IsEditingTitle)
                        {
                            data.IsEditingTitle = false;
                        }
                    }
                }

                // Children are scanned from last to first. Each child Grid becomes NowGrid and
                // supplies its last TextBlock, and a Border whose child is a TextBox supplies the
                // edit box. The scan stops as soon as both are found, leaving NowGrid at the last
                // child Grid visited.
                for (int i = Grid.Children.Count - 1; i >= 0; i--)
                {
                    if (Grid.Children[i] is Grid subGrid)
                    {
                        NowGrid = subGrid;
                        for (int j = (Grid.Children[i] as Grid).Children.Count - 1; j >= 0; j--)
                        {
                            if ((Grid.Children[i] as Grid).Children[j] is TextBlock)
                            {
                                textBlock = (Grid.Children[i] as Grid).Children[j] as TextBlock;
                                break;
                            }
                        }
                    }
                    else if (Grid.Children[i] is Border border)
                    {
                        if ((Grid.Children[i] as Border).Child is TextBox)
                        {
                            textBox = (Grid.Children[i] as Border).Child as TextBox;
                        }
                    }

                    if (textBlock != null && textBox != null)
                    {
                        break;
                    }
                }

                // Editing starts only when both controls were found; otherwise only NowGrid may
                // have changed.
                if (textBox != null && textBlock != null)
                {
                    textBox.Text = textBlock.Text;
                    checkListItemData.IsEditingTitle = true;
                    Edited = 3;
                    // Focus and caret placement are queued so they run after this handler returns.
                    // The caret goes to the end with no selection, so for "Buy milk" it lands at
                    // position 8.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        textBox.Focus();
                        textBox.Select(textBox.Text.Length, 0);
                    }));
                }
            }
            catch (Exception)
            {
                // Any exception during the search sets Edited to -1 instead of 3.
                Edited = -1;
            }
        }

        /// <summary>
        /// Deletes a checklist item by removing it from the card's list at once and then asking the
        /// server; every failure path puts it back where it was.
        /// </summary>
        private void DeleteCheckListItem(CheckListItemData checkListItemData)
        {
            if (viewModel.KanbanCardDetailMessages == null || viewModel.KanbanCardDetailMessages.Count == 0)
                return;
            KanbanCardDetailData cardDetailData = viewModel.KanbanCardDetailMessages[0];
            int index = -1;
            bool itemCheck = false;
            // Position and checked state are found by ItemId before removal, so a failure can
            // reinsert at the same place and a success knows which counters to adjust. For a list
            // of three where the second item is checked, index is 1 and itemCheck is true.
            for (int i = 0; i < cardDetailData.CheckItemList.Count; i++)
            {
                CheckListItemData listItemData = cardDetailData.CheckItemList[i];
                if (listItemData.ItemId == checkListItemData.ItemId)
                {
                    index = i;
                    if (listItemData.IsChecked)
                    {
                        itemCheck = true;
                    }
                    break;
                }
            }

            // The row disappears before the server replies; removal is by object, while the
            // position above was found by ItemId.
            viewModel.KanbanCardDetailMessages[0].CheckItemList.Remove(checkListItemData);

            AccountManager.GetInstance().KanbanCardDeleteCheckList(
                (data) =>
                {
                    JsonObject jsonObject = data as JsonObject;
                    try
                    {
                        int status = int.Parse(jsonObject["status"].ToString());
                        if (status == 1)
                        {
                            long lastLogTime = jsonObject["lastLogTime"] == null ? 0 : (long)jsonObject["lastLogTime"];
                            if (CurrentKanban != null)
                            {
                                CurrentKanban.LastLogTime = lastLogTime;
                            }
                            viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                KanbanCardDetailData kanbanCardDetailData = viewModel.KanbanCardDetailMessages[0];
                                // Counters change only on success: CheckedItem drops by 1 only
                                // when the removed item was checked, and CheckItemCount always
                                // drops by 1.
                                kanbanCardDetailData.CheckedItem -= itemCheck ? 1 : 0;
                                kanbanCardDetailData.CheckItemCount--;
                                RemindBoardDataChange((int)Mqtt.Event.MqttEvent.MqttCardChangeType.AddOrRemoveCheckList);
                            }));
                        }
                        else
                        {
                            // A non-success status reinserts the item at its old index first, then
                            // shows the dialog chosen by the Status constants, falling back to
                            // Service_error plus the code.
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                viewModel.KanbanCardDetailMessages[0].CheckItemList.Insert(index, checkListItemData);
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
                                    ShowServiceErrorDialog(Properties.Resources.Service_error + status.ToString());
                                }
                            }));
                        }
                        CheckRefreshDataAndFalseEdited();
                    }
                    catch (Exception ex)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            // Parse failures also reinsert the item at its old index before
                            // logging and showing the generic error.
                            viewModel.KanbanCardDetailMessages[0].CheckItemList.Insert(index, checkListItemData);
                            LogUtil.GetInstance().Debug(this.GetType(), Properties.Resources.Service_data_Exception + ex.Message);
                            ShowServiceErrorDialog(Properties.Resources.Service_error);
                            CheckRefreshDataAndFalseEdited();
                        }));
                    }
                },
                (ee) =>
                {
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        // The request's error callback restores the row the same way as a parse
                        // failure.
                        viewModel.KanbanCardDetailMessages[0].CheckItemList.Insert(index, checkListItemData);
                        LogUtil.GetInstance().Debug(this.GetType(), Properties.Resources.Service_data_Exception + ee.Message);
                        ShowServiceErrorDialog(Properties.Resources.Service_error);
                        CheckRefreshDataAndFalseEdited();
                    }));
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                viewModel.KanbanId,
                viewModel.CardId,
                checkListItemData.ItemId
            );
        }

        /// <summary>
        /// Releasing the right button over a file row opens that file's context menu.
        /// </summary>
        private void Grid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            BuildFileMenu(sender, e);
        }

        /// <summary>
        /// Builds and opens the context menu for an attached file: cover toggle for images, rename,
        /// and delete.
        /// </summary>
        private void BuildFileMenu(object sender, RoutedEventArgs e)
        {
            // No menu is shown when the card is archived or viewModel.Auth is 0.
            if (viewModel.IsArchived || viewModel.Auth == 0)
            {
                return;
            }
            // The menu is attached to the event's source element rather than to the sender Grid,
            // and opened there.
            FrameworkElement MyContextMenu = e.Source as FrameworkElement;

            KanbanFileData FileData = (sender as Grid).DataContext as KanbanFileData;
            if (FileData == null)
                return;

            ContextMenu FilecontextMenu = new ContextMenu();

            // The cover entry appears only for images, and its header reads Cancel_Cover when the
            // file is already the cover and Cover otherwise. The request runs on the thread pool
            // while the progress dialog is shown, and SetCover's callbacks close that dialog on
            // each outcome.
            if (FileData.IsImage)
            {
                MenuItem setCoverMenuItem = new MenuItem();
                setCoverMenuItem.Click += delegate (object s, RoutedEventArgs re)
                {
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        SetCover(FileData, "");
                    });
                    ShowProgressDialog();
                };
                if (FileData.IsCover)
                {
                    setCoverMenuItem.Header = Application.Current.Resources[Properties.Resources.Cancel_Cover].ToString();
                }
                else
                {
                    setCoverMenuItem.Header = Application.Current.Resources[Properties.Resources.Cover].ToString();
                }
                FilecontextMenu.Items.Add(setCoverMenuItem);
            }

            MenuItem renameFileMenuItem = new MenuItem();
            renameFileMenuItem.Header = Application.Current.Resources[Properties.Resources.rename].ToString();
            renameFileMenuItem.Click += delegate (object s, RoutedEventArgs re)
            {
                // The rename dialog is prefilled with the name without its extension and limits
                // input to 40 characters.
                string fileName = System.IO.Path.GetFileNameWithoutExtension(FileData.FileName);
                CustomDialog dialog = new CustomDialog()
                {
                    Title = Application.Current.Resources[Properties.Resources.rename].ToString(),
                    DialogMessage = Application.Current.Resources[Properties.Resources.rename].ToString(),
                    Button1Label = Application.Current.Resources[Properties.Resources.cancel].ToString(),
                    Button2Label = Application.Current.Resources[Properties.Resources.confirm].ToString(),
                    Button1Close = true,
                    UseInputBox = true,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize,
                    LimitCount = 40,
                    InputText = fileName
                };
                dialog.Button2Click = delegate (object obj, RoutedEventArgs ee)
                {
                    Activate();
                    Focus();
                    // An unchanged name makes no request.
                    if (dialog.InputText == fileName)
                        return;
                    // When the original name has an extension, the input plus that extension
                    // becomes the full new name held in this variable: "report.pdf" renamed to
                    // "summary" passes "summary.pdf" to RenameFile.
                    string extension = "";
                    try
                    {
                        extension = System.IO.Path.GetExtension(FileData.FileName);
                    }
                    catch
                    {

                    }
                    if (extension != "")
                    {
                        extension = dialog.InputText + extension;
                    }
                    RenameFile(FileData, extension, dialog);
                };
                // The owner window comes from DialogUtil so the dialog centres over it; ShowDialog
                // blocks until the dialog closes.
                dialog.Owner = DialogUtil.FindOwnerWindow(this);
                dialog.ShowDialog();
            };
            FilecontextMenu.Items.Add(renameFileMenuItem);

            MenuItem deleteFileMenuItem = new MenuItem();
            // Deleting a file goes through a confirmation dialog rather than removing it at once.
            deleteFileMenuItem.Click += delegate (object s, RoutedEventArgs re)
            {
                ShowConfirmDeleteFileDialog(FileData);
            };
            deleteFileMenuItem.Header = Application.Current.Resources[Properties.Resources.Delete_StorageFile].ToString();
            FilecontextMenu.Items.Add(deleteFileMenuItem);

            // The event is marked handled before the menu is attached and opened.
            e.Handled = true;
            MyContextMenu.ContextMenu = FilecontextMenu;
            MyContextMenu.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Sets, switches or clears the card cover through a card edit request. The value sent is
        /// CoverColor when it is non-empty, otherwise TalleRaCombat when the file is already the
        /// cover, otherwise the file's ObjectId. For a non-cover image with ObjectId "abc" and no
        /// colour, "abc" is sent; on success it becomes the cover and its FilePath becomes
        /// CoverPath.
        /// </summary>
        private void SetCover(KanbanFileData fileData, string CoverColor = "")
        {
            AccountManager.GetInstance().KanbanPutCardEdit(
                (data) =>
                {
                    JsonObject jsonObject = data as JsonObject;
                    try
                    {
                        int status = int.Parse(jsonObject["status"].ToString());
                        if (status == 1)
                        {
                            // Success has three cases: no file means a colour cover, a file that
                            // is already the cover is cleared, and any other file replaces the
                            // current cover. In the replace and colour cases SetOriCoverOff runs
                            // before ViewCoverObject changes, so the old cover file can still be
                            // matched by ObjectId.
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                if (fileData == null)
                                {
                                    SetOriCoverOff();
                                    viewModel.ViewCoverObject = CoverColor;
                                    viewModel.KanbanCardDetailMessages[0].CoverObject = CoverColor;
                                    viewModel.CoverPath = "";
                                }
                                else if (fileData.IsCover)
                                {
                                    viewModel.ViewCoverObject = "";
                                    viewModel.CoverPath = "";
                                    viewModel.KanbanCardDetailMessages[0].CoverObject = "";
                                    fileData.IsCover = false;
                                }
                                else
                                {
                                    SetOriCoverOff();
                                    viewModel.ViewCoverObject = fileData.ObjectId;
                                    viewModel.KanbanCardDetailMessages[0].CoverObject = fileData.ObjectId;
                                    viewModel.CoverPath = fileData.FilePath;
                                    fileData.IsCover = true;
                                }
                                // lastLogTime is stored only on the first detail message here, not
                                // on CurrentKanban, and defaults to 0 when absent.
                                long lastLogTime = jsonObject["lastLogTime"] == null ? 0 : (long)jsonObject["lastLogTime"];
                                viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;
                                RemindBoardDataChange(4);
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                            }));
                        }
                        else
                        {
                            DispatcherUtil.BeginInvoke(new Action(() =>
                            {
                                // Non-success statuses close the progress dialog first, then show
                                // ShowNoEditPermission for 31, ShowCusBan for 311, or log the code
                                // and show Service_error with it appended.
                                if (progressDialog != null)
                                {
                                    progressDialog.Close();
                                }
                                if (status == 31)
                                {
                                    ShowNoEditPermission();
                                }
                                else if (status == 311)
                                {
                                    ShowCusBan();
                                }
                                else
                                {
                                    LogUtil.GetInstance().Debug(typeof(KanbanFileData), Properties.Resources.Service_data_Exception + status.ToString());
                                    ShowServiceErrorDialog(Properties.Resources.Service_error + status.ToString());
                                }
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        DispatcherUtil.BeginInvoke(new Action(() =>
                        {
                            // Parse failures close the progress dialog and log the message, kanban
                            // id, card id and the cover value that was sent, using the
                            // KanbancardWindowSetCover format.
                            if (progressDialog != null)
                            {
                                progressDialog.Close();
                            }
                            LogUtil.GetInstance().Error(typeof(KanbanFileData), string.Format(Properties.Resources.KanbancardWindowSetCover, ex.Message, viewModel.KanbanId, viewModel.CardId, CoverColor != "" ? CoverColor : fileData.IsCover ? Properties.Resources.TalleRaCombat : fileData.ObjectId));
                            ShowServiceErrorDialog(Properties.Resources.Service_error);
                        }));
                    }
                },
                (ee) =>
                {
                    // The request's error callback logs the same details, shows the generic error
                    // and then closes the progress dialog.
                    DispatcherUtil.BeginInvoke(new Action(() =>
                    {
                        LogUtil.GetInstance().Error(typeof(KanbanFileData), string.Format(Properties.Resources.KanbancardWindowSetCover, ee.Message, viewModel.KanbanId, viewModel.CardId, CoverColor != "" ? CoverColor : fileData.IsCover ? Properties.Resources.TalleRaCombat : fileData.ObjectId));
                        ShowServiceErrorDialog(Properties.Resources.Service_error);
                        if (progressDialog != null)
                        {
                            progressDialog.Close();
                        }
                    }));
                },
                DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                viewModel.KanbanId,
                viewModel.CardId,
                null,
                -1,
                null,
                -1,
                false,
                null,
                null,
                null,
                CoverColor != "" ? CoverColor : fileData.IsCover ? Properties.Resources.TalleRaCombat : fileData.ObjectId
            );
        }

        /// <summary>
        /// Clears IsCover on the file whose ObjectId equals the current ViewCoverObject, stopping
        /// at the first match. It does nothing when no cover is set, and checks the first FileCount
        /// entries of the card's file list.
        /// </summary>
        private void SetOriCoverOff()
        {
            if (viewModel.ViewCoverObject != "")
            {
                for (int i = 0; i < viewModel.KanbanCardDetailMessages[0].FileCount; i++)
                {
                    if (viewModel.ViewCoverObject == viewModel.KanbanCardDetailMessages[0].FileList[i].ObjectId)
                    {
                        viewModel.KanbanCardDetailMessages[0].FileList[i].IsCover = false;
                        break;
                    }
                }
            }
        }
    }
}
