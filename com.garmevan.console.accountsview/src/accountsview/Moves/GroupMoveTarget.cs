/*
 * Immutable move target holding an id for the server call, a display path and a group path.
 */
namespace com.garmevan.console.accountsview.Moves
{
    public class GroupMoveTarget
    {
        /// <summary>
        /// Holds a group guid from the V2 listing or a plain path from the fallback listing.
        /// </summary>
        public string GroupPathOrGuid { get; }
        public string GroupPath { get; }
        public string GroupFullPath { get; }

        public GroupMoveTarget(string groupPathOrGuid, string groupFullPath, string groupPath)
        {
            this.GroupPathOrGuid = groupPathOrGuid;
            this.GroupPath = groupPath;
            this.GroupFullPath = groupFullPath;
        }
    }
}
