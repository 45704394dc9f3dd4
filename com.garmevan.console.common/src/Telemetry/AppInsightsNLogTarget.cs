/*
 * An NLog target that sends each log event to Application Insights as trace telemetry, plus
 * exception telemetry when the event carries an exception. The constructor caches the ordinals of
 * NLog's six standard levels, and InitializeTarget creates the TelemetryClient. Write needs that
 * client: until it exists, events are dropped. For each event, Write builds the message text,
 * fills the telemetry properties through InitProperties and maps the level through
 * GetSeverityLevel. The exception telemetry copies the trace's timestamp, sequence, message and
 * severity, and it is tracked before the trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.WindowsServer;
using Microsoft.ApplicationInsights.WindowsServer.Channel.Implementation;
using NLog;
using NLog.Targets;

namespace com.garmevan.console.common.Telemetry
{
    /// <summary>
    /// A target for nlog which sends logs to Application Insights service
    /// </summary>
    [Target("AppInsightsNLogTarget")]
    public sealed class AppInsightsNLogTarget : TargetWithLayout
    {
        private TelemetryClient telemetryClient;
        /// <summary>
        /// Ordinals of NLog's Trace to Fatal levels, compared by GetSeverityLevel on each event.
        /// </summary>
        private readonly int traceOrdinal;
        private readonly int debugOrdinal;
        private readonly int infoOrdinal;
        private readonly int warnOrdinal;
        private readonly int errorOrdinal;
        private readonly int fatalOrdinal;

        public AppInsightsNLogTarget()
        {
            this.Layout = "${message}";

            // Cache indexes during configuration to avoid extra calls to NLog on every WRITE operation
            this.traceOrdinal = LogLevel.Trace.Ordinal;
            this.debugOrdinal = LogLevel.Debug.Ordinal;
            this.infoOrdinal = LogLevel.Info.Ordinal;
            this.warnOrdinal = LogLevel.Warn.Ordinal;
            this.errorOrdinal = LogLevel.Error.Ordinal;
            this.fatalOrdinal = LogLevel.Fatal.Ordinal;
        }

        /// <summary>
        /// Instantiate ApplicationInsights
        /// </summary>
        protected override void InitializeTarget()
        {
            base.InitializeTarget();
            this.telemetryClient = new TelemetryClient();
        }

        /// <summary>
        /// Send the log events to Application Insights using TelemetryClient.TrackTrace
        /// </summary>
        /// <seealso cref="M:NLog.Targets.TargetWithLayout.Write(AsyncLogEventInfo)" />
        protected override void Write(LogEventInfo logEvent)
        {
            // A target whose InitializeTarget has not run yet has no client, so the event is
            // skipped without error.
            if (logEvent == null || this.telemetryClient == null)
            {
                return;
            }

            string renderedLogEvent;
            string logParams;

            // Example: Message "Disk {0} full" with Parameters ["C:"] renders as "Disk C: full",
            // and the parameter text goes to logParams.
            if (logEvent.Parameters != null && logEvent.Parameters.Length > 0)
            {
                // Parameters are formatted with the invariant culture; a message whose
                // placeholders do not match the parameters falls back to NLog's formatted
                // message. A null parameter is listed as an empty string.
                try
                {
                    renderedLogEvent = string.Format(CultureInfo.InvariantCulture, logEvent.Message, logEvent.Parameters);
                }
                catch (FormatException)
                {
                    renderedLogEvent = logEvent.FormattedMessage;
                }
                // A non-null logParams is what makes InitProperties add the MessageFormat and
                // MessageParams properties.
                logParams = logEvent.Parameters.Select(obj => obj?.ToString() ?? string.Empty).ToCSV();
            }
            else
            {
                // With no parameters the raw message is sent as is, so a literal "{0}" stays in
                // the text, and the format properties are left out.
                renderedLogEvent = logEvent.Message;
                logParams = null;
            }
            
            TraceTelemetry traceTelemetry = new TraceTelemetry
            {
                Timestamp = logEvent.TimeStamp,
                Sequence = logEvent.SequenceID.ToInvariantString(),
                Message = renderedLogEvent,
                SeverityLevel = GetSeverityLevel(logEvent.Level)
            };

            // Each telemetry item has its own property dictionary, so the properties are filled
            // for the trace here and again for the exception below.
            InitProperties(logEvent, logParams, traceTelemetry.Properties);

            if (logEvent.Exception != null)
            {
                ExceptionTelemetry exceptionTelemetry = new ExceptionTelemetry(logEvent.Exception)
                {
                    Timestamp = traceTelemetry.Timestamp,
                    Sequence = traceTelemetry.Sequence,
                    Message = traceTelemetry.Message,
                    SeverityLevel = traceTelemetry.SeverityLevel
                };

                InitProperties(logEvent, logParams, exceptionTelemetry.Properties);

                // Tracked before the trace, with identical timestamp, sequence and message, so the
                // two items can be matched to each other.
                telemetryClient.Track(exceptionTelemetry);
            }

            telemetryClient.Track(traceTelemetry);
        }

        private static void InitProperties(LogEventInfo logEvent, string messageParams, IDictionary<string, string> properties)
        {
            // add default values
            if (!string.IsNullOrEmpty(logEvent.LoggerName))
            {
                // Keys are written in order: LoggerName, StackTrace, the event's own properties,
                // then MessageFormat and MessageParams. A later write replaces an earlier one with
                // the same key, so a custom "LoggerName" property wins over the default one, while
                // MessageFormat and MessageParams win over custom properties of those names.
                properties["LoggerName"] = logEvent.LoggerName;
            }
            if (logEvent.HasStackTrace)
            {
                properties["StackTrace"] = logEvent.StackTrace.ToString();
            }

            // add custom properties
            if (logEvent.HasProperties)
            {
                foreach (var prop in logEvent.Properties)
                {
                    // Entries with a null key or a null value are skipped instead of being stored
                    // as empty strings.
                    if (prop.Key != null && prop.Value != null)
                    {
                        var propKey = prop.Key.ToString();
                        properties[propKey] = prop.Value.ToString();
                    }
                }
            }

            if (messageParams != null)
            {
                properties["MessageFormat"] = logEvent.Message;
                properties["MessageParams"] = messageParams;
            }
        }

        /// <summary>
        /// Maps Nlog.LogLevel to Application Insights SeverityLevels
        /// </summary>
        /// <param name="logEventLevel">LogLevel</param>
        /// <returns></returns>
        private SeverityLevel? GetSeverityLevel(LogLevel logEventLevel)
        {
            // A null level gives a null severity, so the telemetry is sent with no severity set.
            if (logEventLevel == null)
            {
                // no log level, just ignore
                return null;
            }

            var levelOrdinal = logEventLevel.Ordinal;

            // Application Insights has only one level below Information, so Trace and Debug both
            // become Verbose.
            if (levelOrdinal == this.traceOrdinal || levelOrdinal == this.debugOrdinal)
            {
                return SeverityLevel.Verbose;
            }
            else if (levelOrdinal == this.infoOrdinal)
            {
                return SeverityLevel.Information;
            }
            else if (levelOrdinal == this.warnOrdinal)
            {
                return SeverityLevel.Warning;
            }
            else if (levelOrdinal == this.errorOrdinal)
            {
                return SeverityLevel.Error;
            }
            else if (levelOrdinal == this.fatalOrdinal)
            {
                return SeverityLevel.Critical;
            }

            // A level that matches none of the six cached ordinals also yields null.
            return null;
        }
    }
}
