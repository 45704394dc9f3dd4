using System;

namespace com.garmevan.console.common {
	/// <summary>
	/// Base class of an task
	/// </summary>
	public abstract class AbstractTask : ITask {
		private string m_message = String.Empty;
		/// <summary>
		/// Together with m_stepCount, this gives progress as CurrentStep of StepCount. For example,
		/// 15 of 30 is half done.
		/// </summary>
		private int m_currentStep;
		private int m_stepCount;

		#region ITask
		/// <summary>
		/// Gets a value indicating whether the task is still running
		/// </summary>
		public abstract bool IsActive {
			get;
		}

		/// <summary>
		/// Cancel the task
		/// </summary>
		public abstract void Cancel();

		/// <summary>
		/// gets or sets the number of steps in the task
		/// </summary>
		public virtual int StepCount {
			get {
				// Each property takes the instance lock on its own. Reading StepCount and then
				// CurrentStep is therefore two separate reads, and the task can change between
				// them.
				lock (this) {
					return m_stepCount;
				}
			}
			set {
				lock (this) {
					m_stepCount = value;
				}
			}
		}

		/// <summary>
		/// gets or sets the currently reached step of the task
		/// </summary>
		public virtual int CurrentStep {
			get {
				lock (this) {
					return m_currentStep;
				}
			}
			set {
				lock (this) {
					m_currentStep = value;
				}
			}
		}

		/// <summary>
		/// gets or sets the current message of the task
		/// </summary>
		public virtual string Message {
			get {
				lock (this) {
					return m_message;
				}
			}
			set {
				lock (this) {
					m_message = value;
				}
			}
		}
		#endregion
	}
}
