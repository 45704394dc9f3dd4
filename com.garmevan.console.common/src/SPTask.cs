using System;
using System.Collections.Generic;

namespace com.garmevan.console.common {

    /// <summary>
    /// Represents a server provider task.
    /// </summary>
    public class SPTask {
        /// <summary>
        /// Gets or sets the unique identifier for the task.
        /// </summary>
        public string TaskId { get; set; }                 // Identifier for the task. Needed when requesting to terminate a Running task.
        /// <summary>
        /// Gets or sets the type of the task.
        /// </summary>
        public string TaskType { get; set; }               // Name of Task-Type. Example, BackupClient, Archiving ...
        /// <summary>
        /// Gets or sets the time when the task was queued.
        /// </summary>
        public DateTime TimeQueued { get; set; }           // As soon as a task is requested, this call is queued up with the Time-Queued.
        /// <summary>
        /// Gets or sets the time when the task is scheduled to start.
        /// </summary>
        public DateTime TimeScheduled { get; set; }        // When is the task scheduled to start.
        /// <summary>
        /// Gets or sets the status of the task.
        /// </summary>
        public TaskStatus Status { get; set; }             // The current state of the task.
        /// <summary>
        /// Gets or sets the time when the task was started.
        /// </summary>
        public DateTime? TimeStarted { get; set; }         // When the task's state changed to Running. Can be NULL if the task hasn't started yet.
        /// <summary>
        /// Gets or sets the duration the task has been running.
        /// </summary>
        public TimeSpan? Duration { get; set; }            // How long the task has been running.
        /// <summary>
        /// Gets or sets the parameters for the task.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } // Additional parameters for the task. Labels and settings for the task
    }
}
