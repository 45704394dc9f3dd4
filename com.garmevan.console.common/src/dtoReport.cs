/*
 * Bundles a report's name, description, configuration and category strings with a ReportParams
 * value from ReportServerInterop.
 */
using ReportServerInterop;

namespace com.garmevan.console.common
{
    public class dtoReport
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Configuration { get; set; }
        public string Category { get; set; }
        public ReportServerInterop.ReportParams Params { get; set; }
    }
}
