/*
 * Checks how CommonUtil.GetCurrentVersionStatus grades this client's version against the server's
 * latest and lowest versions.
 */
using LorraRex.Api.Account;
using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    public class UpdateAndVersionTests
    {
        private static int Status(string latest, string lowest) =>
            CommonUtil.GetCurrentVersionStatus("{\"latest_version\":\"" + latest + "\",\"lowest_version\":\"" + lowest + "\"}");

        [Fact]
        public void The_servers_versions_tell_latest_newer_or_too_old()
        {
            string mine = AccountManager.getClient_ver();
            string newer = mine + ".1";

            // A version equal to latest gives 503, behind latest but at lowest gives 505, below
            // lowest gives 504, and unparsable text gives 501.
            Assert.Equal(503, Status(mine, mine));
            Assert.Equal(505, Status(newer, mine));
            Assert.Equal(504, Status(newer, newer));
            Assert.Equal(501, CommonUtil.GetCurrentVersionStatus("not json"));
        }
    }
}
