/*
 * Upgrades the SQLite schema one version step at a time, with one private method per step from
 * 66→67 through 74→75. Each step opens a connection through CreateConnection(true) and runs DDL or
 * a cleanup statement on a single SQLiteCommand. Most changes are guarded by CheckColumnExists or
 * CheckTableExists, so a step can run against a database that already holds that change. Statement
 * text comes from shared DDL arrays indexed by enum positions, and from DBSchema and other holder
 * classes. Any exception inside a step is caught and written to the debug log, so the method
 * returns normally and the rest of that step's statements are skipped.
 */
using log4net;
using System;
using System.Data.SQLite;
using LorraRex.Util;

namespace LorraRex.DB
{
    /*
     * DBテーブル操作クラス
     */
    partial class DBManager
    {
        /// <summary>
        /// Each block is keyed on one column or table; if that marker already exists, the whole
        /// block is skipped, including its index statements.
        /// </summary>
        private void From_66_To_67()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                // Every statement of this step shares this one command and connection; the command
                // is disposed when the using block ends.
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    if (!CheckColumnExists(cmd, TABLE_NAME_CARD, COLUMN_IS_BLOCK))
                    {
                        cmd.CommandText = CARD_DDL[(int)DDLPos.ADD_COLUMN_104];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_CARD];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = CARD_RECENT_DDL[(int)RecentDDLPos.CREATE_INDEX_CARDMEMBER_CARD_DATE];
                        cmd.ExecuteNonQuery();
                    }

                    if (!CheckColumnExists(cmd, TABLE_NAME_ACCOUNT, COLUMN_ONETAP_TALK))
                    {
                        cmd.CommandText = ACCOUNT_DDL[(int)DDLPos.ADD_COLUMN_105];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_ACCOUNT];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = CARD_RECENT_DDL[(int)RecentDDLPos.CREATE_INDEX_CARDMEMBER_ACCOUNT];
                        cmd.ExecuteNonQuery();
                    }

                    // The album media table is created before its indexes, since an index
                    // statement on a missing table would throw and, through the catch below, end
                    // the step.
                    if (!CheckTableExists(cmd, TABLE_NAME_ALBUM_MEDIA))
                    {
                        cmd.CommandText = DBSchema.GetCreateAlbumMediaTable();
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_ALBUM];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_ACCOUNT_ALBUM];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_ALBUM_MEDIA];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = ALBUM_MEDIA_DDL_INDEX[(int)AlbumMediaDDLPos.CREATE_INDEX_ALBUM_MEDIA_SYNCED];
                        cmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the stack trace string is logged here; the exception message is left out,
                // unlike the steps that log ex.Message.
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 66 to 67:%s" + ex.StackTrace);
            }
        }

        private void From_67_To_68()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    // The note table and the note file table are checked separately, so a database
                    // that already has one of them still gets the other.
                    if (!CheckTableExists(cmd, TABLE_NAME_NOTE))
                    {
                        cmd.CommandText = DBSchema.GetCreateNoteTable();
                        cmd.ExecuteNonQuery();
                    }

                    if (!CheckTableExists(cmd, TABLE_NAME_NOTE_FILE))
                    {
                        cmd.CommandText = DBSchema.GetCreateNoteFileTable();
                        cmd.ExecuteNonQuery();

                        // The note file index is only issued in the same pass that creates the
                        // table; an existing table gets no index statement from this step.
                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_NOTE_FILE];
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 67 to 68:%s" + ex.StackTrace);
            }
        }

        private void From_68_To_69()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    // コネクションフラグがAlbumカラム存在しない場合
                    if (!CheckColumnExists(cmd, TABLE_NAME_ALBUM, COLUMN_CONNECT_FLAG))
                    {
                        // In this step the index statement runs before the column is added; both
                        // are skipped when the album table already has the connect-flag column.
                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_ALBUM];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = ALBUM_DDL[(int)DDLPos.ADD_COLUMN_106];
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 68 to 69:" + ex.Message);
            }
        }

        private void From_69_To_70()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    // LATEST_INIT_SYNC_END_DATEカラム存在しない場合
                    if (!CheckColumnExists(cmd, TABLE_NAME_ACCOUNT, COLUMN_LATEST_INIT_SYNC_END_DATE))
                    {
                        // Both blocks in this step run the account index statement before their
                        // ALTER, so a database missing both columns executes that index statement
                        // twice.
                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_ACCOUNT];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = ACCOUNT_DDL[(int)DDLPos.ADD_COLUMN_107];
                        cmd.ExecuteNonQuery();
                    }
                    // ADD_ONETAP_NOTEカラム存在しない場合
                    if (!CheckColumnExists(cmd, TABLE_NAME_ACCOUNT, COLUMN_ADD_ONETAP_NOTE))
                    {
                        cmd.CommandText = COMMON_DDL_INDEX[(int)CommonDDLPos.CREATE_INDEX_ACCOUNT];
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = ACCOUNT_DDL[(int)DDLPos.ADD_COLUMN_108];
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 69 to 70:" + ex.Message);
            }
        }

        private void From_70_To_71()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    // Deletes file-info rows of the internal-task type whose size is above 400;
                    // for example, a row with size 401 is removed and one with size 400 is kept.
                    // The enum is cast to int, so the SQL compares against its numeric value. No
                    // existence check applies, so the same delete runs whenever this step does.
                    cmd.CommandText = "DELETE FROM " + TABLE_NAME_FILE_INFO + " WHERE " + COLUMN_FILE_TYPE + " = " + (int)Common.FILE_TYPE.INTERNAL_TASK + " AND " + COLUMN_SIZE + " > " + 400 + ";";
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 70 to 71:" + ex.Message);
            }
        }

        private void From_71_To_72()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    // The card-member account index statement runs only when the draft table was
                    // missing and has just been created.
                    if (!CheckTableExists(cmd, TABLE_NAME_CARD_DRAFT))
                    {
                        cmd.CommandText = DBSchema.GetCreateCardDraftTable();
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = CARD_RECENT_DDL[(int)RecentDDLPos.CREATE_INDEX_CARDMEMBER_ACCOUNT];
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 71 to 72:" + ex.StackTrace);
            }
        }

        private void From_72_To_73()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    // The two IMPROVE_SYNC statements run in this order on the same command. The
                    // row count returned by the first is stored in ret.
                    cmd.CommandText = IMPROVE_SYNC.DDL_1_FOR_73_TO_74;
                    int ret = cmd.ExecuteNonQuery();

                    cmd.CommandText = IMPROVE_SYNC.DDL_3_FOR_73_TO_74;
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 72 to 73:" + ex.StackTrace);
            }
        }

        private void From_73_To_74()
        {
            try
            {
                SQLiteConnection con = CreateConnection(true);
                using (SQLiteCommand cmd = new SQLiteCommand(con))
                {
                    // The timezone-inclusive create date column is the marker for this step; when
                    // it is absent, the member column is added first and its index is created
                    // afterwards.
                    if (!CheckColumnExists(cmd, TABLE_NAME_CARD, COLUMN_CREATE_DATE_TIMEZONE_INCLUDE))
                    {
                        cmd.CommandText = DDL_CARD_CREATE_DATE_FIX.DDL_MEMBER_ADD_COLUMN;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = DDL_CARD_CREATE_DATE_FIX.DDL_MEMBER_CREATE_INDEX;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "scheme from 73 to 74:" + ex.StackTrace);
            }
        }

        /// <summary>
        /// The body is empty, so this step executes no SQL and cannot throw.
        /// </summary>
        private void From_74_To_75()
        {

        }

    }
}
