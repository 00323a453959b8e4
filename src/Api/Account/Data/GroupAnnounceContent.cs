using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LorraRex.Api.Account.Data
{
    class GroupAnnounceContent
    {
        public string actor {  get; set; }// 행동 주체 ID
        public string message {  get; set; }
        public string actorDisplayname {  get; set; }// 행동 주체 Display Name
        public string userName {  get; set; }
        public int state {  get; set; } // 그룹초대와 멤버리스트에서 행동타입 그룹 초대 0, 그룹 추방 1
        public JsonArray targets { get; set; } // 행동 대상 멤버 ID 배열
    }
}
