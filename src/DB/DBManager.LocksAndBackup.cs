/*
 * Keeps timestamped copies of the account's message.db under dbrecoverbackup/ and restores the
 * database from them. DoCheckBackupV2 allows at most one backup per hour through the shared
 * LastBackupTime, copies the file on a thread-pool thread and checks the copy by opening it with
 * the account password. A good copy triggers pruning to the five newest backup directories; a bad
 * copy is deleted and the timestamp is rewound. RecoverDBV2 takes the next untried backup
 * directory in ascending name order, disposes the open database, copies the backup over
 * message.db, removes that directory and reopens through GetDBInstance. A parallel set of static
 * helpers does the same lookup, pruning and checking for a backup/ folder through the SQLite
 * provider.
 */
using System.Data;
using System.IO;
using System.Data.SQLite;
using LorraRex.Data;
using LorraRex.Util;
using WelsaLin;

namespace LorraRex.DB;

internal partial class DBManager
{
    private static object dbLock = new object();
    private static object taskDbLock = new object();
    private static object messageStateDbLock = new object();

    private static object dbCreationLock = new object();

    private static object feedbackSaveLock = new object();
    /// <summary>
    /// Holds -1 until DoCheckBackupV2 first loads it from disk. After that it holds the millisecond
    /// time of the last backup that was started or kept.
    /// </summary>
    private static long LastBackupTime = -1L;

    /// <summary>
    /// Returns the name of the last backup directory, parsed as a long, and 0 when the folder is
    /// missing or empty. Paths are ordered as strings, so names only compare like numbers when they
    /// have equal length: "200" sorts above "1000".
    /// </summary>
    private static long GetLastBackupTime(string account)
    {
        var lastBackupTime = 0L;
        var folder = DataManager.GetInstance().GetFolder(account);
        var backupFolder = folder + "backup/";
        if (!Directory.Exists(backupFolder)) return lastBackupTime;
        var directoryInfo = new DirectoryInfo(backupFolder);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        var list = new List<string>();
        foreach (var directory in directories)
            list.Add(directory.FullName);
        if (list.Count <= 0) return lastBackupTime;
        list = list.OrderByDescending(i => i).ToList();

        try
        {
            // If parsing throws, the result stays 0, which makes the next backup look overdue.
            lastBackupTime = CommonUtil.ParseToLong(Path.GetFileName(list[0]));
        }
        catch (Exception)
        {
        }

        return lastBackupTime;
    }

