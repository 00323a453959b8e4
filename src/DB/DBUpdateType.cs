namespace LorraRex.DB
{
    /// <summary>
    /// What DBManager.SaveMessageState did: made a new row or changed the one there.
    /// </summary>
    public enum DBUpdateType
    {
        None = 0,
        Insert = 1,
        Update = 2
    }
}
