/*
 * Writes single flags and timestamps on the message, message_group and account_contact tables.
 * Each method without a V2 suffix checks ConstantUtil.USE_TALLERA_STORE. If the flag is set, it
 * hands off to a V2 method that runs a statement with positional ? parameters through
 * GetDBInstance. If not, it opens a SQLite connection with CreateConnection(true) and runs a
 * command with named parameters. Every method sets the shared isBusy flag and clears it in
 * finally. Errors are logged and swallowed, so callers get no sign that a write failed.
 */
using System;
using System.Data.SQLite;
using System.Text.Json;
using LorraRex.Util;
using Microsoft.Win32;

namespace LorraRex.DB
{
    partial class DBManager
    {
		/// <summary>
		/// Sets read to 1 on the row of the message table with this id, through the store.
		/// </summary>
		public void MarkGroupMessageAsReadV2(long id)
		{
			try 
			{
				isBusy = true;
				string msgUpdate = "UPDATE message set read = ? WHERE id = ?";
				// Values bind by position: first 1 for read, then id.
				var param2 = new WelsaLin.Value[2] { new WelsaLin.Value.Integer(1), new WelsaLin.Value.Integer(id) };
				var db = GetDBInstance();
				db.Execute(msgUpdate, param2);
			}
			catch(Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager),"MarkGroupMessageAsReadV2 done with exception: "+e.Message);
			}
			finally
			{
				isBusy = false;
			}
		}

		/// <summary>
		/// Stores inviteTime in the receiveInvite column of the group row. When USE_TALLERA_STORE
		/// is set, the V2 method does the write instead and SQLite is not touched.
		/// </summary>
		public void UpdateGroupReceiveInviteTime(long id, long inviteTime)
        {
			if(ConstantUtil.USE_TALLERA_STORE){
				UpdateGroupReceiveInviteTimeV2(id,inviteTime);
				return;
			}
            // The connection is obtained before the try, so an exception from CreateConnection
            // reaches the caller and isBusy is never set.
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                string sql = "UPDATE message_group set receiveInvite = @receiveInvite WHERE id = @id;";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@receiveInvite", inviteTime);
                cmd.Parameters.AddWithValue("@id", id);

                cmd.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the exception message.
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

		/// <summary>
		/// Store version; the array binds inviteTime first and then id, matching the order of the ?
		/// marks.
		/// </summary>
		public void UpdateGroupReceiveInviteTimeV2(long id, long inviteTime)
		{
			try
			{
				isBusy = true;
				string msgUpdate = "UPDATE message_group set receiveInvite = ? WHERE id = ?";
				var param2 = new WelsaLin.Value[2] { new WelsaLin.Value.Integer(inviteTime), new WelsaLin.Value.Integer(id) };
				var db = GetDBInstance();
				db.Execute(msgUpdate, param2);
			}
			catch(Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager),"UpdateGroupReceiveInviteTimeV2 done with exception: "+e.Message);
			}
			finally
			{
				isBusy = false;
			}
		}

        /// <summary>
        /// Stores subTopicTime in the receiveTopic column of the group row, through the store when
        /// USE_TALLERA_STORE is set.
        /// </summary>
        public void UpdateGroupSubTopicTime(long id, long subTopicTime)
        {
			if(ConstantUtil.USE_TALLERA_STORE){
				UpdateGroupSubTopicTimeV2(id,subTopicTime);
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                string sql = "UPDATE message_group set receiveTopic = @receiveTopic WHERE id = @id;";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@receiveTopic", subTopicTime);
                cmd.Parameters.AddWithValue("@id", id);
                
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

		/// <summary>
		/// Store version; it binds subTopicTime first and then id.
		/// </summary>
		public void UpdateGroupSubTopicTimeV2(long id, long subTopicTime)
		{
			try
			{
				isBusy = true;
				string msgUpdate = "UPDATE message_group set receiveTopic = ? WHERE id = ?";
				var param2 = new WelsaLin.Value[2] { new WelsaLin.Value.Integer(subTopicTime), new WelsaLin.Value.Integer(id) };
				var db = GetDBInstance();
				db.Execute(msgUpdate, param2);
			}
			catch(Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager),"UpdateGroupSubTopicTimeV2 done with exception: "+e.Message);
			}
			finally
			{
				isBusy = false;
			}
		}

        /// <summary>
        /// Sets the newInvite flag on one group row, through the store when USE_TALLERA_STORE is
        /// set.
        /// </summary>
        public void UpdateGroupNewInvite(long id, bool newInvite)
        {
			if(ConstantUtil.USE_TALLERA_STORE){
				UpdateGroupNewInviteV2(id,newInvite);
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                string sql = "UPDATE message_group set newInvite = @newInvite WHERE id = @id;";
                cmd.CommandText = sql;
                // The bool is bound as it is and stored by System.Data.SQLite, whereas the V2
                // method converts it to 1 or 0 itself.
                cmd.Parameters.AddWithValue("@newInvite", newInvite);
                cmd.Parameters.AddWithValue("@id", id);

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

		/// <summary>
		/// Store version; the flag becomes 1 or 0 and binds before id.
		/// </summary>
		public void UpdateGroupNewInviteV2(long id, bool newInvite)
		{
			try
			{
				isBusy = true;
				string msgUpdate = "UPDATE message_group set newInvite = ? WHERE id = ?";
				var param2 = new WelsaLin.Value[2] { new WelsaLin.Value.Integer(newInvite ? 1 : 0), new WelsaLin.Value.Integer(id) };
				var db = GetDBInstance();
				db.Execute(msgUpdate, param2);
			}
			catch(Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager),"UpdateGroupNewInviteV2 done with exception: "+e.Message);
			}
			finally
			{
				isBusy = false;
			}
		}

        /// <summary>
        /// Sets newFriend on the contact matched by accountId. When newFriend is true, requestTime
        /// is also set to the current time in milliseconds; clearing the flag leaves requestTime as
        /// it was.
        /// </summary>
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
                    // The time is appended as a literal number, so with newFriend true the
                    // statement reads "newFriend = @newFriend , requestTime=<now> WHERE accountId
                    // = @accountId;".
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

        /// <summary>
        /// Store version, which matches on accountName rather than accountId. The requestTime
        /// literal sits between the two ? marks without a placeholder, so the array still binds the
        /// 1/0 flag first and the name second.
        /// </summary>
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

        /// <summary>
        /// Clears newFriend on every contact row, since the statement has no WHERE clause.
        /// </summary>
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

		/// <summary>
		/// Store version of the same unfiltered reset, binding 0 to the single ? mark.
		/// </summary>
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

        /// <summary>
        /// Clears newInvite on every group row, since the statement has no WHERE clause.
        /// </summary>
        public void ResetNewInvite()
        {
			if(ConstantUtil.USE_TALLERA_STORE){
				ResetNewInviteV2();
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                string sql = "UPDATE message_group set newInvite = 0";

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

		/// <summary>
		/// Store version of the same unfiltered reset, binding 0 to the single ? mark.
		/// </summary>
		public void ResetNewInviteV2()
		{
			try
			{
				isBusy = true;
				string msgUpdate = "UPDATE message_group set newInvite = ?";
				var param2 = new WelsaLin.Value[1] { new WelsaLin.Value.Integer(0) };
				var db = GetDBInstance();
				db.Execute(msgUpdate, param2);
			}
			catch(Exception e)
			{
				LogUtil.GetInstance().Debug(typeof(DBManager),"ResetNewInviteV2 done with exception: "+e.Message);
			}
			finally
			{
				isBusy = false;
			}
		}

        /// <summary>
        /// Writes serverTime on the message row with this id, through the store when
        /// USE_TALLERA_STORE is set.
        /// </summary>
        public void UpdateMessageServerTime(long id, long serverTime)
        {
			if(ConstantUtil.USE_TALLERA_STORE){
				UpdateMessageServerTimeV2(id, serverTime);
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                string sql = "UPDATE message set serverTime = @serverTime WHERE id = @id;";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@serverTime", serverTime);
                cmd.Parameters.AddWithValue("@id", id);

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

		/// <summary>
		/// Store version; serverTime binds first and id second.
		/// </summary>
		public void UpdateMessageServerTimeV2(long id, long serverTime)
		{
			var con = CreateConnection(true);
            try
            {
                isBusy = true;

                string sql = "UPDATE message set serverTime = ? WHERE id = ?";
				WelsaLin.Value[] param = new WelsaLin.Value[2] { new WelsaLin.Value.Integer(serverTime), new WelsaLin.Value.Integer(id) };
                var ltDb = GetDBInstance();
                ltDb.Execute(sql, param);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "UpdateMessageServerTimeV2: "+e.Message);
            }
            finally
            {
                isBusy = false;
            }
		}

        /// <summary>
        /// Writes serverTime into the receiveMessage column of the message_group row with this id.
        /// When USE_TALLERA_STORE is set, UpdateGroupMessageServerTimeV2 does the write instead.
        /// </summary>
        public void UpdateGroupMessageServerTime(long id, long serverTime)
        {
			if(ConstantUtil.USE_TALLERA_STORE){
				UpdateGroupMessageServerTimeV2(id, serverTime);
				return;
			}
            var con = CreateConnection(true);
            try
            {
                isBusy = true;
                var cmd = new SQLiteCommand(con);

                string sql = "UPDATE message_group set receiveMessage = @serverTime WHERE id = @id;";
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@serverTime", serverTime);
                cmd.Parameters.AddWithValue("@id", id);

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

    }
}
