using System;
using System.Globalization;
using System.Xml.Linq;

namespace ReportServerInterop
{
    /// <summary>
    /// When a scheduled report request runs: a time of day (UTC), a start date and an end (no end,
    /// after a number of runs, or an end date). Written in the request XML as
    /// &lt;schedule type="Weekly" startTime=".." startDate="yyyy-MM-dd" indefinite=".." .../&gt;;
    /// each subclass adds its own attributes.
    /// </summary>
    public abstract class ReportSchedule : IComparable<ReportSchedule>
    {
        private const string DateFormat = "yyyy-MM-dd";

        public abstract ReportFrequencyEnum Frequency { get; }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool Indefinite { get; set; }
        public int Occurrences { get; set; }

        /// <summary>
        /// The label the schedule page shows for a frequency.
        /// </summary>
        public static string GetNameForFrequency(ReportFrequencyEnum frequency)
        {
            return frequency.ToString();
        }

        /// <summary>
        /// Orders by frequency, then start date, then time of day.
        /// </summary>
        public int CompareTo(ReportSchedule other)
        {
            if (other == null)
                return 1;
            int result = Frequency.CompareTo(other.Frequency);
            if (result == 0)
                result = StartDate.CompareTo(other.StartDate);
            if (result == 0)
                result = StartTime.TimeOfDay.CompareTo(other.StartTime.TimeOfDay);
            return result;
        }

        /// <summary>
        /// The schedule's type name in the XML ("Weekly" for WeeklySchedule).
        /// </summary>
        private string TypeName
        {
            get { return GetType().Name.Substring(0, GetType().Name.Length - "Schedule".Length); }
        }

        protected virtual void WriteAttributes(XElement element)
        {
        }

        protected virtual void ReadAttributes(XElement element)
        {
        }

        internal XElement ToXElement()
        {
            var element = new XElement("schedule", new XAttribute("type", TypeName));
            if (StartTime != DateTime.MinValue)
                element.Add(new XAttribute("startTime", StartTime.ToUniversalTime().ToString("HH:mm", CultureInfo.InvariantCulture)));
            if (EndTime != DateTime.MinValue)
                element.Add(new XAttribute("endTime", EndTime.ToUniversalTime().ToString("HH:mm", CultureInfo.InvariantCulture)));
            if (StartDate != DateTime.MinValue)
                element.Add(new XAttribute("startDate", StartDate.ToString(DateFormat, CultureInfo.InvariantCulture)));
            if (EndDate != DateTime.MinValue)
                element.Add(new XAttribute("endDate", EndDate.ToString(DateFormat, CultureInfo.InvariantCulture)));
            element.Add(new XAttribute("indefinite", Indefinite));
            element.Add(new XAttribute("occurrences", Occurrences));
            WriteAttributes(element);
            return element;
        }

        internal static ReportSchedule FromXml(XElement element)
        {
            if (element == null)
                return null;
            ReportSchedule schedule;
            string type = (string)element.Attribute("type");
            switch (type)
            {
                case "Now": schedule = new NowSchedule(); break;
                case "Once": schedule = new OnceSchedule(); break;
                case "Hourly": schedule = new HourlySchedule(); break;
                case "Daily": schedule = new DailySchedule(); break;
                case "Weekly": schedule = new WeeklySchedule(); break;
                case "Monthly": schedule = new MonthlySchedule(); break;
                case "Yearly": schedule = new YearlySchedule(); break;
                default: throw new FormatException("Unknown schedule type '" + type + "'");
            }
            schedule.StartTime = ReadTime(element, "startTime");
            schedule.EndTime = ReadTime(element, "endTime");
            schedule.StartDate = ReadDate(element, "startDate");
            schedule.EndDate = ReadDate(element, "endDate");
            schedule.Indefinite = (bool?)element.Attribute("indefinite") ?? false;
            schedule.Occurrences = (int?)element.Attribute("occurrences") ?? 0;
            schedule.ReadAttributes(element);
            return schedule;
        }

        /// <summary>
        /// A time of day in UTC, on today's date, as the schedule page writes it.
        /// </summary>
        private static DateTime ReadTime(XElement element, string name)
        {
            string text = (string)element.Attribute(name);
            if (string.IsNullOrEmpty(text))
                return DateTime.MinValue;
            TimeSpan time = TimeSpan.ParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(DateTime.UtcNow.Date + time, DateTimeKind.Utc);
        }

        private static DateTime ReadDate(XElement element, string name)
        {
            string text = (string)element.Attribute(name);
            if (string.IsNullOrEmpty(text))
                return DateTime.MinValue;
            return DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
        }
    }
}
