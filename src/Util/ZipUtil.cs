/*
 * Builds and reads the zip files that carry sent and received files, optionally protected with a
 * password and AES-256, and hands out the app's temp folders. DoZipFile writes into the zip
 * subfolder under a random name, while both extract methods take only the first file entry of an
 * archive. GetTempPath creates folders on demand and always ends in a separator, so callers here
 * and in VideoConverter append file names directly.
 */
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace LorraRex.Util
{
    // パスワード付きzip(送受信するファイル)の作成と展開
    public class ZipUtil
    {
        private const string TEMP_FOLDER = "temp";
        private const string ZIP_TEMP_FOLDER = "zip";

        // 一時フォルダ(末尾に区切り文字あり)
        public static string GetTempPath(string subFolder = "")
        {
            // The result is <system temp>/<AppName>/temp/<subFolder>; a null subFolder is treated
            // as empty, which gives the temp folder itself.
            string path = Path.Combine(Path.GetTempPath(), ConstantUtil.AppName, TEMP_FOLDER, subFolder ?? "");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
        }

        public static string GetZipTempPath()
        {
            return GetTempPath(ZIP_TEMP_FOLDER);
        }

        // ファイル(フォルダならその中身)をzipにして、zipのパスを返す
        public static string DoZipFile(string filePath, string password)
        {
            string zipPath = Path.Combine(GetZipTempPath(), CommonUtil.GetRandomStr(32) + ConstantUtil.ZIP_EXTENSION);
            try
            {
                using (var zipStream = new ZipOutputStream(File.Create(zipPath)))
                {
                    // Deflate level 6 on the 0 to 9 scale.
                    zipStream.SetLevel(6);
                    if (!string.IsNullOrEmpty(password))
                    {
                        zipStream.Password = password;
                    }
                    // A folder is zipped recursively, with entry names relative to it, e.g.
                    // folder/a/b.txt becomes a/b.txt; a single file becomes one entry named by its
                    // file name.
                    if (Directory.Exists(filePath))
                    {
                        foreach (string file in Directory.GetFiles(filePath, "*", SearchOption.AllDirectories))
                        {
                            AddEntry(zipStream, file, Path.GetRelativePath(filePath, file), password);
                        }
                    }
                    else
                    {
                        AddEntry(zipStream, filePath, Path.GetFileName(filePath), password);
                    }
                }
                return zipPath;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(ZipUtil), "DoZipFile:" + e.Message);
                // The half-written zip is removed and "" tells the caller that zipping failed; the
                // using block has already closed the stream.
                CommonUtil.DeleteFile(zipPath);
                return "";
            }
        }

        private static void AddEntry(ZipOutputStream zipStream, string filePath, string entryName, string password)
        {
            // CleanName turns the relative path into zip form, with forward slashes.
            var entry = new ZipEntry(ZipEntry.CleanName(entryName))
            {
                DateTime = File.GetLastWriteTime(filePath),
                Size = new FileInfo(filePath).Length
            };
            if (!string.IsNullOrEmpty(password))
            {
                // Encryption is set per entry: besides the stream password, each entry needs an
                // AES key size, here 256 bits.
                entry.AESKeySize = 256;
            }
            zipStream.PutNextEntry(entry);
            using (var file = File.OpenRead(filePath))
            {
                file.CopyTo(zipStream);
            }
            // Each entry must be closed before the next PutNextEntry.
            zipStream.CloseEntry();
        }

        // zipの最初のファイルをoutputPathに展開する
        public static void ExtractFromZip(string zipPath, string outputPath, string password)
        {
            // There is no catch here, unlike DoZipFile: a missing archive or a wrong password
            // reaches the caller as an exception.
            using (var zipFile = new ZipFile(zipPath))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }
                foreach (ZipEntry entry in zipFile)
                {
                    // Folder entries are skipped. Only the first file entry is extracted before
                    // the method returns, and an archive with no files writes nothing.
                    if (!entry.IsFile) continue;
                    string folder = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    // Writing to a side file and then moving it over outputPath with overwrite
                    // means an existing outputPath is replaced only after the whole entry has been
                    // copied.
                    string tempPath = outputPath + ".unzip";
                    using (var input = zipFile.GetInputStream(entry))
                    using (var output = File.Create(tempPath))
                    {
                        input.CopyTo(output);
                    }
                    File.Move(tempPath, outputPath, true);
                    return;
                }
            }
        }

        // zipの最初のファイルを一時フォルダに展開し、そのファイル名を返す
        public static string ExtractToTemp(string zipPath, string password)
        {
            using (var zipFile = new ZipFile(zipPath))
            {
                if (!string.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }
                foreach (ZipEntry entry in zipFile)
                {
                    if (!entry.IsFile) continue;
                    // Folders in the entry name are dropped, so the file lands directly in the
                    // temp folder, replacing any file of the same name.
                    string name = Path.GetFileName(entry.Name);
                    using (var input = zipFile.GetInputStream(entry))
                    using (var output = File.Create(GetTempPath() + name))
                    {
                        input.CopyTo(output);
                    }
                    return name;
                }
            }
            // Reached only when the archive holds no file entry.
            return "";
        }
    }
}
