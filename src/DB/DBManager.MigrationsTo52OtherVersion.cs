/*
 * Upgrades the database one generation at a time, from generation 46 through 52, with one private
 * method per step. Each step opens a connection through CreateConnection(true), reuses a single
 * SQLiteCommand for every statement it runs, and builds its SQL by concatenating DBConst
 * fragments. Several steps first ask CheckColumnExists or CheckTableExists, so running them again
 * skips work already present. Each step catches any exception and only logs it, so a failure never
 * propagates to the caller.
 */
using System;
using System.Data.SQLite;
using LetsCalendar;
using LorraRex.Data;
using LorraRex.Util;

namespace LorraRex.DB
{
    /// <summary>
    /// DB管理クラス
    /// </summary>
    internal partial class DBManager
    {
        /// <summary>
        /// 46世代から47世代へのDBマイグレーション
        /// </summary>
        private void From_46_To_47()
        {
            // The whole step shares one try block, so the first statement that throws skips every
            // statement after it, and the method still returns normally.
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand comm = new SQLiteCommand(conn);

                // SQLite rejects adding a column that already exists; without this check the error
                // would jump to the catch and the statement below would never run.
                if (!CheckColumnExists(comm, DBConst.BOARD_INFO_TABLE, DBConst.BOARD_INFO_TABLE_TEXT_DATA))
                {
                    comm.CommandText = DBConst.ADD_COLUMN_HEADER
                                + DBConst.BOARD_INFO_TABLE
                                + DBConst.ADD_COLUMN
                                + DBConst.BOARD_INFO_TABLE_TEXT_DATA
                                + DBConst.ADD_COLUMN_TEXT;
                    comm.ExecuteNonQuery();
                }

                // Runs whether or not the column was just added, so this statement executes on
                // every pass through this step.
                comm.CommandText = DBConst.DELETE_HEADER
                                + DBConst.CREATE_KEYMAPSTABLE_TABLE;
                comm.ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                // Only the stack trace is logged, not the exception message, and only at debug
                // level.
                LogUtil.GetInstance().Debug(GetType(), "An exception: " + e.StackTrace);
            }
        }

