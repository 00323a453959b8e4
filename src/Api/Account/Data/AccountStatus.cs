namespace LorraRex.Api.Account.Data
{
    // status of an account answer (DefaultData.status)
    enum AccountStatus
    {
        SUCCESS = 1,
        INCORRECT_PASSWORD = 2
    }
}
