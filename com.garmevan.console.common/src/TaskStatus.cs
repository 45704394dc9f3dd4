namespace com.garmevan.console.common
{
    /// <summary>
    /// State of a queued server task (SPTask.Status).
    /// </summary>
    public enum TaskStatus
    {
        Queued,
        Running,
        Completed,
        Failed,
        Cancelled
    }
}
