// Stands in for CefSharp.Wpf.ChromiumWebBrowser (CefSharp, the Chromium browser control), which can't be had here.
// No browser engine: a plain WPF control that shows nothing; loading and scripts do nothing, and no event is raised.
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Handler;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser, IDisposable
    {
        public ChromiumWebBrowser()
        {
            JavascriptObjectRepository = new JavascriptObjectRepository();
        }

        public JavascriptObjectRepository JavascriptObjectRepository { get; }

        public PermissionHandler PermissionHandler { get; set; }

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd { add { } remove { } }

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged { add { } remove { } }

        public void Load(string url)
        {
        }

        public void LoadHtml(string html)
        {
        }

        public void ExecuteScriptAsync(string script)
        {
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse());
        }

        public void Dispose()
        {
        }
    }
}
