namespace ReportServerInterop
{
    /// <summary>
    /// Which days a daily schedule runs on.
    /// </summary>
    public enum ReportDailyFrequencyEnum
    {
        Daily,
        Weekdays,
        WeekendDays
    }
}
