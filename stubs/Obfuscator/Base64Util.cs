namespace LorraRex.Util
{
    // BASE64DecodeForAction stands in for the obfuscator's hidden-string decoder that the obfuscated
    // build called with encoded literals (GetMessageManager). It decodes nothing: it returns its argument.
    // The call sites stay as they are.
    public class Base64Util
    {
        public static string BASE64DecodeForAction(string value)
        {
            return value;
        }
    }
}
