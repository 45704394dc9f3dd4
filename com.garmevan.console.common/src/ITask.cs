namespace com.garmevan.console.common
{
    /// <summary>
    /// A running piece of work whose progress a dialog shows and which the user may cancel.
    /// </summary>
    public interface ITask
    {
        bool IsActive { get; }

        void Cancel();

        int StepCount { get; set; }

        int CurrentStep { get; set; }

        string Message { get; set; }
    }

    public delegate void CancelClickedHandler();

    public delegate void TaskIsDoneHandler();
}
