/*
 * Looks up, deletes and creates rows in a SQLite database: contacts, chat rooms, chat messages and
 * albums. Most public methods come in pairs. The first checks ConstantUtil.USE_TALLERA_STORE, and
 * when it is true it hands off to its V2 twin, which runs the same SQL through GetDBInstance()
 * with an array of typed values. Otherwise it builds a SQLiteCommand on a connection from
 * CreateConnection(true). Deletion and room creation set the shared isBusy flag while they run and
 * clear it in finally. Methods with a try block log exceptions and return -1 or nothing instead of
 * rethrowing.
 */
namespace LorraRex.DB;

using System;
using System.Data.SQLite;
using LetsCalendar;
using LorraRex.DB.Constant;
using LorraRex.DB.Data;
using LorraRex.Extension;
using LorraRex.Util;
using WelsaLin;
using HangulValue = WelsaLin.Value;

internal partial class DBManager
{
    /// <summary>
    /// Returns the contact built from the last row whose account_name equals accountName, or null
    /// when no row matches. Each row is mapped through RowToDictionary and
    /// GetContactFromDictionary. If that mapping throws, the message is logged and every contact
    /// row with this account name is deleted. A contact already mapped from an earlier row in the
    /// same loop is still returned.
    /// </summary>
    public Contact GetContactByAccountNameV2(string accountName)
    {
        Contact contact = null;

        var query = @"
            SELECT
                _id,
                profile_token_id,
                account_name,
                first_name,
                last_name,
				phone_number,
				primary_email_address,
				postal_address,
                profile_token_serial,
				avatar_profile_id,
                last_chat_time,
				last_update_time,
				status,
				last_check_time,
				pinned_at
			FROM contacts
			WHERE account_name=?
		";

        var parameters = new HangulValue[]
        {
            new HangulValue.Text(accountName),
        };

        var db = this.GetDBInstance();
        var queryResult = db.Query(query, parameters);

        // The loop does not stop at the first match, so when two rows match, the second one
        // overwrites the first.
        for (int i = 0; i < queryResult.rows.Length; i++)
        {
            try
            {
                var row = queryResult.rows[i];
                var d = this.RowToDictionary(queryResult.columns, row);

                contact = this.GetContactFromDictionary(d);
            }
            catch (System.Exception e)
            {
                LogUtil.GetInstance().Debug(
                    this.GetType(),
                    e.Message);

                this.DeleteContactByAccountName(accountName);
            }
        }

        return contact;
    }

    /// <summary>
    /// Removes every contact row whose account_name equals accountName. When the store flag is set,
    /// the V2 path does the work and this method returns at once; otherwise the DELETE runs through
    /// an ADO.NET command. Errors are logged with their stack trace and swallowed, so callers get
    /// no signal when nothing was deleted.
    /// </summary>
    public void DeleteContactByAccountName(string accountName)
    {
        if (ConstantUtil.USE_TALLERA_STORE == true)
        {
            this.DeleteContactByAccountNameV2(accountName);
            return;
        }


        try
        {
            isBusy = true;

            var conn = this.CreateConnection(true);

            var sql = @"
				DELETE FROM 
					'contacts'
				WHERE 
					account_name = ?
			";

            var cmd = new SQLiteCommand(conn)
            {
                CommandText = sql
            };

            // The statement has one positional ?, which this single value fills.
            cmd.Parameters.AddWithValue(Contact.account_name, accountName);

            _ = cmd.ExecuteNonQuery();
        }
        catch (System.Exception e)
        {
            LogUtil.GetInstance().Debug(
                this.GetType(),
                e.StackTrace);
        }
        finally
        {
            // isBusy is cleared in finally, so a delete that throws does not leave the flag set.
            isBusy = false;
        }
    }

