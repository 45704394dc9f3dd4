namespace com.garmevan.console.guiutil.WebBrowser
{
    /// <summary>
    /// What caused a navigation, as passed to BrowserNavigatingEventArgs.
    /// </summary>
    public enum UrlContext
    {
        None = 0
    }
}
