/*
 * Names the items of the message context menu and the two ways a message is shown.
 */
namespace LorraRex.Util
{
    public class CommonDefine
    {
        // メッセージの右クリックのメニュー(ConstantUtil.MSG_ITEM_*)
        public enum MainMenu
        {
            /// <summary>
            /// Each member takes its number from a ConstantUtil MSG_ITEM_ constant, so a menu value
            /// casts directly between this enum and those constants. For this to build, the
            /// constants must be compile-time integers.
            /// </summary>
            CHAT_MENU_QUOTE = ConstantUtil.MSG_ITEM_REPLY,
            CHAT_MENU_EDITMSG = ConstantUtil.MSG_ITEM_EDIT,
            CHAT_MENU_FORWARD = ConstantUtil.MSG_ITEM_FORWARD,
            CHAT_MENU_COPY = ConstantUtil.MSG_ITEM_COPY,
            CHAT_MENU_COPY_FILE = ConstantUtil.MSG_ITEM_COPY_PICTURE,
            CHAT_MENU_COPY_MSG = ConstantUtil.MSG_ITEM_COPY_MSG,
            CHAT_MENU_COPYMULTI = ConstantUtil.MSG_ITEM_MULTI_COPY,
            CHAT_MENU_PIN = ConstantUtil.MSG_ITEM_PIN,
            CHAT_MENU_REMINMDERSETTING = ConstantUtil.MSG_ITEM_REMINDER,
            CHAT_MENU_POST = ConstantUtil.MSG_ITEM_POST,
            CHAT_MENU_ALBUM = ConstantUtil.MSG_ITEM_TO_ALBUM,
            CHAT_MENU_BOARD = ConstantUtil.MSG_ITEM_TO_KANBAN,
            CHAT_MENU_TOSAVEBOX = ConstantUtil.MSG_ITEM_TO_SAVEBOX,
            CHAT_MENU_SAVE_AS = ConstantUtil.MSG_ITEM_SAVE_AS,
            CHAT_MENU_SAVE = ConstantUtil.MSG_ITEM_SAVE,
            CHAT_MENU_READINFO = ConstantUtil.MSG_ITEM_READ_INFO,
            RESEND = ConstantUtil.MSG_ITEM_RESEND,
            CHAT_MENU_DEL = ConstantUtil.MSG_ITEM_DELETE,
            CHAT_MENU_LINE = ConstantUtil.MSG_ITEM_SEPARATOR
        }

        // メッセージの表示の仕方
        public enum ShowType
        {
            /// <summary>
            /// NORMAL is 0, so it is also default(ShowType).
            /// </summary>
            NORMAL = 0,
            RAW = 1
        }
    }
}
