using System.ComponentModel;

namespace com.garmevan.console.common
{
    /// <summary>
    /// What the platform does with an update it has found. The values follow the order of the
    /// descriptions shown in the updates page.
    /// </summary>
    public enum UpdateAction
    {
        [Description("Download only")]
        Download = 0,
        [Description("Download and install")]
        Install = 1
    }
}
