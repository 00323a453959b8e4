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

        private const string CONTACT_INSERT_SQL = "INSERT INTO " + DBSchema.CONTACT_TABLE_NAME + " (" + DBSchema.CONTACT_ACCOUNT_NAME + ", "
            + DBSchema.CONTACT_DISPLAY_NAME + ", " + DBSchema.CONTACT_STATUS + ", " + DBSchema.CONTACT_FRIEND + ", " + DBSchema.CONTACT_BLOCK + ", "
            + DBSchema.CONTACT_FAVORITE + ", " + DBSchema.CONTACT_USER_ID + ", " + DBSchema.CONTACT_PHOTO_KEY + ", " + DBSchema.CONTACT_REMARK + ", "
            + DBSchema.CONTACT_MSG_DELETE_MILLISECOND + ") VALUES (@account_name, @display_name, @status, @friend, @block, @favorite, @user_id, "
            + "@photo_key, @remark, -1);";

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
            if (accountName == DataManager.GetInstance().GetAccount())
            {
                LogUtil.GetInstance().DebugWithStackTrace(typeof(DBManager), "동일 로그인을 추가할수 없습니다.");
                return null;
            }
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
            return AddContact(accountName, displayName, 0, false, false, userId, photoKey, "");
        }

        public Contact GetContactByAccountNameV2(string accountName)
        {
            Contact contact = null;
            string sql = "SELECT * FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = ?";
            Value[] args = { new Value.Text(accountName) };
            QueryResult result = GetDBInstance().Query(sql, args);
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
            if (contact == null)
            {
                return;
            }
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_HAVE_KEY + " = 1 WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@id", contact.ID);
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
            return QuerySql("SELECT " + DBSchema.CONTACT_ACCOUNT_NAME + " FROM " + DBSchema.CONTACT_TABLE_NAME + " WHERE " + DBSchema.CONTACT_NO_READ + " = 1;",
                reader => reader[DBSchema.CONTACT_ACCOUNT_NAME].ToString());
        }

        // the contacts not in accounts (the server's list) are no longer friends and not blocked
        public void InitContactStatusAndBlock(List<string> exceptList)
        {
            List<object> args = new List<object>();
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_STATUS + " = -2, " + DBSchema.CONTACT_BLOCK + " = 0"
                + NotInCondition(DBSchema.CONTACT_ACCOUNT_NAME, exceptList, args) + ";", args.ToArray());
        }

        // friend or not (on the native store)
        public void UpdateContactFriendV2(string accountName, bool friend)
        {
            GetDBInstance().Execute("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_FRIEND + " = ? WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = ?;",
                new WelsaLin.Value[] { new WelsaLin.Value.Integer(friend ? 1 : 0), new WelsaLin.Value.Text(accountName) });
        }

        // one column of a contact's row, by its id or by its account name
        private void UpdateContactColumn(long id, string column, object value)
        {
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + column + " = @value WHERE " + DBSchema.COMMON_ID + " = @id;", "@value", value, "@id", id);
        }

        private void UpdateContactColumn(string accountName, string column, object value)
        {
            ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + column + " = @value WHERE " + DBSchema.CONTACT_ACCOUNT_NAME + " = @account_name;",
                "@value", value, "@account_name", accountName);
        }

        // the name this user gave the contact
        public void UpdateEditDisplayName(Contact contact, string nickname)
        {
            UpdateContactColumn(contact.ID, DBSchema.CONTACT_EDIT_NAME, nickname ?? "");
        }

        public void UpdatePhotoKey(Contact contact, string photoKey)
        {
            UpdateContactColumn(contact.ID, DBSchema.CONTACT_PHOTO_KEY, photoKey ?? "");
        }

        public void UpdateContactMute(string accountName, bool mute)
        {
            UpdateContactColumn(accountName, DBSchema.CONTACT_MUTE, mute ? 1 : 0);
        }

        public void UpdateContactFavorite(string accountName, bool favorite)
        {
            UpdateContactColumn(accountName, DBSchema.CONTACT_FAVORITE, favorite ? 1 : 0);
        }

        // how long the messages this user sends the contact last (msg_delete_millisecond)
        public bool SetContactMsgDeleteTime(long id, long time)
        {
            return ExecuteSql("UPDATE " + DBSchema.CONTACT_TABLE_NAME + " SET " + DBSchema.CONTACT_MSG_DELETE_MILLISECOND + " = @time WHERE " + DBSchema.COMMON_ID + " = @id;",
                "@time", time, "@id", id) > 0;
        }

        // from DBManager.26, as it stood
        public void UpdateNewContact(string accountId, bool newFriend)
        {
			if (ConstantUtil.USE_TALLERA_STORE){
				UpdateNewContactV2(accountId,newFriend);
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                string sql = "UPDATE account_contact set newFriend = @newFriend " ;
                if (newFriend)
                {
                    sql = sql + ", requestTime="+TimeUtil.GetCurrentMilliseconds();
                }
                sql += " WHERE accountId = @accountId;";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@newFriend", newFriend);
                cmd.Parameters.AddWithValue("@accountId", accountId);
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

        public void UpdateNewContactV2(string accountName, bool newFriend)
		{
			try
			{
				isBusy = true;
				string sql = "UPDATE account_contact set newFriend = ?" ;
				sql += newFriend ? $",requestTime={TimeUtil.GetCurrentMilliseconds()}" : "";
				sql += " WHERE accountName = ?";
				var param2 = new WelsaLin.Value[2] { new WelsaLin.Value.Integer(newFriend ? 1 : 0), new WelsaLin.Value.Text(accountName) };
				var db = GetDBInstance();
				db.Execute(sql, param2);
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
				var param2 = new WelsaLin.Value[1] { new WelsaLin.Value.Integer(0) };
				var db = GetDBInstance();
				db.Execute(msgUpdate, param2);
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
    }
}
