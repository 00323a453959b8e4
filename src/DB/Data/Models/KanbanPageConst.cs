namespace LorraRex.View.Common.Models
{
    /// <summary>
    /// Names of the board properties a board list binds to (KanbanBoardData raises PropertyChanged with them).
    /// </summary>
    public static class KanbanPageConst
    {
        public const string binding_title = "Title";
        public const string binding_newBoard = "NewBoard";
        public const string binding_isEditingTitle = "IsEditingTitle";
        public const string binding_isCreateCard = "IsCreateCard";
        public const string binding_newCardName = "NewCardName";
        public const string binding_boardCardList = "BoardCardList";
        public const string binding_borderMargin = "BorderMargin";
        public const string binding_titleAlignment = "TitleAlignment";
        public const string binding_numberCount = "NumberCount";
        public const string binding_editTitle = "EditTitle";
    }
}
