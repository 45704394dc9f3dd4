using com.garmevan.console.guiutil;
using com.garmevan.console.common;
using System;
using NLog;


namespace com.garmevan.console.progressview
{
    /// <summary>
    /// Column positions for the activity list; values are ordinal indexes, so reordering members
    /// shifts every column lookup.
    /// </summary>
    public enum ActivityColumns
    {
        Activity,
        Count,
        Status,
        Color
    }
    /// <summary>
    /// Columns of the progress store, in the order CreateMainPanel declares them and
    /// OnProgressMessageEvent appends the values.
    /// </summary>
    public enum ProgressColumns
    {
        ServerType,
        Activity,
        FileServer,
        Group,
        Account,
        Progress,
        Description,
        Status,
        Server,
        Uuid,
        TaskFile,
        TaskId
    }
}
