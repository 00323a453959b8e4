namespace LorraRex.DB.Data
{
    /// <summary>
    /// A board of the board list: its chat room and whether it has news.
    /// </summary>
    public class KanbanSimpleData
    {
        public KanbanSimpleData(long kanbanId, string roomId, string title, bool hasUnread)
        {
            KanbanId = kanbanId;
            RoomId = roomId ?? "";
            Title = title ?? "";
            HasUnread = hasUnread;
        }

        public long KanbanId { get; set; }
        public string RoomId { get; set; }
        public string Title { get; set; }
        public bool HasUnread { get; set; }
    }
}
