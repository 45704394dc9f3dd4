/*
 * Adds the monthly variant to ReportSchedule's XML: two boolean flags plus an optional
 * comma-separated list of days.
 */
using System;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// Runs on the first day, the last day, or the listed days (1-31) of each month.
    /// </summary>
    public class MonthlySchedule : ReportSchedule
    {
        public override ReportFrequencyEnum Frequency
        {
            get { return ReportFrequencyEnum.Monthly; }
        }

        public bool FirstDayOfMonth { get; set; }
        public bool LastDayOfMonth { get; set; }
        public string[] DaysOfMonth { get; set; }

        protected override void WriteAttributes(XElement element)
        {
            element.Add(new XAttribute("firstDayOfMonth", FirstDayOfMonth),
                new XAttribute("lastDayOfMonth", LastDayOfMonth));
            // The daysOfMonth attribute is left out when DaysOfMonth is null; entries are joined
            // as given, with no range check.
            if (DaysOfMonth != null)
                element.Add(new XAttribute("daysOfMonth", string.Join(",", DaysOfMonth)));
        }

        protected override void ReadAttributes(XElement element)
        {
            // Absent flags read as false.
            FirstDayOfMonth = (bool?)element.Attribute("firstDayOfMonth") ?? false;
            LastDayOfMonth = (bool?)element.Attribute("lastDayOfMonth") ?? false;
            string days = (string)element.Attribute("daysOfMonth");
            // Empty entries are dropped, so "1,,15" gives ["1","15"], and an empty attribute gives
            // an empty array rather than null.
            DaysOfMonth = days == null ? null : days.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
