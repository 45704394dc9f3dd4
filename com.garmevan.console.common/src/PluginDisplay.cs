namespace com.garmevan.console.common
{
    /// <summary>
    /// How plug-in lists are laid out.
    /// </summary>
    public enum PluginDisplay
    {
        MultipleLines,
        OneLine,
        Names
    }
}
