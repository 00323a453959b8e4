namespace LorraRex.DB.Data
{
    /// <summary>
    /// Results a message's sending ends with, as its Status keeps them.
    /// </summary>
    public enum RequestResult
    {
        AlbumMediaSendFailed = NetworkConstant.MESSAGE_DELIVERY_SENDING_FAIL,
    }
}
