namespace com.garmevan.console.common.Enums
{
    /// <summary>
    /// How the monthly backup kept by retention is chosen: a fixed day of the month, or a ranked
    /// weekday such as "the last Friday". The retention page and the roll-up conversion name the
    /// two choices differently.
    /// </summary>
    public enum MonthlyBackupModeEnum
    {
        DayOfMonth = 0,
        FixedDay = DayOfMonth,
        RankDayOfWeek = 1,
        Rank = RankDayOfWeek
    }
}
