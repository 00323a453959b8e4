/*
 * Collects official-account ids from two tables: oa_room rows flagged as mine, and oa_status rows
 * where both friend_added and friend_chat are 1. Each public method either delegates to its V2
 * store version when ConstantUtil.USE_LETSTALK_STORE is set, or runs a SQLite query that reads
 * oa_id by column name. Errors are logged rather than thrown. After an error the SQLite paths
 * return an empty list, while the V2 paths return whatever ids were gathered before the failure.
 */
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;
using System.Data.Common;
using System.Data.SQLite;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorraRex.DB
{

    partial class DBManager
    {
        /// <summary>
        /// Returns one entry per matching row with no de-duplication, so repeated rows give
        /// repeated ids.
        /// </summary>
        public List<string> GetMineOA()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMineOAV2();
            }
            List<string> result = new List<string>();
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                string sql = @"SELECT * FROM oa_room WHERE account = @account AND is_mine = @is_mine";

                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandText = sql;
                // The account is bound as an empty string here, unlike the message lookups, which
                // bind the signed-in account.
                cmd.Parameters.AddWithValue("@account", "");
                cmd.Parameters.AddWithValue("@is_mine", 1);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(reader["oa_id"].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "exception : " + e.Message);
                // Discards any ids already added, so a failure partway through reading yields an
                // empty list.
                return new List<string>();
            }
            return result;
        }

        public List<string> GetMineOAV2()
        {
            var result = new List<string>();
            try
            {
                string sql = @"SELECT * FROM oa_room WHERE account = ? AND is_mine = ?";
                // Positional order is account first, then is_mine, matching the two placeholders.
                Value[] parameres = [
                    new Value.Text(""),
                    new Value.Integer(1),
                ];
                var client = GetDBInstance();
                var res = client.Query(sql, parameres);
                for (int i = 0; i < res.rows.Length; i++)
                {
                    // Takes column index 0 of SELECT * rather than oa_id by name. This matches the
                    // SQLite path only while oa_id is the first column of oa_room.
                    result.Add(GetStringValue(res.rows[i].values[0]));
                }
            }
            catch (Exception e)
            {
                // No early return here, so ids read before the exception are still returned.
                LogUtil.GetInstance().Debug(typeof(DBManager), "exception : " + e.Message);
            }
            return result;
        }


        /// <summary>
        /// This query has no account filter; every oa_status row with both flags set to 1 is
        /// included.
        /// </summary>
        public List<string> GetMineOG()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetMineOGV2();
            }
            List<string> result = new List<string>();
            try
            {
                SQLiteConnection conn = CreateConnection(true);
                string sql = @"SELECT * FROM oa_status WHERE oa_status.friend_added = @friend_added  and oa_status.friend_chat = @friend_chat";

                SQLiteCommand cmd = new SQLiteCommand(conn);
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@friend_added", 1);
                cmd.Parameters.AddWithValue("@friend_chat", 1);

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        result.Add(reader["oa_id"].ToString());
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "exception : " + e.Message);
                // As in GetMineOA, partial results are dropped on failure.
                return new List<string>();
            }
            return result;
        }
        public List<string> GetMineOGV2()
        {
            var result = new List<string>();
            try
            {
                string sql = @"SELECT * FROM oa_status WHERE friend_added = ? AND friend_chat = ?";
                Value[] parameters = [
                    new Value.Integer(1),
                    new Value.Integer(1),
                ];
                var client = GetDBInstance();
                var res = client.Query(sql, parameters);
                for (int i = 0; i < res.rows.Length; i++)
                {
                    // Index 0 again stands in for oa_id, so oa_status must keep oa_id as its first
                    // column for both paths to agree.
                    result.Add(GetStringValue(res.rows[i].values[0]));
                }

            }
            catch (Exception e)
            {
                LogUtil.GetInstance().Debug(typeof(DBManager), "exception : " + e.Message);
            }
            return result;
        }

    }
}
