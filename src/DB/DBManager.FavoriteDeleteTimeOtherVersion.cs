/*
 * Clears favorite flags and reads or updates the message text and delete time of single rows in
 * the local database. Each public method checks ConstantUtil.USE_LETSTALK_STORE; when it is set,
 * the call is delegated to its V2 form, which runs statements through GetDBInstance with WelsaLin
 * Value binds. Otherwise System.Data.SQLite commands run on a connection from
 * CreateConnection(true). Write methods raise the shared isBusy flag and clear it in finally,
 * catch their own failures and return false. The reads return an empty string when no row matches.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using LetsCalendar.Util;
using LorraRex.Control;
using LorraRex.Model;
using LorraRex.Property;
using LorraRex.Util;
using LorraRex.Common;
using LorraRex.View;
using WelsaLin;

namespace LorraRex.DB
{
    partial class DBManager
    {
        /// <summary>
        /// Sets favorite and updated to 0 for each id in listFavorite. The contact table is used
        /// when type is 1; groupInfo is used for any other type. Returns true only after the commit
        /// succeeds.
        /// </summary>
        public bool SetFavorite(List<string> listFavorite, int type)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
                return SetFavoriteV2(listFavorite, type);

            bool ret = false;

            lock (dbLock)
            {
                try
                {
                    SQLiteConnection dbConnection = CreateConnection(true);

                    using (var sqlCommand = new SQLiteCommand(dbConnection))
                    {
                        string contact = "update contact set favorite = 0, updated = 0 where id = ?";
                        string group = "update groupInfo set favorite = 0, updated = 0 where id = ?";

                        // One statement is chosen for the whole list, so a single call cannot mix
                        // contact and group ids.
                        if (type == 1)
                        {
                            sqlCommand.CommandText = contact;
                        }
                        else
                        {
                            sqlCommand.CommandText = group;
                        }


                        using SQLiteTransaction dbTransaction = dbConnection.BeginTransaction();

                        // All updates run inside one transaction, and an empty list commits with
                        // no changes.
                        for (int i = 0; i < listFavorite.Count; i++)
                        {
                            sqlCommand.Parameters.AddWithValue("@1", listFavorite[i]);
                            sqlCommand.ExecuteNonQuery();
                        }

                        // If any update throws, this commit is never reached. The using block
                        // disposes the open transaction, which rolls it back, and the method
                        // returns false.
                        dbTransaction.Commit();
                        ret = true;

                    }
                }
                catch (Exception ex) {
                } finally
                {
                    // Clearing isBusy in finally means the flag is reset even after a swallowed
                    // exception.
                    isBusy = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Runs the same favorite reset inside one transaction on the database from GetDBInstance,
        /// while holding dbLock.
        /// </summary>
        public bool SetFavoriteV2(List<string> listFavorite, int type)
        {
            bool ret = false;
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    var db = GetDBInstance();
                    db.BeginTransaction();
                    for (var i = 0; i < listFavorite.Count; i++)
                    {
                        // Contact ids are bound as text.
                        if (type == 1)
                        {
                            var sql = "update contact set favorite = 0, updated = 0 where id = ?";
                            Value[] paramContact =
                            {
                                new Value.Text(listFavorite[i]),
                            };
                            db.Execute(sql, paramContact);
                        }
                        else
                        {
                            var sql = "update groupInfo set favorite = 0, updated = 0 where id = ?";
                            Value[] paramGroup =
                            {
                                new Value.Integer(CommonUtil.ParseToLong(listFavorite[i]))
                            };
                            // Group ids are bound as integers after ParseToLong, so a group id
                            // must be a numeric string.
                            db.Execute(sql, paramGroup);
                        }
                    }
                    
                    // The commit is reached only when every update succeeded. On an exception the
                    // error is logged and false is returned.
                    db.CommitTransaction();
                    ret = true;
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Error(typeof(DBManager), "[SetFavoriteV2] error: " + e.Message);
                } finally
                {
                    isBusy = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the message column for the given id from groupmessage when isGroup is true,
        /// otherwise from contactmessage. Exceptions are not caught here.
        /// </summary>
        public string GetMessageMsg(long id, bool isGroup)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
                return GetMessageMsgV2(id, isGroup);

            SQLiteConnection dbConnection = CreateConnection(true);

            // id is a long, so the concatenated WHERE clause always receives a numeric literal.
            string sql = "SELECT message FROM " + (isGroup ? "groupmessage" : "contactmessage") + " WHERE id = " + id +" limit 1";
            SQLiteCommand sqlCommand = new SQLiteCommand(dbConnection);
            sqlCommand.CommandText = sql;

            SQLiteDataReader res = sqlCommand.ExecuteReader();

            string value = "";

            if (res.HasRows)
            {
                // With limit 1 this reads at most one row. If the value is null, ToString gives an
                // empty string.
                while (res.Read()) // data 존재
                {
                    value = res["message"].ToString();
                }
            }

            res.Close();

            // Returns an empty string when no row matches.
            return value;
        }

        public string GetMessageMsgV2(long id, bool isGroup)
        {
            string value = "";
            // The id is bound as an integer parameter, and the table is chosen by isGroup.
            var sql = "SELECT message FROM " + (isGroup ? "groupmessage" : "contactmessage") + " WHERE id = ?";
            Value[] param =
            {
                new Value.Integer(id)
            };
            var db = GetDBInstance();
            var res = db.Query(sql, param);
            // Only the first column of the first row is read. With no rows the empty default is
            // returned.
            if (res.rows.Length > 0)
            {
                value = GetStringValue(res.rows[0].values[0]);
            }
            return value;
        }

        /// <summary>
        /// Stores time in deleteTime for one groupmessage row. Returns false only if an exception
        /// is caught.
        /// </summary>
        public bool SetGroupMsgDeleteTime(long id, long time)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
                return SetGroupMsgDeleteTimeV2(id, time);

            // isBusy is raised before waiting on dbLock, so the flag shows as busy while this call
            // is still waiting for the lock.
            isBusy = true;
            lock(dbLock){
                bool ret = false;
                try
                {
                    SQLiteConnection dbConnection = CreateConnection(true);

                    using (var sqlCommand = new SQLiteCommand(dbConnection))
                    {
                        sqlCommand.CommandText = "update groupmessage set deleteTime = @time where id = @id";
                        sqlCommand.Parameters.AddWithValue("@time", time);
                        sqlCommand.Parameters.AddWithValue("@id", id);

                        sqlCommand.ExecuteNonQuery();
                        
                        // The result is true whenever the statement runs without throwing,
                        // including when no row has this id.
                        ret = true;
                    }
                }
                catch
                {

                } finally
                {
                    isBusy = false;
                }

                return ret;
            }
        }

        public bool SetGroupMsgDeleteTimeV2(long id, long time)
        {
            bool ret = false;
            try
            {
                isBusy = true;
                // RETURNING id yields a row only when a matching row was updated, so the result
                // tells whether the id existed.
                var sql = "update groupmessage set deleteTime = ? where id = ? returning id";
                Value[] param =
                {
                new Value.Integer(time),
                new Value.Integer(id)
                };
                var db = GetDBInstance();
                var res = db.Query(sql, param);
                // The result is true when at least one row was updated; a missing id gives false.
                ret = res.rows.Length > 0;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Error(typeof(DBManager), "[SetGroupMsgDeleteTimeV2] error: " + e.Message);
            } finally
            {
                isBusy = false;
            }
            return ret;
        }

        /// <summary>
        /// Stores time in deleteTime for one contactmessage row. Returns false only if an exception
        /// is caught, not when the id is missing.
        /// </summary>
        public bool SetContactMsgDeleteTime(long id, long time)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
                return SetContactMsgDeleteTimeV2(id, time);

            isBusy = true;
            lock (dbLock)
            {
                bool ret = false;
                try
                {
                    SQLiteConnection dbConnection = CreateConnection(true);

                    using (var sqlCommand = new SQLiteCommand(dbConnection))
                    {
                        sqlCommand.CommandText = "update contactmessage set deleteTime = @time where id = @id";
                        sqlCommand.Parameters.AddWithValue("@time", time);
                        sqlCommand.Parameters.AddWithValue("@id", id);

                        sqlCommand.ExecuteNonQuery();
                        // true means the statement ran without throwing, even if it matched no
                        // row.
                        ret = true;
                    }
                }
                catch
                {

                } finally
                {
                    isBusy = false;
                }

                return ret;
            }
        }

        /// <summary>
        /// Because of RETURNING id, this returns true only when the contactmessage row exists and
        /// was updated. Errors are logged and give false.
        /// </summary>
        public bool SetContactMsgDeleteTimeV2(long id, long time)
        {
            bool ret = false;
            try
            {
                isBusy = true;
                var sql = "update contactmessage set deleteTime = ? where id = ? returning id";
                Value[] param =
                {
                new Value.Integer(time),
                new Value.Integer(id)
                };
                var db = GetDBInstance();
                var res = db.Query(sql, param);
                ret = res.rows.Length > 0;
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Error(typeof(DBManager), "[SetContactMsgDeleteTimeV2] error: " + e.Message);
            } finally
            {
                isBusy = false;
            }
            return ret;
        }
    }
}
