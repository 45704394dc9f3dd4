/// <summary>
/// A GTK toggle button with a label that holds the view plugin passed at construction.
/// </summary>
internal class ViewButton : Gtk.ToggleButton
{
    public com.garmevan.console.framework.ViewPlugin m_plugin;

    public ViewButton(string aText, com.garmevan.console.framework.ViewPlugin aPlugin) : base(aText)
    {
        this.m_plugin = aPlugin;
    }
}
