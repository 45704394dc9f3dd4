namespace ReportServerInterop
{
    /// <summary>
    /// Runs once, at the start date and time.
    /// </summary>
    public class OnceSchedule : ReportSchedule
    {
        public override ReportFrequencyEnum Frequency
        {
            get { return ReportFrequencyEnum.Once; }
        }
    }
}
