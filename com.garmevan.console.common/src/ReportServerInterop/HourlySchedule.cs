namespace ReportServerInterop
{
    /// <summary>
    /// Runs every hour from the start time to the end time of each day.
    /// </summary>
    public class HourlySchedule : ReportSchedule
    {
        public override ReportFrequencyEnum Frequency
        {
            get { return ReportFrequencyEnum.Hourly; }
        }
    }
}
