/*
 * Two optional integer ids, each nullable so either can be left unset.
 */
namespace com.garmevan.console.common
{
    public class dtoBackupGroupUpdate
    {
        public int? LevelId { get; set; }
        public int? ProductId { get; set; }
    }
}
