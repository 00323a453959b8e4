namespace LorraRex.Util
{
    // メッセージの状態(ConstantUtil.MSG_STATUS_*の続き)
    public class StatusType
    {
        // 受け取った音声を再生した
        public const int VOICE_PLAYED = 14;
    }
}
