/*
 * Builds CREATE TABLE statements for a local message store and returns them as plain strings.
 * Nothing here opens a connection or runs SQL, so the caller executes each returned string. The
 * public static name fields feed the first three builders, which read them at call time. The
 * remaining builders spell their table and column names inline in single quotes. Every returned
 * statement starts with four spaces, has no "if not exists" clause and ends with a semicolon, so
 * each should be run once against a database that lacks that table.
 */
using System;

namespace LorraRex.DB
{
    class DBSchema
    {
        /// <summary>
        /// These names are public and not readonly, so assigning one before a builder runs changes
        /// the SQL that builder returns; the quoted builders further down are unaffected by any of
        /// these fields.
        /// </summary>
        public static string POST_READ_TABLE_NAME = "postread";

        public static string POST_NOTE_ID = "note_id";

        public static string POST_READ_TIME = "read_time";

        public static string TAG_TABLE_NAME = "tag";

        /// <summary>
        /// The tag and tag-contact tables both use "id" and "status" as column names, so the same
        /// text sits under two constants that can be changed separately.
        /// </summary>
        public static string TAG_ID = "id";

        public static string TAG_NAME = "name";

        public static string TAG_MEMBER_COUNT = "member_count";

        public static string TAG_STATUS = "status";


        public static string TAG_CONTACT_TABLE_NAME = "tagcontact";

        public static string TAG_CONTACT_ID = "id";

        public static string TAG_CONTACT_USER_NAME = "user_name";

        public static string TAG_CONTACT_USER_ID = "user_id";

        public static string TAG_CONTACT_TYPE = "user_type";

        public static string TAG_CONTACT_STATUS = "status";

        /// <summary>
        /// Concatenates the constants into, for example, "    create table postread(note_id
        /// varchar(30) ,read_time bigint default 0);". No key or unique constraint is declared, so
        /// the same note_id may be stored more than once, and read_time falls back to 0 when an
        /// insert omits it.
        /// </summary>
        public static String GetCreatePostReadTable()
        {
            String insertSql = "    " +
                                "create table "
                                + POST_READ_TABLE_NAME
                                + "("
                                + POST_NOTE_ID
                                + " varchar(30) "
                                + ","
                                + POST_READ_TIME
                                + " bigint default 0"
                                + ")"
                                + ";";
            return insertSql;
        }

        /// <summary>
        /// Declares id as the primary key, so inserting a second tag with an existing id is
        /// rejected; member_count has no default, while status defaults to 0 when left out of an
        /// insert.
        /// </summary>
        public static String GetCreateTagTable()
        {
            String insertSql = "    " +
                                "create table "
                                + TAG_TABLE_NAME
                                + "("
                                + TAG_ID
                                + " varchar(30) primary key "
                                + ","
                                + TAG_NAME
                                + " varchar(100) default 0 "
                                + ", "
                                + TAG_MEMBER_COUNT
                                + " int "
                                + ","
                                + TAG_STATUS
                                + " int default 0"
                                + ")"
                                + ";";
            return insertSql;
        }
        /// <summary>
        /// Keys each row by the triple id, user_id and user_type through a constraint named pk. One
        /// user may therefore be linked to the same tag once per type, and only a repeat of all
        /// three values together is rejected.
        /// </summary>
        public static String GetCreateTagContactTable()
        {
            String insertSql = "    " +
                                "create table "
                                + TAG_CONTACT_TABLE_NAME
                                + "("
                                + TAG_CONTACT_ID
                                + " varchar(30) "
                                + ","
                                + TAG_CONTACT_USER_NAME
                                + " varchar(100) default 0 "
                                + ","
                                + TAG_CONTACT_USER_ID
                                + " varchar(30) default 0"
                                + ","
                                + TAG_CONTACT_TYPE
                                + " int default 0"
                                + ","
                                + TAG_CONTACT_STATUS
                                + " int default 0"
                                + ", constraint pk primary key (" + TAG_CONTACT_ID + "," + TAG_CONTACT_USER_ID + "," + TAG_CONTACT_TYPE + "))"
                                + ";";
            return insertSql;
        }
        /// <summary>
        /// Assembles the widest table in two concatenation steps, with note_id as the primary key.
        /// The first string ends with a comma after opt_data so the second step can carry on the
        /// same column list; dropping that comma would join two column definitions and make the
        /// statement invalid.
        /// </summary>
        public static String GetCreateBroadcastMessageTable()
        {
            String insertSql = "    " +
                                "create table 'broadcast_message' " +
                                "(" +
                                "'note_id' varchar(30) primary key," +
                                "'uid' varchar(30)," +
                                "'send_time' bigint," +
                                "'type' int," +
                                "'read_time' bigint," +
                                "'binray_data' binary(2048)," +
                                "'text_data' varchar(50000)," +
                                "'link_entry' varchar(10)," +
                                "'opt_data' varchar(50),";
            // Appends the remaining columns, then closes the parenthesis and the statement;
            // ext_json is last and so carries no trailing comma, and any column added after it
            // needs one placed before it.
            insertSql = insertSql +
                                "'account_from' varchar(30)," +
                                "'account_to' varchar(30)," +
                                "'account_to_tag' int," +
                                "'account_name_to' varchar(30)," +
                                "'status' int," +
                                "'expired_time' int," +
                                "'token_id' int," +
                                "'pack_id' int," +
                                "'message_id' int," +
                                "'token_client_delete' int," +
                                "'ext_data' varchar(4092)," +
                                "'ext_json' varchar(20000)" +
                                ")" +
                                ";";
            return insertSql;
        }


