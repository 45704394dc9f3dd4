/*
 * Framework event with id LogViewsActive that also carries a settable flag saying whether log
 * views are active.
 */
namespace com.garmevan.console.framework
{
	/// <summary>
	/// Summary description for LogViewsActiveEventArgs.
	/// </summary>
	public class LogViewsActiveEventArgs : FrameworkEventArgs
	{
		public LogViewsActiveEventArgs(bool isActive) : base(FrameworkEventId.LogViewsActive)
		{
			IsActive = isActive;
		}

		public bool IsActive { get; set; }
	}
}
