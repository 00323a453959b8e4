namespace LorraRex.DB.Data
{
    /// <summary>
    /// Names of the key tables' columns that contact and group keys share.
    /// </summary>
    public static class ContactIDKey
    {
        public const string KEY_VERSION = DBSchema.CONTACT_KEY_HASH_TYPE;
        public const string KEY_TIME = DBSchema.CONTACT_KEY_SEND_COUNT;
        public const string KEY_INFO = DBSchema.CONTACT_KEY_CREATE_DATE;
    }
}
