using System.ComponentModel;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Which platform updates are fetched. The values follow the order of the descriptions shown
    /// in the updates page.
    /// </summary>
    public enum UpdateReleaseType
    {
        [Description("Releases")]
        Release = 0,
        [Description("Releases and betas")]
        Beta = 1
    }
}
