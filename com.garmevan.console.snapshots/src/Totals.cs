/*
 * Mutable counters for total, complete, successful, failed and queued snapshot counts.
 */
namespace com.garmevan.console.snapshots
{
	internal class Totals
	{
		public int Total { get; set; }

		public int Complete { get; set; }

		public int Successful { get; set; }

		public int Failed { get; set; }

		public int Queued { get; set; }
	}
}
