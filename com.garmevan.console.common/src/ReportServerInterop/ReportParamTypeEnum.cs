namespace ReportServerInterop
{
    /// <summary>
    /// Type of a report parameter's value; it decides which editor the report wizard shows.
    /// </summary>
    public enum ReportParamTypeEnum
    {
        String,
        Bool,
        DateTime,
        LocalDateTime,
        LocalTime
    }
}
