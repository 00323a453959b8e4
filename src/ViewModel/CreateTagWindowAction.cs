/*
 * Pairs an action type value with an untyped parameter object.
 */
namespace LorraRex.ViewModel
{
    public class CreateTagWindowAction
    {
        public CreateTagWindowActionType Type { get; set; }
        public object Param { get; set; }

    }
}
