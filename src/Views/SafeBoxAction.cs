/*
 * Holds a safe-box action kind together with an untyped parameter.
 */
namespace LorraRex.Views
{
    public class SafeBoxAction
    {
        public SafeBoxActionType Type { get; set; }
        public object Param { get; set; }
    }
}
