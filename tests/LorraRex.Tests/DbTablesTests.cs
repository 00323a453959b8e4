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
    }
}
