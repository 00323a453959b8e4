/*
 * Bundles crash dump files (*.dmp) from the user's roaming application-data folder into a zip and
 * uploads it through the account file manager, deleting files from inside the upload callbacks.
 * SendLog first logs the device info and queues a re-send of any loose dumps. It then zips up to
 * the 20 newest dumps into a timestamped archive, queues that archive's upload, and deletes the
 * dumps. AddFileToZip falls back to a temporary copy when a dump can't be read in place, and
 * DeleteOldLogs trims the folder to the newest 15 dumps on a pool thread.
 */
using LorraRex.Api;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.VisualBasic.Devices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace LorraRex.Util
{
    internal class SendLogUtil
    {
        /// <summary>
        /// Guards only DeleteOldLogs, so overlapping cleanup runs take turns; the upload paths
        /// don't take this lock.
        /// </summary>
        private static object lockObj = new object();
        private static log4net.ILog logger = log4net.LogManager.GetLogger(typeof(App).Name);
        /// <summary>
        /// Physical memory in MiB, computed once at type initialization; for example, 17179869184
        /// bytes / 1024 / 1024 gives 16384.
        /// </summary>
        private static ulong TotalMemory = new ComputerInfo().TotalPhysicalMemory / 1024 / 1024;
        /// <summary>
        /// Processor ID read once through WMI when the class is first used, then reused by every
        /// WriteDeviceInfo call.
        /// </summary>
        private static string CpuInfo = GetProcessorID();

        /// <summary>
        /// Uploads each loose dump on its own. The file list is captured on the calling thread and
        /// the uploads run on a pool thread. A file is deleted only when its callback runs, and a
        /// failed delete is ignored, so that file is found and sent again on a later call.
        /// </summary>
        public static void CheckResendLogs()
        {
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            folder += @"\";

            if (!Directory.Exists(folder))
            {
                return;
            }

            DirectoryInfo d = new DirectoryInfo(folder);
            FileInfo[] files = d.GetFiles("*.dmp", SearchOption.TopDirectoryOnly);

            ThreadPool.QueueUserWorkItem(delegate
            {
                foreach (FileInfo vFile in files)
                {
                    LorraRex.Api.Account.FileManager fileManager = new LorraRex.Api.Account.FileManager();
                    fileManager.SendLog(vFile.FullName, delegate (object result)
                    {
                        try
                        {
                            File.Delete(vFile.FullName);
                        }
                        catch (Exception)
                        {
                        }
                    }, null);
                }
            });
        }

        public static void SendLog(string userName, bool isDbFail = false)
        {
            WriteDeviceInfo();
            CheckResendLogs();

            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            folder += @"\";

            if (!Directory.Exists(folder))
            {
                return;
            }

            try
            {
                // With userName "bob" and isDbFail false, this yields "lt4_crash_bob_" plus a
                // 14-digit UTC stamp and ".zip". The "dbfailer" prefix has no underscore, so the
                // user name follows it directly.
                string filePath = folder + (isDbFail ? "dbfailer" : "lt4_crash_") + userName + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".zip";
                DirectoryInfo d = new DirectoryInfo(folder);
                // A lazy query ordered newest first, so the zip gets the most recent dumps; the
                // query is evaluated again each time it is enumerated.
                var files = d.GetFiles("*.dmp", SearchOption.TopDirectoryOnly)
                    .OrderByDescending(f => f.LastWriteTime);

                int i = 0;
                using (FileStream fs = File.Create(filePath))
                using (ZipOutputStream zipStream = new ZipOutputStream(fs))
                {
                    foreach (FileInfo file in files)
                    {
                        AddFileToZip(file, zipStream);
                        i++;
                        // Caps the archive at 20 entries; older dumps beyond that are not zipped.
                        if (i >= 20)
                        {
                            break;
                        }
                    }
                }

                // Queued only after both using blocks have closed, so the zip's central directory
                // is written before the upload reads the file; the archive is removed in the
                // callback.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    LorraRex.Api.Account.FileManager fileManager = new LorraRex.Api.Account.FileManager();
                    fileManager.SendLog(filePath, delegate (object result)
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.GetInstance().Debug(typeof(SendLogUtil), ex.StackTrace);
                        }
                    }, null);
                });

                // Enumerating the lazy query again rescans the folder, so this deletes every .dmp
                // present at this moment, including any past the 20 that were zipped.
                foreach (FileInfo file in files)
                {
                    try
                    {
                        File.Delete(file.FullName);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.GetInstance().Debug(typeof(SendLogUtil), ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(SendLogUtil), ex.StackTrace);
            }
        }

        /// <summary>
        /// Adds one file as an entry named after its file name. If reading it in place throws (for
        /// example, while another process holds it), it copies the file into a fresh temp subfolder
        /// and zips the copy instead. Any failure is logged rather than thrown, so one bad file
        /// doesn't abort the archive.
        /// </summary>
        private static void AddFileToZip(FileInfo file, ZipOutputStream zipStream)
        {
            try
            {
                using (FileStream fs = File.OpenRead(file.FullName))
                {
                    ZipEntry entry = new ZipEntry(Path.GetFileName(file.FullName))
                    {
                        DateTime = DateTime.Now,
                        Size = fs.Length
                    };
                    zipStream.PutNextEntry(entry);
                    fs.CopyTo(zipStream);
                    zipStream.CloseEntry();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    string rootPath = ZipUtil.GetZipTempPath();
                    string desPath = Path.Combine(rootPath, TimeUtil.GetCurrentMilliseconds().ToString());
                    // The folder name is the current millisecond count; it is regenerated until an
                    // unused name turns up, so the copy never collides with an earlier run.
                    while (Directory.Exists(desPath))
                    {
                        desPath = Path.Combine(rootPath, TimeUtil.GetCurrentMilliseconds().ToString());
                    }

                    Directory.CreateDirectory(desPath);
                    string destFile = Path.Combine(desPath, file.Name);
                    File.Copy(file.FullName, destFile, true);
                    using (FileStream fs = File.OpenRead(destFile))
                    {
                        ZipEntry entry = new ZipEntry(file.Name)
                        {
                            DateTime = DateTime.Now,
                            Size = fs.Length
                        };
                        zipStream.PutNextEntry(entry);
                        fs.CopyTo(zipStream);
                        zipStream.CloseEntry();
                    }

                    Directory.Delete(desPath, true);
                }
                catch (Exception ex2)
                {
                    LogUtil.GetInstance().Debug(typeof(SendLogUtil), ex2.Message);
                }

                // The first failure is logged whether or not the fallback copy succeeded.
                LogUtil.GetInstance().Debug(typeof(SendLogUtil), ex.Message);
            }
        }

        public static void WriteDeviceInfo()
        {
            // Recomputes the figure if the static initializer produced zero.
            if (TotalMemory == 0)
            {
                TotalMemory = new ComputerInfo().TotalPhysicalMemory / 1024 / 1024;
            }

            logger.Debug("Hwinfo-ram : " + TotalMemory.ToString() + ", Info-cpu : " + CpuInfo);
        }

        /// <summary>
        /// Returns the ProcessorId of the first Win32_Processor instance, or an empty string when
        /// WMI reports none.
        /// </summary>
        private static string GetProcessorID()
        {
            ManagementClass mc = new ManagementClass("Win32_Processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
                return mo.Properties["ProcessorId"].Value.ToString();

            return "";
        }

        /// <summary>
        /// Keeps the 15 most recently written dumps and deletes the rest, ignoring files that can't
        /// be removed; for example, with 18 dumps the 3 oldest go. It runs on a pool thread under
        /// lockObj, so callers return at once.
        /// </summary>
        public static void DeleteOldLogs()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                lock (lockObj)
                {
                    string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    folder += @"\";

                    DirectoryInfo d = new DirectoryInfo(folder);
                    var files = d.GetFiles("*.dmp", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(f => f.LastWriteTime);

                    int i = 0;
                    foreach (FileInfo file in files)
                    {
                        i++;
                        if (i > 15)
                        {
                            try
                            {
                                File.Delete(file.FullName);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            });
        }
    }
}