        /// <summary>
        /// 47世代から48世代へのDBマイグレーション
        /// </summary>
        private void From_47_To_48()
        {
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand comm = new SQLiteCommand(conn);

                // The column definition is one string mixing the literals -2, 2, 4, 1 and 100,
                // written via ToString, with the current account and the UUID setting read from
                // DataManager at the time this runs.
                comm.CommandText = DBConst.ADD_COLUMN_HEADER
                                + DBConst.FILTER_INFO_TABLE
                                + DBConst.ADD_COLUMN
                                + DBConst.FILTER_INFO_TABLE_FILTER_KIND
                                + DBConst.ADD_COLUMN_INTEGER + (-2).ToString() + DBConst.ADD_COLUMN_NOT_NULL
                                + DBConst.ADD_COLUMN_INTEGER + 2.ToString()
                                + DBConst.ADD_COLUMN_REFERENCE
                                + Convert.ToString(DataManager.GetInstance().GetAccount())?.Replace("'", "''")
                                + DBConst.ADD_COLUMN_TEXT + Convert.ToString(DataManager.GetInstance().GetSetting(SettingKeys.UUID))?.Replace("'", "''")
                                + DBConst.ADD_COLUMN_TEXT + 4.ToString()
                                + DBConst.ADD_COLUMN_TEXT + 1.ToString()
                                + DBConst.ADD_COLUMN_INTEGER + 100.ToString()
                                + DBConst.ADD_COLUMN_METHOD;
                comm.ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "An exception: " + e.StackTrace);
            }
        }

        /// <summary>
        /// 48世代から49世代へのDBマイグレーション
        /// </summary>
        private void From_48_To_49()
        {
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand comm = new SQLiteCommand(conn);

                // Each of the four checks on KEY_INFO_TABLE gates its own pair of statements, so a
                // column that already exists skips only its own pair; the pairs run in this order.
                if (!CheckColumnExists(comm, DBConst.KEY_INFO_TABLE, DBConst.KEY_INFO_TABLE_IS_CUMULATIVE_ASKING))
                {
                    comm.CommandText = DBConst.DELETE_KEYMAPSTABLE_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();

                    comm.CommandText = DBConst.DELETE_KEYMAPSTABLE_ASKING_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();
                }

                // Reached only if the previous pair did not throw, because all pairs share the
                // enclosing try.
                if (!CheckColumnExists(comm, DBConst.KEY_INFO_TABLE, DBConst.KEY_INFO_TABLE_ANSWER_EXPERT))
                {
                    comm.CommandText = DBConst.DELETE_AY_KEYMAPSTABLE_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();

                    comm.CommandText = DBConst.DELETE_AY_KEYMAPSTABLE_ASKING_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();
                }

                if (!CheckColumnExists(comm, DBConst.KEY_INFO_TABLE, DBConst.KEY_INFO_TABLE_ANSWER_BASIC))
                {
                    comm.CommandText = DBConst.DELETE_AE_KEYMAPSTABLE_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();

                    comm.CommandText = DBConst.DELETE_AE_KEYMAPSTABLE_ASKING_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();
                }

                if (!CheckColumnExists(comm, DBConst.KEY_INFO_TABLE, DBConst.KEY_INFO_TABLE_IS_SYNCED))
                {
                    comm.CommandText = DBConst.DELETE_PK_KEYMAPSTABLE_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();

                    comm.CommandText = DBConst.DELETE_PK_KEYMAPSTABLE_ASKING_COLUMN;
                    comm.ExecuteNonQuery();
                    comm.Cancel();
                }
            }
            catch (System.Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "An exception: " + e.StackTrace);
            }
        }

        /// <summary>
        /// 49世代から50世代へのDBマイグレーション
        /// </summary>
        private void From_49_To_50()
        {
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand comm = new SQLiteCommand(conn);

                // The delete is conditional, but the statement built by
                // DBSchema.GetCreateAskKeyTable below runs every time; if it fails, the failure is
                // only logged.
                if(CheckTableExists(comm, DBConst.QUOTATIONMAPSTABLE_TABLE))
                {
                    comm.CommandText = DBConst.DELETE_HEADER
                                + DBConst.QUOTATIONMAPSTABLE_TABLE;
                    comm.ExecuteNonQuery();
                }

                comm.CommandText = DBSchema.GetCreateAskKeyTable();
                comm.ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "An exception: " + e.StackTrace);
            }
        }

        /// <summary>
        /// 50世代から51世代へのDBマイグレーション
        /// </summary>
        private void From_50_To_51()
        {
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand comm = new SQLiteCommand(conn);

                // Builds one insert from literal pieces: -1L, 2 and 1, then DBConst.PLUS2MINUS200,
                // then expressions around KeyInfo.PREFIX_ANSWER_BASIC joined with
                // DBConst.DOUBLE_AMPERSAND and wrapped by BRACKET_ and BRACKET. No existence check
                // comes first, unlike the guarded steps, so each run of this step issues the
                // insert again.
                comm.CommandText = DBConst.INSERT_HEADER + DBConst.KEYMAPSTABLE
                    + DBConst.INSERT_RECORD_TEXT
                    + DBConst.BRACKET_ + (-1L).ToString()
                    + DBConst.COMMA + 2.ToString()
                    + DBConst.COMMA + 1.ToString()
                    + DBConst.COMMA + DBConst.PLUS2MINUS200
                    + DBConst.COMMA + KeyInfo.PREFIX_ANSWER_BASIC + "X" + KeyInfo.PREFIX_ANSWER_BASIC
                    + DBConst.COMMA + KeyInfo.PREFIX_ANSWER_BASIC + " " + 2.ToString()
                    + DBConst.COMMA + DBConst.BRACKET_ + 2.ToString()
                    + DBConst.DOUBLE_AMPERSAND + KeyInfo.PREFIX_ANSWER_BASIC + DBConst.MINUS_1
                    + DBConst.BRACKET
                    + DBConst.COMMA + 1.ToString()
                    + DBConst.COMMA + DBConst.BRACKET_ + KeyInfo.PREFIX_ANSWER_BASIC + DBConst.WITH_OUT
                    + DBConst.DOUBLE_AMPERSAND + " " + 2.ToString()
                    + DBConst.WITH_IN + DBConst.BRACKET
                    + DBConst.BRACKET
                    + DBConst.INSERT_RECORD_END;
                // Any constraint error from the insert lands in the catch below and is only
                // logged.
                comm.ExecuteNonQuery();
            }
            catch (System.Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "An exception: " + e.StackTrace);
            }

        }

        /// <summary>
        /// 51世代から52世代へのDBマイグレーション
        /// </summary>
        private void From_51_To_52()
        {
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                SQLiteCommand comm = new SQLiteCommand(conn);

                // The missing MINORITY_INFO_TABLE_TITLE_FONT column is the marker that this step
                // has not run; the two statements inside run only in that case.
                if(!CheckColumnExists
                    (comm, DBConst.MINORITY_INFO_TABLE, DBConst.MINORITY_INFO_TABLE_TITLE_FONT))
                {
                    // DIR_CHANGE_FONT must run before the statement built from DIR_FONT, because
                    // an exception here jumps to the catch and skips that second statement.
                    comm.CommandText = DBConst.DIR_CHANGE_FONT;
                    comm.ExecuteNonQuery();

                    comm.CommandText = DBConst.DELETE_HEADER
                                + DBConst.DIR_FONT;
                    comm.ExecuteNonQuery();
                }
            }
            catch (System.Exception e)
            {
                // As in the other steps, a failure here is only logged, so the caller cannot tell
                // from this method whether generation 52 was reached.
                LogUtil.GetInstance().Debug(GetType(), "An exception: " + e.StackTrace);
            }
        }
    }
}
