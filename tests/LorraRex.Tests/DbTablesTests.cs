using LorraRex.DB;
using LorraRex.DB.Data;
using Xunit;

namespace LorraRex.Tests
{
    public class DbTablesTests : IDisposable
    {
        public void Dispose() => DBManager.CloseDB();

        // MainMenuViewModel.InitEnterpriseList keeps the server's enterprise members; an op user's member pickers list them
        [Fact]
        public void Enterprise_members_are_kept_and_listed_for_the_member_pickers()
        {
            DBManager db = AppState.SignIn("emp");
            db.AddEnterpriseMember("emp_a", "Old name", "", false);
            db.AddEnterpriseMember("emp_a", "Emp A", "photo1", true);

            List<Contact> members = new List<Contact>();
            db.GetEnterpriseMemberList(ref members);
            Contact member = Assert.Single(members);
            Assert.Equal(("emp_a", "Emp A", "photo1", true), (member.AccountName, member.DisplayName, member.PhotoKey, member.HaveKey));
        }

        // MainChatViewModel.SaveAlbumMessage saves the images under the album id, the unique id its message reads them by
        [Fact]
        public void An_album_being_sent_keeps_its_images_under_the_album_id()
        {
            DBManager db = AppState.SignIn("alb");
            var files = new List<Tuple<string, string, string>> { Tuple.Create("s1.jpg", "b1.jpg", ""), Tuple.Create("s2.jpg", "b2.jpg", "") };

            Assert.True(db.SaveAlbumMedias("me@uuid@1", "pw", files, false, 3, "me"));
            Assert.Contains("s1.jpg", db.GetAlbumMediaMsg(1));
            Assert.Contains("s2.jpg", db.GetAlbumMediaMsg(2));
            db.DeleteAlbumMediaByAlbumId("me@uuid@1");
            Assert.Equal("", db.GetAlbumMediaMsg(1));
        }

        // GetMessageManager.UpdateLocalGroupMemberData fetches the members of the groups whose member list time changed;
        // deleting a main group deletes its sub rooms (GetSubChatroomIdByMainGroupId), each with its read marks
        [Fact]
        public void Groups_to_refresh_and_sub_rooms_are_found_on_group_info()
        {
            DBManager db = AppState.SignIn("sub");
            db.CreateNewGroup(100, 1, "me", -1, "[]", "Main", 1, true);
            db.CreateNewGroup(101, 1, "me", -1, "[]", "Sub 1", 1, true, mainChatroomId: 100);
            db.CreateNewGroup(102, 1, "me", -1, "[]", "Sub 2", 1, true, mainChatroomId: 100);
            db.UpdateGroupMemberModifyTime(100, 5);

            Assert.Equal(new Dictionary<long, long> { [101] = 7 }, db.CheckGroupMemberUpdate(new Dictionary<long, long> { [100] = 5, [101] = 7, [999] = 9 }));

            db.SaveGroupRead(101, "ann", 50);
            Assert.Equal(new List<long> { 101, 102 }, db.GetSubChatroomIdByMainGroupId(100));
            db.DeleteGroup(101);
            Assert.Empty(db.GetGroupRead(101));
            Assert.Equal(new List<long> { 102 }, db.GetSubChatroomIdByMainGroupId(100));
        }
    }
}
