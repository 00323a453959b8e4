/*
 * Each constant aliases a DBSchema message column, so writes made through these names reach the
 * same columns as the rest of the message code.
 */
namespace LorraRex.DB
{
    /// <summary>
    /// The message columns DecodeDecodeFailBotMessage (DBManager.AnnounceIdAndBotDecode) writes back.
    /// </summary>
    internal static class KeyProto
    {
        public const string SHOW = DBSchema.MESSAGE_SHOW;
        public const string MESSAGE = DBSchema.MESSAGE_MSG;
        public const string HASH_TYPE = DBSchema.MESSAGE_HASH_TYPE;
        public const string STATUS = DBSchema.MESSAGE_STATUS;
        public const string READ_COUNT = DBSchema.MESSAGE_READ_COUNT;
    }
}
