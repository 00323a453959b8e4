/*
 * Keeps the data-access helpers for joint groups, post-quantum key versions, post-quantum key
 * secrets and message keyword flags. Each public entry point first checks
 * ConstantUtil.USE_LETSTALK_STORE. When it is set, the call goes to a V2 twin that sends
 * positional-parameter SQL through the WelsaLin.LetstalkDb returned by GetDBInstance. Otherwise it
 * runs named-parameter SQL on a SQLiteConnection from CreateConnection(true). Most write paths set
 * the shared isBusy field to true for the duration and clear it in finally, so it drops back even
 * when the statement fails.
 */
using LorraRex.Util;
using System;
using System.Data.SQLite;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        // group_member_list 테이블의 group_id 중 temporaryGroup인 그룹이 memberCount개의 멤버에 대해 group_member_list에 있는지 확인, 있으면 group_id 값 리턴  
        public long GetFirstJointGroup(int memberCount, string memberList, bool temporaryGroup)
        {
            // The store flag is read on every call, so the backend can differ between calls if the
            // flag changes.
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetFirstJointGroupV2(memberCount, memberList, temporaryGroup);
            }

            // Zero is the "not found" result, and it is also what callers get when the query
            // throws.
            long groupId = 0;

            string[] members = memberList.Split(',');
            if (members.Length == 0)
            {
                return groupId;
            }

            SQLiteConnection conn = CreateConnection(true);
            try
            {
                using (SQLiteCommand cmd = new(conn))
                {
                    // The candidate rows are every NORMAL membership of the first listed member in
                    // a group whose stored member_count fits. The temporaryGroup flag only decides
                    // which group table is joined.
                    cmd.CommandText = "SELECT A.group_id, B.member_list FROM group_member_list(NOLOCK) A"
                        + " INNER JOIN " + (temporaryGroup ? "temporary_group_list(NOLOCK)" : "group_list(NOLOCK)") + " B ON A.group_id = B.group_id"
                        + " WHERE A.status = 'NORMAL' AND B.member_count = $member_count AND A.contact_id = $contact_id ORDER BY A.group_id";

                    // A group matches only when its member_count is one more than memberCount. For
                    // example, memberCount 2 looks for groups with member_count 3.
                    cmd.Parameters.AddWithValue("$member_count", memberCount + 1);
                    // Filtering on the first listed member keeps the scan to groups that this
                    // member already belongs to. The remaining members are then checked in code.
                    cmd.Parameters.AddWithValue("$contact_id", members[0]);

                    using (SQLiteDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.HasRows)
                        {
                            // The first member is found through the join, but the loop below still
                            // counts it again from member_list. So count can reach memberCount
                            // only if member_list also holds that first member.
                            string memberListOfGroup = "";

                            while (dr.Read())
                            {
                                int count = 0;
                                memberListOfGroup = dr["member_list"].ToString();

                                foreach (string member in members)
                                {
                                    // The colon delimiters stop partial ids from matching. With
                                    // memberList "11,22" and member_list ":11:22:33:", both ":11:"
                                    // and ":22:" are found and count becomes 2. The id "1" would
                                    // not match inside ":11:".
                                    if (memberListOfGroup.Contains(":" + member + ":"))
                                    {
                                        count++;
                                    }
                                }

                                // Rows come in ascending group_id order and the loop breaks on the
                                // first full match. So the lowest matching group_id wins, and any
                                // later matching groups are ignored.
                                if (count == memberCount)
                                {
                                    // group_id is read as text and parsed. A parse failure jumps
                                    // to the empty catch, so the method returns 0.
                                    groupId = long.Parse(dr["group_id"].ToString());
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return groupId;
        }

        /// <summary>
        /// Runs the same search as the SQLite path, with the same member_count + 1 rule and the
        /// same colon matching. It differs in three ways: it uses positional "?" parameters, it
        /// uses table names without hints, and it logs failures before returning 0.
        /// </summary>
        public long GetFirstJointGroupV2(int memberCount, string memberList, bool temporaryGroup)
        {
            long groupId = 0;

            string[] members = memberList.Split(',');
            if (members.Length == 0)
            {
                return groupId;
            }

            try
            {
                string sql = "SELECT A.group_id, B.member_list FROM group_member_list A"
                    + " INNER JOIN " + (temporaryGroup ? "temporary_group_list" : "group_list") + " B ON A.group_id = B.group_id"
                    + " WHERE A.status = 'NORMAL' AND B.member_count = ? AND A.contact_id = ? ORDER BY A.group_id";

                // The order of the parameters must follow the order of the "?" placeholders:
                // member_count first, then contact_id.
                WelsaLin.Value[] parameters = [
                    new WelsaLin.Value.Integer(memberCount + 1),
                    new WelsaLin.Value.Text(members[0])
                ];

                WelsaLin.LetstalkDb db = GetDBInstance();
                WelsaLin.QueryResult result = db.Query(sql, parameters);

                for (int i = 0; i < result.rows.Length; i++)
                {
                    // Each result row is turned into a column-name map so that fields can be read
                    // by name rather than by position.
                    System.Collections.Generic.Dictionary<string, WelsaLin.Value> row = RowToDictionary(result.columns, result.rows[i]);
                    int count = 0;
                    string memberListOfGroup = GetStringValue(row["member_list"]);

                    foreach (string member in members)
                    {
                        if (memberListOfGroup.Contains(":" + member + ":"))
                        {
                            count++;
                        }
                    }

                    // When several groups qualify, the loop stops at the first one, so the lowest
                    // group_id is returned here too.
                    if (count == memberCount)
                    {
                        groupId = GetLongValue(row["group_id"]);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged. The caller still gets 0, which looks the same as "no
                // group found".
                LogUtil.GetInstance().Debug(typeof(DBManager), "SecureDB QUERY fail : " + e.Message);
            }

            return groupId;
        }

        /// <summary>
        /// Sets pq_version for one account row, and only when use_yn is true. The method returns
        /// nothing, so a row count of zero and a swallowed failure look the same to the caller.
        /// </summary>
        public void UpdateContactPQVersion(long accountID, long pqVersion)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateContactPQVersionV2(accountID, pqVersion);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);
            try
            {
                isBusy = true;

                SQLiteCommand cmd = new(conn);
                // The bare use_yn in the WHERE clause limits the update to rows whose use_yn is
                // truthy in SQLite.
                cmd.CommandText = "UPDATE account_list(NOLOCK) SET pq_version = $pq_version WHERE account_id = $account_id AND use_yn";
                cmd.Parameters.AddWithValue("$pq_version", pqVersion);
                cmd.Parameters.AddWithValue("$account_id", accountID);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // A failure is logged as a stack trace only and is not passed on to the caller.
                LogUtil.GetInstance().Debug(typeof(DBManager), e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Performs the same conditional pq_version update through the store, with use_yn compared
        /// to true explicitly.
        /// </summary>
        public void UpdateContactPQVersionV2(long accountID, long pqVersion)
        {
            try
            {
                isBusy = true;

                string sql = "UPDATE account_list SET pq_version = ? WHERE account_id = ? AND use_yn = true";

                // Values are bound by position: pq_version first, then account_id, matching the
                // order of the placeholders.
                WelsaLin.Value[] parameters = [
                    new WelsaLin.Value.Integer(pqVersion),
                    new WelsaLin.Value.Integer(accountID)
                ];

                WelsaLin.LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SecureDB EXECUTE fail : " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Sets pq_key_version for one active account, in the same way that UpdateContactPQVersion
        /// sets pq_version.
        /// </summary>
        public void UpdateContactPQKeyVersion(long accountID, long pqKeyVersion)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateContactPQKeyVersionV2(accountID, pqKeyVersion);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);
            try
            {
                isBusy = true;

                SQLiteCommand cmd = new(conn);
                // The row filter is the same as in the pq_version update: the matching account_id,
                // and only when use_yn holds.
                cmd.CommandText = "UPDATE account_list(NOLOCK) SET pq_key_version = $pq_key_version WHERE account_id = $account_id AND use_yn";
                cmd.Parameters.AddWithValue("$pq_key_version", pqKeyVersion);
                cmd.Parameters.AddWithValue("$account_id", accountID);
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
        /// Updates the key version through the store. A failure is logged, and isBusy is cleared in
        /// finally.
        /// </summary>
        public void UpdateContactPQKeyVersionV2(long accountID, long pqKeyVersion)
        {
            try
            {
                isBusy = true;

                string sql = "UPDATE account_list SET pq_key_version = ? WHERE account_id = ? AND use_yn = true";

                WelsaLin.Value[] parameters = [
                    new WelsaLin.Value.Integer(pqKeyVersion),
                    new WelsaLin.Value.Integer(accountID)
                ];

                WelsaLin.LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "SecureDB EXECUTE fail : " + e.Message);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Resets pq_key_version to 0 for every row where use_yn holds. Unlike the update methods,
        /// it has no try/catch and does not touch isBusy, so database errors reach the caller.
        /// </summary>
        public void InitContactPQKeyVersion()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                InitContactPQKeyVersionV2();
                return;
            }

            SQLiteConnection conn = CreateConnection(true);
            string sql = "UPDATE account_list(NOLOCK) SET pq_key_version = $pq_key_version WHERE use_yn";
            SQLiteCommand cmd = new(conn);
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$pq_key_version", 0);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Performs the same reset through the store, and it also lets exceptions from Execute
        /// propagate.
        /// </summary>
        public void InitContactPQKeyVersionV2()
        {
            string sql = "UPDATE account_list SET pq_key_version = ? WHERE use_yn = true";

            WelsaLin.Value[] parameters = [
                new WelsaLin.Value.Integer(0)
            ];

            WelsaLin.LetstalkDb db = GetDBInstance();
            db.Execute(sql, parameters);
        }

        /// <summary>
        /// Upserts one pq_key row per contact_name. A new name inserts a row, and an existing name
        /// overwrites all five other columns with the values given.
        /// </summary>
        public void SavePQKey(string contactName, long pqKeyVersion, string kemSecret, string ecdhSecret, long selfVersion, long contactVersion)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                SavePQKeyV2(contactName, pqKeyVersion, kemSecret, ecdhSecret, selfVersion, contactVersion);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);
            // Holding dbLock serializes this upsert with any other code that locks the same object
            // on the SQLite path.
            lock (dbLock)
            {
                try
                {
                    isBusy = true;
                    // ON CONFLICT(contact_name) needs a unique constraint or index on
                    // contact_name. The DO UPDATE part reuses the same named parameters, so each
                    // value is bound only once.
                    string sql = "INSERT INTO pq_key(contact_name, pq_key_version, kem_secret, ecdh_secret, self_version, contact_version)"
                        + " VALUES($contact_name, $pq_key_version, $kem_secret, $ecdh_secret, $self_version, $contact_version)"
                        + " ON CONFLICT(contact_name)"
                        + " DO UPDATE SET pq_key_version = $pq_key_version, kem_secret = $kem_secret, ecdh_secret = $ecdh_secret, self_version = $self_version, contact_version = $contact_version";
                    SQLiteCommand cmd = new(conn);
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("$contact_name", contactName);
                    cmd.Parameters.AddWithValue("$pq_key_version", pqKeyVersion);
                    cmd.Parameters.AddWithValue("$kem_secret", kemSecret);
                    cmd.Parameters.AddWithValue("$ecdh_secret", ecdhSecret);
                    cmd.Parameters.AddWithValue("$self_version", selfVersion);
                    cmd.Parameters.AddWithValue("$contact_version", contactVersion);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(DBManager), "SavePQKey method error - " + e.StackTrace);
                }
                finally
                {
                    isBusy = false;
                }
            }
        }

        /// <summary>
        /// Performs the same per-contact upsert through the store. It sets isBusy but takes no lock
        /// itself.
        /// </summary>
        public void SavePQKeyV2(string contactName, long pqKeyVersion, string kemSecret, string ecdhSecret, long selfVersion, long contactVersion)
        {
            try
            {
                isBusy = true;
                // With positional "?" placeholders, a value cannot be referenced twice by name. So
                // the DO UPDATE part reads the proposed row through SQLite's excluded alias.
                string sql = "INSERT INTO pq_key(contact_name, pq_key_version, kem_secret, ecdh_secret, self_version, contact_version)"
                    + " VALUES(?, ?, ?, ?, ?, ?)"
                    + " ON CONFLICT(contact_name)"
                    + " DO UPDATE SET pq_key_version = excluded.pq_key_version, kem_secret = excluded.kem_secret, ecdh_secret = excluded.ecdh_secret, self_version = excluded.self_version, contact_version = excluded.contact_version";

                // The six values follow the column order of the INSERT: contact_name,
                // pq_key_version, kem_secret, ecdh_secret, self_version, contact_version.
                WelsaLin.Value[] parameters = [
                    new WelsaLin.Value.Text(contactName),
                    new WelsaLin.Value.Integer(pqKeyVersion),
                    new WelsaLin.Value.Text(kemSecret),
                    new WelsaLin.Value.Text(ecdhSecret),
                    new WelsaLin.Value.Integer(selfVersion),
                    new WelsaLin.Value.Integer(contactVersion)
                ];

                WelsaLin.LetstalkDb db = GetDBInstance();
                db.Execute(sql, parameters);
            }
            catch (Exception e)
            {
                // Only the stack trace is logged. The caller is not told whether the key was
                // saved.
                LogUtil.GetInstance().Debug(typeof(DBManager), "SavePQKey method error - " + e.StackTrace);
            }
            finally
            {
                isBusy = false;
            }
        }

        /// <summary>
        /// Sets is_checked_keyword on the row with the given msg_id. isGroup decides whether
        /// group_list or message_list is updated.
        /// </summary>
        public void UpdateMessageCheckedKeyword(long msgId, bool isCheckedKeyword, bool isGroup)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                UpdateMessageCheckedKeywordV2(msgId, isCheckedKeyword, isGroup);
                return;
            }

            SQLiteConnection conn = CreateConnection(true);
            // The table name is joined into the SQL from a fixed pair of literals. Only the values
            // go in as parameters.
            string sql = "UPDATE " + (isGroup ? "group_list" : "message_list")
                   + " SET is_checked_keyword = $is_checked_keyword WHERE msg_id = $msg_id";
            SQLiteCommand cmd = new(conn);
            cmd.CommandText = sql;
            // The bool is stored as 1 or 0. There is no try/catch here, so errors reach the
            // caller.
            cmd.Parameters.AddWithValue("$is_checked_keyword", isCheckedKeyword ? 1 : 0);
            cmd.Parameters.AddWithValue("$msg_id", msgId);
            cmd.ExecuteNonQuery();
        }
    }
}
