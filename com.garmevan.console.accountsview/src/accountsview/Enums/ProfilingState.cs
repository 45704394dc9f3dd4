/*
 * Three profiling settings. Enabled is the zero value and so the default.
 */
namespace com.garmevan.console.accountsview.Enums
{
    public enum ProfilingState
    {
        Enabled,
        Disabled,
        SameAsClient
    };
}
