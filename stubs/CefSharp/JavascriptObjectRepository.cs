// Stands in for CefSharp's JavaScript object repository (CefSharp, which can't be had here).
// Keeps the objects registered for scripts; with no browser engine no script calls them.
namespace CefSharp
{
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public void Register(string name, object objectToBind, BindingOptions options = null)
        {
            objects[name] = objectToBind;
        }
    }
}
