/*
 * Shared types for the reports view: enums for filters, table columns, schedule frequencies and
 * units, plus schedule models that turn their settings into display text using localized strings.
 * BasicSchedule and ExpirySchedule each pick a text by Frequency and return an empty string for
 * frequencies they don't handle. DiskSpaceSchedule relies on that empty string to add its
 * threshold case. The delegates define callbacks that return a success flag and pass any error out
 * through a parameter, and ReportParamWidget is the contract for widgets that edit one report
 * parameter.
 */
using System;
using ReportServerInterop;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.reportsview
{
    public enum ReportFilter
    {
        FilterByAll,
        FilterByCategory
    }

    public enum ReportRequestColumn
    {
        Id,
        Category,
        Template,
        Name,
        Description,
        Frequency,
        Schedule,
        Parameters,
        Delivery,
        Owner,
        Permissions
    }

    public enum ReportTemplateColumn
    {
        Category,
        Name,
        Description,
        ReportFile,
        Parameters,
        Admin
    }


    public enum StdReportFrequency
    {
        DAY_OF_MONTH,
        LAST_DAY_OF_MONTH,
        DAILY,
        DAILY_OVER_THRESHOLD,
        ONCE,
        DISABLED
    }

    public enum ReportUnitOfMeasure
    {
        RANGE,
        PERCENTAGE
    }

    /// <summary>
    /// The frequency field is protected so subclasses such as DiskSpaceSchedule can read it without
    /// going through the property.
    /// </summary>
    public abstract class StdReportSchedule
    {
        protected StdReportFrequency frequency;

        public StdReportFrequency Frequency
        {
            get => frequency;
            set => frequency = value;
        }

        public abstract string ScheduleText();
    }

    /// <summary>
    /// Holds a unit and a min/max pair as given; nothing here checks that min is not greater than
    /// max.
    /// </summary>
    public class ReportMetrics
    {
        protected int max;

        protected int min;

        protected ReportUnitOfMeasure uom;

        public ReportMetrics(ReportUnitOfMeasure uom, int min, int max)
        {
            this.uom = uom;
            this.min = min;
            this.max = max;
        }

        public ReportUnitOfMeasure UnitOfMeasure
        {
            get => uom;
            set => uom = value;
        }

        public int Min
        {
            get => min;
            set => min = value;
        }

        public int Max
        {
            get => max;
            set => max = value;
        }
    }


    public class BasicSchedule : StdReportSchedule
    {
        protected bool includeHours;
        protected int sendDay;

        /// <summary>
        /// includeHours is fixed here and exposed read-only through IncludeHours.
        /// </summary>
        public BasicSchedule(bool includeHours)
        {
            this.includeHours = includeHours;
        }

        public BasicSchedule() : this(false)
        {
        }

        public int SendDay
        {
            get => sendDay;
            set => sendDay = value;
        }

        public int Hour { get; set; }

        public bool IncludeHours => includeHours;

        /// <summary>
        /// ONCE and DAILY_OVER_THRESHOLD are not handled here and fall through to an empty string,
        /// which subclasses treat as "not handled". DAY_OF_MONTH passes SendDay and Hour to the
        /// localized format. The other cases pad the hour to two digits, so Hour 7 gives " at
        /// 07h00".
        /// </summary>
        public override string ScheduleText()
        {
            switch (Frequency)
            {
                case StdReportFrequency.DAY_OF_MONTH:
                    return string.Format(ResMan.GetString("StdDayOfMonthHourText"), SendDay, Hour);
                case StdReportFrequency.LAST_DAY_OF_MONTH:
                    return ResMan.GetString("StdLastDayOfMonthLabel") + " at " + Hour.ToString("00") + "h00";
                case StdReportFrequency.DAILY:
                    return ResMan.GetString("StdDailyLabel") + " at " + Hour.ToString("00") + "h00";
                case StdReportFrequency.DISABLED:
                    return ResMan.GetString("StdNotApplicable");
            }

            return string.Empty;
        }
    }

    public class DiskSpaceSchedule : BasicSchedule
    {
        protected int percentageValue;

        public int Value
        {
            get => percentageValue;
            set => percentageValue = value;
        }

        public override string ScheduleText()
        {
            var baseSched = base.ScheduleText();

            // The threshold case is tried only when the base class produced no text, so the base
            // cases always take priority. For example, Value 90 with DAILY_OVER_THRESHOLD formats
            // 90 into the localized text.
            if (baseSched.Equals(string.Empty))
            {
                if (frequency == StdReportFrequency.DAILY_OVER_THRESHOLD)
                {
                    return string.Format(ResMan.GetString("StdDailyOverThreshold"), percentageValue);
                }
            }

            return baseSched;
        }
    }

    public class ExpirySchedule : StdReportSchedule
    {
        protected int daysBefore;

        protected string resource;

        /// <summary>
        /// The resource name is fixed at construction and is included in both expiry texts.
        /// </summary>
        public ExpirySchedule(string resource)
        {
            this.resource = resource;
        }

        public int DaysBefore
        {
            get => daysBefore;
            set => daysBefore = value;
        }

        public string Resource => resource;

        /// <summary>
        /// DAILY and ONCE both pass daysBefore and then resource to their formats; any other
        /// frequency except DISABLED yields an empty string.
        /// </summary>
        public override string ScheduleText()
        {
            switch (Frequency)
            {
                case StdReportFrequency.DAILY:
                    return string.Format(ResMan.GetString("StdExpiryDailyText"), daysBefore, resource);
                case StdReportFrequency.ONCE:
                    return string.Format(ResMan.GetString("StdExpiryOnceText"), daysBefore, resource);
                case StdReportFrequency.DISABLED:
                    return ResMan.GetString("StdNotApplicable");
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Each callback returns true on success; when it returns false, callers show the error
    /// out-parameter, as SmtpPropertiesPage does.
    /// </summary>
    public delegate bool SaveReportInfoEventHandler(ReportInfo info, Gtk.TreeIter currentIter, out string error);

    public delegate bool SendReportEventHandler(ReportInfo info, out string error);

    public delegate bool SaveSmtpSettingsHandler(ReportsNode node, out string error);
    public delegate bool TestSmtpSettingsHandler(out string error);

    public delegate void ReportInfoMapping(string[] var, ReportInfo info);

    public delegate void ReportsNodeMapping(string var, ReportsNode node);

    public interface ReportParamWidget
    {
        ReportParam ReportParam { get; set; }

        string ParamText { get; set; }

        Gtk.Widget GetWidget();

        /// <summary>
        /// Validation reports through CancelEventArgs, so an implementation can mark the input as
        /// rejected instead of throwing.
        /// </summary>
        void Validate(System.ComponentModel.CancelEventArgs args);
    }

}
