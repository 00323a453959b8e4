/*
 * Builds the local SQLite schema and upgrades it one version at a time. CreateTable runs each DDL
 * string from DBSchema on a single shared command, each inside its own try, so one failing
 * statement is logged and the others still run. CheckForUpdate reads the stored schema version
 * through GetLocalDBvVer. It then calls the step methods for every version from there up to 84 by
 * reflection, and saves 84 once all steps have run. The Check helpers answer whether a table or
 * column exists, with one pair working on a SQLiteCommand and one pair on a LetstalkDb.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LorraRex.Util;
using LorraRex.Data;
using WelsaLin;
using System.Reflection;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns nothing and only logs failures, so afterwards the caller cannot tell which
        /// objects were actually created. A statement that fails, for example because its object
        /// already exists, is logged and the method moves on.
        /// </summary>
        private void CreateTable()
        {
            SQLiteConnection connection = CreateConnection(true);
            // One command is reused throughout. Each step replaces CommandText and no parameters
            // are ever added, so nothing carries over from one statement to the next.
            SQLiteCommand command = new SQLiteCommand(connection);

            // Contact Table
            try
            {
                command.CommandText = DBSchema.GetCreateContactTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // ChatRoom Table
            try
            {
                command.CommandText = DBSchema.GetCreateChatRoomTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Message Table
            try
            {
                command.CommandText = DBSchema.GetCreateMessageTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // GroupInfo Table
            try
            {
                command.CommandText = DBSchema.GetCreateGroupInfoTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // GroupMessage Table
            try
            {
                command.CommandText = DBSchema.GetCreateGroupMessageTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // GroupKey Table
            try
            {
                command.CommandText = DBSchema.GetCreateGroupKey();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // ContactKey Table
            try
            {
                command.CommandText = DBSchema.GetCreateContactKey();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // TempMessage Table
            try
            {
                command.CommandText = DBSchema.GetCreateTempMessage();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Announce Table
            try
            {
                command.CommandText = DBSchema.GetCreateAnnounceTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Setting
            try
            {
                // Both the setting_new and the setting tables are created. GetLocalDBvVer later
                // decides where to read the schema version from by checking which of the two
                // exist.
                command.CommandText = DBSchema.GetCreateSetting_New();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            try
            {
                command.CommandText = DBSchema.GetCreateSetting();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }


            
            //외부업체 리스트(업체정보 있는지 없는지)
            try
            {
                command.CommandText = DBSchema.GetEnterpriseList();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }


            // Sending Table
            try
            {
                command.CommandText = DBSchema.GetCreateSendingTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }


            // Sequence Id Table
            try
            {
                command.CommandText = DBSchema.GetCreateSequenceIdTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Group Read Table
            try
            {
                command.CommandText = DBSchema.GetCreateGroupReadTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Task Table
            try
            {
                command.CommandText = DBSchema.GetCreateTaskTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            // SID table
            try
            {
                command.CommandText = DBSchema.GetCreateSIDTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // AskKey Table
            try
            {
                command.CommandText = DBSchema.GetCreateAskKeyTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);

            }

            // Send Message Table
            try
            {
                command.CommandText = DBSchema.GetCreateScheduleMessgeTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            // Send Group Message Table
            try
            {
                command.CommandText = DBSchema.GetCreateScheduleGroupMessgeTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // RTC Call Table
            try
            {
                command.CommandText = DBSchema.GetCreateRtcCallTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Post Cache Table
            try
            {
                command.CommandText = DBSchema.GetCreatePostCacheTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Post Read Table
            try
            {
                command.CommandText = DBSchema.GetCreatePostReadTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Tag Table
            try
            {
                command.CommandText = DBSchema.GetCreateTagTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Tag Sync Table
            try
            {
                command.CommandText = DBSchema.GetCreateTagContactTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // BroadcastMessage Table
            try
            {
                command.CommandText = DBSchema.GetCreateBroadcastMessageTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            // DeletedMessage Table
            try
            {
                command.CommandText = DBSchema.GetCreateDeletedMessageTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
            // DeletedChatRoom Table
            try
            {
                command.CommandText = DBSchema.GetCreateDeletedChatroomTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }


            // UnfinishedTask table 생성
            try
            {
                command.CommandText = DBSchema.GetCreateUnfinishedTaskTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // SafeBoxMessage Table
            try
            {
                command.CommandText = DBSchema.GetCreateSafeBoxMessageTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }


            // ReminderMessage Table
            try
            {
                command.CommandText = DBSchema.GetCreateReminderMessageTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // account_contact (the new-friend flag of the contact table)
            try
            {
                // Creates the account_contact object described in the comment above; its exact
                // definition comes from DBSchema.
                command.CommandText = DBSchema.GetCreateAccountContactView();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Url Preview 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateUrlPreviewTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Feedback Table
            try
            {
                command.CommandText = DBSchema.GetCreateFeedbackTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // GroupFeedback Table
            try
            {
                command.CommandText = DBSchema.GetCreateGroupFeedbackTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Notification Message 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateNotificationMessageTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // ALBUM Media 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateAlbumMediaTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }


            // Note 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateNoteTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Note File 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateNoteFileTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Card Draft 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateCardDraftTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Message State 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateMessageStateTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // Processed 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreateProcessedTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }

            // PQ 테이블 생성
            try
            {
                command.CommandText = DBSchema.GetCreatePQKeyTable();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }


            // The index statement is attempted last, after every table statement has run, so the
            // tables it refers to have already been created where that succeeded.
            try
            {
                command.CommandText = DBSchema.GetCreateIndexSQL();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
            }
        }

        /// <summary>
        /// Brings the schema from the stored version up to 84 by calling one step method per
        /// version. It throws if the stored version is not numeric or if a step method is absent or
        /// fails; in those cases the saved version is left as it was.
        /// </summary>
        private void CheckForUpdate()
        {
            string myAppLocalDBVersion = GetLocalDBvVer();

            // An empty string means no version was found. The initial version constant is then
            // both used for this run and saved as the setting.
            if (myAppLocalDBVersion == string.Empty)
            {
                myAppLocalDBVersion = ConstantUtil.INITIAL_LOCAL_DB_VERSION;
                DataManager.GetInstance().SetSetting(SettingKeys.LocalDBVersion, myAppLocalDBVersion);
            }
            // Int32.Parse throws on non-numeric text, and this method has no catch, so such a
            // value stops the upgrade and propagates to the caller.
            int localDBVersion = Int32.Parse(myAppLocalDBVersion);

            // 앱의 로컬 DB버전이 서버의 그것보다 하위인 경우 업그레이드 한다.
            int serverLocalDBVersion = 84;
            // Example: a stored version of 81 runs three steps, 81_to_82, 82_to_83 and 83_to_84,
            // then saves "84". A stored 84 or higher runs nothing.
            if (localDBVersion < serverLocalDBVersion)
            {
                for (int i = localDBVersion; i < serverLocalDBVersion; i++)
                {
                    // Step names follow a strict pattern built from the loop index. For i = 81 the
                    // name is UpdateDBScheme_81_to_82, so a step method must be named exactly this
                    // way to be found.
                    string methodName = "UpdateDBScheme_" + i.ToString() + "_to_" + (i + 1).ToString();
                    LogUtil.GetInstance().Debug(typeof(DBManager), "Calling Update DB Scheme... " + methodName);

                    Type myType = this.GetType();
                    // Only non-public instance methods are searched. A step that is public, static
                    // or misspelled is not found, GetMethod returns null, and the following Invoke
                    // throws.
                    MethodInfo methodInfo = myType.GetMethod(methodName, BindingFlags.NonPublic | BindingFlags.Instance);
                    // Steps take no arguments. An exception inside a step stops the loop before
                    // the version is saved, so the next start repeats the range from the old
                    // version, including steps that already succeeded.
                    methodInfo.Invoke(this, null);
                }
                // The new version is written only after every step has returned normally.
                DataManager.GetInstance().SetSetting(SettingKeys.LocalDBVersion, serverLocalDBVersion.ToString());
            }
            else
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "Already this app is newest scheme version.");
            }
        }

        /// <summary>
        /// Returns the stored schema version as a string, or an empty string when none can be read.
        /// The table checks decide whether to read it through DataManager or straight from
        /// setting_new.
        /// </summary>
        private string GetLocalDBvVer()
        {
            // With USE_LETSTALK_STORE set, the value comes from GetSetting and none of the table
            // checks run.
            if (ConstantUtil.USE_LETSTALK_STORE)
                return GetSetting(SettingKeys.LocalDBVersion);
            else
            {
                String rVal = "";
                try
                {
                    SQLiteConnection connection = CreateConnection(true);
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // Both existence checks share one command. Each call sets its CommandText
                        // and adds another @name parameter to it.
                        bool hasSettingTable = CheckTableExists(command, "setting");
                        bool hasSettingNewTable = CheckTableExists(command, "setting_new");
                        // When both setting tables exist, an empty DataManager value falls back to
                        // the initial version constant instead of being returned empty.
                        if (hasSettingTable && hasSettingNewTable)
                        {
                            string localDBVer = DataManager.GetInstance().GetSetting(SettingKeys.LocalDBVersion);
                            if(localDBVer != string.Empty)
                            {
                                rVal = localDBVer;
                            }
                            else
                            {
                                rVal = ConstantUtil.INITIAL_LOCAL_DB_VERSION;
                            }
                            
                        }
                        else if (hasSettingTable)
                        {
                            // When only setting exists, the DataManager value is returned as is.
                            // If it is empty, CheckForUpdate treats that as no version and stores
                            // the initial one.
                            rVal = DataManager.GetInstance().GetSetting(SettingKeys.LocalDBVersion);
                        }
                        else if (hasSettingNewTable)
                        {
                            // When only setting_new exists, the version key is read with this
                            // SELECT on the shared command, bound through @key.
                            command.CommandText = "SELECT " + DBSchema.SETTING_VALUE + " FROM " + DBSchema.SETTING_TABLE_NAME_NEW + " WHERE " + DBSchema.SETTING_KEY + "=@key";
                            command.Parameters.AddWithValue("@key", SettingKeys.LocalDBVersion);

                            using (var reader = command.ExecuteReader())
                            {
                                if (reader.HasRows)
                                {
                                    reader.Read();
                                    // Returns the first matching row's value from inside the using
                                    // blocks. When there are no rows, execution falls through and
                                    // rVal stays empty.
                                    return reader[DBSchema.SETTING_VALUE].ToString();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception is only logged, and the method returns whatever rVal held,
                    // usually the empty string.
                    LogUtil.GetInstance().Debug(typeof(DBManager), "getMyAppLocalDBVersion from Setting Table is nothing....:: " + e.Message);
                }
                return rVal;
            }
        }
        // Checks to see if a table exists; true if it exists.
        private bool CheckTableExists(SQLiteCommand command, string fTable)
        {
            // Overwrites the caller's CommandText and adds a parameter to its collection, so a
            // caller reusing the command must set new text before running it again.
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name = @name";
            command.Parameters.AddWithValue(@"@name", fTable);
            var reader = command.ExecuteReader();

            // The loop body runs at most once: any first row means the table exists, so the reader
            // is closed and true is returned.
            while (reader.Read())
            {
                reader.Close();
                return true;
            }

            reader.Close();
            // The Cancel call happens only on the not-found path; the found path returns after
            // closing the reader.
            command.Cancel();

            return false;
        }
        // Checks to see if a column exists; true if it exists.
        private bool CheckColumnExists(SQLiteCommand command, string fTable, string fColumn)
        {
            command.CommandText = string.Format("PRAGMA table_info(\"{0}\")", fTable?.Replace("\"", "\"\"")); // <-- must generate this way
            var reader = command.ExecuteReader();
            // table_info returns one row per column, and the ordinal of its name field is looked
            // up once before scanning.
            var nameIndex = reader.GetOrdinal("name");

            while (reader.Read())
            {
                // Equals is an ordinal, case-sensitive comparison, so "Name" does not match a
                // column called "name".
                if (reader.GetString(nameIndex).Equals(fColumn))
                {
                    reader.Close();
                    return true;
                }
            }

            reader.Close();
            return false;
        }

        /// <summary>
        /// Same table test as the command-based overload, but run through LetstalkDb. Any exception
        /// is swallowed and reported as false, so a failed query reads as "table missing".
        /// </summary>
        private bool CheckTableExists(LetstalkDb db, string fTable)
        {
            bool result = false;

            try
            {
                String query = "SELECT name FROM sqlite_master WHERE type='table' AND name = ?";
                var parameters = new Value[]
                {
                    new Value.Text(fTable)
                };

                QueryResult qResult = db.Query(query, parameters);
                // Any returned row means a table of that name exists; an empty result gives false.
                result = (qResult.rows.Length != 0) ? true : false;
            }
            catch (Exception)
            {
                // do nothing
            }

            return result;
        }
        // Checks to see if a column exists; true if it exists.
        private bool CheckColumnExists(LetstalkDb db, string fTable, string fColumn)
        {
            bool result = false;

            // Uses the same double-quote escaping as the SQLiteCommand overload, because the table
            // name is part of the text and not a bound value.
            string query = "PRAGMA table_info(\"" + fTable?.Replace("\"", "\"\"") + "\")";
            var parameters = new Value[] { };

            // This overload has no try block, so a Query failure propagates to the caller instead
            // of returning false.
            QueryResult qResult = db.Query(query, parameters);

            for (int i = 0; i < qResult.rows.Length; i++)
            {
                // Index 1 of each table_info row is the column name, since SQLite returns cid,
                // name, type, notnull, dflt_value and pk in that order. The == comparison is
                // case-sensitive.
                if (GetStringValue(qResult.rows[i].values[1]) == fColumn)
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
