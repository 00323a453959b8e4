/*
 * Manages one SQLite database file (app.db) and a companion TalleraDb store in an account folder,
 * opened lazily through a double-checked singleton guarded by dbCreationLock. Two secrets are
 * derived per user. password is encrypted with a key chosen from the user name and is applied to
 * the SQLite connection. DB_PASSWORD is a random key kept in a DPAPI-protected file, with an
 * AES-encrypted backup file used when that cannot be written, and is passed to TalleraDb. Opening
 * retries a few times before falling back to recovery, which copies files from an untried
 * subfolder of Data over the live ones; Close disposes both handles and resets the singleton so
 * the next GetInstance rebuilds it.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Util;
using WelsaLin;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows;

namespace LorraRex.DB
{
	internal partial class DBManager
	{
		/// <summary>
		/// Full paths of the SQLite file and the TalleraDb store, fixed in the constructor and
		/// dependent on which account folder was chosen.
		/// </summary>
		private String DB_PATH = String.Empty;
		private String STORE_PATH = String.Empty;

		/// <summary>
		/// password is the derived key applied to the SQLite connection and can be replaced by
		/// ChangePassword; DB_PASSWORD is the random key read from or written to dbpwd.dat and is
		/// only given to TalleraDb.
		/// </summary>
		private String password = String.Empty;
		private string DB_PASSWORD = String.Empty;

		/// <summary>
		/// File names inside the account folder: the DPAPI-protected key, and a fallback copy
		/// encrypted with the user-derived AES key, used when the protected file cannot be written.
		/// </summary>
		private const string DB_PWD_PATH = "dbpwd.dat";

		private const string DB_PWD_BACKUP_PATH = "dbpwdbk.dat";

		/// <summary>
		/// Shared by every connection opened here, so the constructor's settings also hold for
		/// reconnects made during recovery.
		/// </summary>
		SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
		private SQLiteConnection connectionInstance = null;
		private TalleraDb dbInstance = null;
		/// <summary>
		/// Backup folders already tried by RecoverDB, keyed by full path, with the value always 0;
		/// cleared after any successful open, so a later failure starts again from the first
		/// folder.
		/// </summary>
		private Dictionary<string, int> recoverList = new Dictionary<string, int>();
		/// <summary>
		/// Folder used by the last RecoverDB run, which the next run tries to delete before
		/// choosing another.
		/// </summary>
		private String recoverPath = String.Empty;

		public string DBPath { get { return DB_PATH; } }

		/// <summary>
		/// Static wrapper over hasInitialized, which is set true once a connection or TalleraDb has
		/// been created and reset to false by Close.
		/// </summary>
		public static Boolean HashInitialized
		{
			get { return hasInitialized; }
			set { hasInitialized = value; }
		}

		/// <summary>
		/// Used by GetInstance; resolves paths and keys from the account DataManager currently
		/// holds, so an account must be set first.
		/// </summary>
		private DBManager()
		{

			DB_PATH = DataManager.GetInstance().GetFolder() + @"/app.db";
			password = GetPassword(DataManager.GetInstance().GetAccount());
			DB_PASSWORD = LoadOrCreatePassword(DataManager.GetInstance().GetAccount());
			// ReadCommitted default, pooled connections, a 5000 ms busy timeout and write-ahead
			// logging apply to every connection built from builder.
			builder.DefaultIsolationLevel = IsolationLevel.ReadCommitted;
			builder.DataSource = DB_PATH;
			builder.Pooling = true;
			builder.BusyTimeout = 5000;
			builder.JournalMode = SQLiteJournalModeEnum.Wal;

			STORE_PATH = DataManager.GetInstance().GetFolder() + @"/quarry";
		}

		/// <summary>
		/// Builds a manager for a named user without touching the singleton; nothing is opened
		/// until a connection is requested.
		/// </summary>
		public DBManager(String userName)
		{
			DB_PATH = DataManager.GetInstance().GetFolder(userName) + @"/app.db";
			password = GetPassword(userName);
			DB_PASSWORD = LoadOrCreatePassword(userName);
			builder.DefaultIsolationLevel = IsolationLevel.ReadCommitted;
			builder.DataSource = DB_PATH;
			builder.Pooling = true;
			builder.BusyTimeout = 5000;
			builder.JournalMode = SQLiteJournalModeEnum.Wal;

			STORE_PATH = DataManager.GetInstance().GetFolder(userName) + @"/quarry";
		}

		public Boolean IsDBExists()
		{
			return File.Exists(DB_PATH);
		}

		/// <summary>
		/// Returns null when no account is logged in. Double-checked locking lets only one thread
		/// construct the singleton and run Initial(true), with isBusy held true meanwhile so Close
		/// waits. On the HResult checked here, a dialog is shown on the UI thread and the app
		/// closes. Any other exception is only logged, and instance is returned as it stands;
		/// because it is assigned before Initial runs, that can be a partly initialized manager.
		/// </summary>
		public static DBManager? GetInstance()
		{
			if (DataManager.GetInstance().GetAccount() == String.Empty)
			{
				return null;
			}

			if (instance == null)
			{
				lock (dbCreationLock)
				{
					if (instance == null)
					{
						try
						{
							isBusy = true;
							instance = new DBManager();
							instance.Initial(true);
						}
						catch (Exception e)
						{
							LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);

							if (e.HResult == -2146233052)
							{
								DispatcherUtil.Invoke(() =>
								{
									Window dialog = new SingleCustomDialog
									{
										Title = Application.Current.Resources["info"].ToString(),
										WindowStartupLocation = WindowStartupLocation.CenterScreen,
										Text = Application.Current.Resources["info_39"].ToString(),
									};
									dialog.ShowDialog();
									App.CloseApp();
								});
								return null;
							}
						}
						finally
						{
							isBusy = false;
						}
					}
				}
			}
			return instance;
		}

		/// <summary>
		/// Same as GetInstance() except the caller's deleteAuth is passed to Initial; once the
		/// singleton exists, the argument has no effect.
		/// </summary>
		public static DBManager? GetInstance(Boolean deleteAuth)
		{
			if (DataManager.GetInstance().GetAccount() == String.Empty)
			{
				return null;
			}

			if (instance == null)
			{
				lock (dbCreationLock)
				{
					if (instance == null)
					{
						try
						{
							isBusy = true;
							instance = new DBManager();
							instance.Initial(deleteAuth);
						}
						catch (Exception e)
						{
							LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);

							if (e.HResult == -2146233052)
							{
								DispatcherUtil.Invoke(() =>
								{
									Window dialog = new SingleCustomDialog
									{
										Title = Application.Current.Resources["info"].ToString(),
										WindowStartupLocation = WindowStartupLocation.CenterScreen,
										Text = Application.Current.Resources["info_39"].ToString(),
									};
									dialog.ShowDialog();
									App.CloseApp();
								});
								return null;
							}
						}
						finally
						{
							isBusy = false;
						}
					}
				}
			}
			return instance;
		}

		/// <summary>
		/// Derives the SQLite password from seed. The sum-of-bytes id picks a key from AnnounceKey,
		/// and KeyShuffle combines it with the SHA-1 hex of seed into a hex key and IV. The Base64
		/// of seed is then AES-encrypted with them. Nothing is stored, since the value is
		/// recomputed on each construction, and any exception yields an empty string.
		/// </summary>
		public static String GetPassword(String seed)
		{
			String password = String.Empty;
			try
			{
				int id = GetKeyIdFromSeed(seed);
				string encKey = AnnounceKey.getInstance().GetAnnounceKeyById(id);

				UTF8Encoding encoding = new UTF8Encoding();
				String seedHash = SecureUtil.ByteToSHA1(encoding.GetBytes(seed));

				String[] keys = SecureUtil.KeyShuffle(encKey, seedHash);

				byte[] key = SecureUtil.ConvertHexStringToByte(keys[0]);
				byte[] iv = SecureUtil.ConvertHexStringToByte(keys[1]);

				password = SecureUtil.EncryptAESMessage(key, iv, SecureUtil.EncodeBase64(seed));
			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
			}
			return password;
		}

		/// <summary>
		/// Handles three cases. If dbpwd.dat exists, it is unprotected with DPAPI. If it is missing
		/// but app.db exists, the backup file is read instead. If neither exists, a new key is
		/// created and protected into dbpwd.dat, falling back to the backup file if writing fails.
		/// A failed unprotect returns an empty string.
		/// </summary>
		private String LoadOrCreatePassword(String userName)
		{
			string password = "";
			string path = DataManager.GetInstance().GetFolder(userName) + $@"/{DB_PWD_PATH}";

			if (File.Exists(path))
			{
				try
				{
					byte[] encryptedPassword = File.ReadAllBytes(path);
					// Null entropy and CurrentUser scope mean the file only decrypts under the
					// same Windows user account that wrote it.
					byte[] passwordBytes = ProtectedData.Unprotect(encryptedPassword, null, DataProtectionScope.CurrentUser);
					password = Encoding.UTF8.GetString(passwordBytes);
				}
				catch (Exception e)
				{
					LogUtil.GetInstance().Debug(typeof(DBManager), "Error loading password, attempting to rebuild. Exception message : " + e.Message + "\nStack : " + e.StackTrace);
				}
			}
			else
			{
				string dbPath = DataManager.GetInstance().GetFolder(userName) + @"/app.db";
				if (File.Exists(dbPath))
				{
					password = LoadBackupPassword(userName);
				}
				else
				{
					try
					{
						string newPassword = SecureUtil.CreateAesKey();
						byte[] encryptedNewPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(newPassword), null, DataProtectionScope.CurrentUser);
						File.WriteAllBytes(path, encryptedNewPassword);
						password = newPassword;
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), "Failed writing password file. Using backup system. Exception message : " + e.Message + "\nStack : " + e.StackTrace);
						password = CreateBackupPassword(userName);
					}
				}
			}

			return password;
		}

		/// <summary>
		/// Reverses CreateBackupPassword by rebuilding the same key and IV from userName and
		/// decrypting the UTF-8 text of dbpwdbk.dat. Returns empty when the file is missing or
		/// decryption throws.
		/// </summary>
		private string LoadBackupPassword(String userName)
		{
			string password = "";
			try
			{
				string path = DataManager.GetInstance().GetFolder(userName) + $@"/{DB_PWD_BACKUP_PATH}";
				if (File.Exists(path))
				{
					byte[] encPassword = File.ReadAllBytes(path);
					int id = GetKeyIdFromSeed(userName);
					string encKey = AnnounceKey.getInstance().GetAnnounceKeyById(id);

					UTF8Encoding encoding = new UTF8Encoding();
					String seedHash = SecureUtil.ByteToSHA1(encoding.GetBytes(userName));

					String[] keys = SecureUtil.KeyShuffle(encKey, seedHash);

					byte[] key = SecureUtil.ConvertHexStringToByte(keys[0]);
					byte[] iv = SecureUtil.ConvertHexStringToByte(keys[1]);

					password = SecureUtil.DecryptAESMessage(key, iv, encoding.GetString(encPassword));
				}
			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), "Error loading backup password, attempting to recreate. Exception message : " + e.Message + "\nStack : " + e.StackTrace);
				password = "";
			}
			return password;
		}

		/// <summary>
		/// Replaces any existing backup with a new random key, encrypted under the userName-derived
		/// key and IV and written as UTF-8 text. Returns the plain key, or empty if any step
		/// throws.
		/// </summary>
		private string CreateBackupPassword(String userName)
		{
			string newPassword = "";
			try
			{
				string path = DataManager.GetInstance().GetFolder(userName) + $@"/{DB_PWD_BACKUP_PATH}";
				
				if (File.Exists(path))
				{
					CommonUtil.DeleteFile(path);
				}

				string password = SecureUtil.CreateAesKey();
				int id = GetKeyIdFromSeed(userName);
				string encKey = AnnounceKey.getInstance().GetAnnounceKeyById(id);

				UTF8Encoding encoding = new UTF8Encoding();
				String seedHash = SecureUtil.ByteToSHA1(encoding.GetBytes(userName));

				String[] keys = SecureUtil.KeyShuffle(encKey, seedHash);

				byte[] key = SecureUtil.ConvertHexStringToByte(keys[0]);
				byte[] iv = SecureUtil.ConvertHexStringToByte(keys[1]);

				string encPassword = SecureUtil.EncryptAESMessage(key, iv, password);

				File.WriteAllBytes(path, encoding.GetBytes(encPassword));
				newPassword = password;

			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), "Error loading backup password, attempting to recreate. Exception message : " + e.Message + "\nStack : " + e.StackTrace);
				newPassword = "";
			}
			return newPassword;
		}

		/// <summary>
		/// Sums the UTF-8 bytes of seed and takes the remainder mod 100, giving 0 to 99. For
		/// example, "ab" is 97+98=195, giving id 95. An empty seed gives 0, and names with the same
		/// bytes in any order share an id.
		/// </summary>
		private static int GetKeyIdFromSeed(String seed)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] bytes = encoding.GetBytes(seed);
			int result = 0;
			foreach (byte b in bytes)
			{
				result += b;
			}
			result = result % 100;
			return result;
		}

		/// <summary>
		/// Only replaces the in-memory value used on the next open; it does not rekey an open
		/// connection or the file.
		/// </summary>
		public void ChangePassword(String password)
		{
			this.password = password;
		}

		/// <summary>
		/// Lazily opens the TalleraDb store with DB_PASSWORD under dbCreationLock. After a first
		/// failure it retries, and once three retries have failed (i reaches 3) it returns whatever
		/// RecoverDBV2 gives. hasInitialized is set only when the first attempt succeeds.
		/// </summary>
		private TalleraDb GetDBInstance()
		{
			if (dbInstance == null)
			{
				lock (dbCreationLock)
				{
					if (dbInstance == null)
					{
						try
						{
							dbInstance = new TalleraDb(STORE_PATH, DB_PASSWORD, 3);
								hasInitialized = true;
						}
						catch (Exception e)
						{
							int i = 0;

							while (true)
							{
								try
								{
									dbInstance = new TalleraDb(STORE_PATH, DB_PASSWORD, 3);
									recoverList.Clear();
									break;
								}
								catch (Exception e1)
								{
									i++;
									if (i > 2)
									{
										return RecoverDBV2();
									}
								}
							}
						}
					}
				}
			}
			return dbInstance;
		}

		/// <summary>
		/// Returns the cached connection, otherwise opens one under dbLock. The HResult checked
		/// here is rethrown to the caller, while other errors are logged and swallowed, so the
		/// result can be null. Afterwards hasInitialized is set and, when backUp is true,
		/// DoCheckBackup runs, with any failure only logged.
		/// </summary>
		private SQLiteConnection CreateConnection(Boolean backUp = true)
		{
			if (connectionInstance != null)
			{
				return connectionInstance;
			}
			else
			{
				lock (dbLock)
				{
					try
					{
						if (!System.IO.File.Exists(DB_PATH))
						{
							SQLiteConnection.CreateFile(DB_PATH);
							connectionInstance = new SQLiteConnection(builder.ToString());
							connectionInstance.Open();
							// A newly created file gets its key through ChangePassword after
							// opening; an existing file must instead get SetPassword before Open.
							connectionInstance.ChangePassword(password);
						}
						else
						{
							if (connectionInstance == null)
							{
								int i = 0;
								while (true)
								{
									try
									{
										connectionInstance = new SQLiteConnection(builder.ToString());
										connectionInstance.SetPassword(password);
										connectionInstance.Open();
										recoverList.Clear();
										break;
									}
									catch (Exception e)
									{
										LogUtil.GetInstance().Debug(typeof(DBManager), "DB ERROR Message:" + e.Message + " :" + e.StackTrace);
										if (e.HResult == -2146233052)
										{
											throw e;
										}
										else
										{
											LogUtil.GetInstance().Debug(typeof(DBManager), e.Message);

											i++;
											// Waits one second between attempts. After the fourth
											// failure (i becomes 4), RecoverDB replaces the files,
											// a log is sent and the loop ends, keeping whatever
											// connection RecoverDB opened.
											Thread.CurrentThread.Join(1000);

											if (i > 3)
											{
												RecoverDB();
												SendLogUtil.SendLog(DataManager.GetInstance().GetAccount(), true);
												break;
											}
										}
									}
								}
							}
						}
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), "DB ERROR Message:" + e.Message + " :" + e.StackTrace);
						if (e.HResult == -2146233052)
						{
							throw e;
						}
					}
					finally
					{
						isBusy = false;
					}
					hasInitialized = true;
					if (backUp)
					{
						try
						{
							DoCheckBackup(DataManager.GetInstance().GetAccount(), connectionInstance);
						}
						catch (Exception e) 
						{
							LogUtil.GetInstance().Debug(typeof(DBManager), "DB Backup Error :" + e.Message);
						}
					}
					return connectionInstance;
				}
			}
		}

		/// <summary>
		/// Demands write access through code access security; returns false only on
		/// SecurityException, and other exceptions propagate.
		/// </summary>
		private static Boolean CheckFilesystemPermission(String filePath)
		{
			try
			{
				FileIOPermission p = new FileIOPermission(FileIOPermissionAccess.Write, filePath);
				p.Demand();
				LogUtil.GetInstance().Debug(typeof(DBManager), "Writable Ok");
				return true;
			}
			catch (SecurityException e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), "Writable Error : " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Does nothing when no singleton exists.
		/// </summary>
		public static void CloseDB()
		{
			if (instance != null)
			{
				instance.Close();
			}
		}

		/// <summary>
		/// Waits up to about two seconds (39 polls of 50 ms) for isBusy to clear, then proceeds
		/// anyway. Each handle is disposed in its own try so one failure does not block the other.
		/// Nulling instance makes the next GetInstance build a fresh manager.
		/// </summary>
		public void Close()
		{
			try
			{
				int i = 0;
				while (isBusy && ++i < 40)
				{
					Thread.CurrentThread.Join(50);
				}
				if (connectionInstance != null)
				{
					try
					{
						connectionInstance.Close();
						connectionInstance.Dispose();
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
					}
					connectionInstance = null;
				}

				if (dbInstance != null)
				{
					try
					{
						dbInstance.Dispose();
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
					}
					dbInstance = null;
				}
				GC.Collect();
				hasInitialized = false;
				instance = null;
			}
			catch (Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
			}
		}

		/// <summary>
		/// Picks the first subfolder of Data, by sorted full path, that is not yet in recoverList,
		/// and closes the current connection. It copies app.db, quarry.DataStorage and quarry from
		/// it over the main folder, then deletes that subfolder. With no untried folder left,
		/// app.db is deleted instead. It then reopens if app.db exists and calls Initial(true); if
		/// that throws, it removes the folder and recurses to try the next one.
		/// </summary>
		private void RecoverDB()
		{
			LogUtil.GetInstance().Debug(typeof(DBManager), "Start DB Recover by copy file");
	
			if (recoverPath != String.Empty && File.Exists(recoverPath))
			{
				try
				{
					File.Delete(recoverPath);
					recoverPath = String.Empty;
				}
				catch (Exception e) { }
			}
			String mainPath = DataManager.GetInstance().GetFolder();
			String dataPath = mainPath + @"/Data";
			String dirPath = "";
			String copyPath = "";
			String filePath = "";

			if (System.IO.Directory.Exists(dataPath))
			{
				DirectoryInfo di = new DirectoryInfo(dataPath);
				DirectoryInfo[] directories = di.GetDirectories(@"*", SearchOption.TopDirectoryOnly);
				List<String> list = new List<string>();
				foreach (DirectoryInfo f in directories)
				{
					list.Add(f.FullName);
				}
				// Sorting keeps the order of attempts stable across calls; folders named 001 and
				// 002 would be tried in that order.
				list.Sort();
				foreach (String path in list)
				{
					if (!recoverList.ContainsKey(path))
					{
						dirPath = path;
						// Marked before use, so a failure in this run makes the next call move on
						// to the following folder.
						recoverList[path] = 0;
						break;
					}
				}
			}

			if(dirPath != "")
			{
				recoverPath = dirPath;
				LogUtil.GetInstance().Debug(typeof(DBManager), "Recover Path : " + Path.GetFileName(dirPath));
				try
				{
					connectionInstance.Close();
					connectionInstance.Dispose();
				}
				catch (Exception e)
				{
					LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
				}

				filePath = dirPath + "/app.db";
				if (File.Exists(filePath))
				{
					copyPath = mainPath + "/app.db";
					try
					{
						File.Copy(filePath, copyPath, true);
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), "Error : " + e.StackTrace);
					}
				}
				filePath = dirPath + "/quarry.DataStorage";
				if (File.Exists(filePath))
				{
					copyPath = mainPath + "/quarry.DataStorage";
					try
					{
						File.Copy(filePath, copyPath, true);
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), "Error : " + e.StackTrace);
					}
				}

				filePath = dirPath + "/quarry";
				if (File.Exists(filePath))
				{
					copyPath = mainPath + "/quarry";
					try
					{
						File.Copy(filePath, copyPath, true);
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), "Error : " + e.StackTrace);
					}
				}
				removeDir(dirPath);
			}
			else
			{
				// No backup is left, so once the file is deleted the reopen below is skipped and
				// only Initial(true) runs.
				dirPath = String.Empty;
				if (File.Exists(DB_PATH))
				{
					try
					{
						File.Delete(DB_PATH);
					}
					catch (Exception e)
					{
						LogUtil.GetInstance().Debug(typeof(DBManager), "Error : " + e.StackTrace);
					}
				}
			}
			try
			{
				if(File.Exists(DB_PATH))
				{
					connectionInstance = new SQLiteConnection(builder.ToString());
					connectionInstance.SetPassword(password);
					connectionInstance.Open();
				}
				Initial(true);
			}
			catch (Exception e)
			{
				removeDir(dirPath);
				RecoverDB();
			}
		}

		/// <summary>
		/// Deletes the files, then the subfolders recursively, then the folder itself. Any error,
		/// including an empty path, is swallowed and leaves the rest in place.
		/// </summary>
		void removeDir(String path)
		{
			try
			{
				DirectoryInfo di = new DirectoryInfo(path);
				foreach (System.IO.FileInfo file in di.GetFiles())
				{
					file.Delete();
				}
				foreach (DirectoryInfo subDirectory in di.GetDirectories())
				{
					subDirectory.Delete(true);
				}
				di.Delete();
			}
			catch (Exception e) { }
		}
	}
}