    /// <summary>
    /// Same delete through the GetDBInstance() wrapper, with the text value filling the single ?.
    /// Failures are logged with the method name in front of the message.
    /// </summary>
    public void DeleteContactByAccountNameV2(string accountName)
    {
        try
        {
            isBusy = true;

            var sql = @"
				DELETE FROM 
					'contacts'
				WHERE 
					account_name = ?
			";

            var parameters = new HangulValue[]
            {
                new HangulValue.Text(accountName),
            };

            var db = this.GetDBInstance();
            _ = db.Execute(sql, parameters);
        }
        catch (System.Exception e)
        {
            LogUtil.GetInstance().Debug(
                this.GetType(),
                @"DeleteContactByAccountNameV2: " + e.Message);
        }
        finally
        {
            isBusy = false;
        }
    }

    /// <summary>
    /// Inserts a chat room row and returns its id, or -1 when anything in the try block throws. The
    /// bound values are, in order: _id -1, an empty room name, the current time in milliseconds,
    /// owner_id and type. When the store flag is set, the V2 method handles the whole call.
    /// </summary>
    public long CreateNewChatRoom(long owner_id, int type)
    {
        if (ConstantUtil.USE_TALLERA_STORE == true)
        {
            return this.CreateNewChatRoomV2(owner_id, type);
        }


        var chatRoomId = -1L;

        try
        {
            isBusy = true;

            var conn = this.CreateConnection(true);

            var sql = @"
				INSERT OR IGNORE INTO 'chatroom' (
					_id,
					room_name,
					created_at,
					owner_id,
					type
			";

            // The column list and this VALUES clause join into one statement with five positional
            // placeholders. They are filled in the order the parameters are added below.
            sql += @"
				) VALUES (
					?,
					?,
					?,
					?,
					?
				)
			";

            var cmd = new SQLiteCommand(conn)
            {
                CommandText = sql,
            };

            cmd.Parameters.AddWithValue(Chatroom.id, -1);
            cmd.Parameters.AddWithValue(Chatroom.name, "");
            cmd.Parameters.AddWithValue(
                Chatroom.created_at,
                TimeUtil.GetCurrentMilliseconds());
            cmd.Parameters.AddWithValue(Chatroom.owner_id, owner_id);
            cmd.Parameters.AddWithValue(Chatroom.type, type);

            // If this line throws, the catch below logs the stack trace and chatRoomId stays -1.
            chatRoomId = (long)cmd.ExecuteScalar();
        }
        catch (System.Exception e)
        {
            LogUtil.GetInstance().Debug(
                this.GetType(),
                e.StackTrace);
        }
        finally
        {
            isBusy = false;
        }

        return chatRoomId;
    }

    /// <summary>
    /// Runs the same insert with RETURNING _id, so the id comes back as a result row. Under INSERT
    /// OR IGNORE, a conflicting row is skipped and SQLite returns no row, which leaves the result
    /// at -1. An exception is logged and also yields -1.
    /// </summary>
    public long CreateNewChatRoomV2(long ownerId, int type)
    {
        var chatRoomId = -1L;

        try
        {
            isBusy = true;

            var query = @"
				INSERT OR IGNORE INTO 'chatroom' (
					_id,
					room_name,
					created_at,
					owner_id,
					type
				) VALUES (
					?,
					?,
					?,
					?,
					?
				) RETURNING _id;
			";

            var parameters = new HangulValue[]
            {
                new HangulValue.Integer(-1),
                new HangulValue.Text(string.Empty),
                new HangulValue.Integer(TimeUtil.GetCurrentMilliseconds()),
                new HangulValue.Integer(ownerId),
                new HangulValue.Integer(type),
            };

            var db = this.GetDBInstance();
            var queryResult = db.Query(query, parameters);
            if (queryResult.rows.Length != 0)
            {
                // Only the first column of the first row is read, converted by GetLongValue.
                chatRoomId = GetLongValue(
                        queryResult.rows[0].values[0]);
            }
        }
        catch (System.Exception e)
        {
            LogUtil.GetInstance().Debug(
                this.GetType(),
                @"CreateNewChatRoomV2" + e.Message);
        }
        finally
        {
            isBusy = false;
        }

        return chatRoomId;
    }

