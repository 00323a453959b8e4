/*
 * Builds one newline-separated SQLite script of index statements; IF NOT EXISTS lets it be rerun
 * without errors.
 */
using System.Data.SQLite;

namespace LorraRex.DB
{
    internal partial class DBSchema
    {
        public static string GetCreateIndexSQL()
        {
            string str = "";

            // The UNIQUE index makes inserting a duplicate DocumentID fail, and creating it fails
            // if duplicates already exist.
            str += @"CREATE UNIQUE INDEX IF NOT EXISTS IDX_BROWSER_DOCUMENT ON BROWSER_DOCUMENT(DocumentID); " + "\n";
            str += @"CREATE INDEX IF NOT EXISTS IDX_BROWSER_DOCUMENT_2 ON BROWSER_DOCUMENT(CONVERSIONSTATE); " + "\n";
            str += @"CREATE INDEX IF NOT EXISTS IDX_BROWSER_CONVERTER ON BROWSER_CONVERTER(ConvUnqGUID); " + "\n";

            return str;
        }
    }
}
