/*
 * Adds an array of UserData records, user_list, to the DefaultData fields.
 */
using LorraRex.DB.Data;

namespace LorraRex.Api.Account.Data
{
    class SearchUserData : DefaultData
    {
        public UserData[] user_list { get; set; }
    }
}
