using GLib;

namespace com.garmevan.console.common {
	/// <summary>
	/// Base task that counts progress on a GLib timer. It starts with 30 steps and step 0.
	/// </summary>
	public class GuiTimerTask : AbstractTask {
		/// <summary>
		/// True if the task is active
		/// </summary>
		protected bool m_active;

		/// <summary>
		/// Creates a new instance of the GuiTimerTask class with the given timeout.
		/// </summary>
		/// <param name="timeout">The timeout in milliseconds</param>
		public GuiTimerTask(uint timeout) {
			// GLib calls OnTimeout on the main loop every timeout milliseconds for as long as
			// OnTimeout returns true.
			Timeout.Add(timeout, OnTimeout);

			m_active = true;
			StepCount = 30;
			CurrentStep = 0;
		}

		/// <summary>
		/// Handles timeout events
		/// </summary>
		/// <returns>True if the timeout should occur again</returns>
		public virtual bool OnTimeout() {
			// Returning true keeps the timer repeating. Subclasses return false to stop it.
			return true;
		}

		/// <summary>
		/// Cancel the timer
		/// </summary>
		public override void Cancel() {
			// Only clears the flag. The GLib timer keeps firing until OnTimeout returns false.
			m_active = false;
		}

		public override bool IsActive {
			get {
				return m_active;
			}
		}

		
		~GuiTimerTask()
		{
			Cancel();
		}

	}
}
