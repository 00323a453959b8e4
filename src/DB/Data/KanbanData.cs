/*
 * Reads a board from its JSON object in one pass. Scalar fields come first. Then each object entry
 * of the boards array becomes a KanbanBoardData, and each object entry of the viewers array
 * becomes a ViewerData, both kept in array order. Entries that are not JSON objects are skipped
 * rather than failing the load.
 */
using LorraRex.Util;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// A chat room's board: its lists (Boards) and the members who may view it.
    /// </summary>
    public class KanbanData
    {
        /// <summary>
        /// One viewer entry; EditAuth keeps the raw number from the JSON and is not interpreted
        /// here.
        /// </summary>
        public class ViewerData
        {
            public long UserId { get; set; }
            public string UserName { get; set; }
            public int EditAuth { get; set; }
        }

        /// <summary>
        /// The edit-right key is kept here rather than in KanbanKeys, so only this class reads it.
        /// </summary>
        private const string KEY_EDIT_AUTH = "edit_auth";

        public KanbanData(JsonObject jsonObject)
        {
            KanbanId = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.KANBAN_ID, 0);
            Title = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.TITLE, "");
            Background = CommonUtil.GetIntFromJson(jsonObject, KanbanKeys.BACKGROUND, 0);
            CoverObject = CommonUtil.GetStringFromJson(jsonObject, KanbanKeys.COVER_OBJECT, "");
            // Only the exact value 1 counts as favorite; 0, 2 or -1 all give false.
            Favorite = CommonUtil.GetIntFromJson(jsonObject, KanbanKeys.FAVORITE, 0) == 1;
            LastLogTime = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.LAST_LOG_TIME, 0);
            ReadLogTime = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.READ_LOG_TIME, 0);
            ReadTime = CommonUtil.GetLongFromJson(jsonObject, KanbanKeys.READ_TIME, 0);
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.BOARDS))
            {
                // The pattern match skips null entries and non-object values such as numbers or
                // strings in the array.
                if (node is JsonObject board)
                {
                    Boards.Add(new KanbanBoardData(board));
                }
            }
            foreach (JsonNode node in CommonUtil.GetJArrayFromJson(jsonObject, KanbanKeys.VIEWERS))
            {
                if (node is JsonObject viewer)
                {
                    ViewerDatas.Add(new ViewerData
                    {
                        UserId = CommonUtil.GetLongFromJson(viewer, KanbanKeys.USER_ID, 0),
                        UserName = CommonUtil.GetStringFromJson(viewer, KanbanKeys.USER_NAME, ""),
                        EditAuth = CommonUtil.GetIntFromJson(viewer, KEY_EDIT_AUTH, 0),
                    });
                }
            }
        }

        public long KanbanId { get; set; }
        public string Title { get; set; }
        public int Background { get; set; }
        public string CoverObject { get; set; }
        public bool Favorite { get; set; }
        public long LastLogTime { get; set; }
        public long ReadLogTime { get; set; }
        public long ReadTime { get; set; }
        /// <summary>
        /// Initialized at declaration, which runs before the constructor body, so the loops above
        /// can add to it. Because it is an ObservableCollection, a bound list also sees boards
        /// added later.
        /// </summary>
        public ObservableCollection<KanbanBoardData> Boards { get; set; } = new ObservableCollection<KanbanBoardData>();
        /// <summary>
        /// Also created at declaration so the constructor can add to it, but it is a plain List, so
        /// adding a viewer later raises no change notification.
        /// </summary>
        public List<ViewerData> ViewerDatas { get; set; } = new List<ViewerData>();
    }
}
