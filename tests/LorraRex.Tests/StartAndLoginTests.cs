/*
 * Drives LoginViewViewModel the way the login view does: LoginWindowAction messages go through
 * WeakReferenceMessenger, and the replies come back the same way, against a local TestServer. The
 * constructor registers a handler that completes `answered` with the first action that is not
 * Busy, DoLogin or FocusEmailText. LogIn replaces that source, fills in mail and password, sends
 * DoLogin and waits for the reply. The tests cover a successful login that switches to the
 * account's own database, refused and failed logins, the reset-password mail, and the language
 * dictionaries. Dispose tears down the view model, the registration and the database.
 */
using System.Globalization;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.Api.Account.Data;
using LorraRex.Bean;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Properties;
using LorraRex.ViewModel;
using Xunit;
using static LorraRex.ViewModel.LoginWindowViewModel;

namespace LorraRex.Tests
{
    // The login form as LoginView drives it: LoginWindowAction messages in and out of LoginViewViewModel
    public class StartAndLoginTests : IDisposable
    {
        /// <summary>
        /// WeakReferenceMessenger holds recipients weakly, so this field keeps the handler alive
        /// for the whole test.
        /// </summary>
        private readonly object recipient = new object();
        private readonly LoginViewViewModel viewModel = new LoginViewViewModel();
        /// <summary>
        /// A TaskCompletionSource completes only once, so it is replaced before each reply the test
        /// expects; TrySetResult ignores any actions that arrive after the first.
        /// </summary>
        private TaskCompletionSource<LoginWindowAction> answered = new TaskCompletionSource<LoginWindowAction>();

        public StartAndLoginTests()
        {
            WeakReferenceMessenger.Default.Register<object, LoginWindowAction>(recipient, (_, action) =>
            {
                // DoLogin is this test's own outgoing message, which also reaches this recipient,
                // and Busy and FocusEmailText are intermediate steps, so skipping all three leaves
                // only the outcome to complete the source.
                if (action.Type != LoginWindowActionType.Busy && action.Type != LoginWindowActionType.DoLogin
                    && action.Type != LoginWindowActionType.FocusEmailText) answered.TrySetResult(action);
            });
        }

        public void Dispose()
        {
            viewModel.Dispose();
            // Unregistering stops this instance's handler from catching the messages of later
            // tests.
            WeakReferenceMessenger.Default.UnregisterAll(recipient);
            DBManager.CloseDB();
        }

