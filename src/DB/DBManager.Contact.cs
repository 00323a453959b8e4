/*
 * Contact-table access for DBManager over two back ends: SQLite connections from CreateConnection,
 * and the WelsaLin store from GetDBInstance. For methods that have a V2 twin,
 * ConstantUtil.USE_TALLERA_STORE chooses the back end on each call. The other methods always go
 * through ExecuteSql and QuerySql, or straight to the store. Rows become Contact objects either
 * from a SQLiteDataReader or from a column-name dictionary built by RowToDictionary. Both pass the
 * same columns in the same order, so a new column must be added to both and to the Contact
 * constructor. The update methods with a V2 twin set the shared isBusy flag while they run and log
 * failures instead of throwing. Enterprise members have their own table and are turned into
 * Contact or CompoundContact lists.
 */
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        // an official account's name starts with it
        public const string OFFICIAL_ACCOUNT_PREFIX = "@";

        /// <summary>
        /// A new contact's msg_delete_millisecond starts at -1. Columns not listed get whatever the
        /// table gives them, and GetContactFromReader later parses the numeric ones.
        /// </summary>
        private const string CONTACT_INSERT_SQL = "INSERT INTO " + DBSchema.CONTACT_TABLE_NAME + " (" + DBSchema.CONTACT_ACCOUNT_NAME + ", "
            + DBSchema.CONTACT_DISPLAY_NAME + ", " + DBSchema.CONTACT_STATUS + ", " + DBSchema.CONTACT_FRIEND + ", " + DBSchema.CONTACT_BLOCK + ", "
            + DBSchema.CONTACT_FAVORITE + ", " + DBSchema.CONTACT_USER_ID + ", " + DBSchema.CONTACT_PHOTO_KEY + ", " + DBSchema.CONTACT_REMARK + ", "
            + DBSchema.CONTACT_MSG_DELETE_MILLISECOND + ") VALUES (@account_name, @display_name, @status, @friend, @block, @favorite, @user_id, "
            + "@photo_key, @remark, -1);";

        /// <summary>
        /// Flags are stored as integers: 1 gives true and any other number false. A NULL or
        /// non-numeric value in a numeric column makes Parse throw, which GetContactByAccountName
        /// catches by deleting the row.
        /// </summary>
        public Contact GetContactFromReader(SQLiteDataReader dataReader)
        {
            return new Contact(
                long.Parse(dataReader[DBSchema.COMMON_ID].ToString()),
                dataReader[DBSchema.CONTACT_ACCOUNT_NAME].ToString(),
                dataReader[DBSchema.CONTACT_CUSTOM_ID].ToString(),
                dataReader[DBSchema.CONTACT_DISPLAY_NAME].ToString(),
                dataReader[DBSchema.CONTACT_EMAIL].ToString(),
                int.Parse(dataReader[DBSchema.CONTACT_FAVORITE].ToString()) == 1,
                int.Parse(dataReader[DBSchema.CONTACT_FRIEND].ToString()) == 1,
                dataReader[DBSchema.CONTACT_PUB_KEY].ToString(),
                dataReader[DBSchema.CONTACT_PRI_KEY].ToString(),
                int.Parse(dataReader[DBSchema.CONTACT_MUTE].ToString()) == 1,
                dataReader[DBSchema.CONTACT_KEY_SERIAL].ToString(),
                dataReader[DBSchema.CONTACT_EDIT_NAME].ToString(),
                dataReader[DBSchema.CONTACT_PHOTO_KEY].ToString(),
                long.Parse(dataReader[DBSchema.CONTACT_ENCODE_HASH_ID].ToString()),
                int.Parse(dataReader[DBSchema.CONTACT_NO_READ].ToString()) == 1,
                int.Parse(dataReader[DBSchema.CONTACT_NEW_FRIEND].ToString()) == 1,
                int.Parse(dataReader[DBSchema.CONTACT_HAVE_KEY].ToString()) == 1,
                long.Parse(dataReader[DBSchema.CONTACT_CONFIRM_DATE].ToString()),
                int.Parse(dataReader[DBSchema.CONTACT_STATUS].ToString()),
                int.Parse(dataReader[DBSchema.CONTACT_BLOCK].ToString()) == 1,
                dataReader[DBSchema.CONTACT_STATUS_MESSAGE].ToString(),
                long.Parse(dataReader[DBSchema.CONTACT_READ_TO_DELETE_MILLISEC].ToString()),
                long.Parse(dataReader[DBSchema.CONTACT_USER_ID].ToString()),
                int.Parse(dataReader[DBSchema.CONTACT_TEXT_BUBBLE_COLOR].ToString()),
                int.Parse(dataReader[DBSchema.CONTACT_IS_DELETE].ToString()) == 1,
                dataReader[DBSchema.CONTACT_REMARK].ToString(),
                int.Parse(dataReader[DBSchema.CONTACT_OFFICIAL].ToString()),
                long.Parse(dataReader[DBSchema.CONTACT_MSG_DELETE_MILLISECOND].ToString()),
                long.Parse(dataReader[DBSchema.CONTACT_PKEY_CREATE_DATE].ToString()),
                int.Parse(dataReader[DBSchema.CONTACT_ILLEGAL_ALERT].ToString()),
                long.Parse(dataReader[DBSchema.CONTACT_PQ_VERSION].ToString()),
                long.Parse(dataReader[DBSchema.CONTACT_PQ_KEY_VERSION].ToString()));
        }

        /// <summary>
        /// rowMap must hold every column read here; a missing key makes the dictionary indexer
        /// throw KeyNotFoundException.
        /// </summary>
        public Contact GetContactFromDictionary(Dictionary<string, Value> rowMap)
        {
            return new Contact(
                GetLongValue(rowMap[DBSchema.COMMON_ID]),
                GetStringValue(rowMap[DBSchema.CONTACT_ACCOUNT_NAME]),
                GetStringValue(rowMap[DBSchema.CONTACT_CUSTOM_ID]),
                GetStringValue(rowMap[DBSchema.CONTACT_DISPLAY_NAME]),
                GetStringValue(rowMap[DBSchema.CONTACT_EMAIL]),
                GetIntValue(rowMap[DBSchema.CONTACT_FAVORITE]) == 1,
                GetIntValue(rowMap[DBSchema.CONTACT_FRIEND]) == 1,
                GetStringValue(rowMap[DBSchema.CONTACT_PUB_KEY]),
                GetStringValue(rowMap[DBSchema.CONTACT_PRI_KEY]),
                GetIntValue(rowMap[DBSchema.CONTACT_MUTE]) == 1,
                GetStringValue(rowMap[DBSchema.CONTACT_KEY_SERIAL]),
                GetStringValue(rowMap[DBSchema.CONTACT_EDIT_NAME]),
                GetStringValue(rowMap[DBSchema.CONTACT_PHOTO_KEY]),
                GetLongValue(rowMap[DBSchema.CONTACT_ENCODE_HASH_ID]),
                GetIntValue(rowMap[DBSchema.CONTACT_NO_READ]) == 1,
                GetIntValue(rowMap[DBSchema.CONTACT_NEW_FRIEND]) == 1,
                GetIntValue(rowMap[DBSchema.CONTACT_HAVE_KEY]) == 1,
                GetLongValue(rowMap[DBSchema.CONTACT_CONFIRM_DATE]),
                GetIntValue(rowMap[DBSchema.CONTACT_STATUS]),
                GetIntValue(rowMap[DBSchema.CONTACT_BLOCK]) == 1,
                GetStringValue(rowMap[DBSchema.CONTACT_STATUS_MESSAGE]),
                GetLongValue(rowMap[DBSchema.CONTACT_READ_TO_DELETE_MILLISEC]),
                GetLongValue(rowMap[DBSchema.CONTACT_USER_ID]),
                GetIntValue(rowMap[DBSchema.CONTACT_TEXT_BUBBLE_COLOR]),
                GetIntValue(rowMap[DBSchema.CONTACT_IS_DELETE]) == 1,
                GetStringValue(rowMap[DBSchema.CONTACT_REMARK]),
                GetIntValue(rowMap[DBSchema.CONTACT_OFFICIAL]),
                GetLongValue(rowMap[DBSchema.CONTACT_MSG_DELETE_MILLISECOND]),
                GetLongValue(rowMap[DBSchema.CONTACT_PKEY_CREATE_DATE]),
                GetIntValue(rowMap[DBSchema.CONTACT_ILLEGAL_ALERT]),
                GetLongValue(rowMap[DBSchema.CONTACT_PQ_VERSION]),
                GetLongValue(rowMap[DBSchema.CONTACT_PQ_KEY_VERSION]));
        }

        /// <summary>
        /// Saves a contact and returns it as the contact table now holds it (null for this user's own account).
        /// </summary>
        public Contact AddContact(string accountName, string displayName, int status, bool block, bool favorite, long userId, string photoKey, string remark)
        {
            // Refuses to add this user's own account: it logs with a stack trace and returns null
            // without inserting anything.
            if (accountName == DataManager.GetInstance().GetAccount())
            {
                LogUtil.GetInstance().DebugWithStackTrace(typeof(DBManager), "동일 로그인을 추가할수 없습니다.");
                return null;
            }
            // friend is derived from status: only status 1 makes the contact a friend. The
            // insert's result is not checked, so the returned contact is whatever row the table
            // holds for the account name afterwards, whether or not this insert added it.
            InsertSql(CONTACT_INSERT_SQL,
                "@account_name", accountName,
                "@display_name", displayName ?? "",
                "@status", status,
                "@friend", status == 1 ? 1 : 0,
                "@block", block ? 1 : 0,
                "@favorite", favorite ? 1 : 0,
                "@user_id", userId,
                "@photo_key", photoKey ?? "",
                "@remark", remark ?? "");
            return GetContactByAccountName(accountName);
        }

        public Contact AddContact(string accountName, string displayName, long userId = 0, string photoKey = "")
        {
            // The short form adds a contact with status 0, which means not a friend, not blocked,
            // not a favorite, and with an empty remark.
            return AddContact(accountName, displayName, 0, false, false, userId, photoKey, "");
        }

        public Contact GetContactByAccountNameV2(string accountName)
        {
            Contact contact = null;
            // The single ? is filled from args by position.
            string sql = "SELECT * FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = ?";
            Value[] args = { new Value.Text(accountName) };
            QueryResult result = GetDBInstance().Query(sql, args);
            // Every matching row replaces the previous one, so the last row wins. No row gives
            // null.
            for (int i = 0; i < result.rows.Length; i++)
            {
                contact = GetContactFromDictionary(RowToDictionary(result.columns, result.rows[i]));
            }
            return contact;
        }

        public void DeleteContactByAccountName(string accountName)
        {
            ExecuteSql("DELETE FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = @account_name;",
                "@account_name", accountName);
        }

        /// <summary>
        /// The contacts, friends only or all of them.
        /// </summary>
        public ObservableCollection<Contact> GetAllContacts(bool friendOnly)
        {
            // Contacts marked deleted are always left out, and the rest are sorted by display
            // name.
            string sql = "SELECT * FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_IS_DELETE + " = 0";
            if (friendOnly)
            {
                sql += " AND " + DBSchema.CONTACT_FRIEND + " = 1";
            }
            sql += " ORDER BY " + DBSchema.CONTACT_DISPLAY_NAME + ";";
            return new ObservableCollection<Contact>(QuerySql(sql, GetContactFromReader));
        }

        public void UpdateHaveKey(Contact contact)
        {
            // A null contact is ignored.
            if (contact == null)
            {
                return;
            }
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_HAVE_KEY + " = 1 WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@id", contact.ID);
            // The in-memory flag is set after the update, whether or not any row matched.
            contact.HaveKey = true;
        }

        // noRead 1: read receipts are not sent to this contact
        public void UpdateNoRead(string accountName, int noRead)
        {
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_NO_READ + " = @no_read WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = @account_name;",
                "@no_read", noRead, "@account_name", accountName);
        }

        public List<string> GetNoReadList()
        {
            // Returns only the account names, one for each contact with no_read set to 1.
            return QuerySql("SELECT " + DBSchema.CONTACT_ACCOUNT_NAME + " FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_NO_READ + " = 1;",
                reader => reader[DBSchema.CONTACT_ACCOUNT_NAME].ToString());
        }

        // the contacts not in accounts (the server's list) are no longer friends and not blocked
        public void InitContactStatusAndBlock(List<string> exceptList)
        {
            // NotInCondition builds the excluding clause and fills args with its values. Example:
            // with exceptList {"a", "b"}, every other contact gets status -2 and block 0.
            List<object> args = new List<object>();
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_STATUS + " = -2, " + DBSchema.CONTACT_BLOCK + " = 0"
                + NotInCondition(DBSchema.CONTACT_ACCOUNT_NAME, exceptList, args) + ";", args.ToArray());
        }

        // friend or not (on the native store)
        public void UpdateContactFriendV2(string accountName, bool friend)
        {
            // This always writes to the store from GetDBInstance, whatever the store flag says,
            // with friend bound as 1 or 0.
            GetDBInstance().Execute("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_FRIEND + " = ? WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = ?;",
                new WelsaLin.Value[] { new WelsaLin.Value.Integer(friend ? 1 : 0), new WelsaLin.Value.Text(accountName) });
        }

        // the name this user gave the contact
        public void UpdateEditDisplayName(Contact contact, string nickname)
        {
            // contact must not be null, since its ID is read here. A null nickname is stored as an
            // empty string.
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_EDIT_NAME + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", nickname ?? "", "@id", contact.ID);
        }

        public void UpdatePhotoKey(Contact contact, string photoKey)
        {
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_PHOTO_KEY + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@value", photoKey ?? "", "@id", contact.ID);
        }

        public void UpdateContactMute(string accountName, bool mute)
        {
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_MUTE + " = @value WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = @account_name;",
                "@value", mute ? 1 : 0, "@account_name", accountName);
        }

        public void UpdateContactFavorite(string accountName, bool favorite)
        {
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_FAVORITE + " = @value WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = @account_name;",
                "@value", favorite ? 1 : 0, "@account_name", accountName);
        }

        // how long the messages this user sends the contact last (msg_delete_millisecond)
        public bool SetContactMsgDeleteTime(long id, long time)
        {
            // Returns true when at least one row changed, so an unknown id gives false.
            return ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_MSG_DELETE_MILLISECOND + " = @time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@time", time, "@id", id) > 0;
        }

        // from DBManager.InviteNewFriendOtherVersion, with the space its SQL lacked before WHERE
        public void UpdateNewContact(string accountId, bool newFriend)
        {
			// With the store flag set, the V2 form does all the work and the SQLite path below is
			// skipped.
			if (ConstantUtil.USE_TALLERA_STORE){
				UpdateNewContactV2(accountId,newFriend);
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                // Rows are matched on accountId. requestTime is added only when marking a new
                // friend, and its value is written into the text as a number rather than bound.
                string sql = "UPDATE account_contact set newFriend = @newFriend " ;
                if (newFriend)
                {
                    sql = sql + ", requestTime="+TimeUtil.GetCurrentMilliseconds();
                }
                sql += " WHERE accountId = @accountId;";
                cmd.CommandText = sql;
                // newFriend is bound as a bool, while the V2 form binds it as 1 or 0.
                cmd.Parameters.AddWithValue("@newFriend", newFriend);
                cmd.Parameters.AddWithValue("@accountId", accountId);
                cmd.ExecuteNonQuery();


            }
            catch (Exception e)
            {
                // Failures are only logged with their stack trace, so the caller cannot tell that
                // the update did not happen.
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            finally
            {
                // isBusy is cleared in finally, so it is reset on failure as well.
                isBusy = false;
            }
        }

        public void UpdateNewContactV2(string accountName, bool newFriend)
		{
			try
			{
				isBusy = true;
				string sql = "UPDATE account_contact set newFriend = ?" ;
				// Example: with newFriend true the text becomes "UPDATE account_contact set
				// newFriend = ?,requestTime=<now ms> WHERE accountName = ?".
				sql += newFriend ? $",requestTime={TimeUtil.GetCurrentMilliseconds()}" : "";
				sql += " WHERE accountName = ?";
				// Values bind in order: newFriend as 1 or 0 first, then accountName.
				var values = new WelsaLin.Value[2] { new WelsaLin.Value.Integer(newFriend ? 1 : 0), new WelsaLin.Value.Text(accountName) };
				var db = GetDBInstance();
				db.Execute(sql, values);
			}
			catch(Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager),"UpdateNewContactV2 done with exception: "+e.Message);
			}
			finally
			{
				isBusy = false;
			}
		}

        public void ResetNewFriend()
        {
            
			if(ConstantUtil.USE_TALLERA_STORE){
				ResetNewFriendV2();
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                // There is no WHERE, so every row's newFriend is cleared.
                string sql = "UPDATE account_contact set newFriend = 0" ;
               
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();


            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

		public void ResetNewFriendV2()
		{
			try
			{
				isBusy = true;
				string msgUpdate = "UPDATE account_contact set newFriend = ?";
				// The zero is bound as a parameter rather than written into the text.
				var values = new WelsaLin.Value[1] { new WelsaLin.Value.Integer(0) };
				var db = GetDBInstance();
				db.Execute(msgUpdate, values);
			}
			catch(Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager),"ResetNewFriendV2 done with exception: "+e.Message);
			}
			finally
			{
				isBusy = false;
			}
		}

        // from DBManager.ContactProfileOtherVersion, as it stood
        public void UpdateStatusMessage(Contact contact, string statusMessage)
        {
            // The store flag chooses the back end. Both paths set isBusy only while they run and
            // log failures instead of throwing.
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateStatusMessageV2(contact, statusMessage);
            }
            else
            {
                var oconn = CreateConnection(true);
                try
                {
                    isBusy = true;
                    var cmdQuery = new SQLiteCommand(oconn);

                    // The contact's id goes into the text as a number, and only the status message
                    // is a parameter. contact must not be null.
                    var strQuery = "update contact set status_message = @status_message where id = " + contact.ID + ";";
                    cmdQuery.CommandText = strQuery;
                    cmdQuery.Parameters.AddWithValue("@status_message", statusMessage);
                    cmdQuery.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /**
         * update status_message of 'contact'
         * @param contact contact(id, status_message)
         * @param statusMessage message
         */
        public void UpdateStatusMessageV2(Contact contact, string statusMessage)
        {
            try
            {
                isBusy = true;
                // The positional parameters are the message first, then the contact's id.
                var query = "UPDATE contact SET status_message = ? WHERE id = ? ";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(statusMessage),
                    new WelsaLin.Value.Integer(contact.ID)
                };
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateStatusMessageV2(): " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        public void UpdateTextBubbleColor(Contact contact, int colorNum)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateTextBubbleColorV2(contact, colorNum);
            }
            else
            {
                var oconn = CreateConnection(true);
                try
                {
                    isBusy = true;
                    var cmdQuery = new SQLiteCommand(oconn);

                    // Uses the same pattern: the id written into the text, and the color index
                    // bound as @text_bubble_color.
                    var strQuery = "update contact set text_bubble_color = @text_bubble_color where id = " + contact.ID +
                                   ";";
                    cmdQuery.CommandText = strQuery;

                    cmdQuery.Parameters.AddWithValue("@text_bubble_color", colorNum);

                    cmdQuery.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /**
         * update text_bubble_color of 'contact'
         * @param contact contact(id)
         * @param colorNum colorPicker index
         */
        public void UpdateTextBubbleColorV2(Contact contact, int colorNum)
        {
            try
            {
                isBusy = true;
                // The color index binds before the id, matching the order of the two ? marks.
                var query = "UPDATE contact SET text_bubble_color = ? WHERE id = ? ";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer(colorNum),
                    new WelsaLin.Value.Integer(contact.ID)
                };
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateTextBubbleColorV2(): " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        public void UpdateContactOfficial(Contact contact, int official)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateContactOfficialV2(contact, official);
            }
            else
            {
                var oconn = CreateConnection(true);
                try
                {
                    isBusy = true;
                    var cmdQuery = new SQLiteCommand(oconn);

                    // The official value is bound as a parameter, while the id goes into the text
                    // as a number.
                    var strQuery = "update contact set official = @official where id = " + contact.ID + ";";
                    cmdQuery.CommandText = strQuery;

                    cmdQuery.Parameters.AddWithValue("@official", official);

                    cmdQuery.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /**
         * update official of 'contact'
         * @param contact contact(id, official)
         * @param official official
         */
        public void UpdateContactOfficialV2(Contact contact, int official)
        {
            try
            {
                isBusy = true;
                var query = "UPDATE contact SET official = ? WHERE id = ? ";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Integer((long)official),
                    new WelsaLin.Value.Integer(contact.ID)
                };
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateContactOfficialV2() : " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        public void UpdateRemark(Contact contact, string remark)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateRemarkV2(contact, remark);
            }
            else
            {
                var oconn = CreateConnection(true);
                try
                {
                    isBusy = true;
                    var cmdQuery = new SQLiteCommand(oconn);

                    // The remark is bound, so a null remark reaches AddWithValue as it is rather
                    // than being turned into an empty string.
                    var strQuery = "update contact set remark = @remark where id = " + contact.ID + ";";
                    cmdQuery.CommandText = strQuery;

                    cmdQuery.Parameters.AddWithValue("@remark", remark);

                    cmdQuery.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /**
         * update remark of 'contact'
         * @param contact contact(id, remark)
         * @param remark remark
         */
        public void UpdateRemarkV2(Contact contact, string remark)
        {
            try
            {
                isBusy = true;
                var query = "UPDATE contact SET remark = ? WHERE id = ? ";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(remark),
                    new WelsaLin.Value.Integer(contact.ID)
                };
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                // This failure logs the stack trace, while the other V2 methods here log the
                // exception message.
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateRemarkV2(): " + ex.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        public void UpdateCustomId(Contact contact, string customId)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateCustomIdV2(contact, customId);
            }
            else
            {
                var oconn = CreateConnection(true);
                try
                {
                    isBusy = true;
                    var cmdQuery = new SQLiteCommand(oconn);

                    // custom_id is bound as a parameter, and the row is matched on the contact's
                    // id.
                    var strQuery = "update contact set custom_id = @custom_id where id = " + contact.ID + ";";
                    cmdQuery.CommandText = strQuery;

                    cmdQuery.Parameters.AddWithValue("@custom_id", customId);

                    cmdQuery.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /**
             * update custom_id of 'contact'
             * @param contact contact(id, custom_id)
             * @param customId contact custom_id
             */
        public void UpdateCustomIdV2(Contact contact, string customId)
        {
            try
            {
                isBusy = true;
                var query = "UPDATE contact SET custom_id = ? WHERE id = ? ";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(customId),
                    new WelsaLin.Value.Integer(contact.ID)
                };
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        public void UpdateDisplayName(Contact contact, string nickname)
        {
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                UpdateDisplayNameV2(contact, nickname);
            }
            else
            {
                var oconn = CreateConnection(true);
                try
                {
                    isBusy = true;
                    var cmdQuery = new SQLiteCommand(oconn);

                    // This sets display_name, the contact's own name. The name this user gave the
                    // contact is kept in another column and written by UpdateEditDisplayName.
                    var strQuery = "update contact set display_name = @display_name where id = " + contact.ID + ";";
                    cmdQuery.CommandText = strQuery;

                    cmdQuery.Parameters.AddWithValue("@display_name", nickname);

                    cmdQuery.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), ex.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /**
         * update display_name of 'contact'
         * @param contact contact(id, display_name)
         * @param nickname contact display_name
         */
        public void UpdateDisplayNameV2(Contact contact, string nickname)
        {
            try
            {
                isBusy = true;
                // The name binds first and the id second, matching the order of the ? marks.
                var query = "UPDATE contact SET display_name = ? WHERE id = ? ";
                var values = new WelsaLin.Value[]
                {
                    new WelsaLin.Value.Text(nickname),
                    new WelsaLin.Value.Integer(contact.ID)
                };
                var db = GetDBInstance();
                db.Execute(query, values);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateDisplayNameV2(): " + ex.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        // when the contact's public key was made (a new key: the keys made from the old one are not used again)
        public int UpdatePKeyCreateDate(long id, long default_key_create_date)
        {
            // Returns the number of rows ExecuteSql changed, so 0 means no contact has that id.
            return ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_PKEY_CREATE_DATE + " = @date WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@date", default_key_create_date, "@id", id);
        }

        // the contact's account was deleted (1) or not (0)
        public void UpdateContactIsDelete(Contact contact, int isDelete)
        {
            // contact must not be null, since its ID selects the row.
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_IS_DELETE + " = @is_deleted WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@is_deleted", isDelete, "@id", contact.ID);
        }

        public void UpdateUserId(string accountName, long userId)
        {
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_USER_ID + " = @user_id WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = @account_name;",
                "@user_id", userId, "@account_name", accountName);
        }

        // the id of the key messages to the contact are encoded with
        public void UpdateContactEncodeHashID(long accountID, long hash_id)
        {
            // accountID is compared with the row id (COMMON_ID), not with the account name.
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_ENCODE_HASH_ID + " = @hash_id WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@hash_id", hash_id, "@id", accountID);
        }

        // from DBManager.CRUD, as it stood
        public LorraRex.DB.Data.Contact? GetContactByID(long id)
        {
            // With the store flag set, the V2 lookup answers instead of SQLite.
            if (ConstantUtil.USE_TALLERA_STORE)
            {
                return GetContactByIDV2(id);
            }

            SQLiteConnection conn = CreateConnection(true);
            // The id goes into the text as a number, with no parameter.
            String sql = "SELECT * FROM contact WHERE id=" + id.ToString() + ";";

            SQLiteCommand cmd = new SQLiteCommand(conn);
            cmd.CommandText = sql;

            SQLiteDataReader reader = cmd.ExecuteReader();

            LorraRex.DB.Data.Contact? result = null;

            // Every row read replaces the previous one, so the last row wins. No row gives null.
            while (reader.Read())
            {
                result = GetContactFromReader(reader);
            }

            reader.Close();

            return result;
        }

        public LorraRex.DB.Data.Contact? GetContactByIDV2(long id)
        {

            LorraRex.DB.Data.Contact? result = null;
            string sql = "SELECT * FROM contact WHERE id = ?";
            WelsaLin.Value[] parameters = new WelsaLin.Value[] { new WelsaLin.Value.Integer(id) };

            WelsaLin.TalleraDb db = GetDBInstance();
            WelsaLin.QueryResult r = db.Query(sql, parameters);

            // Stops after the first row, while the SQLite path keeps the last one.
            for (int i = 0; i < r.rows.Length; ++i)
            {
                Dictionary<String, WelsaLin.Value> parameterDict = RowToDictionary(r.columns, r.rows[i]);
                result = GetContactFromDictionary(parameterDict);
                break;
            }

            return result;
        }

        // from DBManager.KeyLookupsOtherVersion, as it stood
        public Contact GetContactByUserId(long userId, bool botAccount = false)
        {
            // Both paths return the first row whose bot status matches botAccount. Example: if a
            // bot and a person share a user id, botAccount false returns the person.
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetContactByUserIdV2(userId, botAccount);
            var connection = CreateConnection(true);
            var selectContact = @"SELECT * FROM contact WHERE user_id=@user_id;";
            var command = new SQLiteCommand(connection);
            command.CommandText = selectContact;
            command.Parameters.AddWithValue("@user_id", userId);
            var reader = command.ExecuteReader();
            Contact contact = null;
            while (reader.Read())
            {
                // A row that cannot be turned into a Contact is logged and skipped, and the search
                // goes on.
                try
                {
                    Contact ct = GetContactFromReader(reader);
                    if (botAccount && ct.IsBotAccount()) 
                    {
                        contact = ct;
                        break;
                    }
                    else if (!botAccount && !ct.IsBotAccount()) 
                    {
                        contact = ct;
                        break;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(GetType(), e.StackTrace);
                }
            }
            reader.Close();
            return contact;
        }

        public Contact GetContactByUserIdV2(long userId, bool botAccount = false)
        {
            Contact contact = null;
            var query = @"SELECT * FROM contact WHERE user_id = ?";
            var values = new WelsaLin.Value[]
            {
                new WelsaLin.Value.Integer(userId)
            };
            var db = GetDBInstance();
            var queryResult = db.Query(query, values);
            for (int i = 0; i < queryResult.rows.Length; i++)
            {
                // Here a row that fails to map is skipped without logging.
                try
                {
                    var map = RowToDictionary(queryResult.columns, queryResult.rows[i]);
                    var contactFromMap = GetContactFromDictionary(map);
                    if (botAccount && contactFromMap.IsBotAccount()) 
                    {
                        contact = contactFromMap;
                        break;
                    }
                    else if (!botAccount && !contactFromMap.IsBotAccount()) 
                    {
                        contact = contactFromMap;
                        break;
                    }
                }
                catch (Exception) { }
            }
            return contact;
        }

        public Contact GetContactByAccountName(string accountName)
        {
            // With the store flag set, the V2 lookup answers and keeps the last matching row.
            if (ConstantUtil.USE_TALLERA_STORE)
                return GetContactByAccountNameV2(accountName);
            var connection = CreateConnection(true);
            var selectContact = "SELECT * FROM contact WHERE account_name = @account_name;";
            var command = new SQLiteCommand(connection);
            command.CommandText = selectContact;
            command.Parameters.AddWithValue("@account_name", accountName);
            var reader = command.ExecuteReader();
            Contact retContact = null;
            while (reader.Read())
            {
                try
                {
                    // Every row read replaces the previous one, so the last row that maps wins.
                    retContact = GetContactFromReader(reader);
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(GetType(), e.StackTrace);
                    // A row that cannot be read is deleted by its account name. The method then
                    // returns an earlier row that was read, or null.
                    DeleteContactByAccountName(accountName);
                }
            }
            reader.Close();
            return retContact;
        }

        /// <summary>
        /// The contacts this user blocked (SettingBlockedList), each with its name (the account name when it has none), photo key and user id.
        /// </summary>
        public ObservableCollection<Blocked> GetBlockContactList()
        {
            return new ObservableCollection<Blocked>(QuerySql("SELECT * FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_BLOCK + " = 1;", reader =>
            {
                Blocked blockInfo = new Blocked();
                blockInfo.IsGroup = false;
                blockInfo.ChatroomId = reader[DBSchema.CONTACT_ACCOUNT_NAME].ToString();
                // A contact with an empty display name is shown under its account name.
                blockInfo.DisplayName = reader[DBSchema.CONTACT_DISPLAY_NAME].ToString() != "" ? reader[DBSchema.CONTACT_DISPLAY_NAME].ToString() : blockInfo.ChatroomId;
                blockInfo.PhotoKey = reader[DBSchema.CONTACT_PHOTO_KEY].ToString();
                blockInfo.UserId = Convert.ToInt64(reader[DBSchema.CONTACT_USER_ID]);
                // The thumbnail text is at most the first two characters of the shown name. A
                // one-character name gives one character.
                blockInfo.DefaultThumbText = blockInfo.DisplayName.Substring(0, Math.Min(blockInfo.DisplayName.Length, 2));
                // The thumbnail color is derived from the account name through
                // CommonUtil.GetTxtNum, so a given account always gets the same color.
                System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(blockInfo.ChatroomId));
                blockInfo.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
                // The official check comes first, then the "@" prefix (OFFICIAL_ACCOUNT_PREFIX),
                // and otherwise there is no icon.
                blockInfo.IsTalleraOfficial = CommonUtil.IsTalleraOfficial(blockInfo.ChatroomId) ? ConstantUtil.IDENTITY_ICON.TalleraOfficial
                    : blockInfo.ChatroomId.StartsWith("@") ? ConstantUtil.IDENTITY_ICON.CommonOfficial : ConstantUtil.IDENTITY_ICON.None;
                return blockInfo;
            }));
        }

        /// <summary>
        /// The enterprise members an op user picks from (AddMemberListViewModel, AddGroupMemberWindowViewModel), as DBManager.EnterpriseMembersOtherVersion built them.
        /// </summary>
        public void GetEnterpriseMemberList(ref List<Contact> fList)
        {
            // The caller's list is cleared and refilled rather than replaced, so other references
            // to it see the new members.
            fList.Clear();
            foreach (string[] member in GetEnterpriseMembers())
            {
                // Members are not contact rows: the id is 0, the display name also serves as the
                // edited name, haveKey is true only for "1", and the bubble color is this user's
                // own color.
                fList.Add(new Contact(0, member[0], "", member[1], editDisplayName: member[1], photoKey: member[2], haveKey: member[3] == "1",
                    textBubbleColor: DataManager.GetInstance().GetTextBubbleColor()));
            }
        }

        // the enterprise members as the main menu's contact list shows them, each with its photo under the members' photo folder
        public void GetEnterpriseMemberList(ref List<CompoundContact> fList)
        {
            fList.Clear();
            foreach (string[] member in GetEnterpriseMembers())
            {
                // Example: a member with account m1 and photo key k1 gets Combine(folder +
                // FOLDER_EMP_PHOTO + "m1", "k1" + THUMBNAIL_EXT). An empty photo key gives an
                // empty path.
                string photo_name = member[2] == "" ? "" : System.IO.Path.Combine(DataManager.GetInstance().GetFolder() + DB_Constants.FOLDER_EMP_PHOTO + member[0], member[2] + DB_Constants.THUMBNAIL_EXT);
                fList.Add(new CompoundContact(member[0], member[1], photo_name, "", 0, (int)Constants.CONTACT_TYPE.EMP));
            }
        }

        // account name, display name, photo key and have key (1 or 0) of each enterprise member
        private List<string[]> GetEnterpriseMembers()
        {
            // The array order is what both list builders index: 0 account name, 1 display name, 2
            // photo key, 3 have key.
            return QuerySql("SELECT * FROM " + DBSchema.ENTERPRISE_TABLE_NAME + ";", reader => new[] { reader[DBSchema.ENTERPRISE_ACCOUNT_NAME].ToString(),
                reader[DBSchema.ENTERPRISE_DISPLAY_NAME].ToString(), reader[DBSchema.ENTERPRISE_PHOTO_KEY].ToString(), reader[DBSchema.ENTERPRISE_HAVE_KEY].ToString() });
        }

        // an enterprise member from the server's list (MainMenuViewModel.InitEnterpriseList); a member already kept takes the new values
        public void AddEnterpriseMember(string user_name, string display_name, string photo_key, bool have_key)
        {
            // Null display names and photo keys are stored as empty strings, and have_key is
            // stored as 1 or 0.
            ExecuteSql("INSERT OR REPLACE INTO " + DBSchema.ENTERPRISE_TABLE_NAME + "(" + DBSchema.ENTERPRISE_ACCOUNT_NAME + ", " + DBSchema.ENTERPRISE_DISPLAY_NAME + ", "
                + DBSchema.ENTERPRISE_PHOTO_KEY + ", " + DBSchema.ENTERPRISE_HAVE_KEY + ") VALUES(@user_name, @display_name, @photo_key, @have_key);",
                "@user_name", user_name, "@display_name", display_name ?? "", "@photo_key", photo_key ?? "", "@have_key", have_key ? 1 : 0);
        }
    }
}
