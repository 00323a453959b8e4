// Stand-in for the obfuscator's hidden-string decoder under the name Writer.ro9grkz0 (Views/MomentWindow
// calls it with only `using CommunityToolkit.Mvvm.Messaging;` in reach), which the obfuscated build carried
// and this tree does not. It decodes nothing: it returns its first argument. The call sites stay as they are.
namespace CommunityToolkit.Mvvm.Messaging
{
    public static class Writer
    {
        public static string ro9grkz0(string value, string key, int index, int length)
        {
            return value;
        }
    }
}
