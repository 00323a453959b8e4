using LorraRex.Data;
using LorraRex.Mqtt;
using LorraRex.Util;
using System.IO;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A note kept in the safe box (table safe_box_message, the name DBManager.SafeBoxDeleteAndTypes gives it).
    /// </summary>
    public class SafeBoxMessage : BaseMessage
    {
        public const string TABLE = "safe_box_message";

        // keys of the note's JSON (Msg): a chat message's own JSON carries its file's key (and its local path, CommonUtil.GetFilePathFromMsg);
        // KeepManager keeps a file's local path under FileName and the key its zip is made with under EncryptionKey
        private const string KEY_FILE_KEY = MessageKeyConstant.FILE_KEY;
        private const string KEY_FILE_NAME = "FileName";
        private const string KEY_ZIP_PASSWORD = "EncryptionKey";

        public SafeBoxMessage(long id, long keepId, long serverTime, int messageType, string msg, long time, int downloadStatus,
            string objectId, long createTime)
        {
            ID = id;
            KeepId = keepId;
            ServerTime = serverTime;
            MessageType = messageType;
            MsgType = messageType;
            Msg = msg ?? "";
            OriMsg = Msg;
            Time = time;
            DownLoadStatus = downloadStatus;
            ObjectId = objectId ?? "";
            CreateTime = createTime;
        }

        public long KeepId { get; set; }
        public int MessageType { get; set; }
        public int DownLoadStatus { get; set; }
        public string ObjectId { get; set; }
        public long CreateTime { get; set; }

        private JsonObject GetMsgObject()
        {
            return CommonUtil.GetJsonObjectFromString(Msg);
        }

        public string GetFileKey()
        {
            return CommonUtil.GetStringFromJson(GetMsgObject(), KEY_FILE_KEY, "");
        }

        public string GetZipPassword()
        {
            return CommonUtil.GetStringFromJson(GetMsgObject(), KEY_ZIP_PASSWORD, "");
        }

        // where the note's file is on this computer (the chat message's file, else the path KeepManager saved it from)
        public string GetFilePath()
        {
            string path = CommonUtil.GetFilePathFromMsg(Msg, MessageType);
            return path.Length > 0 ? path : CommonUtil.GetStringFromJson(GetMsgObject(), KEY_FILE_NAME, "");
        }
    }
}
