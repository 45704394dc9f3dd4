/*
 * Holds a single group path string.
 */
namespace com.garmevan.console.common
{
    public class dtoGroupPath
	{
        public string GroupPath { get; set; }
    }
}
