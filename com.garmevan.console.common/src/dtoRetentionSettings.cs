/*
 * Holds a backup group's retention rules as plain settable properties: an on/off flag and a count
 * for each tier (all, daily, monthly, yearly), plus the time zone and the rules for choosing the
 * monthly and yearly backup. Each property carries a Retention attribute holding a human-readable
 * label, so code that reads the attributes can show or report each setting by its label.
 */
using System;
using com.garmevan.console.common.Enums;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Retention settings of a backup group (REST api/backup/groups/{id}/retention).
    /// </summary>
    public class dtoRetentionSettings
    {
        /// <summary>
        /// Kept as a plain string; nothing here checks that it names a valid time zone.
        /// </summary>
        [Retention("Time zone")]
        public string TimeZone { get; set; }

        /// <summary>
        /// Each Enabled flag pairs with the Count property after it; the two are independent values
        /// and nothing here keeps them consistent.
        /// </summary>
        [Retention("Keep all backups")]
        public bool AllBackupsDayEnabled { get; set; }

        [Retention("Days to keep all backups")]
        public int AllBackupsDayCount { get; set; }

        [Retention("Keep daily backups")]
        public bool DailyBackupEnabled { get; set; }

        [Retention("Daily backups to keep")]
        public int DailyBackupCount { get; set; }

        [Retention("Keep monthly backups")]
        public bool MonthlyBackupEnabled { get; set; }

        [Retention("Monthly backups to keep")]
        public int MonthlyBackupCount { get; set; }

        [Retention("Monthly backup chosen by")]
        public MonthlyBackupModeEnum MonthlyBackupMode { get; set; }

        [Retention("Monthly backup week")]
        public MonthlyBackupRankEnum MonthlyBackupRank { get; set; }

        [Retention("Monthly backup weekday")]
        public DayOfWeek MonthlyBackupRankDayOfWeek { get; set; }

        [Retention("Monthly backup day of month")]
        public int MonthlyBackupDayOfMonth { get; set; }

        [Retention("Keep yearly backups")]
        public bool YearlyBackupEnabled { get; set; }

        [Retention("Yearly backups to keep")]
        public int YearlyBackupCount { get; set; }

        [Retention("Yearly backup month")]
        public MonthsOfTheYearEnum YearlyBackupMonth { get; set; }
    }
}
