using com.garmevan.console.guiutil;
using com.garmevan.common;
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
    public enum ProgressColumns
    {
        ServerType,
        Activity,
        FileServer,
        Group,
        Account,
        ProgressValue,
        Description,
        TaskId,
        ServerInfo,
        Guid,
        TaskFile,
        TaskGuid
    }
}
