namespace LorraRex.Api.Account.Data
{
    // 공지사항
    class Announcements
    {
        public string message { get; set; } // 조회에 실패한 경우 이유
        public long last { get; set; } // 마지막 공지ID 최조 공지사항 불러올 때 0
        public long lastId { get; set; }
        public int status { get; set; } // 응답 성공 여부
        public AnnounceData[] announcements { get; set; }
        public override string ToString()
        {
            return $"\n{message}\nlast:{last} status:{status} announcements:{announcements?.ToString()??null}\n";
        }
    }
}
