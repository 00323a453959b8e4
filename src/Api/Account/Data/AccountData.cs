namespace LorraRex.Api.Account.Data
{
    class AccountData : DefaultData
    {
        public string nickname { get; set; }
        public int type { get; set; }
    }
}