    /// <summary>
    /// Opens the file in WAL mode and calls ChangePassword with the account's password. The
    /// database counts as valid only if both steps finish without throwing; any exception is logged
    /// and the method returns false.
    /// </summary>
    private static bool CheckDBValid(string account, string dbPath)
    {
        var isValid = false;
        var password = GetPassword(account);
        var sqliteConnectionStringBuilder = new SQLiteConnectionStringBuilder
        {
            DefaultIsolationLevel = IsolationLevel.ReadCommitted,
            DataSource = dbPath,
            Pooling = true,
            BusyTimeout = 5000,
            JournalMode = SQLiteJournalModeEnum.Wal
        };
        try
        {
            var sqliteConnection = new SQLiteConnection(sqliteConnectionStringBuilder.ToString());
            sqliteConnection.Open();
            sqliteConnection.ChangePassword(password);
            isValid = true;
            sqliteConnection.Close();
        }
        catch (Exception e)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "checkDBValid fail error:" + e.Message);
        }

        return isValid;
    }

    private static void DeleteOldBackupFiles(string backupFolder)
    {
        var directoryInfo = new DirectoryInfo(backupFolder);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        // Keeps the five entries that sort last by full path. With 8 directories, indexes 0, 1 and
        // 2 are deleted. A failed delete is ignored, so more than five can remain.
        if (directories.Length <= 5) return;
        var list = new List<string>();
        foreach (var directory in directories) list.Add(directory.FullName);
        list.Sort();
        var index = 0;
        while (index < list.Count - 5)
        {
            try
            {
                Directory.Delete(list[index], true);
            }
            catch (Exception)
            {
            }

            index++;
        }
    }

    /// <summary>
    /// Each call tries one backup directory not yet recorded in recoverList. When none is left, it
    /// deletes STORE_PATH instead of copying. Either way it returns a freshly obtained instance.
    /// </summary>
    private TalleraDb RecoverDBV2()
    {
        LogUtil.GetInstance().Debug(typeof(DBManager), "recoverDBV2...");
        // A leftover recoverPath that names an existing file is deleted and cleared; if the delete
        // fails, the path stays set.
        if (recoverPath != string.Empty && File.Exists(recoverPath))
            try
            {
                File.Delete(recoverPath);
                recoverPath = string.Empty;
            }
            catch (Exception)
            {
            }

        var folder = DataManager.GetInstance().GetFolder();
        var recoverBackupFolder = folder + "dbrecoverbackup/";
        var backupDir = "";
        var dbPath = "";
        var backupDbPath = "";
        if (Directory.Exists(recoverBackupFolder))
        {
            var directoryInfo = new DirectoryInfo(recoverBackupFolder);
            var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
            var list = new List<string>();
            foreach (var directory in directories) list.Add(directory.FullName);
            list.Sort();
            // recoverList records each directory once it is chosen, so repeated calls move on to
            // the next name in ascending order rather than retrying the same backup.
            foreach (var item in list)
                if (!recoverList.ContainsKey(item))
                {
                    backupDir = item;
                    recoverList[item] = 0;
                    break;
                }
        }

        if (backupDir != "")
        {
            recoverPath = backupDir;
            LogUtil.GetInstance().Debug(typeof(DBManager), "preRecoverPathï¼š" + Path.GetFileName(backupDir));
            try
            {
                // The current instance is disposed before message.db is overwritten. A failed
                // dispose is only logged, and the copy is still attempted.
                dbInstance.Dispose();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            backupDbPath = backupDir + "/message.db";
            if (File.Exists(backupDbPath))
            {
                dbPath = folder + "message.db";
                try
                {
                    File.Copy(backupDbPath, dbPath, true);
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "recoverDBV2 fail :" + ex.StackTrace);
                }
            }

            // The backup directory is removed even when the copy failed, so it cannot be picked
            // again.
            removeDir(backupDir);
        }
        else
        {
            backupDir = string.Empty;
            if (File.Exists(STORE_PATH))
                try
                {
                    File.Delete(STORE_PATH);
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "recoverDBV2 fail :" + ex.StackTrace);
                }
        }

        return GetDBInstance();
    }

    private static volatile DBManager instance ;
    private static bool hasInitialized = false;
    private static bool isBusy = false;

    public void UpdateSafeBoxMessageV2(long s_msg_id, long server_safe_box_msg_id, string local_safe_box_file_path,
        long update_time, int safe_box_type)
    {
        try
        {
            try
            {
                // isBusy is raised for the insert and lowered in the outer finally, even when the
                // insert fails.
                isBusy = true;
                var sql =
                    "INSERT INTO SAFE_BOX_V2_INFO (server_safe_box_msg_id,local_safe_box_file_path,safe_box_type,update_time,s_msg_id) VALUES (?,?,?,?,?)";
                // The value order follows the column list, so s_msg_id binds to the fifth
                // placeholder.
                var values = new Value[5]
                {
                    new Value.Integer(server_safe_box_msg_id),
                    new Value.Text(local_safe_box_file_path),
                    new Value.Integer(safe_box_type),
                    new Value.Integer(update_time),
                    new Value.Integer(s_msg_id)
                };
                var db = GetDBInstance();
                db.Execute(sql, values);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "updateSafeBoxMessageV2 fail :" + ex.Message);
            }
        }
        finally
        {
            isBusy = false;
        }
    }

    public void DoCheckBackupV2(string account)
    {
        if (string.IsNullOrEmpty(account)) return;
        // When no backup directory exists, the stored time is 0, so the hour check below passes on
        // the first call.
        if (LastBackupTime == -1L) LastBackupTime = GetLastBackupTimeV2(account);
        // A backup runs only when more than ONE_HOUR_MILLISECONDS have passed since
        // LastBackupTime.
        if (LastBackupTime + TimeUtil.ONE_HOUR_MILLISECONDS < TimeUtil.GetCurrentMilliseconds())
        {
            var oldTime = LastBackupTime;
            var currentTime = TimeUtil.GetCurrentMilliseconds();
            // The time is advanced before the work is queued, so calls made while the copy runs do
            // not queue a second backup.
            LastBackupTime = currentTime;
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    var folder = DataManager.GetInstance().GetFolder(account);
                    var backupRoot = folder + "dbrecoverbackup/";
                    // The directory is named by the current milliseconds so that
                    // GetLastBackupTimeV2 can parse the backup time back from it.
                    var backupDir = backupRoot + currentTime + "/";
                    var dbPath = folder + "message.db";
                    var backupDbPath = "";
                    // A missing or zero-length database ends the job without rewinding
                    // LastBackupTime, so the next attempt waits another hour.
                    if (!File.Exists(dbPath)) return;
                    var fileInfo = new FileInfo(dbPath);
                    if (fileInfo.Length == 0L) return;
                    if (!Directory.Exists(backupRoot)) Directory.CreateDirectory(backupRoot);
                    if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);
                    backupDbPath = backupDir + "message.db";
                    File.Copy(dbPath, backupDbPath, true);
                    // Only a copy that opens with the account password is kept; only then is
                    // pruning run.
                    if (CheckDBValidV2(backupDbPath, LoadOrCreatePassword(account)))
                    {
                        DeleteOldBackupFilesV2(backupRoot);
                        LogUtil.GetInstance().Debug(typeof(DBManager), "backupV2Time:" + currentTime);
                    }
                    else
                    {
                        // Restoring the old time lets the next call retry at once instead of
                        // waiting an hour.
                        LastBackupTime = oldTime;
                        try
                        {
                            Directory.Delete(backupDir, true);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager),
                                "Exception error:" + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager),
                        "doCheckBackupV2 fail error:" + ex.Message);
                }
            });
        }
    }

    /// <summary>
    /// Works like GetLastBackupTime but reads dbrecoverbackup/, whose directory names
    /// DoCheckBackupV2 creates.
    /// </summary>
    private long GetLastBackupTimeV2(string account)
    {
        var lastBackupTime = 0L;
        var folder = DataManager.GetInstance().GetFolder(account);
        var backupFolder = folder + "dbrecoverbackup/";
        if (!Directory.Exists(backupFolder)) return lastBackupTime;
        var directoryInfo = new DirectoryInfo(backupFolder);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        var list = new List<string>();
        foreach (var directory in directories)
            list.Add(directory.FullName);
        if (list.Count <= 0) return lastBackupTime;
        list = list.OrderByDescending(i => i).ToList();

        try
        {
            lastBackupTime = CommonUtil.ParseToLong(Path.GetFileName(list[0]));
        }
        catch (Exception)
        {
        }

        return lastBackupTime;
    }

    private void DeleteOldBackupFilesV2(string backupFolder)
    {
        var directoryInfo = new DirectoryInfo(backupFolder);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        // Same pruning rule as DeleteOldBackupFiles: everything except the five last names in
        // sorted order is deleted.
        if (directories.Length <= 5) return;
        var list = new List<string>();
        foreach (var directory in directories) list.Add(directory.FullName);
        list.Sort();
        var index = 0;
        while (index < list.Count - 5)
        {
            try
            {
                Directory.Delete(list[index], true);
            }
            catch (Exception)
            {
            }

            index++;
        }
    }

    private bool CheckDBValidV2(string dbPath, string password)
    {
        var isValid = false;
        try
        {
            // The copy counts as valid if this constructor, given the path, the password and 3u,
            // does not throw; the instance is disposed at once.
            var dbInstance = new LetstalkDb(dbPath, password, 3u);
            dbInstance.Dispose();
            isValid = true;
        }
        catch (Exception e)
        {
            LogUtil.GetInstance().Debug(typeof(DBManager), "checkDBValidV2 fail error:" + e.Message);
        }

        return isValid;
    }
}
