/*
 * Orders move targets by display path using ordinal comparison, and places null targets after
 * non-null ones.
 */
using System;
using System.Collections.Generic;

namespace com.garmevan.console.accountsview.Moves
{
    public class GroupMoveTargetComparer : IComparer<GroupMoveTarget>
    {
        public int Compare(GroupMoveTarget x, GroupMoveTarget y)
        {
            if (y == null)
                return -1;
            if (x == null)
                return 1;

            // Ordinal comparison sorts upper-case letters before lower-case ones.
            return String.Compare(x.GroupFullPath, y.GroupFullPath, StringComparison.Ordinal);
        }
    }
}
