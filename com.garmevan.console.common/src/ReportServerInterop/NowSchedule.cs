namespace ReportServerInterop
{
    /// <summary>
    /// A single run at once: a once schedule whose time is now.
    /// </summary>
    public class NowSchedule : OnceSchedule
    {
    }
}
