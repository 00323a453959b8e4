namespace LorraRex.DB.Data
{
    public partial class PostData
    {
        // what a note waiting to upload does (Action, the Note table's note_action column): the action
        // CreateMomentWindow.DoCreateNote saves, "create" for a new note, else files added to the note
        public const string ACTION_NEW_NOTE = Util.ConstantUtil.NOTE_ACTION_CREATE;
        public const string ACTION_ADD_NOTE_FILE = Util.ConstantUtil.NOTE_ACTION_EDIT;
    }
}
