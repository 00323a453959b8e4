namespace LorraRex.Api.Account.Data
{
    // 다른 단말에서 갱신된 마지막 대화ID, 현재 단말의 마지막 대화ID보다 값이 크면 갱신해야 함.
    class MessageBookmark : DefaultData
    {
        public long bookmark { get; set; }
    }
}
