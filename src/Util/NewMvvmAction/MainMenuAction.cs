/*
 * A main menu request: an action kind and four untyped payload slots, Param to Param4, which
 * handlers cast as needed.
 */
namespace LorraRex.Util.NewMvvmAction
{
    public class MainMenuAction
    {
        public MainMenuActionType Type { get; set; }
        public object Param { get; set; }
        public object Param2 { get; set; }
        public object Param3 { get; set; }
        public object Param4 { get; set; }
    }
}
