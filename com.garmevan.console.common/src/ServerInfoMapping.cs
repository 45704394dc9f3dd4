namespace com.garmevan.console.common
{
    /// <summary>
    /// Maps one server variable: with var set it stores the server's text on info; with var null it
    /// gives back info's value as text in value.
    /// </summary>
    public delegate void ServerInfoMapping(string var, ServerInfo info, out string value);
}