    // Check if message is sent from another local account
    //
    // For example, single chat room has two accounts,
    // 'a' and 'b'
    // if nickname of the account is 'a'
    // and messageFrom is 'a' and time is XXX
    // it must be sent from another local account 'a'
    public long CheckMessageDuplicate(string messageFrom, long messageTime, long messageId)
    {
        // Returns the _id of a stored message from messageFrom that is at least as recent as
        // messageTime or whose message_from_global_id equals messageId, or -1 if none matches.
        // Example: with messageTime 1000, a row from the same sender at time 1200 matches whatever
        // its global id. A row at 800 matches only if its global id equals messageId.
        if (ConstantUtil.USE_TALLERA_STORE == true)
        {
            return this.CheckMessageDuplicateV2(messageFrom, messageTime, messageId);
        }


        var messageUid = -1L;

        var conn = this.CreateConnection(true);

        var sql = @"
            SELECT
                _id
            FROM
                chat_messages
            WHERE
                messageFrom = ?
            AND
                (
                    (message_time >= ?)
                    OR
                    (message_from_global_id = ?)
                )
        ";

        var cmd = new SQLiteCommand(conn)
        {
            CommandText = sql,
        };

        cmd.Parameters.AddWithValue(
            ChatMessages.message_from,
            messageFrom);

        cmd.Parameters.AddWithValue(
            ChatMessages.message_time,
            messageTime);

        cmd.Parameters.AddWithValue(
            ChatMessages.message_from_global_id,
            messageId);

        SQLiteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Each matching row overwrites messageUid, so the result is the _id of the last row
            // the reader yields, not the first.
            messageUid = long.Parse(reader[@"_id"].ToString());
        }

        reader.Close();