        /// <summary>
        /// Holds only a primary-key note_id column, so each note id can be recorded once and a
        /// repeated insert of the same id fails.
        /// </summary>
        public static String GetCreateDeletedMessageTable()
        {
            String insertSql = "    " +
                                "create table 'deleted_message' " +
                                "(" +
                                "'note_id' varchar(30) primary key" +
                                ")" +
                                ";";
            return insertSql;
        }


        /// <summary>
        /// Same single-column shape as deleted_message, keyed by uid instead of note_id, so each
        /// uid can be listed at most once.
        /// </summary>
        public static String GetCreateDeletedChatroomTable()
        {
            String insertSql = "    " +
                                "create table 'deleted_chatroom' " +
                                "(" +
                                "'uid' varchar(30) primary key" +
                                ")" +
                                ";";
            return insertSql;
        }

        /// <summary>
        /// The only column is declared integer primary key autoincrement, so the database assigns
        /// the id when a row is inserted without one, and callers need not supply it.
        /// </summary>
        public static String GetCreateUnfinishedTaskTable()
        {
            String insertSql = "    " +
                                "create table 'unfinished_task' " +
                                "(" +
                                "'id' integer primary key autoincrement" +
                                ")" +
                                ";";
            return insertSql;
        }


        /// <summary>
        /// Keyed by uid, so storing a second row for an existing uid fails rather than replacing
        /// the first; the other four columns carry no constraints or defaults.
        /// </summary>
        public static String GetCreateSafeBoxMessageTable()
        {
            String insertSql = "    " +
                                "create table 'safebox_message' " +
                                "(" +
                                "'uid' varchar(30) primary key," +
                                "'session' varchar(1024)," +
                                "'len' int," +
                                "'thumb' binary(10240)," +
                                "'text_data' varchar(4092)" +
                                ")" +
                                ";";
            return insertSql;
        }

        /// <summary>
        /// Keyed by uid with url as an ordinary column, so the same url can appear under several
        /// uids; image is a binary column declared with size 10240.
        /// </summary>
        public static String GetCreateUrlPreviewTable()
        {
            String insertSql = "    " +
                                "create table 'url_preview' " +
                                "(" +
                                "'uid' varchar(30) primary key," +
                                "'url' varchar(1024)," +
                                "'title' varchar(1024)," +
                                "'description' varchar(1024)," +
                                "'image' binary(10240)" +
                                ")" +
                                ";";
            return insertSql;
        }


        /// <summary>
        /// Keyed by id; status defaults to 0, so rows inserted without a status start at 0, while
        /// every other column is left empty when omitted.
        /// </summary>
        public static String GetCreateFeedbackTable()
        {
            String insertSql = "    " +
                                "create table 'feedback' " +
                                "(" +
                                "'id' varchar(30) primary key," +
                                "'user_id' varchar(50)," +
                                "'post_from' varchar(30)," +
                                "'post_receipient' varchar(30)," +
                                "'post_id' varchar(30)," +
                                "'post_text' varchar(4096)," +
                                "'tag_feedback_id' varchar(30)," +
                                "'tag_feedback_user_id' varchar(30)," +
                                "'status' int default 0" +
                                ")" +
                                ";";
            return insertSql;
        }
        /// <summary>
        /// Produces the same column list as GetCreateFeedbackTable under the table name
        /// group_feedback, so a column change meant for both tables must be made in both methods.
        /// </summary>
        public static String GetCreateGroupFeedbackTable()
        {
            String insertSql = "    " +
                                "create table 'group_feedback' " +
                                "(" +
                                "'id' varchar(30) primary key," +
                                "'user_id' varchar(50)," +
                                "'post_from' varchar(30)," +
                                "'post_receipient' varchar(30)," +
                                "'post_id' varchar(30)," +
                                "'post_text' varchar(4096)," +
                                "'tag_feedback_id' varchar(30)," +
                                "'tag_feedback_user_id' varchar(30)," +
                                "'status' int default 0" +
                                ")" +
                                ";";
            return insertSql;
        }

    }

}
