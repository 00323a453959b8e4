/*
 * Login result: a token, user name, numeric user id, competence and expire time, plus the status
 * fields.
 */
namespace LorraRex.Api.Account.Data
{
    class LoginData : DefaultData
    {
        public int competence { get; set; }
        public string token { get; set; }
        public string user_name { get; set; }
        public long expire_time { get; set; }
        public long user_id { get; set; }
    }
}
