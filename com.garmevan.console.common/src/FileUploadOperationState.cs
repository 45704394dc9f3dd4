using System.Threading;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Shared control of a running upload: cancellation, and pausing through PausedEvent, which is
    /// signalled while the upload may go on.
    /// </summary>
    public class FileUploadOperationState
    {
        public bool Paused { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public ManualResetEvent PausedEvent { get; } = new ManualResetEvent(true);
    }
}
