/*
 * Nested enumerations used as shared constants. Several carry explicit underlying values, so
 * casting them to int gives those numbers rather than their declaration positions.
 */
namespace LorraRex.Util
{
    public partial class ConstantUtil
    {
        public enum GROUP_TYPE { Common, SecrectChat, Temporary, Sub }
        public enum FONT_SIZE { Samll = -2, Normal = 0, Large = 2, ExtraLarge = 6 }
        public enum LIMIT { AddToKanban = 10, FowardMsg = 100, AddToAlbum = 50 }
        public enum IDENTITY_ICON { None = -1, CommonOfficial, TalleraOfficial, IllegalAlert }
        public enum QR_INFO_TYPE { CommonUser = 0, CommonGroup = 1, Bot = 2, SecrectChat = 5, SubGroup = 8}

        public enum QR_CODE_TYPE {ADD_CONTACT = 0, GROUP_INVITE = 1 }
    }
}
