/*
 * Shows a dialog where the user picks a target kanban, a board in it and six copy options, and
 * returns the choice by rewriting the caller's list in place. The constructor reads the source
 * kanban id, board id and room id from that list, then asks the server for all kanbans. When the
 * reply arrives, kanbanBox is filled, the current kanban is selected and its boards go into
 * boardBox. Kanbans with no title get a name from local contacts, groups or a title cache, and any
 * still blank are requested from the server in one batch. Submit overwrites the list with the
 * selection, and cancel empties it, so an empty list tells the caller nothing is to be copied.
 */
using System.Collections.Generic;
using System;
using System.Windows;
using System.Windows.Input;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using MultiLanguageRes = LorraRex.Util.ResourceKeys;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for KanbanCardCopyDialog.xaml
    /// </summary>
    public partial class KanbanCardCopyDialog : Window
    {
        /// <summary>
        /// Set only after InitializeComponent returns, so Checked events raised during
        /// InitializeComponent leave the radio buttons' Tag unchanged.
        /// </summary>
        private bool hasInitialized = false;
        /// <summary>
        /// The caller's own list instance: it is read in the constructor and overwritten by
        /// SetCopyParamList or cleared on cancel, which is how the result reaches the caller.
        /// </summary>
        private List<string> CopyParamList;
        private string CurrentKanbanRoomId = "";
        /// <summary>
        /// KanbanId and BoardId are the source position and are never changed after construction;
        /// CurrentKanbanId follows the kanban selected in kanbanBox and starts equal to KanbanId.
        /// </summary>
        private long KanbanId, BoardId, CurrentKanbanId;

        /// <summary>
        /// Stays null until the kanban list request returns status 1.
        /// </summary>
        private JsonArray KanbanData = null;

        public KanbanCardCopyDialog(List<string> copyParamList)
        {
            InitializeComponent();

            hasInitialized = true;

            CopyParamList = copyParamList;
            // Precondition: entries 0 and 1 must parse as long (kanban id, board id) and entry 2
            // holds the room id; long.Parse throws on anything else.
            KanbanId = long.Parse(copyParamList[0]);
            BoardId = long.Parse(copyParamList[1]);
            CurrentKanbanId = KanbanId;

            CurrentKanbanRoomId = copyParamList[2];
            // The request starts here, so both combo boxes are empty until the reply is handled.
            GetKanbanAllSimple();

            AppIcon = "/Tallera;component/Images/Common/icon_title.ico";
        }

        /// <summary>
        /// Requests every kanban for the signed-in account using its id and stored token. Status 1
        /// stores the data array and rebuilds the view; any other status shows the error dialog
        /// with the status code as text; an exception while reading the reply, or the failure
        /// callback, shows the ServiceUnavailable message instead.
        /// </summary>
        private void GetKanbanAllSimple()
        {
            Api.Account.AccountManager.GetInstance().KanbanGetAllSimple(delegate (object data)
            {
                JsonObject result = data as JsonObject;
                try
                {
                    int status = int.Parse(result["status"].ToString());
                    if (status == 1)
                    {
                        KanbanData = result["data"] as JsonArray;
                        Util.DispatcherUtil.BeginInvoke(delegate ()
                        {
                            SetKanbanBoardView();
                        });
                    }
                    else
                    {
                        Util.DispatcherUtil.BeginInvoke(delegate ()
                        {
                            ShowServiceErrorDialog(status.ToString());
                        });
                    }
                }
                catch (Exception)
                {
                    Util.DispatcherUtil.BeginInvoke(delegate ()
                    {
                        ShowServiceErrorDialog(MultiLanguageRes.ServiceUnavailable);
                    });
                }
            }, delegate (Exception ee)
            {
                Util.DispatcherUtil.BeginInvoke(delegate ()
                {
                    ShowServiceErrorDialog(MultiLanguageRes.ServiceUnavailable);
                });
            }, Data.DataManager.GetInstance().GetAccountId(), Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.Token));
        }

        /// <summary>
        /// Rebuilds kanbanBox from KanbanData, putting each kanban's JSON object in the item's Tag
        /// so the later handlers can read its ids and boards from it. The item whose id equals
        /// CurrentKanbanId is selected and its boards are loaded; if that selection reaches
        /// kanbanBox_SelectionChanged, the handler returns early because the id already matches.
        /// </summary>
        private void SetKanbanBoardView()
        {
            kanbanBox.Items.Clear();

            List<ComboBoxItem> needGetTitleList = new List<ComboBoxItem>();
            for (int i = 0; i < KanbanData.Count; i++)
            {
                JsonObject o = KanbanData[i] as JsonObject;
                long kanbanId = (long)o[DB.Data.KanbanKeys.KANBAN_ID];
                string roomId = o["roomid"].ToString();
                string title = Util.CommonUtil.GetStringFromJson(o, DB.Data.KanbanKeys.TITLE, "");

                ComboBoxItem item = new ComboBoxItem();
                item.Content = GetKanbanTitle(title, roomId);
                item.Tag = o;

                if (CurrentKanbanId == kanbanId)
                {
                    item.IsSelected = true;

                    SetBoardItem(Util.CommonUtil.GetJArrayFromJson(o, DB.Data.KanbanKeys.BOARDS));
                }

                // Items whose locally derived title is still empty are gathered so that a single
                // server request can fill them all.
                if (item.Content.Equals(""))
                {
                    needGetTitleList.Add(item);
                }
                kanbanBox.Items.Add(item);
            }

            if (needGetTitleList.Count > 0)
            {
                GetKanbanDefaultTitles(needGetTitleList);
            }
        }

        /// <summary>
        /// Fills boardBox with one kanban's boards. While the shown kanban is the source kanban,
        /// the source board is preselected; for any other kanban, the first board is. Example:
        /// source kanban 5, board 12; picking kanban 7 selects its first board. If kanban 5 has no
        /// board with id 12, nothing is selected and SetCopyParamList falls back to BoardId.
        /// </summary>
        private void SetBoardItem(JsonArray jArray)
        {
            boardBox.Items.Clear();
            for (int i = 0; i < jArray.Count; i++)
            {
                JsonObject o = jArray[i] as JsonObject;
                long boardId = (long)o[DB.Data.KanbanKeys.BOARD_ID];
                string title = Util.CommonUtil.GetStringFromJson(o, DB.Data.KanbanKeys.TITLE, "");

                ComboBoxItem item = new ComboBoxItem();
                item.Content = title;
                item.Tag = o;

                if (KanbanId == CurrentKanbanId && BoardId == boardId)
                {
                    item.IsSelected = true;
                }
                else if (KanbanId != CurrentKanbanId && i == 0)
                {
                    item.IsSelected = true;
                }
                boardBox.Items.Add(item);
            }
        }

        /// <summary>
        /// Returns the server title when it is non-empty. Otherwise a room id with a hyphen is read
        /// as two user ids: if the account is one of them, the title is the other contact's display
        /// name; if not, both names are joined with "-", but only when both contacts are found. A
        /// room id without a hyphen is parsed as a group id and gives the group name. Example: room
        /// "10-20" with account 20 gives contact 10's name.
        /// </summary>
        private string GetKanbanTitle(string title, string roomId)
        {
            if (title.Length > 0)
            {
                return title;
            }
            else
            {
                string resutTitle = "";
                if (roomId.Contains("-"))
                {
                    // Only the first two hyphen-separated parts are used; any further parts are
                    // ignored.
                    long firstUserId = long.Parse(roomId.Split('-')[0]);
                    long secondUserId = long.Parse(roomId.Split('-')[1]);
                    long myId = Data.DataManager.GetInstance().GetAccountId();

                    if (myId == firstUserId || myId == secondUserId)
                    {
                        long friendId = firstUserId == myId ? secondUserId : firstUserId;
                        DB.Data.Contact contact = DB.DBManager.GetInstance().GetContactByUserId(friendId, false);
                        if (contact != null)
                        {
                            resutTitle = contact.GetDisplayName();
                        }
                    }
                    else
                    {
                        DB.Data.Contact first = DB.DBManager.GetInstance().GetContactByUserId(firstUserId, false);
                        DB.Data.Contact second = DB.DBManager.GetInstance().GetContactByUserId(secondUserId, false);
                        if (first != null && second != null)
                        {
                            resutTitle = first.GetDisplayName() + "-" + second.GetDisplayName();
                        }
                    }
                }
                else
                {
                    DB.Data.GroupInfo info = Data.DataManager.GetInstance().GetGroupInfo(long.Parse(roomId));
                    if (info != null)
                    {
                        resutTitle = info.GroupName;
                    }
                }

                // Falls back to the cached title, which GetKanbanDefaultTitles fills through
                // SetKanbanTitle, so a later rebuild can find server-supplied names without asking
                // again.
                if (resutTitle.Length == 0)
                {
                    resutTitle = Data.DataManager.GetInstance().GetKanbanTitle(roomId);
                }

                return resutTitle;
            }
        }

        /// <summary>
        /// Sends the room ids of all untitled items in one request. On status 1, each returned
        /// display name is cached by room id and written into the waiting item with that room id. A
        /// malformed entry is skipped without stopping the others; any other status, a parse
        /// failure or the failure callback leaves the items blank without a message.
        /// </summary>
        private void GetKanbanDefaultTitles(List<ComboBoxItem> needGetTitleList)
        {
            List<string> roomIdList = new();
            foreach (ComboBoxItem comboBoxItem in needGetTitleList)
            {
                JsonObject o = comboBoxItem.Tag as JsonObject;
                string roomId = o["roomid"].ToString();
                roomIdList.Add(roomId);
            }

            Api.Account.AccountManager.GetInstance().KanbanPostDefaultTitle(delegate (object data)
            {
                JsonObject result = data as JsonObject;
                try
                {
                    int status = int.Parse(result["status"].ToString());
                    if (status == 1)
                    {
                        JsonArray jArray = result["data"] as JsonArray;
                        Util.DispatcherUtil.BeginInvoke(delegate ()
                        {
                            for (int i = 0; i < jArray.Count; i++)
                            {
                                try
                                {
                                    JsonObject o = jArray[i] as JsonObject;
                                    string roomId = o["roomid"].ToString();
                                    string title = Util.CommonUtil.GetStringFromJson(o, DB.Data.KanbanKeys.DISPLAY_NAME, "");

                                    Data.DataManager.GetInstance().SetKanbanTitle(roomId, title);

                                    foreach (ComboBoxItem comboBoxItem in needGetTitleList)
                                    {
                                        JsonObject jObject = comboBoxItem.Tag as JsonObject;
                                        string roomId2 = jObject["roomid"].ToString();
                                        if (roomId2.Equals(roomId))
                                        {
                                            comboBoxItem.Content = title;
                                            // Only the first waiting item with this room id gets
                                            // the title.
                                            break;
                                        }
                                    }
                                }
                                catch (Exception) { }
                            }
                        });
                    }
                }
                catch (Exception) { }
            }, delegate (Exception e)
            {

            }, Data.DataManager.GetInstance().GetAccountId(), Data.DataManager.GetInstance().GetSetting(DB.SettingKeys.Token), roomIdList);
        }

        /// <summary>
        /// Shows a modal error dialog centered on this window. An empty message stays empty, and
        /// any other message is wrapped in parentheses, e.g. "3" becomes "(3)".
        /// </summary>
        private void ShowServiceErrorDialog(string errorMsg)
        {
            Window messageBox = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = errorMsg == "" ? "" : "(" + errorMsg + ")"
            };
            messageBox.Owner = this;
            messageBox.ShowDialog();
        }

        private void ButtonSubmit_Click(object sender, RoutedEventArgs e)
        {
            SetCopyParamList();
            Close();
        }

        /// <summary>
        /// Writes nine entries: target kanban id, board id, six "1"/"0" flags for btn1 to btn6, and
        /// the target room id. With no board selected, the source kanban falls back to BoardId,
        /// while another kanban clears the list and returns, which the caller sees the same as a
        /// cancel. btn2, btn4 and btn5 count only while enabled, so a checked but disabled option
        /// is sent as "0".
        /// </summary>
        private void SetCopyParamList()
        {
            CopyParamList.Clear();
            CopyParamList.Add(CurrentKanbanId.ToString());
            ComboBoxItem item = boardBox.SelectedItem as ComboBoxItem;
            if (item == null)
            {
                if (KanbanId == CurrentKanbanId)
                {
                    CopyParamList.Add(BoardId.ToString());
                }
                else
                {
                    CopyParamList.Clear();
                    return;
                }
            }
            else
            {
                JsonObject o = item.Tag as JsonObject;
                long boardId = (long)o[DB.Data.KanbanKeys.BOARD_ID];
                CopyParamList.Add(boardId.ToString());
            }
            CopyParamList.Add(btn1.IsChecked.GetValueOrDefault() ? "1" : "0");
            CopyParamList.Add((btn2.IsEnabled && btn2.IsChecked.GetValueOrDefault()) ? "1" : "0");
            CopyParamList.Add(btn3.IsChecked.GetValueOrDefault() ? "1" : "0");
            CopyParamList.Add((btn4.IsEnabled && btn4.IsChecked.GetValueOrDefault()) ? "1" : "0");
            CopyParamList.Add((btn5.IsEnabled && btn5.IsChecked.GetValueOrDefault()) ? "1" : "0");
            CopyParamList.Add(btn6.IsChecked.GetValueOrDefault() ? "1" : "0");
            CopyParamList.Add(CurrentKanbanRoomId);
        }

        /// <summary>
        /// An empty list is the cancel signal for the caller.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            CopyParamList.Clear();
            Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            ButtonCancel_Click(sender, e);
        }

        /// <summary>
        /// Enter is tested first, so it submits even with Ctrl held; Escape and Ctrl+W both cancel.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ButtonSubmit_Click(sender, e);
            }
            else if (e.Key == Key.Escape)
            {
                ButtonCancel_Click(sender, e);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.W)
                {
                    ButtonCancel_Click(sender, e);
                }
            }
        }

        /// <summary>
        /// Makes a radio button toggle off when clicked again. A click that checks the button
        /// raises Checked before Click, so Tag is "1" here; it is reset to "0" and the button stays
        /// checked. A click on a button that was already checked raises no Checked event, finds "0"
        /// and unchecks it. Every radio button wired to this handler needs a non-null Tag.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as RadioButton).Tag.ToString() == "1")
            {
                (sender as RadioButton).Tag = "0";
            }
            else
            {
                if ((sender as RadioButton).IsChecked.GetValueOrDefault())
                {
                    (sender as RadioButton).IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Marks the button as just checked for RadioButton_Click to consume.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (hasInitialized)
            {
                (sender as RadioButton).Tag = "1";
            }
        }

        /// <summary>
        /// Ignores an empty selection or a re-selection of the current kanban. Otherwise it
        /// switches the target kanban and room id, reloads its boards and updates which options may
        /// be chosen.
        /// </summary>
        private void kanbanBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem item = kanbanBox.SelectedItem as ComboBoxItem;
            if (item == null)
            {
                return;
            }

            JsonObject o = item.Tag as JsonObject;
            long kanbanId = (long)o[DB.Data.KanbanKeys.KANBAN_ID];
            if (kanbanId == CurrentKanbanId)
            {
                return;
            }

            CurrentKanbanId = kanbanId;
            CurrentKanbanRoomId = o["roomid"].ToString();
            SetBoardItem(o[DB.Data.KanbanKeys.BOARDS] as JsonArray);
            SetRadioButtonEnabled();
        }

        /// <summary>
        /// btn2, btn4 and btn5 are only available when the target kanban is the source kanban.
        /// </summary>
        private void SetRadioButtonEnabled()
        {
            btn2.IsEnabled = (KanbanId == CurrentKanbanId);
            btn4.IsEnabled = (KanbanId == CurrentKanbanId);
            btn5.IsEnabled = (KanbanId == CurrentKanbanId);
        }

        public string AppIcon { get; set; }

        /// <summary>
        /// Left button drags the window; DragMove throws when the button is no longer pressed,
        /// which is why the call is wrapped.
        /// </summary>
        private void topOrangeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left) DragMove();
            }
            catch (Exception) { }
        }
    }
}
