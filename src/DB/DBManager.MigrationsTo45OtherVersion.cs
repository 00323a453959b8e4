/*
 * Upgrades the SQLite schema step by step from version 42 to 45, one private method per version.
 * Each change runs in its own try block on its own connection, and it checks for the table or
 * column first, so rerunning a step on an already upgraded database adds nothing twice. The
 * version row in the DatabaseInfo table is written only after a column step gets past its ALTER. A
 * failure is logged and swallowed, so the later blocks in the same method still run.
 */
using LorraRex.Util;
using System;
using System.Data.Common;
using System.Data.SQLite;
using static LorraRex.DB.DBSchema;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Runs four independent blocks. The two feedback table blocks leave the version alone. The
        /// version is set to 43 after each ImageCreateType column step, so if the Friend step fails
        /// but the Group step succeeds, the version still reads 43.
        /// </summary>
        private void From_42_To_43()
        {

            // Create Feed Back Table
            try
            {
                SQLiteConnection con = CreateConnection(true);
                SQLiteCommand command = new SQLiteCommand(con);

                // The existence check keeps a rerun from failing with a "table already exists"
                // error.
                if (!CheckTableExists(command, TableName.FeedBack))
                {
                    command.CommandText = GetCreateFeedbackTable();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the exception message. The exception does
                // not propagate, so control continues to the next block.
                LogUtil.GetInstance().Debug(GetType(), "Exception >>>>> " + e.StackTrace);
            }

            // Create Group Feed Back Table
            try
            {
                SQLiteConnection con = CreateConnection(true);
                SQLiteCommand command = new SQLiteCommand(con);

                if (!CheckTableExists(command, TableName.GroupFeedBack))
                {
                    command.CommandText = GetCreateGroupFeedbackTable();
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "Exception >>>>> " + e.StackTrace);
            }

            // Alter Column [ImageCreateType] To Friend Table
            try
            {
                SQLiteConnection con = CreateConnection(true);
                SQLiteCommand command = new SQLiteCommand(con);
                if (!CheckColumnExists(command, TableName.Friend, ColumnName.ImageCreateType))
                {
                    // SQLite fills the new INT column with NULL for existing rows, because no
                    // default is given.
                    command.CommandText = @"ALTER TABLE " + TableName.Friend + " ADD " + ColumnName.ImageCreateType + " INT";
                    command.ExecuteNonQuery();
                }
                // This update shares the try with the ALTER, so it is skipped if the ALTER throws.
                // It still runs when the column already existed.
                command.CommandText = @"UPDATE " + TableName.DatabaseInfo + " SET " + ColumnName.Version + "=43";
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "Exception >>>>> " + e.StackTrace);
            }

            // Alter Column [ImageCreateType] To GroupTable
            try
            {
                SQLiteConnection con = CreateConnection(true);
                SQLiteCommand command = new SQLiteCommand(con);
                if (!CheckColumnExists(command, TableName.Group, ColumnName.ImageCreateType))
                {
                    command.CommandText = @"ALTER TABLE " + TableName.Group + " ADD " + ColumnName.ImageCreateType + " INT";
                    command.ExecuteNonQuery();
                }
                command.CommandText = @"UPDATE " + TableName.DatabaseInfo + " SET " + ColumnName.Version + "=43";
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "Exception >>>>> " + e.StackTrace);
            }
        }

        private void From_43_To_44()
        {
            // Alter Column [IpRestrictionCheck] To Friend Table
            try
            {
                SQLiteConnection con = CreateConnection(true);
                SQLiteCommand command = new SQLiteCommand(con);
                // Follows the same check, add, then stamp pattern as the column steps above,
                // ending with version 44.
                if (!CheckColumnExists(command, TableName.Friend, ColumnName.IpRestrictionCheck))
                {
                    command.CommandText = @"ALTER TABLE " + TableName.Friend + " ADD " + ColumnName.IpRestrictionCheck + " INT";
                    command.ExecuteNonQuery();
                }
                command.CommandText = @"UPDATE " + TableName.DatabaseInfo + " SET " + ColumnName.Version + "=44";
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "Exception >>>>> " + e.StackTrace);
            }
        }

        private void From_44_To_45()
        {
            // Alter Column [FileNotDeleteAlert] To Friend Table
            try
            {
                SQLiteConnection con = CreateConnection(true);
                SQLiteCommand command = new SQLiteCommand(con);
                if (!CheckColumnExists(command, TableName.Friend, ColumnName.FileNotDeleteAlert))
                {
                    command.CommandText = @"ALTER TABLE " + TableName.Friend + " ADD " + ColumnName.FileNotDeleteAlert + " INT";
                    command.ExecuteNonQuery();
                }
                // The version reaches 45 even when FileNotDeleteAlert already existed, because the
                // update runs outside the if.
                command.CommandText = @"UPDATE " + TableName.DatabaseInfo + " SET " + ColumnName.Version + "=45";
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(GetType(), "Exception >>>>> " + e.StackTrace);
            }
        }

    }
}
