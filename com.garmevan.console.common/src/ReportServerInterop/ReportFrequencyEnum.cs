namespace ReportServerInterop
{
    /// <summary>
    /// How often a scheduled report request runs; each schedule class reports one of these.
    /// </summary>
    public enum ReportFrequencyEnum
    {
        Once,
        Hourly,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }
}