        return messageUid;
    }

    /// <summary>
    /// Same query through the wrapper, but it keeps the first returned row, while the ADO.NET path
    /// keeps the last. If matches come back as ids 5 then 9, this returns 5 and the other method
    /// returns 9.
    /// </summary>
    public long CheckMessageDuplicateV2(string messageFrom, long messageTime, long messageId)
    {
        var messageUid = -1L;

        var query = @"
			SELECT
				_id
			FROM
				chat_messages
			WHERE
				messageFrom = ?
                AND
                (
                    (message_time >= ?)
                    OR
                    (message_from_global_id = ?)
                )
		";

        var parameters = new HangulValue[]
        {
            new HangulValue.Text(messageFrom),
            new HangulValue.Integer(messageTime),
            new HangulValue.Integer(messageId),
        };

        var db = this.GetDBInstance();
        var queryResult = db.Query(query, parameters);
        if (queryResult.rows.Length != 0)
        {
            messageUid = GetLongValue(
                    queryResult.rows[0].values[0]);
        }

        return messageUid;
    }

    /// <summary>
    /// Reports whether any message holds globalId in any of its three global id columns.
    /// </summary>
    public bool CheckMessageGlobalIdExists(long globalId)
    {
        if (ConstantUtil.USE_TALLERA_STORE == true)
        {
            return this.CheckMessageGlobalIdExistsV2(globalId);
        }


        var exist = false;

        var conn = this.CreateConnection(true);

        var sql = @"
            SELECT 
                _id 
            FROM 
                chat_messages 
            WHERE message_global_id = ?
            OR message_from_global_id = ?
            OR message_to_global_id = ?
            LIMIT 1;
        ";

        var cmd = new SQLiteCommand(conn)
        {
            CommandText = sql,
        };

        // The same value is added three times because each ? in the OR chain needs its own
        // positional parameter. The null names leave binding to order.
        cmd.Parameters.AddWithValue(null, globalId);
        cmd.Parameters.AddWithValue(null, globalId);
        cmd.Parameters.AddWithValue(null, globalId);

        SQLiteDataReader reader = cmd.ExecuteReader();
        // LIMIT 1 yields at most one row, so a single read is enough to set the flag.
        while (reader.Read())
        {
            exist = true;
            break;
        }

        reader.Close();

        return exist;
    }

    /// <summary>
    /// Same check through the wrapper; any returned row means the id exists.
    /// </summary>
    public bool CheckMessageGlobalIdExistsV2(long globalId)
    {
        var sql = @"
            SELECT 
                _id 
            FROM 
                chat_messages 
            WHERE
                message_global_id = ?
            OR
                message_from_global_id = ?
            OR
                message_to_global_id = ?
            LIMIT 1;
        ";

        var parameters = new HangulValue[]
        {
            new HangulValue.Integer(globalId),
            new HangulValue.Integer(globalId),
            new HangulValue.Integer(globalId),
        };

        var db = this.GetDBInstance();
        var queryResult = db.Query(sql, parameters);
        var exists = queryResult.rows.Length != 0;

        return exists;
    }

    /// <summary>
    /// Reports whether an album row has AlbumGlobalId equal to globalId. The V2 twin is used when
    /// the store flag is set.
    /// </summary>
    public bool CheckAlbumGlobalIdExists(long globalId)
    {
        if (ConstantUtil.USE_TALLERA_STORE == true)
        {
            return this.CheckAlbumGlobalIdExistsV2(globalId);
        }


        var exist = false;

        var conn = this.CreateConnection(true);

        var sql = @"
            SELECT 
                _id 
            FROM 
                ChatAlbum 
            WHERE AlbumGlobalId = ?
            LIMIT 1;
        ";

        var cmd = new SQLiteCommand(conn)
        {
            CommandText = sql,
        };

        cmd.Parameters.AddWithValue(null, globalId);

        SQLiteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            exist = true;
            break;
        }

        reader.Close();

        return exist;
    }

    /// <summary>
    /// Album existence check through GetDBInstance(); it returns true when the LIMIT 1 query yields
    /// a row.
    /// </summary>
    public bool CheckAlbumGlobalIdExistsV2(long globalId)
    {
        var conn = this.CreateConnection(true);

        var sql = @"
            SELECT 
                _id 
            FROM 
                ChatAlbum 
            WHERE AlbumGlobalId = ?
            LIMIT 1;
        ";

        var parameters = new HangulValue[]
        {
            new HangulValue.Integer(globalId),
        };

        var db = this.GetDBInstance();
        var queryResult = db.Query(sql, parameters);
        var exists = queryResult.rows.Length != 0;

        return exists;
    }

    /// <summary>
    /// Returns the _id of a message from messageFrom whose message_from_global_id is one of the two
    /// fixed values in the query and also equals messageId, or -1 when none matches. Both
    /// conditions apply to the same column, so a row matches only when messageId is one of those
    /// two values.
    /// </summary>
    public long GetMessageID(
        string messageFrom,
        long messageTime,
        long messageId,
        bool fromMe = false)
    {
        if (ConstantUtil.USE_TALLERA_STORE == true)
        {
            return this.GetMessageIDV2(
                messageFrom,
                messageTime,
                messageId,
                fromMe);
        }


        var conn = this.CreateConnection(true);

        var sql = @"
			SELECT 
				_id 
			FROM 
				chat_messages 
			WHERE 
				messageFrom = ? 
			AND 
			(
				message_from_global_id = 401
				OR 
				message_from_global_id = 504
			)
		";

        // With fromMe true, the time must match exactly; otherwise any row at or after messageTime
        // qualifies. Example: with messageTime 1000, a row at 1000 matches in both modes, but a
        // row at 1500 matches only when fromMe is false.
        if (fromMe == true)
        {
            sql += @"
				AND 
					message_time = ?
				AND 
					message_from_global_id = ?
			";
        }
        else
        {
            sql += @"
				AND 
					message_time >= ?
				AND 
					message_from_global_id = ?
			";
        }

        var cmd = new SQLiteCommand(conn)
        {
            CommandText = sql,
        };

        // These three values fill the three ? in order: sender, time, then global id. The fixed
        // values written into the SQL need no parameters.
        cmd.Parameters.AddWithValue(ChatMessages.message_from, messageFrom);
        cmd.Parameters.AddWithValue(ChatMessages.message_time, messageTime);
        cmd.Parameters.AddWithValue(ChatMessages.message_from_global_id, messageId);

        SQLiteDataReader reader = cmd.ExecuteReader();

        long messageUid = -1;

        // As in CheckMessageDuplicate, the _id of the last row read is returned.
        while (reader.Read())
        {
            messageUid = long.Parse(reader[@"_id"].ToString());
        }

        reader.Close();

        return messageUid;
    }
}
