/*
 * Carries one status message with flags for how it is shown, and compares instances on all four
 * properties.
 */
using System;

namespace com.garmevan.console.snapshots
{
	using snapshots = snapshots.Properties;

	internal class StatusUpdate : IEquatable<StatusUpdate>
	{
		public StatusUpdate (string status, bool onlyWhileRunning, bool showRetryImage = false, bool forceUpdate = false)
		{
			OnlyWhileRunning = onlyWhileRunning;
			ShowRetryImage = showRetryImage;
			ForceUpdate = forceUpdate;

			// For example, when the status equals the NoConnection resource and showRetryImage is
			// true, the Retrying text is appended; in every other case Message is the status
			// unchanged.
			Message = status == snapshots.Resources.NoConnection && ShowRetryImage ? status + snapshots.Resources.Retrying : status;
		}

		public bool OnlyWhileRunning { get; set; }

		public string Message { get; set; }

		public bool ShowRetryImage { get; private set; }

		public bool ForceUpdate { get; private set; }

		/// <summary>
		/// Message and OnlyWhileRunning have public setters, so the result can change after
		/// construction.
		/// </summary>
		public bool Equals (StatusUpdate other)
		{
			if (other == null) {
				return false;
			}

			if (other.Message != Message) {
				return false;
			}

			if (other.OnlyWhileRunning != OnlyWhileRunning) {
				return false;
			}

			if (other.ShowRetryImage != ShowRetryImage) {
				return false;
			}

			if (other.ForceUpdate != ForceUpdate) {
				return false;
			}

			return true;
		}
	}
}
