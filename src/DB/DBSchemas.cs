/*
 * Builds the SQL text for four tables holding contacts, chat rooms, group settings and messages,
 * with one static method per table. Each method only returns a string, and running it is left to
 * the caller. Every statement uses CREATE TABLE IF NOT EXISTS, so it can run on each start without
 * failing once the table exists. It also never changes a table that already exists with other
 * columns. No statement declares a foreign key, so the tables can be created in any order.
 */
using LetsCalendar.DataModels;

namespace LorraRex.DB; 
internal partial class DBSchema
{
    public static string GetCreateContactTable()
    {
String SQL = @"CREATE TABLE IF NOT EXISTS live_dev_contacts (
    contact_id INTEGER PRIMARY KEY NOT NULL,
    contact_unique_ID VARCHAR(500),
    contact_global_user_id VARCHAR(100),
    contact_name VARCHAR(500),
    contact_unique_name VARCHAR(500),
    contact_phone_number VARCHAR(20),
    contact_email VARCHAR(500),
    contact_is_user_intract BOOLEAN,
    contact_category VARCHAR(100),
    contact_timestamp INTEGER,
    contact_is_blocked BOOLEAN
);";
return SQL;
    }

    public static string GetCreateChatRoomTable()
    {
// room_chat_id and room_group_info_id are both UNIQUE, so inserting a second room with the same
// chat ID or the same group info ID fails. room_group_info_id matches
// live_dev_group_info.group_info_id by value only.
String SQL = @"CREATE TABLE IF NOT EXISTS live_dev_rooms (
            room_id INTEGER PRIMARY KEY AUTOINCREMENT,
            room_chat_id VARCHAR(200) UNIQUE,
            room_friend_unique_id INTEGER,
            room_display_name VARCHAR(500),
            room_display_status TEXT,
            room_display_photoURL TEXT,
            room_unread_conversation BOOLEAN,
            room_total_chat_count INTEGER,
            room_last_chat_timestamp INTEGER,
            room_is_archive BOOLEAN DEFAULT False,
            room_is_mute BOOLEAN DEFAULT False,
            room_is_group BOOLEAN DEFAULT False,
            room_group_info_id VARCHAR(200) UNIQUE
        );";
return SQL;
    }

    public static string GetCreateGroupInfoTable() 
    {
String SQL = @"CREATE TABLE IF NOT EXISTS live_dev_group_info (
    group_info_id             VARCHAR(200) PRIMARY KEY,
    group_info_group_name     TEXT,
    group_info_group_image    TEXT,
    group_info_group_creator_unique_id VARCHAR(300),
    group_info_group_admin    VARCHAR(300),
    group_info_group_add_by_admin BOOLEAN,
    group_info_individual_msg BOOLEAN,
    group_info_major_failure  BOOLEAN,
    group_info_mention_users  BOOLEAN,
    group_info_approval_required BOOLEAN,
    group_info_slow_mode      VARCHAR(100)
);";
        return SQL;
    }

    public static string GetCreateMessageTable()
    {
// The group_info_id line sits behind an SQL comment, so messages have no group column, and each
// row holds only the sender and recipient text in message_from and message_to.
String SQL = @"CREATE TABLE IF NOT EXISTS live_dev_messages (
            message_id VARCHAR(50) PRIMARY KEY,
            message_tag_id VARCHAR(50),
            message_from TEXT NOT NULL,
            message_from_display_name TEXT DEFAULT NULL,
            message_from_mail TEXT,
            message_from_photoUrl TEXT,
            message_to TEXT NOT NULL,
            message_type TEXT,
            message_content TEXT,
            message_timestamp INTEGER NOT NULL,
            message_reply INTEGER DEFAULT 0,
            message_reaction TEXT,
            message_unread BOOLEAN
            -- group_info_id VARCHAR(200) NOT NULL
        )";
return SQL;
    }
}
