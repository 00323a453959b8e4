using LorraRex.Data;
using LorraRex.Util;
using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        static DBManager()
        {
            // System.Data.SQLite asks for the native library e_sqlite3; the build ships SQLite3 Multiple Ciphers
            // (sqlite3mc), which has the encryption that SetPassword and ChangePassword need.
            NativeLibrary.SetDllImportResolver(typeof(SQLiteConnection).Assembly, (name, assembly, path) =>
                name == "e_sqlite3" ? NativeLibrary.Load("sqlite3mc", assembly, path) : IntPtr.Zero);
        }

        /// <summary>
        /// Opens the account's database: on SQLite a new file gets every table (CreateTable), then the schema is
        /// brought up to date (CheckForUpdate); on the native store the store is opened.
        /// </summary>
        private void Initial(Boolean deleteAuth)
        {
            if (ConstantUtil.USE_LETSTALK_STORE || ConstantUtil.USE_TALLERA_STORE)
            {
                GetDBInstance();
                return;
            }

            Boolean isNewDB = !IsDBExists();
            CreateConnection(true);
            if (isNewDB)
            {
                CreateTable();
            }
            CheckForUpdate();
        }

        /// <summary>
        /// Keeps a copy of the database at most once an hour, in the account's backup folder (as DoCheckBackupV2 does for the store).
        /// </summary>
        private void DoCheckBackup(string account, SQLiteConnection connection)
        {
            if (string.IsNullOrEmpty(account) || connection == null)
            {
                return;
            }
            if (LastBackupTime == -1L)
            {
                LastBackupTime = GetLastBackupTime(account);
            }
            if (LastBackupTime + TimeUtil.ONE_HOUR_MILLISECONDS >= TimeUtil.GetCurrentMilliseconds())
            {
                return;
            }

            long currentTime = TimeUtil.GetCurrentMilliseconds();
            string backupFolder = Path.Combine(DataManager.GetInstance().GetFolder(account), "backup") + "/";
            string timeFolder = backupFolder + currentTime + "/";
            string backupPath = timeFolder + "app.db";
            try
            {
                Directory.CreateDirectory(timeFolder);
                using (SQLiteConnection backup = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = backupPath }.ToString()))
                {
                    backup.Open();
                    connection.BackupDatabase(backup, "main", "main", -1, null, 0);
                }
                LastBackupTime = currentTime;
                DeleteOldBackupFiles(backupFolder);
                LogUtil.GetInstance().Debug(typeof(DBManager), "backupTime:" + currentTime);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "doCheckBackup fail error:" + e.Message);
                try
                {
                    Directory.Delete(timeFolder, true);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
