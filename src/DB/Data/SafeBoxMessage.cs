using LorraRex.Data;
using LorraRex.Util;
using System.IO;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A note kept in the safe box (table safe_box_message, the name DBManager.67 gives it).
    /// </summary>
    public class SafeBoxMessage : BaseMessage
    {
        public const string TABLE = "safe_box_message";

        // keys of the note's JSON (Msg): KeepManager keeps the file's local path under FileName and the key its zip is made with under EncryptionKey
        private const string KEY_FILE_KEY = "fileKey";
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

        // where the note's file is on this computer (the path KeepManager saved it from)
        public string GetFilePath()
        {
            return CommonUtil.GetStringFromJson(GetMsgObject(), KEY_FILE_NAME, "");
        }
    }
}
