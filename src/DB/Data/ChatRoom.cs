/*
 * Holds one chat list entry: a room's identifiers, its type, draft text and a display preview of
 * its last message and time. The constructor copies the stored values and formats the update time,
 * but leaves LastMessage empty. SetLastMessage or RefreshLastMessage fills it from DBManager.
 * RefreshLastMessage also writes the newest message back to the room record and to the DataManager
 * cache. Contact details come from DataManager by AccountName, so the entry mainly keeps
 * identifiers and text.
 */
using System;

namespace LorraRex.DB.Data
{
    public class ChatRoom
    {
        public long ID { get; set; }
        public long LastUpdateTime { get; set; }
        public string InputText { get; set; }
        public long LastMsgID { get; set; }
        public long ContactID { get; set; }
        public int Type { get; set; } // 0:chat_room 1:announce_box, 2:team_announce_box
        public string AccountName { get; set; }
        public string LastMessage { get; set; }
        public string MessageTime { get; set; }
        public long DraftTime { get; set; }
        /// <summary>
        /// Holds the contact given to the constructor; only RefreshContact reads or replaces it.
        /// </summary>
        private Contact contact;
        /// <summary>
        /// Each read runs a new DataManager lookup by AccountName and does not use the stored
        /// field.
        /// </summary>
        public Contact Contact { get { return LorraRex.Data.DataManager.GetInstance().GetContact(this.AccountName, false); } }
        public string BackgroundFileName { get; set; }
        /// <summary>
        /// Replaces the stored contact only when one is already held, then returns the stored
        /// field.
        /// </summary>
        public Contact RefreshContact()
        {
            if (contact != null)
                contact = LorraRex.Data.DataManager.GetInstance().RefreshContact(AccountName);
            return contact;
        }
        public int HaveReminderMsg { get; set; } = -1;
        public long LastSendTime { get; set; }
        public long ReadToDeleteMillisecond { get; set; }

        /// <summary>
        /// contact must be non-null because its ID and AccountName are read at once.
        /// </summary>
        public ChatRoom(long id, long last_update_time, string input_text, long last_msg_id, Contact contact, int type, string background_file_name, long draft_server_time, bool showInChatList)
        {
            this.ID = id;
            this.LastUpdateTime = last_update_time;
            this.InputText = input_text;
            this.LastMsgID = last_msg_id;
            this.ContactID = contact.ID;
            this.Type = type;
            this.contact = contact;
            this.AccountName = contact.AccountName;
            // The update time becomes an offset from the Unix epoch, is marked as UTC, is moved to
            // local time and is shown as a four-digit year, month, day and 24-hour time.
            TimeSpan timeSpan = LorraRex.Util.CommonUtil.GetTimeSpan(last_update_time);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0).Add(timeSpan);
            dt = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dt, DateTimeKind.Utc), TimeZoneInfo.Local);
            this.MessageTime = dt.ToString("yyyy.MM.dd HH:mm");
            this.LastMessage = "";
            this.BackgroundFileName = background_file_name;
            this.DraftTime = draft_server_time;
            this.ShowInChatList = showInChatList;
        }
        /// <summary>
        /// Rooms of Type 1, or of any other type besides 0 and 2, keep their current LastMessage.
        /// </summary>
        public void SetLastMessage()
        {
            if (this.Type == 0) // 채팅방
            {
                // A LastMsgID of -1 means no message is known, so the newest message is looked up
                // by room ID instead.
                if (this.LastMsgID == -1)
                {
                    this.RefreshLastMessage();
                }
                else
                {
                    Message msg = DBManager.GetInstance().GetMessageByID(this.LastMsgID);
                    // A stale ID whose message is gone falls back to the newest message in the
                    // room.
                    if (msg == null)
                        this.RefreshLastMessage();
                    else
                        this.LastMessage = msg == null ? "" : msg.Msg;
                }
            }
            else if (this.Type == 2) // 타임라인
            {
                Announce obj_announce = DBManager.GetInstance().GetAnnounceByID(this.LastMsgID);
                this.LastMessage = obj_announce == null ? "" : obj_announce.Msg;
            }
        }
        /// <summary>
        /// For a chat room, it fetches the newest message by room ID. If one exists, its ID and
        /// server time are saved to the room record, passed to the DataManager cache and kept in
        /// LastMsgID. With no messages the preview becomes empty and LastMsgID stays as it was.
        /// </summary>
        public void RefreshLastMessage()
        {
            if (this.Type == 0) // 채팅방
            {
                Message obj_msg = DBManager.GetInstance().GetLastMessage(this.ID);
                if (obj_msg != null)
                {
                    DBManager.GetInstance().UpdateChatRoomLastMessage(this.ID, obj_msg.ID, obj_msg.ServerTime);
                    LorraRex.Data.DataManager.GetInstance().SetLastMessage(this.ID, obj_msg);
                    this.LastMsgID = obj_msg.ID;
                }
                this.LastMessage = obj_msg == null ? "" : obj_msg.Msg;
            }
            else if (this.Type == 2) // 타임라인
            {
                Announce obj_announce = DBManager.GetInstance().GetAnnounceByID(this.LastMsgID);
                this.LastMessage = obj_announce == null ? "" : obj_announce.Msg;
            }
        }
        public bool ShowInChatList { get; set; }
        /// <summary>
        /// Builds JSON-like text by hand from the main identifiers, the type and the draft input.
        /// </summary>
        public override string ToString()
        {
            return "{"
                + "\"ID\":" + this.ID.ToString() + ","
                + "\"ContactID\":" + this.ContactID.ToString() + ","
                + "\"LastUpdateTime\":" + this.LastUpdateTime.ToString() + ","
                + "\"Type\":" + this.Type.ToString() + ","
                + "\"InputText\":" + this.InputText + ","
                + "\"LastMsgID\":" + this.LastMsgID.ToString()
            + "}";
        }

    }
}
