namespace LorraRex.Messages
{
    /// <summary>
    /// How the text of a synced draft is kept: encrypted with the secret base key, in base64, or plain.
    /// </summary>
    internal class ManagerCode
    {
        public const int InputText = 0;
        public const int TxtType = 1;
        public const int TxtTypeV = 2;
    }
}
