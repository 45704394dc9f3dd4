namespace com.garmevan.console.common
{
    /// <summary>
    /// A window whose stored layout is kept per id as well as per type (see WindowLayouts).
    /// </summary>
    public interface IWindowLayout
    {
        string GetWindowID();
    }
}
