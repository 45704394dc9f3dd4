/*
 * Plain data holders: one for a server's type, host, port and optional region id, and one for a
 * region's id, name and DNS.
 */
namespace com.garmevan.console.common
{
	public class BaseServerProperties
	{
		public int ServerType { get; set; }

		public string Host { get; set; }

		public int Port { get; set; }
		
		public int? RegionId {get; set; }
	}

	public class RegionProperties {
		public int Id { get; set; }
		public string Name { get; set; }

		public string DNS { get; set; }
	}
}
