namespace ReportServerInterop
{
    /// <summary>
    /// Runs once a year, on the day of the start date.
    /// </summary>
    public class YearlySchedule : ReportSchedule
    {
        public override ReportFrequencyEnum Frequency
        {
            get { return ReportFrequencyEnum.Yearly; }
        }
    }
}
