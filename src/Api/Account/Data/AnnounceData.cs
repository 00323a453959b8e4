namespace LorraRex.Api.Account.Data
{
    // 공지사항 - 항목
    class AnnounceData
    {
        public string content { get; set; } // 공지 내용 내용
        public long id { get; set; } // 공지 내용 ID
        public long end_date { get; set; } // 종료일
        public string subject { get; set; } // 제목
        public int type { get; set; } // 공지 타입 그룹:1, 개인: 2
        public long start_date { get; set; } // 시작일
        public string sender { get; set; } // 공지를 작성한 사람
        public long chatroom_id { get; set; } // 그룹공지인경우 그룹의 ChatRoom ID
        public long key_id { get; set; } // 복호화에 사용할 키ID
        public int client { get; set; }
        public string hash_content_key { get; set; }
        public int hash_key_id { get; set; }
        public Attaches[] attaches { get; set; }
        public override string ToString()
        {
            return $"\n{content}\nid:{id} end:{end_date} subject:{subject} sender:{sender} type:{type} start:{start_date} chatroom:{chatroom_id} key:{key_id} client:{client}\n";
        }
    }
}
