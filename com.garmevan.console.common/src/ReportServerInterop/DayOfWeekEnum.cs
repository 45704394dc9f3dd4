using System;

namespace ReportServerInterop
{
    /// <summary>
    /// The days a weekly schedule runs on, as flags. The values rise in the order of
    /// System.DayOfWeek (Sunday first) and none is zero, so the n-th value names the n-th day.
    /// </summary>
    [Flags]
    public enum DayOfWeekEnum
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }
}