        // Types mail and password and presses Login; the window's answer
        private async Task<LoginWindowAction> LogIn(TestServer server, string mail)
        {
            answered = new TaskCompletionSource<LoginWindowAction>();
            Settings.Default.Domain = server.Address;
            viewModel.Email = mail;
            viewModel.Password = "secret";
            // DoLogin is sent as a message, not as a direct call, so the view model's own message
            // handler starts the login.
            WeakReferenceMessenger.Default.Send(new LoginWindowAction { Type = LoginWindowActionType.DoLogin });
            return await answered.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Builds a login reply with the given status; the token "tok" and user_id 42 are what the
        /// first test checks were stored.
        /// </summary>
        private static TestServer Answering(int status, string user = "a@b.test") => new TestServer(200,
            "{\"status\":" + status + ",\"message\":\"ok\",\"competence\":2,\"token\":\"tok\",\"user_name\":\"" + user + "\",\"expire_time\":123,\"user_id\":42}");

        [Fact]
        public async Task Logging_in_signs_in_the_account_in_its_own_database_and_opens_the_main_window()
        {
            // the last session's account, its database still open
            AppState.SignIn("before").SetSetting(SettingKeys.Token, "old");
            string before = DataManager.GetInstance().GetAccount();
            // A fresh mail on every run gives the login an account, and so a database, that no
            // earlier run has touched.
            string user = "login" + Guid.NewGuid().ToString("N") + "@b.test";
            using var server = Answering(1, user);

            // The mail is padded with spaces, and the asserts below show that the request and the
            // account use it trimmed.
            var action = await LogIn(server, " " + user + " ");

            Assert.Equal(LoginWindowActionType.ShowMainWindow, action.Type);
            Assert.Equal(0, action.Param);
            // The mail is URL-escaped in the form body, and the login sends exactly one request.
            Assert.Contains("email=" + Uri.EscapeDataString(user) + "&", Assert.Single(server.Requests));
            Assert.Equal(user, DataManager.GetInstance().GetAccount());
            Assert.Equal(user, StaticRef.AccountID);
            Assert.Equal(42, DataManager.GetInstance().GetAccountId());
            Assert.Equal("tok", DBManager.GetInstance().GetSetting(SettingKeys.Token));
            // Closing the database and switching back to the earlier account reads "old", so each
            // account keeps its token in its own database.
            DBManager.CloseDB();
            DataManager.GetInstance().SetAccount(before);
            Assert.Equal("old", DBManager.GetInstance().GetSetting(SettingKeys.Token));
        }

        [Fact]
        public async Task A_refused_login_shows_the_dialog_the_window_has_for_it_and_lets_the_user_try_again()
        {
            using (var server = Answering((int)AccountStatus.INCORRECT_PASSWORD))
            {
                Assert.Equal(LoginWindowActionType.DialogPasswordFail, (await LogIn(server, "a@b.test")).Type);
            }
            // After a refusal the Login button is enabled again, so the user can retry.
            Assert.True(viewModel.LoginEnabled);

            using (var server = Answering((int)AccountStatus.CHANGE_PASSWORD))
            {
                var action = await LogIn(server, "a@b.test");
                Assert.Equal(LoginWindowActionType.ShowForceChangePassword, action.Type);
                // what ChangePasswordWindowViewModel reads the mail from
                Assert.Equal("a@b.test", ((Dictionary<string, object>)action.Param)[AccountData.CURRENT_USER_ID]);
            }

            using (var server = new TestServer(500, "{}"))
            {
                var action = await LogIn(server, "a@b.test");
                Assert.Equal(LoginWindowActionType.DialogServiceError, action.Type);
                // An HTTP 500 reply gives DialogServiceError with Param -1.
                Assert.Equal(-1, action.Param);
            }

            using (var server = Answering(1))
            {
                Assert.Equal(LoginWindowActionType.DialogInvalidEmail, (await LogIn(server, "not a mail")).Type);
                // A malformed mail is turned away before any request reaches the server.
                Assert.Empty(server.Requests);
            }
            Assert.True(viewModel.LoginEnabled);
        }

        [Fact]
        public async Task The_reset_mail_is_asked_for_the_typed_mail_and_an_unknown_mail_is_told()
        {
            // The reset dialog is opened first so the test can check that a successful request
            // closes it.
            viewModel.ShowResetPasswordDialog = true;
            using (var server = new TestServer(200, "{\"status\":1,\"message\":\"ok\"}"))
            {
                Settings.Default.Domain = server.Address;
                viewModel.ResetPassword("a@b.test");
                Assert.Equal(LoginWindowActionType.ShowSendResetMailDialog, (await answered.Task.WaitAsync(TimeSpan.FromSeconds(30))).Type);
                // The form body carries the mail with '@' escaped as %40.
                Assert.Equal("POST /api/accounts/reset_password email=a%40b.test", Assert.Single(server.Requests));
            }
            Assert.False(viewModel.ShowResetPasswordDialog);

            // The first reset already completed the old source, so a new one is needed for the
            // second answer.
            answered = new TaskCompletionSource<LoginWindowAction>();
            using (var server = new TestServer(200, "{\"status\":0,\"message\":\"no\"}"))
            {
                Settings.Default.Domain = server.Address;
                viewModel.ResetPassword("x@b.test");
                // Status 0 in the reset reply means the mail is not registered.
                Assert.Equal(LoginWindowActionType.ShowMailNotRegistDialog, (await answered.Task.WaitAsync(TimeSpan.FromSeconds(30))).Type);
            }
        }

        [Fact]
        public void A_first_start_takes_the_systems_language_and_each_language_offered_has_its_dictionary()
        {
            var culture = CultureInfo.CurrentCulture;
            string setting = Settings.Default.LanguageSetting;
            try
            {
                // An empty LanguageSetting stands for a first start, where GetLanguage falls back
                // on CurrentCulture; here zh-CN gives "Cn". The culture and setting are restored
                // in finally so other tests are not affected.
                Settings.Default.LanguageSetting = "";
                CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
                Assert.Equal("Cn", LanguageUtil.GetLanguage());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                Settings.Default.LanguageSetting = setting;
            }

            // the settings' list (SettingLanguageViewModel); LanguageUtil.SetLanguage loads Languages/StringResource_{code}.xaml
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Keys loads the XAML dictionary for a language and collects the x:Key attribute of
            // each top-level element into a set.
            ISet<string> Keys(string language) => XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Languages",
                "StringResource_" + new LanguageData(language).LanguageStr + ".xaml")).Root.Elements().Select(e => (string)e.Attribute(x + "Key")).ToHashSet();
            foreach (string language in new[] { "English", "Japanese", "Chinese" })
            {
                // The Korean keys serve as the reference, so each language offered must define
                // exactly the same set of keys.
                Assert.True(Keys("Korean").SetEquals(Keys(language)), language);
            }
        }
    }
}
