using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using LorraRex.Util;

namespace LorraRex.DB.Data
{
    public partial class PostData
    {
        // what a note waiting to upload does (Action, the Note table's note_action column): the action
        // CreateMomentWindow.DoCreateNote saves, "create" for a new note, else files added to the note
        public const string ACTION_NEW_NOTE = Util.ConstantUtil.NOTE_ACTION_CREATE;
        public const string ACTION_ADD_NOTE_FILE = Util.ConstantUtil.NOTE_ACTION_EDIT;

        // A note of the server's note list (GetRoomNoteList), as a room's notes and albums show it.
        public static PostData FromNote(JsonObject note, string roomId, string myAccount, bool downloadImage)
        {
            string creatorName = CommonUtil.GetStringFromJson(note, DbConsts.KEY_NOTE_Creator_Name, "");
            return new PostData(
                CommonUtil.GetLongFromJson(note, DbConsts.KEY_NOTE_ID, 0),
                roomId,
                CommonUtil.GetLongFromJson(note, DbConsts.KEY_NOTE_Creator_ID, 0),
                creatorName,
                CommonUtil.GetStringFromJson(note, DbConsts.KEY_NOTE_CREATOR_DISPLAYNAME, ""),
                CommonUtil.GetStringFromJson(note, DbConsts.KEY_NOTE_CREATOR_PHOTOKEY, ""),
                CommonUtil.GetJsonObjectFromJson(note, DbConsts.KEY_NOTE_PAYLOAD),
                CommonUtil.GetIntFromJson(note, DbConsts.KEY_NOTE_CLASS, 0),
                CommonUtil.GetLongFromJson(note, DbConsts.KEY_NOTE_CREATE_TIME, 0),
                CommonUtil.GetLongFromJson(note, DbConsts.KEY_NOTE_MODIFY_TIME, 0),
                CommonUtil.GetJArrayFromJson(note, DbConsts.KEY_NOTE_FILES),
                new ObservableCollection<PostFileData>(),
                0,
                creatorName == myAccount,
                CommonUtil.GetIntFromJson(note, DbConsts.KEY_NOTE_LIKE_COUNT, 0),
                0,
                CommonUtil.GetBoolFromJson(note, DbConsts.KEY_NOTE_IS_LIKED, false),
                CommonUtil.GetLongFromJson(note, DbConsts.KEY_NOTE_EXPIRETIME, 0),
                downloadImage,
                CommonUtil.GetStringFromJson(note, DbConsts.KEY_NOTE_TYPE, ""),
                "");
        }
    }
}
