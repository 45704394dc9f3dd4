namespace com.garmevan.console.common
{
    /// <summary>
    /// How the console reaches the network. The options dialog, the proxy helper and the
    /// deployment arguments name the same three choices differently, so the names are aliases.
    /// </summary>
    public enum ProxyType
    {
        None = 0,
        NoProxy = None,
        Direct = None,
        Auto = 1,
        SystemDefault = Auto,
        IE = Auto,
        Manual = 2
    }
}
