namespace LorraRex.DB.Data.Chat
{
    /// <summary>
    /// Column a quoted album image is found by (see DBManager.GetQuoteMessageFromReader).
    /// </summary>
    public static class ChatAlbumMedia
    {
        public const string KEY_HASH = DBSchema.ALBUM_MEDIA_GLOBAL_ID;
    }
}
