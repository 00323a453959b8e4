/*
 * Reads tag definitions and tag-member rows from the database and checks whether a tagged contact
 * still exists. Each public query checks ConstantUtil.USE_LETSTALK_STORE and, when it is set,
 * hands off to its V2 counterpart. Otherwise it runs the query itself on a connection from
 * CreateConnection(true) through a SQLiteCommand and reader. The V2 methods pass positional Value
 * arguments to GetDBInstance().Query and turn each row into a dictionary with RowToDictionary
 * before mapping it. The member-loading methods at the end combine a tag query with one member
 * query per tag.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LorraRex.Data;
using LorraRex.DB.Data;
using LorraRex.Util;
using WelsaLin;

namespace LorraRex.DB
{
    internal partial class DBManager
    {
        /// <summary>
        /// Returns every tag whose TAG_ID differs from tagId, or an empty list when there is no
        /// other tag.
        /// </summary>
        public List<TagData> GetTagInfoExceptThisTag(long tagId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetTagInfoExceptThisTagV2(tagId);
            }
            else
            {
                List<TagData> list = new();

                var connection = CreateConnection(true);
                var cmd = new System.Data.SQLite.SQLiteCommand(connection);
                // The id is written into the SQL text as its decimal ToString form. This query has
                // no ORDER BY, so the order of rows is whatever the database returns.
                cmd.CommandText = "SELECT * FROM " + DBSchema.TAG_TABLE_NAME +
                    " WHERE " + DBSchema.TAG_ID + "!=" + tagId.ToString();
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(GetTagDataFromReader(reader));
                }
                reader.Close();

                return list;
            }
        }
        /// <summary>
        /// Runs the same filter as the legacy branch, but the id is bound to the single ?
        /// placeholder instead of being written into the SQL.
        /// </summary>
        public List<TagData> GetTagInfoExceptThisTagV2(long tagId)
        {
            List<TagData> list = new List<TagData>();

            var sql = $"SELECT * FROM {DBSchema.TAG_TABLE_NAME} WHERE {DBSchema.TAG_ID} !=?";
            Value[] args = [
                new Value.Integer(tagId),
            ];
            var db = GetDBInstance();
            var result = db.Query(sql, args);
            // Each row is paired with result.columns so that GetTagDataFromDictionary can read
            // values by column name.
            for (int i = 0; i < result.rows.Length; ++i)
            {
                var row = RowToDictionary(result.columns, result.rows[i]);
                list.Add(GetTagDataFromDictionary(row));
            }
            return list;
        }

        /// <summary>
        /// Returns all tags sorted by TAG_NAME, or an empty list when the table is empty.
        /// </summary>
        public List<TagData> GetTagInfo()
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetTagInfoV2();
            }
            else
            {
                List<TagData> list = new();

                var connection = CreateConnection(true);
                var cmd = new System.Data.SQLite.SQLiteCommand(connection);
                // Sorting by TAG_NAME is the only ordering; tags with equal names have no defined
                // order between them.
                cmd.CommandText = "SELECT * FROM " + DBSchema.TAG_TABLE_NAME +
                    " ORDER BY " + DBSchema.TAG_NAME;
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(GetTagDataFromReader(reader));
                }
                reader.Close();

                return list;
            }
        }
        public List<TagData> GetTagInfoV2()
        {
            List<TagData> list = new();

            var sql = $"SELECT * FROM {DBSchema.TAG_TABLE_NAME} ORDER BY {DBSchema.TAG_NAME}";
            // The query has no placeholders, so the argument array is empty.
            Value[] args = [];
            var db = GetDBInstance();
            var result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; ++i)
            {
                var row = RowToDictionary(result.columns, result.rows[i]);
                list.Add(GetTagDataFromDictionary(row));
            }
            return list;
        }

        /// <summary>
        /// Looks up one tag by id and returns null when no row matches.
        /// </summary>
        public TagData? GetTagInfo(long tagId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetTagInfoV2(tagId);
            }
            else
            {
                TagData? data = null;

                var connection = CreateConnection(true);
                var cmd = new System.Data.SQLite.SQLiteCommand(connection);
                cmd.CommandText = "SELECT * FROM " + DBSchema.TAG_TABLE_NAME +
                    " WHERE " + DBSchema.TAG_ID + "=" + tagId.ToString();
                var reader = cmd.ExecuteReader();
                // If several rows matched, each read overwrites data, so the last row wins.
                while (reader.Read())
                {
                    data = GetTagDataFromReader(reader);
                }
                reader.Close();

                return data;
            }
        }
        /// <summary>
        /// Returns the first matching row or null; unlike the legacy branch, later rows are ignored
        /// because of the break below.
        /// </summary>
        public TagData? GetTagInfoV2(long tagId)
        {
            TagData? data = null;

            var sql = $"SELECT * FROM {DBSchema.TAG_TABLE_NAME} WHERE {DBSchema.TAG_ID}=?";
            Value[] args = [
                new Value.Integer(tagId),
            ];
            var db = GetDBInstance();
            var result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; ++i)
            {
                var row = RowToDictionary(result.columns, result.rows[i]);
                data = GetTagDataFromDictionary(row);
                break;
            }
            return data;
        }

        /// <summary>
        /// Returns the member rows of one tag, with type and user id repeated from a grouped
        /// subquery. The result is an empty list when the tag has no members.
        /// </summary>
        public List<TagContactData> GetTagContactInfo(long tagId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return GetTagContactInfoV2(tagId);
            }
            else
            {
                List<TagContactData> list = new();

                var connection = CreateConnection(true);
                var cmd = new System.Data.SQLite.SQLiteCommand(connection);
                // T2 holds each distinct (contact type, user id) pair of the table. The LEFT OUTER
                // JOIN keeps every T1 row of the tag. The outer GROUP BY on TAG_CONTACT_ID and
                // TAG_CONTACT_USER_ID leaves one row per pair. For example, two rows with the same
                // contact id and user id come back as a single entry. In SQLite, ungrouped T1
                // columns then come from one row of that group.
                cmd.CommandText = "SELECT T1.*, T2." + DBSchema.TAG_CONTACT_TYPE +
                    ", T2." + DBSchema.TAG_CONTACT_USER_ID + " FROM " + DBSchema.TAG_CONTACT_TABLE_NAME +
                    " T1 LEFT OUTER JOIN (SELECT " + DBSchema.TAG_CONTACT_TYPE +
                    ", " + DBSchema.TAG_CONTACT_USER_ID + " FROM " + DBSchema.TAG_CONTACT_TABLE_NAME + " GROUP BY " + DBSchema.TAG_CONTACT_TYPE +
                    ", " + DBSchema.TAG_CONTACT_USER_ID + ") T2 ON T1." + DBSchema.TAG_CONTACT_TYPE +
                    "=T2." + DBSchema.TAG_CONTACT_TYPE + " AND T1." + DBSchema.TAG_CONTACT_USER_ID + "=T2." + DBSchema.TAG_CONTACT_USER_ID +
                    " WHERE T1." + DBSchema.TAG_ID + "=@TagID" + " GROUP BY T1." + DBSchema.TAG_CONTACT_ID + ", T1." + DBSchema.TAG_CONTACT_USER_ID;
                
                // Only the tag id is passed as a parameter; the column and table names are fixed
                // schema constants.
                cmd.Parameters.AddWithValue("@TagID", tagId);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(GetTagContactDataFromReader(reader));
                }
                reader.Close();

                return list;
            }
        }

        public List<TagContactData> GetTagContactInfoV2(long tagId)
        {
            List<TagContactData> list = new();

            // The SQL is the same as in the legacy branch, except that the tag id is bound through
            // the numbered placeholder ?1.
            var sql = $"SELECT T1.*, T2.{DBSchema.TAG_CONTACT_TYPE}"
                + $", T2.{DBSchema.TAG_CONTACT_USER_ID} FROM {DBSchema.TAG_CONTACT_TABLE_NAME}"
                + $" T1 LEFT OUTER JOIN (SELECT {DBSchema.TAG_CONTACT_TYPE}"
                + $", {DBSchema.TAG_CONTACT_USER_ID} FROM {DBSchema.TAG_CONTACT_TABLE_NAME} GROUP BY {DBSchema.TAG_CONTACT_TYPE}"
                + $", {DBSchema.TAG_CONTACT_USER_ID}) T2 ON T1.{DBSchema.TAG_CONTACT_TYPE}"
                + $"=T2.{DBSchema.TAG_CONTACT_TYPE} AND T1.{DBSchema.TAG_CONTACT_USER_ID}=T2.{DBSchema.TAG_CONTACT_USER_ID}"
                + $" WHERE T1.{DBSchema.TAG_ID}=?1 GROUP BY T1.{DBSchema.TAG_CONTACT_ID}, T1.{DBSchema.TAG_CONTACT_USER_ID}";
            Value[] args = [
                new Value.Integer(tagId),
            ];
            var db = GetDBInstance();
            var result = db.Query(sql, args);
            for (int i = 0; i < result.rows.Length; ++i)
            {
                var row = RowToDictionary(result.columns, result.rows[i]);
                list.Add(GetTagContactDataFromDictionary(row));
            }
            return list;
        }

        /// <summary>
        /// Reports whether at least one row matches all three values. It reads nothing from the row
        /// except its existence.
        /// </summary>
        public bool IsCurrentInTag(int contactType, long chatroomId, long tagId)
        {
            if (ConstantUtil.USE_LETSTALK_STORE)
            {
                return IsCurrentInTagV2(contactType, chatroomId, tagId);
            }
            else
            {
                var connection = CreateConnection(true);
                var cmd = new System.Data.SQLite.SQLiteCommand(connection);
                cmd.CommandText = "SELECT " + DBSchema.TAG_CONTACT_ID + " FROM " + DBSchema.TAG_CONTACT_TABLE_NAME +
                    " WHERE " + DBSchema.TAG_CONTACT_ID + "=" + tagId.ToString() + " AND " + DBSchema.TAG_CONTACT_USER_ID +
                    "=" + chatroomId.ToString() + " AND " + DBSchema.TAG_CONTACT_TYPE + "=" + contactType.ToString();
                var reader = cmd.ExecuteReader();
                // HasRows is taken before Close, because the reader cannot be queried after it is
                // closed.
                bool isAffected = reader.HasRows;
                reader.Close();

                return isAffected;
            }
        }
        /// <summary>
        /// Runs the same existence check through positional placeholders.
        /// </summary>
        public bool IsCurrentInTagV2(int contactType, long chatroomId, long tagId)
        {
            var sql = $"SELECT {DBSchema.TAG_CONTACT_ID} FROM {DBSchema.TAG_CONTACT_TABLE_NAME}"
                + $" WHERE {DBSchema.TAG_CONTACT_ID}=? AND {DBSchema.TAG_CONTACT_USER_ID}"
                + $"=? AND {DBSchema.TAG_CONTACT_TYPE}=?";
            // The order of the arguments must follow the placeholders: tagId, then chatroomId,
            // then contactType.
            Value[] args = [
                new Value.Integer(tagId),
                new Value.Integer(chatroomId),
                new Value.Integer(contactType),
            ];
            var db = GetDBInstance();
            var result = db.Query(sql, args);
            // Any number of matching rows above zero counts as true.
            return result.rows.Length > 0;
        }
        /// <summary>
        /// Decides whether a member entry still refers to something that exists.
        /// </summary>
        public bool CheckTagContactIsValid(TagContactData tagContactData)
        {
            // A group entry is valid when a group info record is found for its UserId.
            if (tagContactData.ContactType == (int)AddFriendConstant.ContactType.GROUP)
            {
                var data = DataManager.GetInstance().GetGroupInfo(tagContactData.UserId);
                if (data != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            else if (tagContactData.ContactType == (int)AddFriendConstant.ContactType.USER)
            {
                // A user entry is looked up by UserName rather than UserId. It is valid only when
                // the contact exists and is not blocked.
                var contact = DataManager.GetInstance().GetContact(tagContactData.UserName, false);
                if (contact != null && !contact.Block)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // Any contact type other than GROUP or USER is treated as invalid.
            return false;
        }

        //タグ絞り込みで使用
        public List<TagData> GetTagInfoAndMembers()
        {

            // The tags come back sorted by name, and that order is kept in the returned list.
            var tag_list = GetTagInfo();

            foreach (var tag_info in tag_list)
            {
                // One member query runs per tag, so N tags cost N+1 queries. The same TagData
                // objects are filled in place and returned.
                var tag_member_list = GetTagContactInfo(tag_info.TagId);
                tag_info.TagMembers = tag_member_list;
            }

            return tag_list;
        }

        //2024.05.15　変更保留中タグを除外するために使用
        public List<TagData> GetTagInfoAndMembersExceptThisTag(long tagId)
        {

            // The excluded tag is left out of the result entirely, so no member query is made for
            // it.
            var tag_list = GetTagInfoExceptThisTag(tagId);

            foreach (var tag_info in tag_list)
            {
                // Each remaining tag gets its own member query. The list keeps whatever order
                // GetTagInfoExceptThisTag returned.
                var tag_member_list = GetTagContactInfo(tag_info.TagId);
                tag_info.TagMembers = tag_member_list;
            }

            return tag_list;
        }

    }
}
