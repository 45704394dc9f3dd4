namespace com.garmevan.console.common {
	/// <summary>
	/// Base class of an extended task, with detailed information of the task
	/// </summary>
	public abstract class DetailTask : AbstractTask {
		/// <summary>
		/// Starts as an empty array rather than null, so readers can walk Details without a null
		/// check.
		/// </summary>
		private string[] _details = new string[0];
		private bool _detailsEnabled = true;

		/// <summary>
		/// Indicates whether the details are visible or not
		/// </summary>
		public bool DetailsEnabled {
			get {
				lock (this) {
					return _detailsEnabled;
				}
			}
			set {
				lock (this) {
					_detailsEnabled = value;
				}
			}
		}

		/// <summary>
		/// Returns the details of the task
		/// </summary>
		public string[] Details {
			get {
				lock (this) {
					// Returns the stored array itself, not a copy, so the lock only covers
					// swapping in a new array.
					return _details;
				}
			}
			set {
				lock (this) {
					_details = value;
				}
			}
		}
	}
}
