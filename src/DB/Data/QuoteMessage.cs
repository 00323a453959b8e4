namespace LorraRex.DB.Data
{
    /// <summary>
    /// The message a reply quotes, looked up by its global id.
    /// </summary>
    public class QuoteMessage : BaseMessage
    {
        public QuoteMessage(long id, string msg, string owner, int msgType, int hashType, long globalId)
        {
            ID = id;
            Msg = msg ?? "";
            OriMsg = Msg;
            Owner = owner ?? "";
            MsgType = msgType;
            OriMsgType = msgType;
            HashType = hashType;
            GlobalID = globalId;
        }
    }
}
