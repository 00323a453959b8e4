namespace LorraRex.View.Common.Models
{
    /// <summary>
    /// Keys of a board as the board API's JSON carries it (KanbanBoardData reads them).
    /// </summary>
    public static class ToDoKanbanTable
    {
        public static class ColumnName
        {
            public const string Id = "board_id";
            public const string Title = "title";
            public const string Position = "position";
            public const string NewFlg = "new_flg";
        }
    }
}
