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
    private static long LastBackupTime = -1L;

    private static long GetLastBackupTime(string account)
    {
        var lastBackupTime = 0L;
        var folder = DataManager.GetInstance().GetFolder(account);
        var folder2 = folder + "backup/";
        if (!Directory.Exists(folder2)) return lastBackupTime;
        var directoryInfo = new DirectoryInfo(folder2);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        var list = new List<string>();
        foreach (var directoryInfo2 in directories)
            list.Add(directoryInfo2.FullName);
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

    private static void DeleteOldBackupFiles(string backupFloder)
    {
        var directoryInfo = new DirectoryInfo(backupFloder);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        if (directories.Length <= 5) return;
        var list = new List<string>();
        foreach (var directoryInfo2 in directories) list.Add(directoryInfo2.FullName);
        list.Sort();
        var num = 0;
        while (num < list.Count - 5)
        {
            try
            {
                Directory.Delete(list[num], true);
            }
            catch (Exception)
            {
            }

            num++;
        }
    }

    private TalleraDb RecoverDBV2()
    {
        LogUtil.GetInstance().Debug(typeof(DBManager), "recoverDBV2...");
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
        var text = folder + "dbrecoverbackup/";
        var text2 = "";
        var text3 = "";
        var text4 = "";
        if (Directory.Exists(text))
        {
            var directoryInfo = new DirectoryInfo(text);
            var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
            var list = new List<string>();
            foreach (var directoryInfo2 in directories) list.Add(directoryInfo2.FullName);
            list.Sort();
            foreach (var item in list)
                if (!recoverList.ContainsKey(item))
                {
                    text2 = item;
                    recoverList[item] = 0;
                    break;
                }
        }

        if (text2 != "")
        {
            recoverPath = text2;
            LogUtil.GetInstance().Debug(typeof(DBManager), "preRecoverPathï¼š" + Path.GetFileName(text2));
            try
            {
                dbInstance.Dispose();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            text4 = text2 + "/message.db";
            if (File.Exists(text4))
            {
                text3 = folder + "message.db";
                try
                {
                    File.Copy(text4, text3, true);
                }
                catch (Exception ex2)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "recoverDBV2 fail :" + ex2.StackTrace);
                }
            }

            removeDir(text2);
        }
        else
        {
            text2 = string.Empty;
            if (File.Exists(STORE_PATH))
                try
                {
                    File.Delete(STORE_PATH);
                }
                catch (Exception ex3)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "recoverDBV2 fail :" + ex3.StackTrace);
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
                isBusy = true;
                var sql =
                    "INSERT INTO SAFE_BOX_V2_INFO (server_safe_box_msg_id,local_safe_box_file_path,safe_box_type,update_time,s_msg_id) VALUES (?,?,?,?,?)";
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
        if (LastBackupTime == -1L) LastBackupTime = GetLastBackupTimeV2(account);
        if (LastBackupTime + 3600000L < TimeUtil.GetCurrentMilliseconds())
        {
            var oldTime = LastBackupTime;
            var currentTime = TimeUtil.GetCurrentMilliseconds();
            LastBackupTime = currentTime;
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    var text = DataManager.GetInstance().GetFolder(account);
                    var text2 = text + "dbrecoverbackup/";
                    var text3 = text2 + currentTime + "/";
                    var text4 = text + "message.db";
                    var text5 = "";
                    if (!File.Exists(text4)) return;
                    var fileInfo = new FileInfo(text4);
                    if (fileInfo.Length == 0L) return;
                    if (!Directory.Exists(text2)) Directory.CreateDirectory(text2);
                    if (!Directory.Exists(text3)) Directory.CreateDirectory(text3);
                    text5 = text3 + "message.db";
                    File.Copy(text4, text5, true);
                    if (CheckDBValidV2(text5, LoadOrCreatePassword(account)))
                    {
                        DeleteOldBackupFilesV2(text2);
                        LogUtil.GetInstance().Debug(typeof(DBManager), "backupV2Time:" + currentTime);
                    }
                    else
                    {
                        LastBackupTime = oldTime;
                        try
                        {
                            Directory.Delete(text3, true);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(DBManager),
                                "Exception error:" + ex.Message);
                        }
                    }
                }
                catch (Exception ex2)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager),
                        "doCheckBackupV2 fail error:" + ex2.Message);
                }
            });
        }
    }

    private long GetLastBackupTimeV2(string account)
    {
        var lastBackupTime = 0L;
        var folder = DataManager.GetInstance().GetFolder(account);
        var folder2 = folder + "dbrecoverbackup/";
        if (!Directory.Exists(folder2)) return lastBackupTime;
        var directoryInfo = new DirectoryInfo(folder2);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        var list = new List<string>();
        foreach (var directoryInfo2 in directories)
            list.Add(directoryInfo2.FullName);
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

    private void DeleteOldBackupFilesV2(string backupFloder)
    {
        var directoryInfo = new DirectoryInfo(backupFloder);
        var directories = directoryInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
        if (directories.Length <= 5) return;
        var list = new List<string>();
        foreach (var directoryInfo2 in directories) list.Add(directoryInfo2.FullName);
        list.Sort();
        var num = 0;
        while (num < list.Count - 5)
        {
            try
            {
                Directory.Delete(list[num], true);
            }
            catch (Exception)
            {
            }

            num++;
        }
    }

    private bool CheckDBValidV2(string dbPath, string password)
    {
        var isValid = false;
        try
        {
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
