/*
 * Adds one INTEGER column with a default to a series of recent-chat and message tables. Their
 * names are built from a table prefix, fixed numbers, the account from DataManager and, for some,
 * the stored UUID setting. Every statement runs on one SQLiteCommand inside a single try block in
 * a fixed order, so the first one that throws, for example on a missing table or a column that
 * already exists, skips all statements after it and only its stack trace is logged. SQLite fills
 * the new column with its default in every existing row, so each table's default is what old rows
 * read afterwards. For several names, an unconditional ALTER is followed by a CheckColumnExists
 * test that runs the same ALTER again only when the column is reported absent.
 */
using LetsCalendar.Calendar.Service;
using LorraRex.Data;
using LorraRex.Events;
using LorraRex.Response;
using LorraRex.Util;
using System;
using System.Data.SQLite;
using System.Data.SqlTypes;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Recent-chat tables are altered first with RecentChatInfoTable.COL_5, then message tables
        /// with MessageTable.COL_11. Because the catch below ends the method, a failure among the
        /// recent-chat statements leaves every message table unaltered.
        /// </summary>
        private void From_45_To_46()
        {
            try
            {
                // The connection and the one command object are reused for every statement; each
                // step replaces CommandText before executing.
                SQLiteConnection dbConn = CreateConnection(true);
                SQLiteCommand command = new SQLiteCommand(dbConn);

                // The name contains "_-1_", and a hyphen is not allowed in an unquoted SQLite
                // identifier, so this name and the "_-2_" one below are wrapped in double quotes
                // while the others are not. Existing rows in this table get 200.
                command.CommandText = "ALTER TABLE \""
                                        + RecentChatInfoTable.TABLE_NAME + "_" + -1 + "_" + 2
                                        + "\" ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT " + 200 + ";";
                command.ExecuteNonQuery();
                command.Cancel();


                // The name joins the prefix, -2, 2, the account, the UUID setting, 4 and 1 with
                // underscores; existing rows get 100.
                command.CommandText = "ALTER TABLE \""
                                        + RecentChatInfoTable.TABLE_NAME + "_" + -2 + "_" + 2 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 4 + "_" + 1
                                        + "\" ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT " + 100 + ";";
                command.ExecuteNonQuery();
                command.Cancel();


                // Account-only names follow the shape prefix_11_account_suffix; this one, with
                // suffix 1, gets default 100.
                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT " + 100 + ";";
                command.ExecuteNonQuery();
                command.Cancel();


                // CheckColumnExists is given the same name as the ALTER just run, and the second
                // ALTER executes only when it reports COL_5 missing. This test is reached only if
                // the unconditional ALTER above did not throw.
                if (!CheckColumnExists(command, RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1, RecentChatInfoTable.COL_5))
                {
                    command.CommandText = "ALTER TABLE "
                                            + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1
                                            + " ADD "
                                            + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT " + 100 + ";";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // Account-and-UUID table with a leading 10 and no suffix. The default 100 is
                // written as literal text here instead of being concatenated, with the same
                // resulting statement.
                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 10 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID)
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 100;";
                command.ExecuteNonQuery();
                command.Cancel();


                // The suffix _1_2_3_6_8 joins five numbers into a single table name; existing rows
                // get 100.
                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1 + "_" + 2 + "_" + 3 + "_" + 6 + "_" + 8
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT " + 100 + ";";
                command.ExecuteNonQuery();
                command.Cancel();


                // Conditional re-add for the _1_2_3_6_8 name, with the same default of 100.
                if (!CheckColumnExists(command, RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1 + "_" + 2 + "_" + 3 + "_" + 6 + "_" + 8, RecentChatInfoTable.COL_5))
                {
                    command.CommandText = "ALTER TABLE "
                                            + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1 + "_" + 2 + "_" + 3 + "_" + 6 + "_" + 8
                                            + " ADD "
                                            + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT " + 100 + ";";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // From here the recent-chat statements come in threes for suffixes 2, 3, 6 and 8:
                // an account-and-UUID table, an account-only table, then the conditional re-add
                // for the account-only name. Each table gets its suffix number as its default.
                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 0 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 2
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 2
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                // Conditional re-add for prefix_11_account_2, default 2, run only when the check
                // reports the column absent.
                if (!CheckColumnExists(command, RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 2, RecentChatInfoTable.COL_5))
                {
                    command.CommandText = "ALTER TABLE "
                                            + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 2
                                            + " ADD "
                                            + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 2;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // Suffix 3 group: both tables and the re-add use default 3.
                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 0 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 3
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 3;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 3
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 3;";
                command.ExecuteNonQuery();
                command.Cancel();


                if (!CheckColumnExists(command, RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 3, RecentChatInfoTable.COL_5))
                {
                    command.CommandText = "ALTER TABLE "
                                            + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 3
                                            + " ADD "
                                            + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 3;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // The suffix-6 account-and-UUID name begins with 1, not with the 0 used for
                // suffixes 2, 3 and 8; default 6.
                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 1 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 6
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 6;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 6
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 6;";
                command.ExecuteNonQuery();
                command.Cancel();


                if (!CheckColumnExists(command, RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 6, RecentChatInfoTable.COL_5))
                {
                    command.CommandText = "ALTER TABLE "
                                            + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 6
                                            + " ADD "
                                            + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 6;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // Suffix 8 group: both tables and the re-add use default 8.
                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 0 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 8
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 8;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 8
                                        + " ADD "
                                        + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 8;";
                command.ExecuteNonQuery();
                command.Cancel();


                // Last recent-chat step; the message-table statements below run only if every
                // statement above succeeded.
                if (!CheckColumnExists(command, RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 8, RecentChatInfoTable.COL_5))
                {
                    command.CommandText = "ALTER TABLE "
                                            + RecentChatInfoTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 8
                                            + " ADD "
                                            + RecentChatInfoTable.COL_5 + " INTEGER DEFAULT 8;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // Message tables now get MessageTable.COL_11. The quoted "_-1_2" name keeps the
                // default of 200 that its recent-chat counterpart got, and no "_-2_" message table
                // is altered.
                command.CommandText = "ALTER TABLE \""
                                        + MessageTable.TABLE_NAME + "_" + -1 + "_" + 2
                                        + "\" ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT " + 200 + ";";
                command.ExecuteNonQuery();
                command.Cancel();


                // Default 100 for prefix_11_account_1, matching the recent-chat table of the same
                // shape.
                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT " + 100 + ";";
                command.ExecuteNonQuery();
                command.Cancel();


                // Conditional re-add of COL_11 for the same name, run only when CheckColumnExists
                // reports it absent.
                if (!CheckColumnExists(command, MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1, MessageTable.COL_11))
                {
                    command.CommandText = "ALTER TABLE "
                                            + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1
                                            + " ADD "
                                            + MessageTable.COL_11 + " INTEGER DEFAULT " + 100 + ";";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // The recent-chat table with this name pattern got 100, but this message table
                // gets default 2.
                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 10 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID)
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                // Message table with the _1_2_3_6_8 suffix, default 100 as for its recent-chat
                // counterpart.
                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1 + "_" + 2 + "_" + 3 + "_" + 6 + "_" + 8
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT " + 100 + ";";
                command.ExecuteNonQuery();
                command.Cancel();


                if (!CheckColumnExists(command, MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1 + "_" + 2 + "_" + 3 + "_" + 6 + "_" + 8, MessageTable.COL_11))
                {
                    command.CommandText = "ALTER TABLE "
                                            + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 1 + "_" + 2 + "_" + 3 + "_" + 6 + "_" + 8
                                            + " ADD "
                                            + MessageTable.COL_11 + " INTEGER DEFAULT " + 100 + ";";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // From here every message table gets default 2 whatever its suffix, where the
                // matching recent-chat tables used 2, 3, 6 or 8. The threes otherwise follow the
                // same order as above.
                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 0 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 2
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 2
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                if (!CheckColumnExists(command, MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 2, MessageTable.COL_11))
                {
                    command.CommandText = "ALTER TABLE "
                                            + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 2
                                            + " ADD "
                                            + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // The suffix-3 group also uses default 2 for both tables and the re-add.
                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 0 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 3
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 3
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                if (!CheckColumnExists(command, MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 3, MessageTable.COL_11))
                {
                    command.CommandText = "ALTER TABLE "
                                            + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 3
                                            + " ADD "
                                            + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // As with recent-chat, the suffix-6 account-and-UUID name begins with 1; default
                // 2.
                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 1 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 6
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 6
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                if (!CheckColumnExists(command, MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 6, MessageTable.COL_11))
                {
                    command.CommandText = "ALTER TABLE "
                                            + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 6
                                            + " ADD "
                                            + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();


                // Suffix 8 group, still default 2 for both tables and the re-add.
                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 0 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + Data.DataManager.GetInstance().GetSetting(Data.SettingKeys.UUID) + "_" + 8
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                command.CommandText = "ALTER TABLE "
                                        + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 8
                                        + " ADD "
                                        + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                command.ExecuteNonQuery();
                command.Cancel();


                // Final step of the method; when it succeeds, nothing is logged.
                if (!CheckColumnExists(command, MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 8, MessageTable.COL_11))
                {
                    command.CommandText = "ALTER TABLE "
                                            + MessageTable.TABLE_NAME + "_" + 11 + "_" + Data.DataManager.GetInstance().GetAccount() + "_" + 8
                                            + " ADD "
                                            + MessageTable.COL_11 + " INTEGER DEFAULT 2;";
                    command.ExecuteNonQuery();
                }
                command.Cancel();
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, at Debug level, and the exception goes no
                // further. The caller gets no sign of which statement failed or that the later
                // ones never ran.
                LogUtil.GetInstance().Debug(typeof(DBManager), "From_45_To_46 " + e.StackTrace);
            }
        }
    }
}
