/*
 * Writes a chat's or a group's message history to a UTF-8 text file chosen in a save dialog.
 * btnExport_Click turns the optional calendar range into a half-open millisecond window.
 * BuildHistory then pages messages from the database with the query matching the type and filters
 * them to that window. The output is the title followed by one dated line per message. A failed
 * write is logged and reported, and the dialog stays open.
 */
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorraRex.Views
{
    /// <summary>
    /// Exports the messages of a chat (type 0: a chat room id) or of a group (type 1: a group id) to a text file,
    /// all of them or those of a range of days.
    /// </summary>
    public partial class ExportHistoryDialog : Window
    {
        public const int TYPE_CHATROOM = 0;
        public const int TYPE_GROUP = 1;

        /// <summary>
        /// Messages asked for per database call; a page shorter than this is taken as the oldest
        /// end of the history.
        /// </summary>
        private const int PAGE_SIZE = 200;

        private readonly ExportHistoryViewModel viewModel;
        private readonly int type;
        private readonly long id;
        private readonly string name;

        public ExportHistoryDialog(int type, long id, string name)
        {
            InitializeComponent();
            this.type = type;
            this.id = id;
            // A null name becomes "", so both the file name and the file's first line can use it.
            this.name = name ?? "";
            viewModel = new ExportHistoryViewModel();
            DataContext = viewModel;
        }

        private void CalRange_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection keeps the previously chosen dates.
            if (calRange.SelectedDates.Count == 0)
            {
                return;
            }
            viewModel.StartDate = calRange.SelectedDates.Min();
            viewModel.EndDate = calRange.SelectedDates.Max();
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt",
                Filter = "Text|*.txt",
                DefaultExt = ".txt",
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // Without a range the window is 0 to long.MaxValue, so every message passes the
            // filter.
            long from = 0;
            long to = long.MaxValue;
            if (viewModel.TypeRange && viewModel.RangeText != "")
            {
                from = ToMilliseconds(viewModel.StartDate.Date);
                // The end is the midnight after EndDate, so [from, to) covers the whole last day:
                // three selected days span 72 hours.
                to = ToMilliseconds(viewModel.EndDate.Date.AddDays(1));
            }

            try
            {
                Cursor = Cursors.Wait;
                File.WriteAllText(dialog.FileName, BuildHistory(from, to), Encoding.UTF8);
                Close();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(ExportHistoryDialog), "Export fail:" + ex.Message);
                MessageBox.Show(this, Application.Current.Resources["ExportFailed"].ToString());
            }
            finally
            {
                // Resetting the cursor also runs after a failure, so the wait cursor never stays.
                Cursor = null;
            }
        }

        // Reads the messages page by page from the newest back to the start of the range; oldest first in the file.
        private string BuildHistory(long from, long to)
        {
            List<BaseMessage> messages = new List<BaseMessage>();
            BaseMessage first = null;
            while (true)
            {
                List<BaseMessage> page = type == TYPE_GROUP
                    ? DBManager.GetInstance().GetGroupMessagesByTarget(id, first, PAGE_SIZE, false)
                    : DBManager.GetInstance().GetMessagesByTarget(id, first, PAGE_SIZE, false);
                // A null or empty page means nothing older is left.
                if (page == null || page.Count == 0)
                {
                    break;
                }
                page = page.OrderBy(m => m.ServerTime).ThenBy(m => m.TrTime).ToList();
                // Messages outside the window are dropped from the result, but the page's oldest
                // message still moves the cursor below.
                messages.AddRange(page.Where(m => m.ServerTime >= from && m.ServerTime < to));
                first = page[0];
                // Paging stops once a page reaches before the window's start or comes back short.
                if (first.ServerTime < from || page.Count < PAGE_SIZE)
                {
                    break;
                }
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(name);
            foreach (BaseMessage message in messages.OrderBy(m => m.ServerTime).ThenBy(m => m.TrTime))
            {
                // A message with no display name is labelled by its Owner.
                string sender = string.IsNullOrEmpty(message.DisplayUserName) ? message.Owner : message.DisplayUserName;
                builder.AppendLine(TimeUtil.LongToUTC(message.ServerTime).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " " + sender + ": " + message.Msg);
            }
            return builder.ToString();
        }

        private static long ToMilliseconds(DateTime localDate)
        {
            // Calendar dates have no kind, which ToUniversalTime treats as local: at UTC+2 local
            // midnight becomes 22:00 UTC of the day before.
            return (long)localDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Handled is set before closing so the key goes no further.
                e.Handled = true;
                Close();
            }
        }
    }
}
