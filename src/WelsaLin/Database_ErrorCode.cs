namespace WelsaLin;

/// <summary>
/// SQLite result codes the native store reports in its Database errors.
/// </summary>
internal enum Database_ErrorCode
{
    SQLITE_CONSTRAINT_PRIMARYKEY = 1555,
}
