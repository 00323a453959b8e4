/*
 * Creates CefSharp browsers for the call window and places them in a host grid. Both creators
 * return null when CEF is not initialized, build the browser from the optional factory or the
 * default constructor, and give it a media permission handler if it lacks one. They differ only in
 * how they handle failure.
 */
using CefSharp.Wpf;
using System;
using System.Windows.Controls;

namespace LorraRex
{
    internal static class RtcCallWindowNewBrowserFactory
    {
        /// <summary>
        /// Creation or configuration errors go to onError and yield null, so a null result can mean
        /// either a failure or that CEF is not initialized.
        /// </summary>
        internal static ChromiumWebBrowser TryCreateBrowser(bool isCefInitialized, Func<ChromiumWebBrowser> browserFactory = null, Action<Exception> onError = null)
        {
            if (!isCefInitialized)
            {
                return null;
            }

            try
            {
                ChromiumWebBrowser browser = browserFactory == null ? new ChromiumWebBrowser() : browserFactory();
                return ConfigureBrowser(browser);
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
                return null;
            }
        }

        internal static ChromiumWebBrowser CreateBrowser(bool isCefInitialized, Func<ChromiumWebBrowser> browserFactory = null, Action<Exception> onError = null)
        {
            if (!isCefInitialized)
            {
                return null;
            }

            try
            {
                ChromiumWebBrowser browser = browserFactory == null ? new ChromiumWebBrowser() : browserFactory();
                return ConfigureBrowser(browser);
            }
            catch (Exception ex)
            {
                // Unlike TryCreateBrowser, the error is reported and then rethrown, so a null
                // result here only means CEF is not initialized.
                onError?.Invoke(ex);
                throw;
            }
        }

        internal static void AttachBrowser(Grid browserHost, ChromiumWebBrowser browser)
        {
            // Clearing first leaves the new browser as the grid's only child.
            browserHost.Children.Clear();
            browserHost.Children.Add(browser);
        }

        private static ChromiumWebBrowser ConfigureBrowser(ChromiumWebBrowser browser)
        {
            // A handler already set by browserFactory is kept.
            if (browser.PermissionHandler == null)
            {
                browser.PermissionHandler = new RtcMediaPermissionHandler();
            }

            return browser;
        }
    }
}
