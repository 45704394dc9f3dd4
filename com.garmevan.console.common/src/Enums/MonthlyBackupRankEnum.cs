namespace com.garmevan.console.common.Enums
{
    /// <summary>
    /// Which weekday of the month is kept when the monthly backup is ranked.
    /// </summary>
    public enum MonthlyBackupRankEnum
    {
        First,
        Second,
        Third,
        Fourth,
        Last
    }
}
