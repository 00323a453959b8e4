namespace LorraRex.DB
{
    /// <summary>
    /// The kind of a tag member, as DBManager.TagContactGroupSync writes it.
    /// </summary>
    public enum ContactType
    {
        USER = TAG_TYPE.TAG_TYPE_USER,
        GROUP = TAG_TYPE.TAG_TYPE_GROUP,
        BOT = TAG_TYPE.TAG_TYPE_BOT
    }
}
