/*
 * Adds the daily variant to ReportSchedule's XML: it writes DailyFrequency as the dailyFrequency
 * attribute and parses it back by enum name.
 */
using System;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// Runs every day, or on weekdays or weekend days only (attribute dailyFrequency).
    /// </summary>
    public class DailySchedule : ReportSchedule
    {
        public override ReportFrequencyEnum Frequency
        {
            get { return ReportFrequencyEnum.Daily; }
        }

        public ReportDailyFrequencyEnum DailyFrequency { get; set; }

        protected override void WriteAttributes(XElement element)
        {
            element.Add(new XAttribute("dailyFrequency", DailyFrequency));
        }

        protected override void ReadAttributes(XElement element)
        {
            // A missing attribute reads as Daily; an unknown or differently cased name makes
            // Enum.Parse throw.
            DailyFrequency = (ReportDailyFrequencyEnum)Enum.Parse(typeof(ReportDailyFrequencyEnum), (string)element.Attribute("dailyFrequency") ?? "Daily");
        }
    }
}
