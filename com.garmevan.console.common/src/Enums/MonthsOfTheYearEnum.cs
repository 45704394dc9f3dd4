/*
 * Names the twelve months numbered from 1, so January is 1 and December is 12.
 */
namespace com.garmevan.console.common.Enums
{
    public enum MonthsOfTheYearEnum
    {
        January = 1,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}
