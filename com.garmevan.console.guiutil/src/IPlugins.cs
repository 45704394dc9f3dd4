namespace com.garmevan.console.guiutil
{
    /// <summary>
    /// A top-level window that refreshes its plugins while one of its dialogs is open.
    /// </summary>
    public interface IPlugins
    {
        void UpdatePlugins();
    }
}
