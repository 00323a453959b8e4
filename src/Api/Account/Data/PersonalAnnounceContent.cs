/*
 * Holds an id, an inviter and a title for one personal announcement.
 */
namespace LorraRex.Api.Account.Data
{
    class PersonalAnnounceContent
    {
        public long id {  get; set; }
        public string inviter {  get; set; }
        public string title {  get; set; }
    }
}
