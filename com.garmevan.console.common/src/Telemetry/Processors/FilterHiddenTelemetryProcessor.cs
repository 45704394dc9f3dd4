/*
 * Sits in the Application Insights processor chain and drops any telemetry item whose "Filter"
 * property lookup yields true; all other items, including those without a property bag, pass
 * unchanged to the next processor.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace com.garmevan.console.common.Telemetry.Processors
{
    public class FilterHiddenTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor _next;

        public FilterHiddenTelemetryProcessor(ITelemetryProcessor next)
        {
            _next = next;
        }

        public void Process(ITelemetry item)
        {
            if (!(item is ISupportProperties hasProperties))
            {
                _next.Process(item);
                return;
            }

            var filter = hasProperties.Properties
                ?.GetValueOrDefault("Filter", false) ?? false;
            if (!filter)
            {
                _next.Process(item);
            }
        }
    }
}
