using System.ComponentModel;

namespace com.garmevan.console.common
{
    /// <summary>
    /// What the platform does with an update it has found. The values follow the order of the
    /// descriptions shown in the updates page, and each description is the member's name because
    /// the page parses the chosen text back by name.
    /// </summary>
    public enum UpdateAction
    {
        [Description("Download")]
        Download = 0,
        [Description("Install")]
        Install = 1
    }
}
