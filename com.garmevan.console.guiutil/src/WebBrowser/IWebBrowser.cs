using System;

namespace com.garmevan.console.guiutil.WebBrowser
{
    /// <summary>
    /// A browser that shows a sign-in page and is closed when the sign-in ends.
    /// </summary>
    public interface IWebBrowser : IDisposable
    {
        /// <summary>Opens the page and returns when the browser is closed.</summary>
        void NavigateAndWait(Uri uri, Gtk.Window window);

        /// <summary>Ends the sign-in: true succeeded, false failed, null cancelled.</summary>
        void Close(bool? successful = null);

        /// <summary>Throws when the sign-in page reported an error.</summary>
        void ThrowIfHasError();
    }
}
