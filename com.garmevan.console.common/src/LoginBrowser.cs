namespace com.garmevan.console.common
{
    /// <summary>
    /// Browser used for a browser sign-in. Equal values are the same choice under the names the
    /// options dialog and the browser factory use.
    /// </summary>
    public enum LoginBrowser
    {
        SystemDefault = 0,
        Edge = 1,
        MicrosoftEdge = Edge,
        EdgeInPrivate = 2,
        EdgePrivate = EdgeInPrivate,
        MicrosoftEdgeInPrivate = EdgeInPrivate,
        Chrome = 3,
        GoogleChrome = Chrome,
        ChromeInPrivate = 4,
        ChromeIncognito = ChromeInPrivate,
        GoogleChromeIncognito = ChromeInPrivate
    }
}
