/*
 * Pairs an account name with a backup group name, both as plain strings.
 */
namespace com.garmevan.console.common
{
    public class dtoGroupAccountPath
	{
        public string AccountName { get; set; }
        public string BackupGroup { get; set; }
    }
}
