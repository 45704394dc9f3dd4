/*
 * Holds optional backup account settings. Each value-type property is nullable, so an unset value
 * can be told apart from false or zero, and the string fields may be null.
 */
namespace com.garmevan.console.common
{
    public class dtoBackupAccountUpdate
    {
        public string Name { get; set; }
        public int? BackupGroupId { get; set; }
        public int? Limit { get; set; }
        public bool? Active { get; set; }
        public string Password { get; set; }
        public bool? BackupEnabled { get; set; }
        public bool? Evaluation { get; set; }
        public string Notes { get; set; }
        public string CatchupServerIp { get; set; }
        public string ClientMaxVersion { get; set; }
        public int? MirrorPriority { get; set; }
    }
}
