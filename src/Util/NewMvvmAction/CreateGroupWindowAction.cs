/*
 * A group-creation window request: an action kind and two untyped payload slots.
 */
namespace LorraRex.Util.NewMvvmAction
{
    public class CreateGroupWindowAction
    {
        public CreateGroupWindowActionType Type { get; set; }
        public object Param { get; set; }
        public object Param2 { get; set; }
    }
}
