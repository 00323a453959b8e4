// Stand-in for the obfuscator's hidden-string decoder (class StringDecryptor, method Decrypt), which the
// obfuscated build carried and this tree does not. It decodes nothing: it returns its first argument.
// The call sites stay as they are.
namespace CommunityToolkit.Mvvm.Messaging.__Internals
{
    public static class StringDecryptor
    {
        public static string Decrypt(string value, string key, int index, int length)
        {
            return value;
        }
    }
}
