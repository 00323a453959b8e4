namespace LorraRex.DB.Data
{
    /// <summary>
    /// A message sent to all members of a tag (table BroadcastMessage).
    /// </summary>
    public class BroadcastMessage : BaseMessage
    {
        /// <summary>
        /// Null strings become "", so readers never see null text from a freshly built message.
        /// </summary>
        public BroadcastMessage(long id, long tagId, string msg, string owner, string receiver, string receivedMember, string readMember,
            long time, int status, int readCount, int msgType, long duedate, long trId, long trTime, int hashType, long hashId,
            string hashContentKey, int fromDevice, long sendTime, bool edit, long globalId, long serverTime, string uuid,
            long readToDeleteMillisecond, long burnTime)
        {
            ID = id;
            TagID = tagId;
            // The tag stands in as the room, so code that finds a message's room by ChatRoomID
            // gets the tag.
            ChatRoomID = tagId;
            Msg = msg ?? "";
            // This copies the already coalesced Msg, so OriMsg is never null here. OriMsgType
            // likewise keeps the type as received.
            OriMsg = Msg;
            Owner = owner ?? "";
            Receiver = receiver ?? "";
            ReceivedMember = receivedMember ?? "";
            ReadMember = readMember ?? "";
            Time = time;
            Status = status;
            ReadCount = readCount;
            MsgType = msgType;
            OriMsgType = msgType;
            Duedate = duedate;
            TrId = trId;
            TrTime = trTime;
            HashType = hashType;
            HashID = hashId;
            HashContentKey = hashContentKey ?? "";
            FromDevice = fromDevice;
            SendTime = sendTime;
            Edit = edit;
            GlobalID = globalId;
            ServerTime = serverTime;
            FromUUID = uuid ?? "";
            ReadToDeleteTime = readToDeleteMillisecond;
            BurnTime = burnTime;
            // This flag sets a broadcast apart from other BaseMessage kinds.
            IsBroadcast = true;
        }

        public long TagID { get; set; }
        public string Receiver { get; set; }
        public string ReceivedMember { get; set; }
        public string ReadMember { get; set; }
        public long SendTime { get; set; }
    }
}
