/*
 * Checks that settings written through DataManager survive closing the database and reopening the
 * same account.
 */
using LorraRex.Data;
using LorraRex.DB;
using Xunit;

namespace LorraRex.Tests
{
    public class SettingsTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        [Fact]
        public void A_setting_a_panel_saves_is_read_back_after_the_account_is_opened_again()
        {
            AppState.SignIn("set");
            string account = DataManager.GetInstance().GetAccount();
            // as SettingNotifications and SettingFile save them
            DataManager.GetInstance().SetSetting(SettingKeys.BalloonDisplayText, "1");
            DataManager.GetInstance().SetSetting(SettingKeys.DownloadPath, "/tmp/downloads");

            // Closing the database and calling SetAccount with the saved account name reopens that
            // account's store, so the reads below go through the reopened database.
            DBManager.CloseDB();
            DataManager.GetInstance().SetAccount(account);

            Assert.Equal("1", DataManager.GetInstance().GetSetting(SettingKeys.BalloonDisplayText));
            Assert.Equal("/tmp/downloads", DataManager.GetInstance().GetSetting(SettingKeys.DownloadPath));
        }
    }
}
