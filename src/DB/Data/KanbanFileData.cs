/*
 * Turns a card attachment's JSON into file data whose local path sits in a Kanban folder under the
 * app folder.
 */
using LorraRex.Data;
using LorraRex.Util;
using System.IO;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A file attached to a card.
    /// </summary>
    public class KanbanFileData : BaseFileData
    {
        public KanbanFileData(JsonObject jsonObject)
        {
            ObjectId = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.OBJECT_ID, "");
            FileName = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.FILE_NAME, "");
            CreatorName = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.CREATOR_NAME, "");
            CreatorId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.USER_ID, 0);
            IsImage = CommonUtil.SimpleCheckFileIsImage(FileName);
            // The object id prefix keeps two attachments with the same file name apart; e.g.
            // object id "a1" and name "x.png" give ".../Kanban/a1_x.png".
            FilePath = Path.Combine(DataManager.GetInstance().GetFolder(), "Kanban", ObjectId + "_" + FileName);
        }

        /// <summary>
        /// Ignores both parameters and points the preview at the local FilePath.
        /// </summary>
        public override void SetPhotoUrl(string zipPassword, string type = "")
        {
            PostPhotoUrl = FilePath;
        }
    }
}
