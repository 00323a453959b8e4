/*
 * Checks the account calls against a local TestServer by pointing Settings.Default.Domain at it
 * and turning AccountManager's success and error callbacks into one awaited task. Each test then
 * checks the returned object and the raw requests the server recorded, each written as method,
 * path and form body.
 */
using LorraRex.Api.Account;
using LorraRex.Api.Account.Data;
using LorraRex.Properties;
using Xunit;

namespace LorraRex.Tests
{
    public class LoginTests
    {
        private static Task<object> LogIn(TestServer server, string mail = "a@b.test")
        {
            Settings.Default.Domain = server.Address;
            var result = new TaskCompletionSource<object>();
            // Both callbacks complete one task, so the caller gets either the login data or the
            // error and tells them apart by type.
            AccountManager.GetInstance().OPLogin(data => result.TrySetResult(data), error => result.TrySetResult(error),
                mail, "secret", "desk", "uuid-1", 0, "00:11", "device-1");
            // A callback that never fires ends in a timeout after 30 seconds instead of hanging
            // the test.
            return result.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task OPLogin_posts_the_form_and_reads_the_login_data()
        {
            using var server = new TestServer(200, "{\"status\":1,\"message\":\"ok\",\"competence\":2,\"token\":\"tok\",\"user_name\":\"a@b.test\",\"expire_time\":123,\"user_id\":42}");

            var data = Assert.IsType<LoginData>(await LogIn(server));

            Assert.Equal("tok", data.token);
            Assert.Equal(42, data.user_id);
            // The form is URL-encoded: @ becomes %40 and : becomes %3A.
            Assert.Equal("POST /api/accounts/enterprise/enterprise_account_login email=a%40b.test&password=secret&name=desk&uuid=uuid-1&remote_delete=0&mac=00%3A11&device_id=device-1",
                Assert.Single(server.Requests));
        }

        [Fact]
        public async Task OPLogin_retries_a_failing_server_three_times_then_reports_the_error()
        {
            using var server = new TestServer(500, "{\"status\":0}");

            var error = Assert.IsAssignableFrom<Exception>(await LogIn(server));

            Assert.Equal(500, LorraRex.Api.Net.NetUtil.GetInstance().GetHttpStatus(error as System.Net.WebException));
            // Four requests are one first try plus three retries, each answered with 500.
            Assert.Equal(4, server.Requests.Count);
        }

        [Fact]
        public async Task OPLogin_sends_a_mail_with_a_plus_sign_as_typed()
        {
            using var server = new TestServer(200, "{\"status\":1}");
            await LogIn(server, "a+b@c.test");

            // The limit of 3 keeps the body whole; index 2 is what follows method and path.
            string body = Assert.Single(server.Requests).Split(' ', 3)[2];
            // Form decoding reads an unencoded plus as a space, so this proves the plus was
            // encoded.
            Assert.Equal("a+b@c.test", System.Web.HttpUtility.ParseQueryString(body)["email"]);
        }

        [Fact]
        public async Task ResetPassword_sends_a_mail_with_a_plus_sign_as_typed()
        {
            using var server = new TestServer(200, "{\"status\":1,\"message\":\"ok\"}");
            Settings.Default.Domain = server.Address;
            var result = new TaskCompletionSource<object>();
            AccountManager.GetInstance().ResetPassword(data => result.TrySetResult(data), error => result.TrySetResult(error), "a+b@c.test");
            await result.Task.WaitAsync(TimeSpan.FromSeconds(30));

            string body = Assert.Single(server.Requests).Split(' ', 3)[2];
            Assert.Equal("a+b@c.test", System.Web.HttpUtility.ParseQueryString(body)["email"]);
        }
    }
}
