/*
 * Tests group creation and the admin-level and ban rules read by the group screens. The creation
 * test sends create_room to a TestServer and saves the group from the answer's meta_data and
 * account_list. It then caches a GroupInfo and checks the owner, admin, private-chat and ban
 * reads. The second test builds an admin level bit by bit and toggles bans on a GroupInfo alone.
 */
using System.Text.Json.Nodes;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Properties;
using LorraRex.Util;
using Xunit;

namespace LorraRex.Tests
{
    // Creating a group as the create-group window does, and the member and admin rules its screens read
    public class GroupTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        /// <summary>
        /// One hour from now in milliseconds. It is used as ann's B value, which the tests expect
        /// to count as a ban still in force.
        /// </summary>
        private static long Later() => TimeUtil.GetCurrentMilliseconds() + 3600000;

        private static GroupInfo Group(long id, string memberList, long adminLevel) => new GroupInfo(id, memberList, "Team", "", 0, "", 0, false, 0, false, 1, "",
            0, false, 0, 0, 0, false, 0, 0, "", adminLevel, "", 0, 0, 2, 1, 0, "", "", 0, "", 0, 0, 0, 0, 0, 0, 0, true, true, 0, "", 0, 0, false, false, "");

        // CreateGroupMemberListViewModel.CreateGroup (the view model itself loads WPF types): the request, then the
        // group saved from the answer's meta_data and account_list
        [Fact]
        public async Task A_created_group_is_saved_with_the_member_list_the_server_answers()
        {
            AppState.SignIn("group");
            string me = DataManager.GetInstance().GetAccount();
            // The owner and admin checks below are expected to pick out me from this list. Ann is
            // the only entry with a B value.
            string members = "[{\"P\":11,\"U\":1,\"N\":\"" + me + "\",\"I\":\"Me\"},{\"P\":0,\"U\":2,\"N\":\"ann\",\"I\":\"Ann\",\"B\":" + Later() + "}]";
            using var server = new TestServer(200, "{\"code\":1,\"meta_data\":{\"id\":5001,\"photo\":\"\"},\"account_list\":" + members + "}");
            Settings.Default.Domain = server.Address;
            var body = new JsonObject { ["display_name"] = "Team", ["invitees"] = new JsonArray("ann") };

            var answer = new TaskCompletionSource<object>();
            AccountManager.GetInstance().CreateChatroomV4(data => answer.TrySetResult(data), error => answer.TrySetResult(error), me, "", body);
            var created = Assert.IsType<JsonObject>(await answer.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            // Gives 5001 from the canned meta_data.
            long groupId = long.Parse(CommonUtil.GetJsonObjectFromJson(created, "meta_data")["id"].ToString());
            string accountList = ((JsonArray)created["account_list"]).ToString();
            // Setting this bit from 0 is what makes BlockPrivateChat false below. The second test
            // leaves it unset and expects true.
            long adminLevel = CommonUtil.GetAdminLevelResult(0, ConstantUtil.ADMIN_LEVEL_PRIVATE_MESSAGE_PERMISSION, true);
            // Returns the group id when the row is new; a second call with the same id returns -1.
            long saved = DBManager.GetInstance().CreateNewGroup(groupId, 1, me, -1, accountList, "Team", 1, true,
                0, "", 0, false, adminLevel, 0, "", "", 0, true, 0, 0, false, false);
            // the group as the screens get it from the cache (the program reads group_info rows back through
            // GetGroupInfoFromReader, whose column names are hidden strings)
            DataManager.GetInstance().SetGroupInfo(groupId, Group(groupId, accountList, adminLevel));

            // The body is sent as compact JSON, with the keys in insertion order.
            Assert.Equal("POST /api/rooms/create_room {\"display_name\":\"Team\",\"invitees\":[\"ann\"]}", Assert.Single(server.Requests));
            Assert.Equal(groupId, saved);
            Assert.Equal(-1, DBManager.GetInstance().CreateNewGroup(groupId, 1, me, -1, "[]", "Again", 1, true));
            GroupInfo group = DataManager.GetInstance().GetGroupInfo(groupId);
            Assert.Equal(me, DataManager.GetInstance().CheckGroupOwner(group));
            Assert.True(DataManager.GetInstance().CheckIsSelfAdmin(group));
            Assert.False(group.BlockPrivateChat());
            Assert.True(CommonUtil.CheckIsBan(group, "ann"));
            Assert.False(CommonUtil.CheckIsBan(group, me));
        }

        [Fact]
        public void Admin_level_bits_and_bans_read_as_the_settings_screens_set_them()
        {
            // GetAdminLevelResult sets the given bit when the flag is true and clears it when
            // false.
            long level = CommonUtil.GetAdminLevelResult(0, ConstantUtil.ADMIN_LEVEL_ADD_MEMBERS, true);
            level = CommonUtil.GetAdminLevelResult(level, ConstantUtil.ADMIN_LEVEL_BLOCK_CALL, true);
            level = CommonUtil.GetAdminLevelResult(level, ConstantUtil.ADMIN_LEVEL_BLOCK_POST, true);
            // Clearing BLOCK_POST right after setting it leaves the level as though it had never
            // been set. Only the ADD_MEMBERS and BLOCK_CALL bits remain, giving 0b1000000100.
            level = CommonUtil.GetAdminLevelResult(level, ConstantUtil.ADMIN_LEVEL_BLOCK_POST, false);
            GroupInfo group = Group(9, "[{\"P\":0,\"U\":2,\"N\":\"ann\"},{\"P\":9,\"U\":3,\"N\":\"joe\"}]", level);

            Assert.Equal(0b1000000100, level);
            // Remove-members has no bit set, so it is false. The block-call bit makes group calls
            // false, and the private-message permission is unset, so private chat is blocked.
            Assert.Equal((true, false, false, true, true), (group.CanAddMembers(), group.CanRemoveMembers(), group.CanGroupCall(), group.CanCreateEditPosts(), group.BlockPrivateChat()));

            // Banning rewrites ann's entry in MemberList and leaves joe's entry in place.
            group.SetIsBanned("ann", true);
            Assert.True(CommonUtil.CheckIsBan(group, "ann"));
            Assert.Contains("\"N\":\"joe\"", group.MemberList);
            // With a null name and false, the listed contacts are unbanned, matched by account
            // name.
            group.SetIsBanned(null, false, new List<Contact> { new Contact(0, "ann", "", "Ann", "", false, false, "", "", false, "", "", "", 0, false, false, false, 0, 0, false, "", 0, 2, 0, false, "", 0, -1, 0, 0, 0, 0) });
            Assert.False(CommonUtil.CheckIsBan(group, "ann"));
            // A name not in the member list gives 0.
            Assert.Equal(0, group.GetBanExpiredTime("nobody"));
        }
    }
}
