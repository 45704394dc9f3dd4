/*
 * Adds the weekly variant to ReportSchedule's XML, storing the selected days as the enum's text in
 * daysSelected.
 */
using System;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// Runs on the chosen days of each week (attribute daysSelected, e.g. "Monday, Friday").
    /// </summary>
    public class WeeklySchedule : ReportSchedule
    {
        public override ReportFrequencyEnum Frequency
        {
            get { return ReportFrequencyEnum.Weekly; }
        }

        public DayOfWeekEnum DaysSelected { get; set; }

        protected override void WriteAttributes(XElement element)
        {
            element.Add(new XAttribute("daysSelected", DaysSelected));
        }

        protected override void ReadAttributes(XElement element)
        {
            string days = (string)element.Attribute("daysSelected");
            // A missing, empty or "0" attribute means no days; anything else must parse by enum
            // name, or Enum.Parse throws.
            DaysSelected = string.IsNullOrEmpty(days) || days == "0" ? 0 : (DayOfWeekEnum)Enum.Parse(typeof(DayOfWeekEnum), days);
        }
    }
}
