// Stand-in for the obfuscator's hidden-string lookup Language.GetXmlString(key), which the obfuscated
// build carried and this tree does not. It decodes nothing: it returns its argument.
// The call sites stay as they are.
namespace LorraRex.Api
{
    public static class Language
    {
        public static string GetXmlString(string key)
        {
            return key;
        }
    }
}
