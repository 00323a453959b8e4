// Stand-in for the obfuscator's hidden-string decoder (class dbzi, method ro9grkz0), which the
// obfuscated build carried and this tree does not. It decodes nothing: it returns its first argument.
// The call sites stay as they are.
namespace CommunityToolkit.Mvvm.Messaging.__Internals
{
    public static class dbzi
    {
        public static string ro9grkz0(string value, string key, int index, int length)
        {
            return value;
        }
    }
}
