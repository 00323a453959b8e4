namespace LorraRex.Api.Account.Data
{
    // status of an account answer (DefaultData.status)
    enum AccountStatus
    {
        SUCCESS = 1,
        INCORRECT_PASSWORD = 2,
        // the login answers that LoginWindow has a dialog for (values picked: the server's are not known here)
        UNKNOWN_USER = 3,
        MAC_FAIL = 4,
        PERMISSION_DENY = 5,
        CHANGE_PASSWORD = 6
    }
}
