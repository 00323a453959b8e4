/*
 * Opens files and folders through the Windows shell, and chooses where a file is saved. OpenFile
 * and OpenFileDirectory ignore empty paths and only log failures. SaveFileAs either asks for a
 * destination with a save dialog or builds a non-clashing name in the download folder. It then
 * copies the source there when isOpenFile is set. It returns the destination, "" on cancel, or
 * LOCATION_ERROR when the copy throws.
 */
using System.Diagnostics;
using System.IO;
using LorraRex.Data;

namespace LorraRex.Util
{
    // ファイルを開く、保存先を選ぶ
    public class OpenFileUtil
    {
        public const string LOCATION_ERROR = "LOCATION_ERROR";

        public static void OpenFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                // With shell execute the path opens in whatever program is registered for it.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(OpenFileUtil), "OpenFile:" + e.Message);
            }
        }

        public static void OpenFileDirectory(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                if (File.Exists(path))
                {
                    // Explorer opens the containing folder with the file selected. The path is
                    // quoted so spaces stay part of it.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
                }
                else
                {
                    // If the path is not an existing file, a directory is opened as is. Otherwise
                    // its parent folder is opened, and any failure there is caught and logged
                    // below.
                    string folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                    Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(OpenFileUtil), "OpenFileDirectory:" + e.Message);
            }
        }

        // 保存先を決め(isExportなら選ばせる、でなければダウンロードフォルダ)、
        // copyFileならsrcPathをそこへ写す。取り消しは""、写せない時はLOCATION_ERROR
        public static string SaveFileAs(string srcPath, string fileName, bool isOpenFile = false, bool isExport = false)
        {
            // The name is passed through CommonUtil.GetValidFilename before it becomes part of a
            // path.
            string name = CommonUtil.GetValidFilename(fileName);
            string destPath;
            if (isExport)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = name,
                    InitialDirectory = DataManager.GetInstance().GetDownloadPath()
                };
                string ext = Path.GetExtension(name);
                if (ext.Length > 0)
                {
                    // For example, "report.pdf" gives the filter "(*.pdf)|*.pdf|(*.*)|*.*". A name
                    // without an extension gets no filter.
                    dialog.Filter = "(*" + ext + ")|*" + ext + "|(*.*)|*.*";
                }
                // ShowDialog returns a nullable bool, so both false and null count as a cancel.
                if (dialog.ShowDialog() != true)
                {
                    return "";
                }
                destPath = dialog.FileName;
            }
            else
            {
                destPath = GetUniquePath(DataManager.GetInstance().GetDownloadPath(), name);
            }

            // The copy depends on isOpenFile and an existing source. Otherwise the chosen path is
            // returned and no file is written.
            if (isOpenFile && !string.IsNullOrEmpty(srcPath) && File.Exists(srcPath))
            {
                try
                {
                    // Full paths are compared without case, so a file is never copied onto itself.
                    // An existing destination is overwritten.
                    if (!string.Equals(Path.GetFullPath(srcPath), Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(srcPath, destPath, true);
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(OpenFileUtil), "SaveFileAs:" + e.Message);
                    // Any copy failure, such as a denied folder, reports LOCATION_ERROR instead of
                    // a path.
                    return LOCATION_ERROR;
                }
            }
            return destPath;
        }

        // 同名のファイルがあれば name(1).ext のようにする
        private static string GetUniquePath(string folder, string name)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            string path = Path.Combine(folder, name);
            string baseName = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            // For example, if "a.txt" and "a(1).txt" exist, the result is "a(2).txt". The folder
            // is created first when it is missing.
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(folder, $"{baseName}({i}){ext}");
            }
            return path;
        }
    }
}
