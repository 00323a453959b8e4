/*
 * Callback signature reporting progress as an integer percentage along with a sender object.
 */
namespace LorraRex.Api.Account {
    public delegate void OnProgressHandler(object s, int percentage);
}
