/*
 * Runs a callback repeatedly on a background thread, used here to keep an account server session
 * alive. BackgroundTaskFactory builds a PollingBackgroundTask whose action touches the active
 * server's session and whose error handler logs a warning. The task calls its action and passes
 * any exception other than an interrupt to the error handler. It then sleeps for the interval and
 * repeats until Dispose interrupts the thread and waits for it to end.
 */
using System;
using System.Threading;
using com.garmevan.console.common;
using com.garmevan.REST;
using NLog;

// ReSharper disable once CheckNamespace
namespace com.garmevan.console.mainview.BackgroundTasks
{
    public interface IBackgroundTaskFactory
    {
        IBackgroundTask CreateSessionToucher(Logger logger, TimeSpan interval);
    }

    public interface IBackgroundTask : IDisposable
    {
        void Start();
    }

    public class BackgroundTaskFactory : IBackgroundTaskFactory
    {
        public IBackgroundTask CreateSessionToucher(Logger logger, TimeSpan interval)
        {
            return new PollingBackgroundTask(interval, () =>
                {
                    // Skips the touch when there is no active server or when that server has a
                    // TenantUrl set; the loop just tries again after the next interval.
                    if (AccountServerManager.Instance.ActiveServer == null ||
                        AccountServerManager.Instance.ActiveServer.TenantUrl != null) return;
                    var api = new AsSessionApi(AccountServerManager.Instance.ActiveServer);
                    api.TouchSession();
                },
                exception => logger.Warn(exception, "Unable to touch session")
            );
        }
    }

    public class PollingBackgroundTask : IBackgroundTask
    {
        private readonly TimeSpan _interval;
        private readonly Action _action;
        private readonly Action<Exception> _onError;
        private Thread _thread;

        public PollingBackgroundTask(TimeSpan interval, Action action, Action<Exception> onError)
        {
            _interval = interval;
            _action = action;
            _onError = onError;
        }

        public void Start()
        {
            // A second Start call is ignored, and because Dispose leaves _thread set, calling
            // Start after Dispose starts nothing.
            if (_thread != null) return;

            _thread = new Thread(ThreadProc)
                {IsBackground = true};

            _thread.Start();
        }

        public void Dispose()
        {
            if (_thread != null)
            {
                try
                {
                    // Interrupt only takes effect once the thread blocks, so Join can wait until a
                    // running action returns; exceptions from either call are swallowed.
                    _thread.Interrupt();
                    _thread.Join();
                }
                catch
                {
                }
            }
        }

        private void ThreadProc()
        {
            while (true)
            {
                try
                {
                    _action();
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _onError?.Invoke(ex);
                }
                // The sleep also runs after a failed attempt, so repeated errors are retried
                // once per interval rather than in a tight loop. It is outside a finally block,
                // where Mono could not end the thread when the program ends. Dispose interrupts
                // the sleep, which ends the loop.
                try
                {
                    Thread.Sleep(_interval);
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
            }
        }
    }
}
