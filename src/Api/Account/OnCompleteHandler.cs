/*
 * Callback signature that receives a finished operation's result as an untyped object.
 */
namespace LorraRex.Api.Account {
    public delegate void OnCompleteHandler(object data);
}
