/*
 * A card window request: an action kind plus one untyped payload.
 */
namespace LorraRex.Util.NewMvvmAction
{
    public class CardWindowAction
    {
        public CardWindowActionType Type { get; set; }
        public object Param { get; set; }
    }
}
