/*
 * Names the result code key and three kinds of block target: the member and bot kinds reuse
 * JsonKeys values, and the group kind is a literal.
 */
using LorraRex.Util;

namespace LorraRex.Api.Constants
{
    // ブロック/ブロック解除の要求(AccountManager.BlockOrUnBlock)の相手の種類と応答のキー
    public static class AccoutConstant
    {
        public const string Result = "resultCode";
        public const string ChangeKindMember = JsonKeys.UserId;
        public const string ChangeKindBots = JsonKeys.BotId;
        public const string ChangeKindGroup = "Chatroom";
    }
}
