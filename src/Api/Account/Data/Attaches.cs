namespace LorraRex.Api.Account.Data
{
    class Attaches //  제어메시지 페이로드에 포함되는 파일들의 키
    {
        public string file_name { get; set; } // 첨부파일명
        public string key { get; set; } // Base64로 인코딩된 파일 복호화 키
    }
}
