using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// Post-processing of the fields that Conversion.SmartSplit returns. Default trims and unquotes
    /// every field.
    /// </summary>
    [Flags]
    public enum SmartSplitOptions
    {
        None = 0,
        TrimStart = 1,
        TrimEnd = 2,
        Trim = TrimStart | TrimEnd,
        Unquote = 4,
        Default = Trim | Unquote
    }
}
