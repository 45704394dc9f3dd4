/*
 * Holds the list of capability strings an endpoint reports about itself.
 */
namespace com.garmevan.console.common {

    /// <summary>
	/// Endpoint system information class used for version ranging for features and api support
	/// </summary>
    public class ApiSystemInfo
    {
        public string[] Capabilities { get; set; }
    }
}
