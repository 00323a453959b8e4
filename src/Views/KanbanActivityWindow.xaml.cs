/*
 * Shows a board's activity log, a page at a time. LoadKanbanLog asks the server for the entries
 * after a given log id (0 for the start) and appends them on the dispatcher. After the first page
 * it marks the log read through ReadKanbanLog, which broadcasts the new read time. Scrolling to
 * the bottom loads the next page from the last entry's LogId. isLoadingLog keeps at most one
 * request open, and needLoadMoreLog stops paging once a page has fewer than LOG_PAGE_SIZE entries.
 * Clicking an entry opens its card.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;

namespace LorraRex.Views
{
    /// <summary>
    /// The activity log of a board (KanbanBoardWindow's Activity): its entries, newest first; a click opens the card.
    /// </summary>
    public partial class KanbanActivityWindow : Window
    {
        private const int LOG_PAGE_SIZE = 50;

        private KanbanActivityViewModel viewModel;
        private string RoomId;
        private string RoomTitle;
        private long KanbanId;
        /// <summary>
        /// Passed in, and replaced by the local clock once the server confirms a read.
        /// </summary>
        private long ReadLogTime;
        /// <summary>
        /// Stays false until a full page arrives, so scrolling does nothing before the first
        /// answer.
        /// </summary>
        private bool needLoadMoreLog = false;
        private bool isLoadingLog = false;

        public KanbanActivityWindow(string roomId, string roomTitle, long kanbanId, long readLogTime)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            viewModel = new KanbanActivityViewModel();
            viewModel.TitleTxt = roomTitle;
            viewModel.KanbanLogs = new ObservableCollection<KanbanCardDetailData>();
            DataContext = viewModel;

            RoomId = roomId;
            RoomTitle = roomTitle;
            KanbanId = kanbanId;
            ReadLogTime = readLogTime;

            LoadKanbanLog(0);
        }

        private void LoadKanbanLog(long queryLogId)
        {
            // A call while a request is open is dropped, not queued.
            if (isLoadingLog)
            {
                return;
            }
            isLoadingLog = true;
            AccountManager.GetInstance().KanbanGetLog(data =>
            {
                JsonObject json = data as JsonObject;
                try
                {
                    // A missing or non-numeric status throws into the catch below, which shows the
                    // generic error.
                    int status = int.Parse(json["status"].ToString());
                    if (status == 1)
                    {
                        JsonArray logContent = CommonUtil.GetJArrayFromJson(json, "content");
                        // A full page suggests more: 50 entries mean another request on scroll, 37
                        // mean this was the last page.
                        needLoadMoreLog = logContent.Count >= LOG_PAGE_SIZE;
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            foreach (JsonNode node in logContent)
                            {
                                // Entries are appended in the order the server sent them, each
                                // page after the ones already shown.
                                viewModel.KanbanLogs.Add(new KanbanCardDetailData(RoomId, node as JsonObject, 2));
                            }
                            // Only the first page marks the log read; later pages do not post
                            // again.
                            if (queryLogId == 0)
                            {
                                ReadKanbanLog();
                            }
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            // The server's status is shown in parentheses, such as "(3)".
                            ShowServiceErrorDialog(status.ToString());
                        });
                    }
                }
                catch (Exception e)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        LogUtil.GetInstance().Debug(typeof(KanbanActivityWindow), "LoadKanbanLog: " + e.Message);
                        ShowServiceErrorDialog("");
                    });
                }
                // Cleared after success, error status or parse failure alike, so scrolling can ask
                // for pages again.
                isLoadingLog = false;
            }, e =>
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    LogUtil.GetInstance().Debug(typeof(KanbanActivityWindow), "LoadKanbanLog: " + e.Message);
                    ShowServiceErrorDialog("");
                });
                // The request failure path clears the flag too, or paging would stay blocked.
                isLoadingLog = false;
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), KanbanId, queryLogId);
        }

        // The board's unread mark goes once its log is shown (MqttEvent.OnKanbanReadLog). readType 1: the log.
        private void ReadKanbanLog()
        {
            AccountManager.GetInstance().KanbanPostRead(data =>
            {
                try
                {
                    int status = int.Parse((data as JsonObject)["status"].ToString());
                    if (status == 1)
                    {
                        // Only status 1 updates ReadLogTime and broadcasts it; any other answer or
                        // a failure changes nothing and shows no message.
                        ReadLogTime = TimeUtil.GetCurrentMilliseconds();
                        MqttEvent.GetInstance().DispatchKanbanReadLog(KanbanId, ReadLogTime);
                    }
                }
                catch (Exception)
                {
                }
            }, e =>
            {
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token), KanbanId, 1);
        }

        private void LogScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (!needLoadMoreLog || isLoadingLog || viewModel.KanbanLogs.Count == 0)
            {
                return;
            }
            // At the bottom: offset 600 plus viewport 400 reaches extent 1000, so the page after
            // the last entry's LogId is requested.
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight)
            {
                LoadKanbanLog(viewModel.KanbanLogs[viewModel.KanbanLogs.Count - 1].LogId);
            }
        }

        private void KanbanLog_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            KanbanCardDetailData log = (sender as Grid).DataContext as KanbanCardDetailData;
            // Entries with no card id (0 or less) open nothing.
            if (log == null || log.LogCardId <= 0)
            {
                return;
            }
            try
            {
                // The card window comes from GetInstance for that card id; any exception while
                // opening it is ignored.
                KanbanCardWindow.GetInstance(log.LogCardId).ShowKanbanCard(KanbanId, log.LogCardId, RoomId, null, RoomTitle, null);
            }
            catch (Exception)
            {
            }
        }

        private void ShowServiceErrorDialog(string errorMsg)
        {
            Window dialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = errorMsg == "" ? "" : "(" + errorMsg + ")"
            };
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the button is not down; the empty catch drops that.
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape or Ctrl+W closes the window.
            if (e.Key == Key.Escape || (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.W))
            {
                Close();
            }
        }
    }
}
