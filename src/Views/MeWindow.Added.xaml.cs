/*
 * Plays reminder voice files, opens schedule files and builds the item context menu for MeWindow's
 * tabs. Voice playback shares CurrReminder, SoundPlayer and VoiceTimer: HandleClickVoice starts
 * playback, and StopVoice, also run when the media ends, stops the player and the timer. Schedule
 * voice files play directly when they are already on disk and are downloaded otherwise. BuildMenu
 * chooses a list of menu ids by the current tab and turns each id into an item. MeDetailSummary
 * reaches it through BuildItemMenu.
 */
using LorraRex.DB.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorraRex.Views
{
    /// <summary>
    /// MeWindow members its other pieces call and no piece holds: the tab numbers, voice playing, schedule file opening, the item menu.
    /// </summary>
    public partial class MeWindow
    {
        /// <summary>MainTab's tabs, in the order MainTab_SelectionChanged reads them.</summary>
        private enum TabType
        {
            Reminder = 0,
            Schedule = 1,
            Summary = 2,
        }

        private bool CheckVoiceExists(Reminder reminder)
        {
            // A reminder has playable voice only when its path is non-empty and the file exists on
            // disk.
            return reminder != null && !string.IsNullOrEmpty(reminder.VoiceUrl) && File.Exists(reminder.VoiceUrl);
        }

        private void HandleClickVoice(Reminder reminder)
        {
            // "same" is read before StopVoice clears CurrReminder. Clicking the playing reminder
            // stops it. If that reminder's playback has already ended, VoiceTimer is off, so the
            // click plays it again.
            bool same = CurrReminder == reminder && VoiceTimer.IsEnabled;
            StopVoice(CurrReminder);
            if (same || !CheckVoiceExists(reminder))
            {
                return;
            }
            // The player is created once, on first use, so the MediaEnded handler is attached only
            // once.
            if (SoundPlayer == null)
            {
                SoundPlayer = new MediaPlayer();
                SoundPlayer.MediaEnded += (sender, e) => StopVoice(CurrReminder);
            }
            CurrReminder = reminder;
            SoundPlayer.Open(new Uri(reminder.VoiceUrl));
            SoundPlayer.Play();
            VoiceTimer.Start();
        }

        private void StopVoice(Reminder reminder)
        {
            VoiceTimer.Stop();
            SoundPlayer?.Stop();
            SoundPlayer?.Close();
            CurrReminder = null;
        }

        private void DownloadScheduleVoiceAndOpen(Reminder reminder, string schedulePath, string fileKey)
        {
            // A voice file already on disk plays at once, and its path becomes the reminder's
            // VoiceUrl. Otherwise the file is downloaded and opened.
            if (File.Exists(schedulePath))
            {
                reminder.VoiceUrl = schedulePath;
                HandleClickVoice(reminder);
                return;
            }
            DownloadScheduleFileAndOpen(reminder, schedulePath, fileKey);
        }

        private void DownloadScheduleImageAndOpen(Reminder reminder, string schedulePath, string fileKey, bool isPhoto)
        {
            DownloadScheduleFileAndOpen(reminder, schedulePath, fileKey);
        }

        private void DownloadScheduleVideoAndOpen(Reminder reminder, string schedulePath, string fileKey)
        {
            DownloadScheduleFileAndOpen(reminder, schedulePath, fileKey);
        }

        /// <summary>
        /// The item menu of the current tab: MenuReminder, MenuSchedule or MenuSummary name its items.
        /// </summary>
        private ContextMenu BuildMenu(Reminder item)
        {
            ContextMenu menu = new ContextMenu();
            // The Reminder and Schedule tabs have their own lists. Any other tab index uses
            // MenuSummary.
            List<int> menus = Tab_Index == (int)TabType.Reminder ? MenuReminder : Tab_Index == (int)TabType.Schedule ? MenuSchedule : MenuSummary;
            foreach (int menuId in menus)
            {
                MenuItem menuItem = null;
                // An id with no case here, or a builder that returns null, adds no item. The menu
                // keeps the order of the list.
                switch (menuId)
                {
                    case 12:
                        menuItem = MenuItemSafeBox(item);
                        break;
                    case 16:
                        menuItem = MenuItemChatRoom(item);
                        break;
                    case 17:
                        menuItem = MenuItemScheduleSetting(item);
                        break;
                    case 18:
                        menuItem = MenuItemReminderOthers(item);
                        break;
                    case 19:
                        menuItem = MenuItemReminderMe(item);
                        break;
                    case 21:
                        // The same delete id removes schedule history on the Schedule tab and the
                        // message on the other tabs.
                        menuItem = Tab_Index == (int)TabType.Schedule ? MenuItemDeleteScheduleHistory(item) : MenuItemDeleteMessage(item);
                        break;
                }
                if (menuItem != null)
                {
                    menu.Items.Add(menuItem);
                }
            }
            return menu;
        }

        /// <summary>The item menu for MeDetailSummary (opened from the summary tab).</summary>
        internal ContextMenu BuildItemMenu(Reminder item)
        {
            // Uses the current Tab_Index, so when opened from the summary tab it builds the
            // summary tab's menu.
            return BuildMenu(item);
        }
    }
}
