/*
 * Brings the SQLite schema forward one version at a time, with one private method for each step
 * from 25 through 34 that creates tables, adds or drops columns and runs follow-up updates. Each
 * method splits its work into independent try blocks, and every block opens its own connection
 * through CreateConnection(true) and builds a fresh command on it. Most table and column additions
 * first ask CheckTableExists or CheckColumnExists and skip the statement when the object is
 * already there, while the rest run unguarded. Any exception is logged at debug level and
 * swallowed, so a failing block never stops the blocks after it or the caller.
 */
using log4net.Repository.Hierarchy;
using LorraRex.Calendar;
using LorraRex.DataStreaming;
using LorraRex.DB;
using LorraRex.DB.DataRepo;
using LorraRex.DB.DataRepoV2;
using LorraRex.DTO;
using LorraRex.DTO.Autocomplete;
using LorraRex.DTO.Messaging;
using LorraRex.DTO.SurveyForm;
using LorraRex.DTO.Tag;
using LorraRex.DTO.Task;
using LorraRex.DTO.Timeline;
using LorraRex.DTO.Transcript;
using LorraRex.File.Data;
using LorraRex.Util;
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Windows;
using LorraRex.Words;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Creates the post cache and post read tables when absent, then adds a workspace key
        /// column to the task deletion table and runs the mark-all-deleted update; the three blocks
        /// run in this order and each can fail without stopping the others.
        /// </summary>
        private void From_25_To_26()
        {
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // The create statement is issued only when the table is missing, so a database
                // that already has it passes through this block unchanged.
                if(!this.CheckTableExists(cmd, DBSchema.POST_TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreatePostCacheTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message; execution continues
                // with the next block.
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_25_to_26 ::" + ex.StackTrace);
            }

            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                if (!this.CheckTableExists(cmd, DBSchema.POST_READ_TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreatePostReadTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_25_to_26 ::" + ex.StackTrace);
            }

            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);

                // The ALTER runs only when the column is missing, but the update below runs in
                // either case.
                if(!this.CheckColumnExists(cmd, TaskDeletionDTO.TABLE_NAME, TaskDeletionDTO.COL_WORKSPACE_KEY))
                {
                    cmd.CommandText = DBSchema.GetAlterTaskDeletionAddWorkspaceKeyColumn();
                    cmd.ExecuteNonQuery();
                }

                // Shares the try with the column check and ALTER, so if either of those throws,
                // this update is skipped for this run.
                cmd.CommandText = DBSchema.GetUpdateTaskDeletionMarkAllDeleted();
                cmd.ExecuteNonQuery();

            }
            catch(Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_25_to_26 ::" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Issues two schema statements with no existence checks: the task deletion workspace key
        /// column (the same statement From_25_To_26 guards) and a system-generated column on the
        /// task table. Any error either statement raises is caught and only its message is logged.
        /// </summary>
        private void From_26_To_27()
        {
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // Same statement as the guarded one in From_25_To_26, run here without
                // CheckColumnExists.
                cmd.CommandText = DBSchema.GetAlterTaskDeletionAddWorkspaceKeyColumn();
                cmd.ExecuteNonQuery();
            }
            catch(Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }

            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandText = DBSchema.GetAlterTaskTableAddSystemGeneratedColumn();
                cmd.ExecuteNonQuery();
            }
            catch(Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }
        }

        /// <summary>
        /// Runs three unguarded task deletion statements in a fixed order: the path alteration with
        /// a real-time key column, the company key column, then the path column drop. Each has its
        /// own try, so later statements are still attempted when an earlier one throws, and only
        /// the message is logged.
        /// </summary>
        private void From_27_To_28()
        {
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandText = DBSchema.GetAlterTaskDeletionAlterPathAddRealTimeKeyColumn();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }

            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandText = DBSchema.GetAlterTaskDeletionAddCompanyKeyColumn();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }

            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // Attempted last and regardless of whether the two blocks above succeeded.
                cmd.CommandText = DBSchema.GetAlterTaskDeletionDropPathColumn();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }
        }

        /// <summary>
        /// Adds the tag table and the tag-contact table, each only when missing and each in its own
        /// block, so failing to create one does not prevent the other.
        /// </summary>
        private void From_28_To_29()
        {
            //Add new Tag Table
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                if (!this.CheckTableExists(cmd, DBSchema.TAG_TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreateTagTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // As elsewhere in this method, only the stack trace reaches the log.
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_28_to_29 ::" + ex.StackTrace);
            }

            //Add new Tag_Contact Table
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                if (!this.CheckTableExists(cmd, DBSchema.TAG_CONTACT_TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreateTagContactTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_28_to_29 ::" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Single guarded step: creates the table named by BroadcastMessageDTO.TABLE_NAME only when
        /// it does not exist yet.
        /// </summary>
        private void From_29_To_30()
        {
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                if (!this.CheckTableExists(cmd, BroadcastMessageDTO.TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreateBroadcastMessageTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_29_to_30 ::" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Six blocks: three guarded table creations followed by three unguarded real-time key
        /// statements on the completion, deleted message and deleted chatroom tables. The creation
        /// blocks log the stack trace, the alteration blocks log only the message.
        /// </summary>
        private void From_30_To_31()
        {
            /** Deleted Message */
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                if (!this.CheckTableExists(cmd, DTO.DeleteMessage.DeletedMessageDTO.TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreateDeletedMessageTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_30_to_31 ::" + ex.StackTrace);
            }

            /** Deleted Chatroom */
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                if (!this.CheckTableExists(cmd, DTO.DeleteMessage.DeletedChatroomDTO.TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreateDeletedChatroomTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_30_to_31 ::" + ex.StackTrace);
            }

            /** Host Operation */
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // The existence check uses HostOperationDTO.TABLE_NAME, while the statement issued
                // when it is missing comes from GetCreateUnfinishedTaskTable.
                if (!this.CheckTableExists(cmd, DTO.HostOperation.HostOperationDTO.TABLE_NAME))
                {
                    cmd.CommandText = DBSchema.GetCreateUnfinishedTaskTable();
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_30_to_31 ::" + ex.StackTrace);
            }

            /** Table CompleteDTO */
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // No existence check, so this statement is sent every time the method runs; any
                // error is logged by message only and the next block still runs.
                cmd.CommandText = DBSchema.GetAlterCompletionDTORealTimeKey();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }

            /** Table Deleted Message */
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // Comes after the creation block for the deleted message table, so the table is
                // present here unless that creation threw.
                cmd.CommandText = DBSchema.GetAlterDeletedMessageRealTimeKey();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }

            /** Table Deleted Chatroom */
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // Same ordering as above: the deleted chatroom table was created earlier in this
                // method unless that block failed.
                cmd.CommandText = DBSchema.GetAlterDeletedChatroomRealTimeKey();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }
        }

        /** Compatibility need to be linked to the ReferenceNumber */
        private void From_31_To_32()
        {
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // The reference number column is added only when CheckColumnExists reports it
                // missing.
                if (!this.CheckColumnExists(cmd, DTO.Compatibility.CompatibilityDTO.TABLE_NAME, DTO.Compatibility.CompatibilityDTO.COL_REFERENCE_NUMBER))
                {
                    cmd.CommandText = DBSchema.GetAlterTableCompatibilityAddReferenceNumber();
                    cmd.ExecuteNonQuery();
                }
                // Runs whether or not the column was just added, so every call to this method
                // reissues the reference number update; an exception from the check or the ALTER
                // skips it.
                cmd.CommandText = DBSchema.GetUpdateRunReferenceNumberForEachCompatibility();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_31_to_32 ::" + ex.StackTrace);
            }
        }

        /** Custom Definition */
        private void From_32_To_33()
        {
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                // Adds the workspace key column to the definition table only when it is not
                // already there.
                if (!this.CheckColumnExists(cmd, DefinitionDTO.TABLE_NAME, DefinitionDTO.COL_WORKSPACE_KEY))
                {
                    cmd.CommandText = DBSchema.GetAlterTableWorkspaceKeyAddDefinitionTable();
                    cmd.ExecuteNonQuery();
                }
                // Issued unconditionally after the check, including when the column already
                // existed; it shares the try, so a failed ALTER skips it.
                cmd.CommandText = DBSchema.GetUpdateWorkspaceKeyAddDefinitionTable();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_32_to_33 ::" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same add-then-update pattern for the comment table: add the reference number column if
        /// missing, then always run the reference number update.
        /// </summary>
        private void From_33_To_34()
        {
            try
            {
                SQLiteConnection conn = this.CreateConnection(true);
                SQLiteCommand cmd = new SQLiteCommand(conn);
                if (!this.CheckColumnExists(cmd, CommentDTO.TABLE_NAME, CommentDTO.COL_REFERENCE_NUMBER))
                {
                    cmd.CommandText = DBSchema.GetAlterAddColumnComment_ReferenceNumber();
                    cmd.ExecuteNonQuery();
                }
                // Reached only when the check and any ALTER above completed without throwing.
                cmd.CommandText = DBSchema.GetUpdateReferenceNumberForComment();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Logs the stack trace only; the exception does not propagate out of this method.
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_33_to_34 ::" + ex.StackTrace);
            }
        }
    }
}
