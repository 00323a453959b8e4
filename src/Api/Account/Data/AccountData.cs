namespace LorraRex.Api.Account.Data
{
    class AccountData : DefaultData
    {
        // key of the account's mail in the parameters handed to ChangePasswordWindow
        public const string CURRENT_USER_ID = "email";

        public string nickname { get; set; }
        public int type { get; set; }
    }
}
