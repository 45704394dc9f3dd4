/*
 * Carries progress reports from servers to event handlers. Each ProgressEvent is a fixed snapshot
 * of one task's message, group, account and position against a total; only Status can be changed.
 * ProgressEvents groups one server's events with that server's type and its mirroring and rollup
 * flags. ProgressEventsCollection holds those groups under string keys in sorted order, and
 * ProgressEventArgs hands a collection to subscribers.
 */
using System;
using System.Collections.Generic;

namespace com.garmevan.console.common
{
    public class ProgressEventArgs : EventArgs
    {
        readonly ProgressEventsCollection _progressEvents;

        public ProgressEventArgs(ProgressEventsCollection progressEventsCollection)
        {
            _progressEvents = progressEventsCollection;
        }

        public ProgressEventsCollection progressEventsCollection
        {
            get { return _progressEvents; }
        }
    }

    public class ProgressEvent
    {
        readonly string account;
        readonly string group;
        readonly string message;
        readonly string guid;
        readonly string taskId;
        readonly string taskFile;
        readonly long position;
        readonly long total;

        public ProgressEvent(ProgressStatus status, 
            string message, 
            string group, 
            string account, 
            long total, 
            long position, 
            string guid = null,
            string taskId = null)
        {
            Status = status;
            this.message = message;
            this.group = group;
            this.account = account;
            this.total = total;
            this.position = position;
            this.guid = guid;
            this.taskId = taskId;
            // TaskFile is the text after the first colon of guid; for example "a1b2:job.tsk" gives
            // "job.tsk". With no colon, or no guid (the totals entry), it stays null.
            if (guid != null && guid.IndexOf(':') >= 0)
                this.taskFile = guid.Substring(guid.IndexOf(':') + 1);
        }

        public ProgressStatus Status { get; set; }

        public string Message
        {
            get { return message; }
        }

        public string Group
        {
            get { return group; }
        }

        public string Account
        {
            get { return account; }
        }

        public long Total
        {
            get { return total; }
        }

        public long Position
        {
            get { return position; }
        }

        public string Guid
        {
            get { return guid; }
        }

        public string TaskFile
        {
            get { return taskFile; }
        }

        /// <summary>
        /// Whole-number percentage of position over total. Convert.ToInt32 rounds to the nearest
        /// integer, with ties going to the even number: 50 of 200 gives 25, and 1 of 8 (12.5) gives
        /// 12. A total of zero or less, or a position beyond the total, returns -1 instead.
        /// </summary>
        public int Percentage
        {
            get
            {
                return
                    total <= 0 || position > total
                        ? -1
                        : Convert.ToInt32(((double) position / (double) total) * 100);
            }
        }

        public string TaskId
        {
            get { return taskId; }
        }
    }

    public class ProgressEvents : List<ProgressEvent>
    {
        readonly int serverType;
        readonly string displayName;
        readonly string ipPort;
        readonly bool isMirroring;
        readonly bool isRollupBusy;

        public ProgressEvents(int serverType, string ipPort, string displayName, bool isMirroring, bool isRollupBusy)
        {
            this.serverType = serverType;
            this.ipPort = ipPort;
            this.displayName = displayName;
            this.isMirroring = isMirroring;
            this.isRollupBusy = isRollupBusy;
        }

        /// <summary>
        /// Falls back to ipPort when no display name was given, including an empty one.
        /// </summary>
        public string DisplayName
        {
            get { return string.IsNullOrEmpty(displayName) ? ipPort : displayName; }
        }

        public int ServerType
        {
            get { return serverType; }
        }

        public bool IsMirroring
        {
            get { return isMirroring; }
        }

        public bool IsRollupBusy
        {
            get { return isRollupBusy; }
        }
    }

    /// <summary>
    /// SortedList keeps the groups ordered by key using the default string comparer, and Add
    /// rejects a duplicate key.
    /// </summary>
    public class ProgressEventsCollection : SortedList<string, ProgressEvents>
    {
    }
}
