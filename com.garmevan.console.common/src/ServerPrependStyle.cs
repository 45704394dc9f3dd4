namespace com.garmevan.console.common
{
    /// <summary>
    /// How a server's display name is prefixed with its kind (see Utils.GetServerDisplayName).
    /// </summary>
    public enum ServerPrependStyle
    {
        None,
        // Full kind name, e.g. "AccountServer host:port".
        Type,
        Normal = Type,
        AddNodeType = Type,
        // Short kind name, e.g. "AS host:port".
        ShortType,
        // Kind name only when the server has no name of its own.
        Auto,
        AutoShort,
        Bold,
        IpAndPortCaption,
        AccountName
    }
}
