/*
 * A member-search request: an action kind, an untyped payload, the search text and a chat room id.
 */
namespace LorraRex.Util.NewMvvmAction
{
    public class SearchMemberAction
    {
        public SearchMemberActionType Type { get; set; }
        public object Param { get; set; }
        public string Text { get; set; }
        public string ChatroomId { get; set; }
    }
}
