namespace LorraRex.DB.Data
{
    public partial class PostData
    {
        // what a note waiting to upload does (Action, the Note table's note_action column)
        public const string ACTION_NEW_NOTE = "new_note";
        public const string ACTION_ADD_NOTE_FILE = "add_note_file";
    }
}
