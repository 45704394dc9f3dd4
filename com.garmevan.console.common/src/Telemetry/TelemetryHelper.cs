/*
 * Sets up Application Insights telemetry for the console and provides small helpers that send
 * events and page views. InitializeConfiguration sets the instrumentation key on the active
 * configuration, installs a server channel, adds the device initializer and the nested
 * TelemetryInitializer, builds a processor chain that filters hidden items before live metrics see
 * them, and routes NLog output at Info and above into Application Insights. SetSessionProperties
 * stores the platform address, a hashed user name and the session id in static fields.
 * TelemetryInitializer stamps those values onto each item it initializes, together with a hashed
 * user@domain id, the app version and the OS description from OSInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.PerfCounterCollector.QuickPulse;
using Microsoft.ApplicationInsights.WindowsServer;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using NLog;
using NLog.Config;
using NLog.Targets;
using com.garmevan.console.common.Telemetry.Processors;

namespace com.garmevan.console.common.Telemetry
{
    public class TelemetryHelper
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Minimum NLog level that AddAppInsightsLogTarget forwards to Application Insights.
        /// </summary>
        private static readonly LogLevel _instrumentationLogLevel = LogLevel.Info;

        /// <summary>
        /// Static; UpdateTelemetryConfiguration pushes a new API key to it when it already exists.
        /// </summary>
        private static QuickPulseTelemetryModule _quickPulseTelemetryModule;

        /// <summary>
        /// Written by SetSessionProperties and read by TelemetryInitializer for each item; null
        /// until that call, so earlier items carry null address, user and session ids.
        /// </summary>
        private static string _platformAddress;
        private static string _authenticatedUserId;
        private static string _sessionId;

        /// <summary>
        /// Each access builds a new TelemetryClient; the parameterless constructor binds it to
        /// TelemetryConfiguration.Active, the same object InitializeConfiguration changes.
        /// </summary>
        public static TelemetryClient Client => new TelemetryClient();

        public static void RecordAction(string actionLabel, string actionName, string actionGroupName)
        {
            // Sends a custom event named by actionLabel, with action name and group as properties;
            // SanitizeProperties later trims trailing backslashes and spaces from them.
            Client.TrackEvent(
                actionLabel,
                new Dictionary<string, string>
                {
                    ["ActionName"] = actionName,
                    ["ActionGroupName"] = actionGroupName
                });
        }


        public static void RecordTabSwitch(string dialogName, string tabName)
        {
            // E.g. dialog "Options" and tab "General" give the page view name "Tab:
            // Options.General".
            Client.TrackPageView("Tab: " + dialogName + "." + tabName);
        }

        public static void RecordOpenContextMenu(string target)
        {
            Client.TrackEvent("Context Menu opened on " + target);
        }

        public static void InitializeConfiguration(
            string instrumentationKey,
            string authenticationApiKey)
        {
            try
            {
                // Works on the process-wide active configuration, so clients created afterwards
                // through Client pick up every change below.
                var configuration = TelemetryConfiguration.Active;

                UpdateTelemetryConfiguration(configuration, instrumentationKey, authenticationApiKey);

                var channel = new ServerTelemetryChannel();
                channel.Initialize(configuration);
                configuration.TelemetryChannel = channel;
                // Initializers run in insertion order, so values TelemetryInitializer sets take
                // precedence over any the device initializer set for the same fields.
                configuration.TelemetryInitializers.Add(new DeviceTelemetryInitializer());
                configuration.TelemetryInitializers.Add(new TelemetryInitializer());

                QuickPulseTelemetryProcessor quickPulseTelemetryProcessor = null;
                // The first Use becomes the head of the chain, so FilterHiddenTelemetryProcessor
                // sees each item before QuickPulse and the channel, and filtered items never reach
                // live metrics.
                configuration.TelemetryProcessorChainBuilder
                    .Use(next => new FilterHiddenTelemetryProcessor(next))
                    .Use((next) =>
                    {
                        // Factories run during Build, so this local is non-null only after Build
                        // returns, which is why the module registers it afterwards.
                        quickPulseTelemetryProcessor = new QuickPulseTelemetryProcessor(next);
                        return quickPulseTelemetryProcessor;
                    })
                    .Build();
                // The live-metrics module gets the API key; RegisterTelemetryProcessor links it to
                // the processor captured from the chain so it receives the items that passed the
                // filter.
                _quickPulseTelemetryModule = new QuickPulseTelemetryModule {AuthenticationApiKey = authenticationApiKey};
                _quickPulseTelemetryModule.Initialize(configuration);
                _quickPulseTelemetryModule.RegisterTelemetryProcessor(quickPulseTelemetryProcessor);

                // Added last, so an exception in any earlier step skips the NLog target as well.
                AddAppInsightsLogTarget(_instrumentationLogLevel);
            }
            catch (Exception e)
            {
                // Failures are logged, not rethrown, so the application keeps running with
                // whatever configuration had been applied.
                _logger.Error(e, "Error while initializing instrumentation module");
            }
        }

        private static void UpdateTelemetryConfiguration(
            TelemetryConfiguration configuration,
            string instrumentationKey,
            string authenticationApiKey)
        {
            configuration.InstrumentationKey = instrumentationKey;
            // On the first initialization the module is still null; the API key then reaches it
            // when InitializeConfiguration constructs it.
            if (_quickPulseTelemetryModule != null)
            {
                _quickPulseTelemetryModule.AuthenticationApiKey = authenticationApiKey;
            }
        }

        private static void AddAppInsightsLogTarget(LogLevel minLevel)
        {
            var loggingConfiguration = LogManager.Configuration;

            // Does nothing when NLog has no configuration or already holds an
            // AppInsightsNLogTarget, so repeated calls add at most one target.
            if (loggingConfiguration?.AllTargets == null || loggingConfiguration.AllTargets.Any(t => t is AppInsightsNLogTarget))
            {
                return;
            }

            // Registers the target type in NLog's factory under its class name before the instance
            // is added.
            ConfigurationItemFactory.Default.Targets.RegisterDefinition(
                nameof( AppInsightsNLogTarget ),
                typeof(AppInsightsNLogTarget));
            var appInsightsTarget = new AppInsightsNLogTarget {Name = "AppInsights"};
            loggingConfiguration.AddTarget( appInsightsTarget.Name, appInsightsTarget );
            // The rule "*" matches every logger, sending all records at minLevel and above to the
            // AppInsights target.
            var loggingRule = new LoggingRule( "*", minLevel, appInsightsTarget );
            loggingConfiguration.LoggingRules.Add( loggingRule );
            // Loggers created before this point see the new rule only after
            // ReconfigExistingLoggers.
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// One instance is shared by every item it initializes; the version and identity hash are
        /// computed on first use and reused afterwards.
        /// </summary>
        private class TelemetryInitializer : ITelemetryInitializer
        {
            private string _version;
            private string _userMachineIdHash;

            public void Initialize(ITelemetry telemetry)
            {
                if (telemetry is null) throw new ArgumentNullException(nameof(telemetry));

                if (_version is null)
                {
                    // Null when there is no entry assembly; it then stays null and the lookup
                    // repeats on the next item.
                    _version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version.ToString();
                }

                if (_userMachineIdHash is null)
                {
                    // Prefers the DNS domain from the environment and uses UserDomainName when the
                    // expanded text is blank.
                    var domain = Environment.ExpandEnvironmentVariables("%USERDNSDOMAIN%");
                    if (string.IsNullOrWhiteSpace(domain)) domain = Environment.UserDomainName;
                    _userMachineIdHash = ToSecureString(Environment.UserName + "@" + domain);
                }

                var context = telemetry.Context;
                // Called for every item, but OSInfo caches the description after the first build
                // and turns any failure into {Unknown}.
                context.Device.OperatingSystem = OSInfo.GetPlatformDescription();
                context.Cloud.RoleName = "SPConsole";
                context.Component.Version = _version;
                context.User.UserAgent = "SPConsole";
                // Already hashed by SetSessionProperties; null until that call.
                context.User.AuthenticatedUserId = _authenticatedUserId;

                context.User.Id = _userMachineIdHash;
                context.Session.Id = _sessionId;

                // The platform address travels as global property "sp" and is trimmed by
                // SanitizeProperties like every other property.
                context.GlobalProperties["sp"] = _platformAddress;

                // Runs last so the values set above are trimmed too.
                SanitizeProperties(telemetry);
            }
        }

        /// <summary>
        /// Strips trailing backslashes and spaces from each global and, when present, item-level
        /// property value; e.g. "C:\data\ " becomes "C:\data", and null stays null.
        /// </summary>
        private static void SanitizeProperties(ITelemetry telemetry)
        {
            foreach (var kvp in telemetry.Context.GlobalProperties)
            {
                telemetry.Context.GlobalProperties[kvp.Key] = kvp.Value?.TrimEnd('\\', ' ');
            }

            // Items without their own property bag only get their global values trimmed.
            if (!(telemetry is ISupportProperties hasProperties))
            {
                return;
            }

            foreach (var kvp in hasProperties.Properties)
            {
                hasProperties.Properties[kvp.Key] = kvp.Value?.TrimEnd('\\', ' ');
            }
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes: 32 bytes become 64 characters, and
        /// equal inputs give equal ids, so items from one user can be grouped without the raw name.
        /// </summary>
        private static string ToSecureString(string rawData)
        {
            using (var sha256 = SHA256.Create())
            {
                var result = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                var builder = new StringBuilder();
                for (var i = 0; i < result.Length; i++)
                {
                    builder.Append(result[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Stores the values TelemetryInitializer reads; items initialized after this call carry
        /// them, earlier ones do not.
        /// </summary>
        public static void SetSessionProperties(string platformAddress, string username, string sessionId)
        {
            _platformAddress = platformAddress;
            // A null username leaves the authenticated id null instead of hashing it.
            _authenticatedUserId = username != null ? ToSecureString(username) : null;
            _sessionId = sessionId;
        }
    }
}
